/*
 * Finds backup sources on this computer without manual input and turns them into suggested backup
 * tasks. The registry settings give a SQL Server connection record, and ConnString turns that into
 * a connection string. Two queries then read the company table from the settings database and
 * match it against the online user databases in sys.databases. Separate probes find a
 * point-of-sale SQLite file, cloud sync folders and a default destination folder. PredloziZadatke
 * combines the registry and SQLite probes with the destination to build task templates, and it
 * skips any source that an existing task already covers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace EsBackup;

/// <summary>
/// Pronalaženje izvora bez ručnog unosa: eSERP preko registra, baze na SQL Serveru, KasaPOS,
/// cloud-mape na Windowsu i predloženo odredište. Rezultat su prijedlozi zadataka.
/// </summary>
public static class Detekcija
{
    /// <summary>
    /// Connection details read from the registry. When Windows is true, ConnString uses integrated
    /// authentication and ignores Korisnik and Lozinka.
    /// </summary>
    public sealed record EserpVeza(string Server, string SettingsBaza, bool Windows,
                                   string Korisnik, string Lozinka);

    /// <summary>
    /// Registarski ključ eSERP-a u CurrentUser, pa "Finans" kao rezerva.
    /// </summary>
    public static EserpVeza Eserp()
    {
        // The first key path whose Lokacija value is non-blank wins. The second path is read only
        // if the first key is missing or has no server.
        foreach (var putanja in new[] { @"Software\Elsoftdoo\eSERP\Server", @"Software\Elsoftdoo\Finans\Server" })
        {
            using var k = Registry.CurrentUser.OpenSubKey(putanja);
            string server = k?.GetValue("Lokacija")?.ToString()?.Trim();
            if (k == null || string.IsNullOrWhiteSpace(server)) continue;
            // This local helper returns the first non-empty trimmed value among the given value
            // names, or an empty string. For example, if Korisnik is missing and SqlUser holds a
            // value, that value is used.
            string procitaj(params string[] imena) => imena
                .Select(n => k.GetValue(n)?.ToString()?.Trim()).FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "";
            string korisnik = procitaj("Korisnik", "SqlUser", "sa");
            string lozinka = procitaj("Sifra", "SqlPassword", "dba05");
            // IntegratedSecurity=1 ili nema sql korisnika → Windows autentifikacija.
            bool windows = k.GetValue("IntegratedSecurity") is { } iv
                ? Convert.ToInt32(iv) == 1 : string.IsNullOrWhiteSpace(korisnik);
            // A blank or missing SettingsBaza value falls back to the name Settings.
            string sb = procitaj("SettingsBaza"); if (sb == "") sb = "Settings";
            return new EserpVeza(server, sb, windows, korisnik, lozinka);
        }
        // Null means neither key gave a server, and PredloziZadatke then suggests no SQL Server
        // task.
        return null;
    }

    /// <summary>
    /// Builds a connection string with mandatory encryption and a 20-second connect timeout. The
    /// database defaults to master, so callers can query sys.databases and reach other databases
    /// through three-part names.
    /// </summary>
    public static string ConnString(string server, bool windows, string korisnik, string lozinka, string baza = "master")
    {
        var b = new SqlConnectionStringBuilder
        {
            DataSource = server, InitialCatalog = baza, TrustServerCertificate = true,
            Encrypt = SqlConnectionEncryptOption.Mandatory, ConnectTimeout = 20, ApplicationName = "esBackup",
        };
        // When windows is set, no user name or password is written into the connection string at
        // all.
        if (windows) b.IntegratedSecurity = true; else { b.UserID = korisnik; b.Password = lozinka; }
        return b.ConnectionString;
    }

    /// <summary>
    /// Baze eSERP-a: Settings baza, baze firmi iz dbo.Firme i arhivske baze po njihovim prefiksima,
    /// ograničeno na baze koje su ONLINE.
    /// </summary>
    public static async Task<List<string>> EserpBazeAsync(string connMaster, string settingsBaza,
                                                          CancellationToken ct = default)
    {
        // The settings database is always the first candidate, so it is kept even when the company
        // table cannot be read, as long as it is online.
        var trazene = new List<string> { settingsBaza };
        var prefiksi = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var cn = new SqlConnection(connMaster);
        await cn.OpenAsync(ct);
        try
        {
            // Closing brackets in the database name are doubled so that the name stays inside one
            // bracketed identifier.
            await using var c = new SqlCommand(
                $"SELECT RTRIM(Baza), RTRIM(ISNULL(BazaPrefix,'')) FROM [{settingsBaza.Replace("]", "]]")}].dbo.Firme", cn);
            await using var r = await c.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                if (!r.IsDBNull(0) && r.GetString(0).Length > 0) trazene.Add(r.GetString(0));
                if (!r.IsDBNull(1) && r.GetString(1).Length > 0) prefiksi.Add(r.GetString(1));
            }
        }
        catch (SqlException ex)
        {
            // A failed read of the company table is logged and the method carries on. Only the
            // settings database and any names read before the error stay as candidates.
            Dnevnik.Upisi($"Lista eSERP firmi nije pročitana ({settingsBaza}): {ex.Message}");
        }
        // Each distinct prefix adds one archive candidate; for example, prefix ABC gives
        // ABC_Arhiva.
        foreach (var p in prefiksi) trazene.Add(p + "_Arhiva");

        var online = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // database_id>4 leaves out the system databases master, tempdb, model and msdb.
        await using (var c = new SqlCommand("SELECT name FROM sys.databases WHERE state_desc='ONLINE' AND database_id>4", cn))
        await using (var r = await c.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct)) online.Add(r.GetString(0));
        // Candidates keep their order: the settings database, then company databases in table
        // order, then archives. Names that are not online are dropped, and case-insensitive
        // duplicates are removed.
        return trazene.Where(online.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Sve korisničke ONLINE baze na instanci s opisom; eSERP baze su opisane prema listi firmi
    /// iz Settings baze, ostale ostaju bez opisa.
    /// </summary>
    public static async Task<List<(string Baza, string Opis)>> SveBazeSOpisomAsync(
        string connMaster, string settingsBaza, CancellationToken ct = default)
    {
        // Maps a database name to its label. The comparison ignores case, so labels match
        // sys.databases names whatever their casing.
        var opisi = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        await using var cn = new SqlConnection(connMaster);
        await cn.OpenAsync(ct);
        if (!string.IsNullOrWhiteSpace(settingsBaza))
        {
            opisi[settingsBaza] = "eSERP — postavke, korisnici i lista firmi (Settings)";
            try
            {
                // Reads the database name, prefix, year and a label text, using Firma1 when it is
                // non-empty and Opis otherwise.
                await using var c = new SqlCommand(
                    $"SELECT RTRIM(Baza), RTRIM(ISNULL(BazaPrefix,'')), ISNULL(BazaGodina,0), RTRIM(ISNULL(NULLIF(Firma1,''),ISNULL(Opis,'')))\n" +
                    $"FROM [{settingsBaza.Replace("]", "]]")}].dbo.Firme", cn);
                await using var r = await c.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct))
                {
                    string baza = r.IsDBNull(0) ? "" : r.GetString(0);
                    if (baza == "") continue;
                    string fir = r.IsDBNull(3) ? "" : r.GetString(3);
                    // The label joins the company text and the year; the year is 0 when BazaGodina
                    // is null.
                    opisi[baza] = $"eSERP — {fir} {Convert.ToInt32(r.GetValue(2))}".Trim();
                    string pref = r.IsDBNull(1) ? "" : r.GetString(1);
                    // TryAdd keeps the first archive label when several companies share one
                    // prefix.
                    if (pref != "") opisi.TryAdd(pref + "_Arhiva", "eSERP — arhiva priloga (" + fir + ")");
                }
            }
            catch { }
        }
        var lista = new List<(string Baza, string Opis)>();
        await using (var c = new SqlCommand(
            "SELECT name FROM sys.databases WHERE state_desc='ONLINE' AND database_id>4 ORDER BY name", cn))
        await using (var r = await c.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct))
            {
                string baza = r.GetString(0);
                // Databases without a label get an empty string, so the result lists every online
                // user database, sorted by name by the query.
                lista.Add((baza, opisi.TryGetValue(baza, out var o) ? o : ""));
            }
        return lista;
    }

    /// <summary>KasaPOS: putanja iz baza_lokacija.txt, inače kasa.db u mapi aplikacije.</summary>
    public static string KasaPos()
    {
        // Both lookups use the application's own folder under roaming application data.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KasaPOS");
        // The pointer file wins only if its trimmed content names an existing file. Any read error
        // falls through to the default file.
        try { string p = Path.Combine(dir, "baza_lokacija.txt"); if (File.Exists(p)) { string v = File.ReadAllText(p).Trim(); if (v.Length > 0 && File.Exists(v)) return v; } }
        catch { }
        string data = Path.Combine(dir, "kasa.db");
        // Null when neither the pointed-to file nor the default file exists.
        return File.Exists(data) ? data : null;
    }

    /// <summary>
    /// Cloud-mape na Windowsu: OneDrive, Dropbox (info.json), Google Drive (streaming
    /// slova). Sve <c>try</c>, da greška jednog izvora ne prekine ostale.
    /// </summary>
    public static List<(string Vrsta, string Mapa)> CloudFolderi()
    {
        // Each entry is a (kind, folder) pair.
        var r = new List<(string, string)>();
        try
        {
            // Several of these environment variables can point to the same folder; the exact-match
            // check adds it only once.
            foreach (var env in new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" })
            {
                string od = Environment.GetEnvironmentVariable(env);
                if (od is { Length: > 0 } && Directory.Exists(od) && !r.Any(x => x.Item2 == od))
                    r.Add(("OneDrive", od));
            }
        }
        catch { }
        try
        {
            string put = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Dropbox", "info.json");
            // Local application data is checked first, and roaming application data only if no
            // info.json is found there.
            if (!File.Exists(put)) put = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Dropbox", "info.json");
            if (File.Exists(put))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(put));
                // Each top-level object in info.json whose path property names an existing folder
                // is added, so several accounts give several entries.
                foreach (var v in doc.RootElement.EnumerateObject())
                    if (v.Value.TryGetProperty("path", out var p) && p.GetString() is { } mapa &&
                        Directory.Exists(mapa)) r.Add(("Dropbox", mapa));
            }
            string dd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Dropbox");
            // The Dropbox folder in the user profile is added only if info.json did not already
            // list it, compared without regard to case.
            if (Directory.Exists(dd) && !r.Any(x => x.Item2.Equals(dd, StringComparison.OrdinalIgnoreCase)))
                r.Add(("Dropbox", dd));
        }
        catch { }
        try
        {
            // Each ready drive's root is checked for every listed folder name, so one drive can
            // add more than one entry.
            foreach (var d in DriveInfo.GetDrives())
            {
                if (!d.IsReady) continue;
                foreach (var imeMape in new[] { "My Drive", "Moj disk", "Mein Ablage", "Meine Ablage" })
                {
                    string m = Path.Combine(d.RootDirectory.FullName, imeMape);
                    if (Directory.Exists(m)) r.Add(("Google Drive", m));
                }
            }
        }
        catch { }
        return r;
    }

    /// <summary>Predloženo odredište: D:\esBackup ako je D: fiksni disk, inače Dokumenti.</summary>
    public static string ZadanoOdrediste()
    {
        // D: is used only if it exists and is a fixed drive. A removable D:, a network D: or any
        // error falls back to Documents.
        try { if (Directory.Exists(@"D:\") && new DriveInfo("D").DriveType == DriveType.Fixed) return @"D:\esBackup"; }
        catch { }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "esBackup");
    }

    /// <summary>
    /// Predlošci prvih zadataka na osnovu onoga što računar ima: eSERP (ako postoji u registru
    /// i nema već zadatka s eSERP postavkama), pa KasaPOS (ako njegov fajl nije već u zadatku).
    /// </summary>
    public static List<Zadatak> PredloziZadatke(IEnumerable<Zadatak> postojeci)
    {
        var r = new List<Zadatak>();
        // Only new templates are returned. The input is enumerated once into a list, so both
        // checks read the same snapshot.
        var lista = postojeci.ToList();
        // One SQL Server template, using the registry settings and all of its databases, is
        // suggested unless an existing SQL Server task already uses the registry settings. It runs
        // at 14:00 and 23:00 and keeps 14 copies.
        if (Eserp() is { } ev &&
            !lista.Any(z => z.Vrsta == VrstaIzvora.SqlServer && z.KoristiEserpPostavke))
            r.Add(new Zadatak
            {
                Naziv = "eSERP baze", Vrsta = VrstaIzvora.SqlServer,
                KoristiEserpPostavke = true, SveEserpBaze = true, Server = ev.Server,
                Vremena = "14:00;23:00", Odredista = Path.Combine(ZadanoOdrediste(), "eSERP"),
                ZadrzatiKopija = 14,
            });
        // The SQLite template is skipped when any existing SQLite task lists the same file in
        // Zadatak.Redovi output, compared without regard to case.
        string kp = KasaPos();
        if (kp is not null && !lista.Any(z => z.Vrsta == VrstaIzvora.SQLite &&
                                              Zadatak.Redovi(z.SqliteFajlovi).Contains(kp, StringComparer.OrdinalIgnoreCase)))
            r.Add(new Zadatak
            {
                Naziv = "KasaPOS", Vrsta = VrstaIzvora.SQLite, SqliteFajlovi = kp,
                Vremena = "23:30", Odredista = Path.Combine(ZadanoOdrediste(), "KasaPOS"),
                ZadrzatiKopija = 30,
            });
        // The result is empty when nothing was found or every found source is already covered.
        return r;
    }
}
