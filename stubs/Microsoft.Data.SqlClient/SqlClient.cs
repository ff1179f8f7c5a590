// STAND-IN for Microsoft.Data.SqlClient, the SQL Server client, and for SQL Server itself.
// The real package needs Microsoft.Data.SqlClient.SNI on net48, which the registry does not serve,
// and its native SNI would not load under Mono; no SQL Server can be had here either.
// An instance is a folder <SQLSERVER_STANDIN_DIR or %TEMP%\sqlserver-standin>\<instance>; each database
// is a SQLite file <database>.mdf in it. Statements run on SQLite with the databases they name attached,
// ISNULL( read as SQLite's IFNULL(.
// Only the members that esBackup calls are here.
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

public sealed class SqlConnectionEncryptOption
{
    private SqlConnectionEncryptOption(string naziv) => Naziv = naziv;

    internal string Naziv { get; }

    public static SqlConnectionEncryptOption Mandatory { get; } = new("Mandatory");
}

public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
{
    public SqlConnectionStringBuilder()
    {
    }

    public SqlConnectionStringBuilder(string connectionString) => ConnectionString = connectionString;

    public string DataSource { get => Tekst("Data Source"); set => this["Data Source"] = value; }
    public string InitialCatalog { get => Tekst("Initial Catalog"); set => this["Initial Catalog"] = value; }
    public string UserID { get => Tekst("User ID"); set => this["User ID"] = value; }
    public string Password { get => Tekst("Password"); set => this["Password"] = value; }
    public string ApplicationName { get => Tekst("Application Name"); set => this["Application Name"] = value; }
    public int ConnectTimeout { get => int.TryParse(Tekst("Connect Timeout"), out var n) ? n : 15; set => this["Connect Timeout"] = value; }
    public bool TrustServerCertificate { get => Da("Trust Server Certificate"); set => this["Trust Server Certificate"] = value; }
    public bool IntegratedSecurity { get => Da("Integrated Security"); set => this["Integrated Security"] = value; }
    /// <summary>
    /// The getter gives Mandatory whatever was set, unlike the real builder, which returns the
    /// option last assigned.
    /// </summary>
    public SqlConnectionEncryptOption Encrypt { get => SqlConnectionEncryptOption.Mandatory; set => this["Encrypt"] = value.Naziv; }

    private string Tekst(string kljuc) => TryGetValue(kljuc, out var v) ? Convert.ToString(v) ?? "" : "";

    private bool Da(string kljuc) => bool.TryParse(Tekst(kljuc), out var b) && b;
}

public sealed class SqlException : DbException
{
    internal SqlException(string poruka, Exception? unutra = null) : base(poruka, unutra!)
    {
    }
}

public sealed class SqlConnection(string connectionString) : IDisposable, IAsyncDisposable
{
    private SqliteConnection? _sqlite;

    public string ConnectionString { get; } = connectionString;

    internal string Folder { get; private set; } = "";

    internal bool Sysadmin { get; private set; }

    internal SqliteConnection Sqlite => _sqlite ?? throw new InvalidOperationException("Konekcija nije otvorena.");

    /// <summary>
    /// The cancellation token and Connect Timeout are ignored in this stub, and the open completes
    /// before the task is returned, unlike the real client, which honours both.
    /// </summary>
    public Task OpenAsync(CancellationToken ct = default)
    {
        var b = new SqlConnectionStringBuilder(ConnectionString);
        var izvor = b.DataSource.Split(',')[0];
        var instanca = izvor.Contains('\\') ? izvor.Substring(izvor.IndexOf('\\') + 1) : "MSSQLSERVER";
        var korijen = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_DIR") is { Length: > 0 } d
            ? d : Path.Combine(Path.GetTempPath(), "sqlserver-standin");
        Folder = Path.Combine(korijen, instanca);
        if (!Directory.Exists(Folder))
        {
            throw new SqlException($"A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible. (server: {b.DataSource})");
        }
        Sysadmin = b.IntegratedSecurity || b.UserID.Equals("sa", StringComparison.OrdinalIgnoreCase);

        _sqlite = new SqliteConnection("Data Source=:memory:;Pooling=False");
        _sqlite.Open();
        _sqlite.CreateFunction("SERVERPROPERTY", (string naziv) => naziv switch
        {
            "ProductVersion" => "16.0.1000.6",
            "Edition" => "Stand-in Edition (SQLite)",
            "InstanceDefaultBackupPath" => Directory.CreateDirectory(Path.Combine(Folder, "Backup")).FullName,
            _ => null,
        });
        _sqlite.CreateFunction("IS_SRVROLEMEMBER", (string uloga) => uloga == "sysadmin" && Sysadmin ? 1 : 0);
        using var c = _sqlite.CreateCommand();
        c.CommandText = "ATTACH ':memory:' AS sys; CREATE TABLE sys.databases(name TEXT, database_id INTEGER, state_desc TEXT);";
        c.ExecuteNonQuery();
        var id = 5;
        foreach (var mdf in Directory.GetFiles(Folder, "*.mdf").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            c.CommandText = "INSERT INTO sys.databases VALUES ($n, $id, 'ONLINE')";
            c.Parameters.Clear();
            c.Parameters.AddWithValue("$n", Path.GetFileNameWithoutExtension(mdf));
            c.Parameters.AddWithValue("$id", id++);
            c.ExecuteNonQuery();
        }
        return Task.CompletedTask;
    }

