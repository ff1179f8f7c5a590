/*
 * Tests detection. They write the registry values that Detekcija reads and a location file next to
 * the settings folder, then check the suggested jobs and the credentials that were read. They also
 * list databases from an instance built by Pomoc.Instanca. The registry key is removed in finally
 * so other tests start without these settings.
 */
using Microsoft.Win32;

namespace EsBackup.Tests;

public class DetekcijaTests : Pomoc
{
    /// <summary>
    /// Creates or overwrites the key under HKCU. SqlServerTests also calls this. The password is
    /// fixed and the settings database is "Settings", matching Settings.mdf from Instanca.
    /// </summary>
    internal static void EserpURegistru(string server, string korisnik)
    {
        using var k = Registry.CurrentUser.CreateSubKey(@"Software\Elsoftdoo\eSERP\Server");
        k.SetValue("Lokacija", server);
        k.SetValue("Korisnik", korisnik);
        k.SetValue("Sifra", "lozinka");
        k.SetValue("SettingsBaza", "Settings");
    }

    /// <summary>
    /// Removes the whole vendor tree. Passing false means no exception when the key is absent.
    /// </summary>
    internal static void ObrisiEserp() => Registry.CurrentUser.DeleteSubKeyTree(@"Software\Elsoftdoo", false);

    [Fact]
    public void PredloziZadatkeZaEserpIKasaPos()
    {
        var kasa = Path.Combine(Folder("kasa"), "kasa.db");
        File.WriteAllText(kasa, "");
        Directory.CreateDirectory(Path.Combine(Postavke.Folder, "..", "KasaPOS"));
        // The location file lists the empty kasa.db with a trailing newline. The file sits in a
        // folder next to Postavke.Folder.
        File.WriteAllText(Path.Combine(Postavke.Folder, "..", "KasaPOS", "baza_lokacija.txt"), kasa + "\n");
        EserpURegistru(@"SRV01\ESERP", "sa");
        try
        {
            var p = Detekcija.PredloziZadatke([]);
            // An empty existing list gives two suggestions: an SQL Server job over all databases
            // keeping 14 copies, and an SQLite job for the listed file keeping 30 copies.
            Assert.Equal(2, p.Count);
            Assert.Equal((VrstaIzvora.SqlServer, true, true, @"SRV01\ESERP", 14), (p[0].Vrsta, p[0].KoristiEserpPostavke, p[0].SveEserpBaze, p[0].Server, p[0].ZadrzatiKopija));
            Assert.Equal((VrstaIzvora.SQLite, kasa, 30), (p[1].Vrsta, p[1].SqliteFajlovi, p[1].ZadrzatiKopija));
            Assert.Equal(("sa", "lozinka", false), (Detekcija.Eserp().Korisnik, Detekcija.Eserp().Lozinka, Detekcija.Eserp().Windows));
            // Passing the suggestions back yields none, so existing jobs are never suggested
            // twice.
            Assert.Empty(Detekcija.PredloziZadatke(p));
        }
        finally
        {
            ObrisiEserp();
            File.Delete(Path.Combine(Postavke.Folder, "..", "KasaPOS", "baza_lokacija.txt"));
        }
    }

    [Fact]
    public async Task EserpBazeISveBazeSOpisomSaInstance()
    {
        var conn = Detekcija.ConnString(@".\" + Instanca(), false, "sa", "x");

        // The expected list has the settings database first, then the entries from Firme, where
        // 'FirmaA2026 ' with a trailing space still matches, then the archive. Nema2024 is listed
        // in Firme but has no database file and is not expected.
        Assert.Equal(["Settings", "FirmaA2026", "FirmaB2025", "FA_Arhiva"], await Detekcija.EserpBazeAsync(conn, "Settings"));
        Assert.Equal(["Ostala"], await Detekcija.EserpBazeAsync(conn, "Ostala")); // bez dbo.Firme: samo ta baza
        Assert.Equal(
            [("FA_Arhiva", "eSERP — arhiva priloga (Firma A)"), ("FirmaA2026", "eSERP — Firma A 2026"), ("FirmaB2025", "eSERP — Firma B 2025"),
             ("Ostala", ""), ("Settings", "eSERP — postavke, korisnici i lista firmi (Settings)")],
            await Detekcija.SveBazeSOpisomAsync(conn, "Settings"));
        // A non-existent instance must surface as SqlException rather than an empty list.
        await Assert.ThrowsAsync<Microsoft.Data.SqlClient.SqlException>(() => Detekcija.EserpBazeAsync(Detekcija.ConnString(@".\NEMA", true, "", ""), "Settings"));
    }
}
