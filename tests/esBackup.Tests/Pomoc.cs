/*
 * Shared base for the tests. Its static constructor sets environment variables that move the
 * config folder and the SQL Server data folder under a per-process temp root. It provides unique
 * folders, running external processes, running the built esBackup.exe under mono with --sada,
 * extracting ZIPs, and building the SQLite files that Instanca lays out as server databases.
 * Parallel test runs are disabled for the assembly because the tests share the environment, the
 * registry and the settings file.
 */
using System.Diagnostics;
using ICSharpCode.SharpZipLib.Zip;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EsBackup.Tests;

/// <summary>Zajedničko: postavke i stand-in SQL Server u privremenim folderima, pokretanje programa s --sada.</summary>
public abstract class Pomoc
{
    /// <summary>
    /// The process id keeps concurrent test runs on one machine from sharing folders.
    /// </summary>
    protected static readonly string Korijen = Path.Combine(Path.GetTempPath(), "esBackup-testovi-" + Process.GetCurrentProcess().Id);

    /// <summary>
    /// Runs before the first test instance is built. Child processes started by Komanda inherit
    /// these variables, so the program under test uses the same folders.
    /// </summary>
    static Pomoc()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Korijen, "config"));
        Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_DIR", Path.Combine(Korijen, "sqlserver"));
    }

    protected static string Folder(string ime)
    {
        // A six-hex-character GUID suffix lets several folders share one readable name.
        var f = Path.Combine(Korijen, ime + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        Directory.CreateDirectory(f);
        return f;
    }

    protected static (int Izlaz, string Izlazni, string Greska) Komanda(string exe, string argumenti, string? ulaz = null)
    {
        var si = new ProcessStartInfo(exe, argumenti) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(si)!;
        if (ulaz != null) p.StandardInput.Write(ulaz);
        // Closing stdin gives the child end-of-input even when no input is passed.
        p.StandardInput.Close();
        // Stderr is read asynchronously while stdout is read synchronously, so neither full pipe
        // can deadlock the child.
        var greska = p.StandardError.ReadToEndAsync();
        var izlaz = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, izlaz, greska.Result);
    }

    /// <summary>Snima zadatke kao program i pokreće ga: esBackup.exe --sada [naziv]; vraća izlazni kod i snimljeno stanje.</summary>
    protected static (int Izlaz, List<Zadatak> Zadaci) Sada(string argument, params Zadatak[] zadaci)
    {
        // The settings must be saved before the child starts, since it reads them. Reloading
        // afterwards shows the status the child saved.
        new Postavke { Zadaci = zadaci.ToList() }.Snimi();
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "esBackup.exe");
        var r = Komanda("mono", $"\"{exe}\" --sada {argument}");
        return (r.Izlaz, Postavke.Ucitaj().Zadaci);
    }

    /// <summary>Jedini ZIP u odredištu, raspakovan u novi folder.</summary>
    protected static string Raspakuj(string odrediste, string? lozinka = null)
    {
        var zip = Assert.Single(Directory.GetFiles(odrediste, "*.zip"));
        var cilj = Folder("raspakovano");
        // A null password extracts an unencrypted ZIP.
        new FastZip { Password = lozinka }.ExtractZip(zip, cilj, null);
        return cilj;
    }

    /// <summary>
    /// Returns the first column of each row as a string. Pooling is off so the file is released at
    /// once.
    /// </summary>
    protected static List<string> Redovi(string sqliteFajl, string upit)
    {
        using var c = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={sqliteFajl};Pooling=False");
        c.Open();
        using var k = c.CreateCommand();
        k.CommandText = upit;
        using var r = k.ExecuteReader();
        var l = new List<string>();
        while (r.Read()) l.Add(Convert.ToString(r.GetValue(0)));
        return l;
    }

    /// <summary>
    /// Creates the parent folder first. naredbe may hold several statements.
    /// </summary>
    protected static void Sql(string sqliteFajl, string naredbe)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(sqliteFajl)!);
        using var c = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={sqliteFajl};Pooling=False");
        c.Open();
        using var k = c.CreateCommand();
        k.CommandText = naredbe;
        k.ExecuteNonQuery();
    }

    /// <summary>Stand-in SQL Server instanca: eSERP Settings (dbo.Firme), dvije firme, arhiva i jedna ostala baza.</summary>
    protected static string Instanca()
    {
        var ime = "INST" + Guid.NewGuid().ToString("N").Substring(0, 6);
        var folder = Path.Combine(Korijen, "sqlserver", ime);
        // Firme has three rows: one Baza with a trailing space, one with a NULL prefix, and one
        // (Nema2024) whose database file is never created.
        Sql(Path.Combine(folder, "Settings.mdf"), """
            CREATE TABLE Firme(Baza TEXT, BazaPrefix TEXT, BazaGodina INT, Firma1 TEXT, Opis TEXT);
            INSERT INTO Firme VALUES ('FirmaA2026 ', 'FA', 2026, 'Firma A', ''), ('FirmaB2025', NULL, 2025, '', 'Firma B'), ('Nema2024', 'NM', 2024, 'Nema', '');
            """);
        foreach (var b in new[] { "FirmaA2026", "FirmaB2025", "FA_Arhiva", "Ostala" })
            Sql(Path.Combine(folder, b + ".mdf"), $"CREATE TABLE Podaci(Ime TEXT); INSERT INTO Podaci VALUES ('{b}');");
        return ime;
    }
}