    internal string Baza(string naziv)
    {
        var f = Path.Combine(Folder, naziv + ".mdf");
        return File.Exists(f) ? f : throw new SqlException($"Database '{naziv}' does not exist. Make sure that the name is entered correctly.");
    }

    public void Dispose() => _sqlite?.Dispose();

    public ValueTask DisposeAsync()
    {
        Dispose();
        return default;
    }
}

public sealed class SqlCommand(string commandText, SqlConnection connection) : IDisposable, IAsyncDisposable
{
    private static readonly Regex Backup = new(@"^\s*BACKUP\s+DATABASE\s+\[((?:[^\]]|\]\])+)\]\s+TO\s+DISK\s*=\s*N?'((?:[^']|'')*)'", RegexOptions.IgnoreCase);
    private static readonly Regex Bulk = new(@"OPENROWSET\s*\(\s*BULK\s+N?'((?:[^']|'')*)'\s*,\s*SINGLE_BLOB\s*\)", RegexOptions.IgnoreCase);
    private static readonly Regex TriDijela = new(@"(\[(?:[^\]]|\]\])+\]|\w+)\.dbo\.", RegexOptions.IgnoreCase);

    public string CommandText { get; set; } = commandText;

    public int CommandTimeout { get; set; } = 30;

    public Task<SqlDataReader> ExecuteReaderAsync(CancellationToken ct = default) => ExecuteReaderAsync(CommandBehavior.Default, ct);

    /// <summary>
    /// The behavior argument and the token are ignored, and the statement runs to completion before
    /// the task is returned, unlike the real command.
    /// </summary>
    public Task<SqlDataReader> ExecuteReaderAsync(CommandBehavior behavior, CancellationToken ct = default) => Task.FromResult(Izvrsi());

    public Task<int> ExecuteNonQueryAsync(CancellationToken ct = default)
    {
        Izvrsi();
        // This always gives -1 in this stub, unlike the real client, which returns the number of
        // rows affected by INSERT, UPDATE or DELETE.
        return Task.FromResult(-1);
    }

    private SqlDataReader Izvrsi()
    {
        if (Backup.Match(CommandText) is { Success: true } b)
        {
            var cilj = b.Groups[2].Value.Replace("''", "'");
            if (!Directory.Exists(Path.GetDirectoryName(cilj)))
            {
                throw new SqlException($"Cannot open backup device '{cilj}'. Operating system error 3(The system cannot find the path specified.).\nBACKUP DATABASE is terminating abnormally.");
            }
            var izvor = connection.Baza(b.Groups[1].Value.Replace("]]", "]"));
            File.Delete(cilj);
            using var iz = new SqliteConnection($"Data Source={izvor};Mode=ReadOnly;Pooling=False");
            using var u = new SqliteConnection($"Data Source={cilj};Pooling=False");
            iz.Open();
            iz.BackupDatabase(u);
            return new SqlDataReader([]);
        }
        if (Bulk.Match(CommandText) is { Success: true } o)
        {
            var fajl = o.Groups[1].Value.Replace("''", "'");
            if (!connection.Sysadmin)
            {
                throw new SqlException("You do not have permission to use the bulk load statement.");
            }
            return File.Exists(fajl)
                ? new SqlDataReader([[File.ReadAllBytes(fajl)]])
                : throw new SqlException($"Cannot bulk load. The file \"{fajl}\" does not exist or you don't have file access rights.");
        }
        try
        {
            using var c = connection.Sqlite.CreateCommand();
            var sql = TriDijela.Replace(CommandText, m =>
            {
                var naziv = m.Groups[1].Value.Trim('[', ']').Replace("]]", "]");
                c.CommandText = "SELECT 1 FROM pragma_database_list WHERE name = $n";
                c.Parameters.Clear();
                c.Parameters.AddWithValue("$n", naziv);
                if (c.ExecuteScalar() == null)
                {
                    c.CommandText = "ATTACH $f AS [" + naziv.Replace("]", "]]") + "]";
                    c.Parameters.AddWithValue("$f", connection.Baza(naziv));
                    c.ExecuteNonQuery();
                }
                return m.Groups[1].Value + ".";
            });
            c.Parameters.Clear();
            c.CommandText = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase); // ISNULL je u SQLite-u operator
            using var r = c.ExecuteReader();
            var redovi = new List<object?[]>();
            while (r.Read())
            {
                var red = new object?[r.FieldCount];
                r.GetValues(red!);
                redovi.Add(red);
            }
            return new SqlDataReader(redovi);
        }
        catch (SqliteException ex)
        {
            throw new SqlException(ex.Message, ex);
        }
    }

    public void Dispose()
    {
    }

    public ValueTask DisposeAsync() => default;
}

public sealed class SqlDataReader(List<object?[]> redovi) : IDisposable, IAsyncDisposable
{
    private int _red = -1;

    /// <summary>
    /// The token is ignored, and every row is already buffered by the command, unlike the real
    /// reader, which streams rows from the server.
    /// </summary>
    public Task<bool> ReadAsync(CancellationToken ct = default) => Task.FromResult(++_red < redovi.Count);

    public bool IsDBNull(int i) => redovi[_red][i] is null or DBNull;

    public object GetValue(int i) => redovi[_red][i] ?? DBNull.Value;

    public string GetString(int i) => (string)GetValue(i);

    public Stream GetStream(int i) => new MemoryStream((byte[])GetValue(i));

    public void Dispose()
    {
    }

    public ValueTask DisposeAsync() => default;
}
