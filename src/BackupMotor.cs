/*
 * Runs one backup job from start to end. It checks the destinations and the ZIP password, then
 * gathers the sources into a new temp working folder according to the job's source kind: a file
 * and folder copy, an SQLite online backup, mysqldump or SQL Server BACKUP DATABASE. It zips that
 * folder, with AES-256 when a password is set, copies the ZIP to each destination and prunes older
 * ZIPs there. Failures of single sources or destinations go into one shared error list and do not
 * stop the run, so partial results are saved but the run still reports failure. Every outcome
 * passes through Kraj, and the working folder and ZIP are removed in finally.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;

namespace EsBackup;

/// <summary>Ishod jednog pokretanja zadatka; Poruka je kratka rečenica za korisnika.</summary>
public sealed record Rezultat(bool Uspjeh, string Poruka);

/// <summary>Jedno pokretanje zadatka: izvori u radni folder → ZIP → odredišta → brisanje starih backupa.</summary>
public sealed class BackupMotor(Action<string>? napredak = null)
{
    /// <summary>
    /// Used both to build ZIP names and to parse them back in Ocisti, so changing it stops old
    /// backups from being recognised. The resolution is seconds, so two runs of one job within the
    /// same second get the same name, and File.Copy with overwrite replaces the earlier copy.
    /// </summary>
    private const string FormatVremena = "yyyy-MM-dd_HH-mm-ss";

    public async Task<Rezultat> PokreniAsync(Zadatak z)
    {
        // Checked before the working folder exists, so a job with no destinations leaves nothing
        // behind.
        var odredista = Zadatak.Redovi(z.Odredista).ToList();
        if (odredista.Count == 0)
        {
            return Kraj(z, false, "Nije upisano nijedno odredište (polje „Odredišta“).");
        }
        // A non-empty ZipLozinkaZ with an empty ZipLozinka stops the run before any work. The job
        // never falls back to writing an unencrypted ZIP.
        if (z.ZipLozinkaZ.Length > 0 && z.ZipLozinka.Length == 0)
        {
            return Kraj(z, false, "Lozinka ZIP-a se ne može otključati na ovom nalogu — upišite je ponovo (polje „Lozinka ZIP-a“).");
        }
        // A GUID makes the folder unique per run. The ZIP is written as the sibling rad + ".zip",
        // so it is never inside the folder being zipped.
        var rad = Path.Combine(Path.GetTempPath(), "esBackup_" + Guid.NewGuid().ToString("N"));
        var greske = new List<string>();
        try
        {
            Directory.CreateDirectory(rad);
            Pisi($"[{z.Naziv}] Backup počinje ({z.Vrsta}).");
            // The default arm covers SqlServer and any other enum value. A non-null result means
            // the job has nothing configured to back up. Exceptions thrown by the helpers end the
            // run through the catch below.
            var nemaIzvora = z.Vrsta switch
            {
                VrstaIzvora.FolderiIFajlovi => Folderi(z, rad, greske),
                VrstaIzvora.SQLite => Sqlite(z, rad, greske),
                VrstaIzvora.MySQL => await MySqlAsync(z, rad, greske),
                _ => await SqlServerAsync(z, rad, greske),
            };
            if (nemaIzvora != null)
            {
                return Kraj(z, false, nemaIzvora);
            }
            // Reached when every source failed, for example all paths missing. The collected
            // errors become the message and no ZIP is made.
            if (!Directory.EnumerateFileSystemEntries(rad).Any())
            {
                return Kraj(z, false, "Ništa nije sačuvano: " + string.Join("; ", greske));
            }

            // Example: job "Dokumenti: firma" run at 14:03:00 gives "Dokumenti_
            // firma_yyyy-MM-dd_14-03-00.zip", with ':' replaced by Sigurno.
            var ime = $"{Sigurno(z.Naziv)}_{DateTime.Now.ToString(FormatVremena, CultureInfo.InvariantCulture)}.zip";
            var zip = rad + ".zip";
            // Keeps empty source folders in the archive. The password and AES-256 are set before
            // CreateZip so that every entry is encrypted.
            var fz = new FastZip { CreateEmptyDirectories = true };
            if (z.ZipLozinka.Length > 0)
            {
                fz.Password = z.ZipLozinka;
                fz.EntryEncryptionMethod = ZipEncryptionMethod.AES256;
            }
            // Recursive with no file filter. Entry names are relative to rad, so each source
            // appears under the name Cilj gave it.
            fz.CreateZip(zip, rad, true, null);
            var velicina = new FileInfo(zip).Length;
            Pisi($"[{z.Naziv}] ZIP {ime} ({Velicina(velicina)}).");

            var uspjelo = 0;
            // Each destination is handled on its own, and a failure is recorded while the loop
            // goes on. Pruning runs only after a successful copy. It sits in the same try, so a
            // pruning error is reported as an error for that destination even though uspjelo was
            // already counted.
            foreach (var o in odredista)
            {
                try
                {
                    // Creates missing nested folders. It throws when the path is an existing file,
                    // which the tests use as a failing destination.
                    Directory.CreateDirectory(o);
                    File.Copy(zip, Path.Combine(o, ime), true);
                    uspjelo++;
                    Pisi($"[{z.Naziv}] Kopirano u {o}.");
                    Ocisti(z, o);
                }
                catch (Exception ex)
                {
                    greske.Add($"odredište {o}: {ex.Message}");
                }
            }
            var poruka = $"Sačuvano {ime} ({Velicina(velicina)}) na {uspjelo} od {odredista.Count} odredišta.";
            // Success needs both no errors at all and at least one copy. Example: 1 of 2
            // destinations copied gives false and "na 1 od 2" followed by the errors.
            return Kraj(z, greske.Count == 0 && uspjelo > 0, greske.Count == 0 ? poruka : poruka + " Greške: " + string.Join("; ", greske));
        }
        catch (Exception ex)
        {
            // Unhandled failures, such as a mysqldump that cannot be found, a failed SQL
            // connection or a failed ZIP creation, become a failed result carrying the exception
            // message.
            return Kraj(z, false, ex.Message);
        }
        finally
        {
            // Cleanup is best effort. Its errors are swallowed so they never replace the result
            // already returned.
            try
            {
                File.Delete(rad + ".zip");
                Directory.Delete(rad, true);
            }
            catch
            {
            }
        }
    }

    private Rezultat Kraj(Zadatak z, bool uspjeh, string poruka)
    {
        // Every result is logged with a check mark or "✖ GREŠKA:" before it is returned to the
        // caller.
        Pisi($"[{z.Naziv}] {(uspjeh ? "✔" : "✖ GREŠKA:")} {poruka}");
        return new Rezultat(uspjeh, poruka);
    }

    private void Pisi(string poruka)
    {
        // Writes to the log first, then to the optional progress callback from the primary
        // constructor.
        Dnevnik.Upisi(poruka);
        napredak?.Invoke(poruka);
    }

    /// <summary>
    /// Below 1 MiB the size is shown in KB, otherwise in MB. Example: 1536 bytes gives "1.5 KB" and
    /// 3145728 gives "3 MB", with the decimal separator taken from the current culture.
    /// </summary>
    private static string Velicina(long b) => b < 1024 * 1024 ? $"{b / 1024.0:0.#} KB" : $"{b / 1024.0 / 1024.0:0.#} MB";

    /// <summary>Naziv koji smije biti ime fajla ili foldera.</summary>
    public static string Sigurno(string naziv)
    {
        // Replaces control characters and characters forbidden in Windows file names with '_',
        // then trims whitespace and trailing dots. Example: "Dokumenti: firma" becomes "Dokumenti_
        // firma", and "/tmp/x/Racuni" becomes "_tmp_x_Racuni". If nothing is left, the result is
        // "backup".
        var s = new string(naziv.Select(c => c < 32 || "\\/:*?\"<>|".Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return s.Length == 0 ? "backup" : s;
    }

    /// <summary>Da li je SQL Server na ovom računaru (., (local), localhost, 127.0.0.1 ili ime računara).</summary>
    public static bool JeLokalniServer(string server)
    {
        var host = server.Split('\\', ',')[0].Trim();
        return host is "." or "127.0.0.1" || host.Equals("(local)", StringComparison.OrdinalIgnoreCase)
            || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Zadnja 3 backupa ostaju uvijek; stariji od CuvajDana i oni preko ZadrzatiKopija se brišu.</summary>
    private void Ocisti(Zadatak z, string odrediste)
    {
        // Matches only this job's ZIPs, meaning the escaped sanitized name, "_" and a full
        // timestamp. "Kasa_2_…" does not match for job "Kasa" because four digits must follow
        // "Kasa_".
        var obrazac = new Regex("^" + Regex.Escape(Sigurno(z.Naziv)) + @"_(\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d)\.zip$", RegexOptions.IgnoreCase);
        // Ordered newest first by the timestamp in the name, not by file dates.
        var backupi = Directory.GetFiles(odrediste, "*.zip")
            .Select(f => (Fajl: f, M: obrazac.Match(Path.GetFileName(f))))
            .Where(x => x.M.Success)
            .Select(x => (x.Fajl, Kad: DateTime.ParseExact(x.M.Groups[1].Value, FormatVremena, CultureInfo.InvariantCulture)))
            .OrderByDescending(x => x.Kad)
            .ToList();
        // Starts at index 3, so the three newest are never deleted. Example with CuvajDana 30 and
        // ZIPs aged 0, 10, 40, 50, 60 and 70 days: indexes 3 to 5 (50, 60 and 70 days) go, and 40
        // days stays. With ZadrzatiKopija 1 the limit is Math.Max(3, 1) = 3.
        for (var i = 3; i < backupi.Count; i++)
        {
            if ((z.CuvajDana > 0 && backupi[i].Kad < DateTime.Now.AddDays(-z.CuvajDana)) || (z.ZadrzatiKopija > 0 && i >= Math.Max(3, z.ZadrzatiKopija)))
            {
                File.Delete(backupi[i].Fajl);
                Pisi($"[{z.Naziv}] Obrisan stari backup {backupi[i].Fajl}.");
            }
        }
    }

    /// <summary>Mjesto izvora u radnom folderu: njegovo ime, a cijela putanja kao ime ako je to prazno ili već zauzeto.</summary>
    private static string Cilj(string rad, string izvor)
    {
        // Uses the last path segment after trailing separators are trimmed, so ".../izvor/Racuni"
        // gives rad/Racuni. If that segment is empty, such as for a drive root, or the name is
        // already taken by an earlier source, the sanitized full path is used instead.
        var cilj = Path.Combine(rad, Path.GetFileName(izvor.TrimEnd('\\', '/')));
        return cilj != rad && !File.Exists(cilj) && !Directory.Exists(cilj) ? cilj : Path.Combine(rad, Sigurno(izvor));
    }

    private static string? Folderi(Zadatak z, string rad, List<string> greske)
    {
        // Folderi copies files and folders into the working folder. It returns a message only when
        // no paths are configured; per-path problems go into greske.
        var putanje = Zadatak.Redovi(z.Putanje).ToList();
        if (putanje.Count == 0)
        {
            return "Nije upisan nijedan izvor (polje „Folderi i fajlovi“).";
        }
        // Each line is a wildcard matched against the whole name, case-insensitive: '*' is any run
        // of characters and '?' is one character. Example: "*.tmp" matches "privremeno.tmp".
        var maske = Zadatak.Redovi(z.Iskljuci)
            .Select(m => new Regex("^" + Regex.Escape(m).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase))
            .ToList();
        // Applied only to entries found while walking folders, never to the top-level paths
        // themselves.
        bool iskljucen(string put) => maske.Any(m => m.IsMatch(Path.GetFileName(put)));

        void kopiraj(string izvor, string cilj)
        {
            // Anything that is not a directory is copied by reading its content, so a symbolic
            // link is followed. A dangling link fails at open and is recorded for that file only.
            // Opening the source first means a failed read leaves no empty target file behind.
            if (!Directory.Exists(izvor))
            {
                try
                {
                    // sadržaj, ne link: otvara se izvor pa tek onda pravi kopija
                    using var iz = File.OpenRead(izvor);
                    using var u = File.Create(cilj);
                    iz.CopyTo(u);
                }
                catch (Exception ex)
                {
                    greske.Add($"{izvor}: {ex.Message}");
                }
                return;
            }
            Directory.CreateDirectory(cilj);
            // Errors while listing a directory are not caught here. They reach the catch at the
            // top-level loop and drop the rest of that source.
            foreach (var d in Directory.EnumerateFileSystemEntries(izvor).Where(d => !iskljucen(d)))
            {
                kopiraj(d, Path.Combine(cilj, Path.GetFileName(d)));
            }
        }

        foreach (var p in putanje)
        {
            // A missing path is recorded as "ne postoji: …" and the remaining paths are still
            // copied.
            if (!File.Exists(p) && !Directory.Exists(p))
            {
                greske.Add("ne postoji: " + p);
                continue;
            }
            try
            {
                kopiraj(p, Cilj(rad, p));
            }
            catch (Exception ex)
            {
                greske.Add($"{p}: {ex.Message}");
            }
        }
        // Returns null even when every path failed. PokreniAsync detects the empty working folder.
        return null;
    }

    /// <summary>
    /// Sqlite copies each database with SQLite's online backup from a read-only connection into a
    /// new file in the working folder. Pooling is off so no pooled handle keeps the files open when
    /// the folder is deleted.
    /// </summary>
    private static string? Sqlite(Zadatak z, string rad, List<string> greske)
    {
        var fajlovi = Zadatak.Redovi(z.SqliteFajlovi).ToList();
        if (fajlovi.Count == 0)
        {
            return "Nije upisana nijedna baza (polje „SQLite baze“).";
        }
        foreach (var f in fajlovi)
        {
            if (!File.Exists(f))
            {
                greske.Add("ne postoji: " + f);
                continue;
            }
            try
            {
                // online backup: siguran i dok program koji koristi bazu radi
                using var izvor = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = f, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
                using var cilj = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Cilj(rad, f), Pooling = false }.ToString());
                izvor.Open();
                izvor.BackupDatabase(cilj);
            }
            catch (Exception ex)
            {
                greske.Add($"{f}: {ex.Message}");
            }
        }
        return null;
    }

    private async Task<string?> MySqlAsync(Zadatak z, string rad, List<string> greske)
    {
        // With no path set, it searches MySQL* and MariaDB* folders under both Program Files
        // folders for a mysqldump.exe inside a "bin" folder and takes the last one in descending
        // string order. Distinct removes a duplicate when both special folders are the same path.
        // Nothing found throws, which fails the whole run.
        var dump = z.MysqldumpPutanja.Trim();
        if (dump.Length == 0)
        {
            dump = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
                .Select(Environment.GetFolderPath).Where(Directory.Exists).Distinct()
                .SelectMany(pf => Directory.GetDirectories(pf, "MySQL*").Concat(Directory.GetDirectories(pf, "MariaDB*")))
                .SelectMany(d => Directory.GetFiles(d, "mysqldump.exe", SearchOption.AllDirectories))
                .Where(f => Path.GetFileName(Path.GetDirectoryName(f)!).Equals("bin", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f).FirstOrDefault() ?? throw new FileNotFoundException("mysqldump.exe nije pronađen u Program Files — upišite „Putanja do mysqldump.exe“.");
        }
        else if (!File.Exists(dump))
        {
            throw new FileNotFoundException("mysqldump ne postoji: " + dump);
        }

        var baze = Zadatak.Redovi(z.MySqlBaze).ToList();
        // With an empty database list, one "sve_baze.sql" file is made with --all-databases.
        // Otherwise there is one file per database, named through Sigurno, with the database name
        // quoted in the arguments.
        foreach (var (fajl, cilj) in baze.Count == 0 ? [("sve_baze.sql", "--all-databases")] : baze.Select(b => (Sigurno(b) + ".sql", "--databases \"" + b + "\"")))
        {
            // --single-transaction dumps from one consistent transaction, and --routines and
            // --events include stored routines and scheduled events. --result-file writes the dump
            // straight into the working folder.
            var si = new ProcessStartInfo(dump,
                $"--host=\"{z.MySqlHost}\" --port={z.MySqlPort} --user=\"{z.MySqlKorisnik}\" --single-transaction --routines --events " +
                $"--result-file=\"{Path.Combine(rad, fajl)}\" {cilj}")
            {
                UseShellExecute = false, RedirectStandardError = true, CreateNoWindow = true,
            };
            si.EnvironmentVariables["MYSQL_PWD"] = z.MySqlLozinka; // lozinka nikad na komandnoj liniji
            Pisi($"[{z.Naziv}] mysqldump → {fajl}");
            using var p = Process.Start(si)!;
            // Standard error is read to its end before WaitForExit, so a full error pipe cannot
            // block the child process. Standard output is not redirected.
            var greska = await p.StandardError.ReadToEndAsync();
            p.WaitForExit();
            // On a non-zero exit the partial dump is deleted, so it is neither zipped nor counted
            // as saved content. The stderr text is recorded.
            if (p.ExitCode != 0)
            {
                File.Delete(Path.Combine(rad, fajl));
                greske.Add($"mysqldump ({fajl}): {greska.Trim()}");
            }
        }
        return null;
    }

    /// <summary>
    /// SqlServerAsync connects to master using either the settings from Detekcija.Eserp or the
    /// job's own fields, backs up each database to a file on the server and then brings that file
    /// into the working folder.
    /// </summary>
    private async Task<string?> SqlServerAsync(Zadatak z, string rad, List<string> greske)
    {
        string server, conn;
        List<string> baze;
        if (z.KoristiEserpPostavke)
        {
            var ve = Detekcija.Eserp() ?? throw new InvalidOperationException("eSERP postavke nisu pronađene na ovom računaru.");
            server = ve.Server;
            conn = Detekcija.ConnString(ve.Server, ve.Windows, ve.Korisnik, ve.Lozinka, "master");
            // SveEserpBaze takes the database list from Detekcija.EserpBazeAsync using the
            // settings database. Otherwise the job's Baze lines are used.
            baze = z.SveEserpBaze ? await Detekcija.EserpBazeAsync(conn, ve.SettingsBaza) : Zadatak.Redovi(z.Baze).ToList();
        }
        else
        {
            server = z.Server;
            conn = Detekcija.ConnString(z.Server, z.WindowsPrijava, z.Korisnik, z.Lozinka, "master");
            baze = Zadatak.Redovi(z.Baze).ToList();
        }
        if (baze.Count == 0)
        {
            return "Nije odabrana nijedna baza (polje „Baze“ ili „Sve eSERP baze“).";
        }

        await using var cn = new SqlConnection(conn);
        await cn.OpenAsync();
        string folder;
        bool sysadmin;
        // One round trip returns the instance's default backup folder and whether this login is in
        // the sysadmin role.
        await using (var c = new SqlCommand("SELECT CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS nvarchar(4000)), IS_SRVROLEMEMBER('sysadmin')", cn))
        await using (var r = await c.ExecuteReaderAsync())
        {
            await r.ReadAsync();
            // PrivremeniFolderNaServeru overrides the server default. If both are missing, folder
            // is empty and naServeru is just the file name.
            folder = z.PrivremeniFolderNaServeru.Trim() is { Length: > 0 } f ? f : r.IsDBNull(0) ? "" : r.GetString(0);
            sysadmin = !r.IsDBNull(1) && Convert.ToInt32(r.GetValue(1)) == 1;
        }
        var lokalan = JeLokalniServer(server);
        var unc = z.DijeljeniFolderUnc.Trim();
        // There are three ways to fetch the .bak: read it from the local disk, copy it from a UNC
        // share, or read it over the connection with OPENROWSET, which the code allows only for
        // sysadmin. If none applies, the run stops before any backup is made.
        if (!lokalan && !sysadmin && unc.Length == 0)
        {
            return "Server je na drugom računaru, a prijava NEMA sysadmin pravo — upišite „Dijeljeni folder (UNC)“ ili koristite sa prijavu.";
        }

        foreach (var baza in baze)
        {
            try
            {
                // The server-side file name is fixed per database, and INIT overwrites it on each
                // run. COPY_ONLY keeps the backup out of the server's normal backup sequence.
                var ime = $"esBackup_{Sigurno(baza)}.bak";
                var naServeru = Path.Combine(folder, ime);
                var cilj = Path.Combine(rad, Sigurno(baza) + ".bak");
                Pisi($"[{z.Naziv}] BACKUP DATABASE {baza}");
                // The database name is bracket-quoted with ']' doubled, and the path literal has
                // ''' doubled. A CommandTimeout of 0 means no time limit for large databases.
                await using (var c = new SqlCommand($"BACKUP DATABASE [{baza.Replace("]", "]]")}] TO DISK = N'{naServeru.Replace("'", "''")}' WITH COPY_ONLY, INIT", cn) { CommandTimeout = 0 })
                {
                    await c.ExecuteNonQueryAsync();
                }
                if (lokalan || unc.Length > 0)
                {
                    // .bak je na ovom disku ili u dijeljenom folderu servera
                    var put = lokalan ? naServeru : Path.Combine(unc, ime);
                    File.Copy(put, cilj, true);
                    File.Delete(put);
                }
                else
                {
                    // Reads the whole .bak as one BLOB through OPENROWSET BULK. SequentialAccess
                    // and GetStream stream it to disk instead of buffering it in memory. This
                    // branch leaves the file in the server folder, where the next run's INIT
                    // overwrites it.
                    await using var c = new SqlCommand($"SELECT BulkColumn FROM OPENROWSET(BULK N'{naServeru.Replace("'", "''")}', SINGLE_BLOB) AS f", cn) { CommandTimeout = 0 };
                    await using var r = await c.ExecuteReaderAsync(CommandBehavior.SequentialAccess);
                    await r.ReadAsync();
                    using var izlaz = File.Create(cilj);
                    await r.GetStream(0).CopyToAsync(izlaz);
                }
            }
            catch (Exception ex)
            {
                // A failing database, for example "NePostoji: Database 'NePostoji' does not
                // exist", is recorded and the other databases are still backed up.
                greske.Add($"{baza}: {ex.Message}");
            }
        }
        return null;
    }
}
