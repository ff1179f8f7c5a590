/*
 * Tests the SQL Server source end to end against instances from Pomoc.Instanca. They cover a local
 * server through the program, a remote host through a UNC share or OPENROWSET with advice when
 * neither is possible, and registry settings with all listed databases. ImaBakove opens each
 * archived .bak with an SQLite query to check its content.
 */
namespace EsBackup.Tests;

public class SqlServerTests : Pomoc
{
    /// <summary>
    /// Defaults to two databases, and each call gets a new destination folder.
    /// </summary>
    static Zadatak SqlZadatak(string server, string korisnik, string baze = "FirmaA2026\nOstala") => new()
    {
        Naziv = "SQL", Vrsta = VrstaIzvora.SqlServer, Server = server, Korisnik = korisnik, Lozinka = "x", Baze = baze, Odredista = Folder("d"),
    };

    static void ImaBakove(Zadatak z, params string[] baze)
    {
        // The ZIP must hold exactly one .bak per expected database, each with its own data.
        // Settings is checked through Firme because it has no Podaci table.
        var raspakovano = Raspakuj(z.Odredista);
        Assert.Equal(baze.Select(b => b + ".bak").OrderBy(b => b), Directory.GetFiles(raspakovano).Select(Path.GetFileName).OrderBy(b => b));
        foreach (var b in baze) Assert.Equal([b], Redovi(Path.Combine(raspakovano, b + ".bak"), b == "Settings" ? "SELECT 'Settings' FROM Firme LIMIT 1" : "SELECT Ime FROM Podaci"));
    }

    [Fact]
    public void LokalniServerKrozSadaDajeBakZaSvakuBazu()
    {
        var ins = Instanca();
        var z = SqlZadatak(@".\" + ins, "korisnik");

        var (izlaz, zadaci) = Sada("SQL", z);

        Assert.True(izlaz == 0, zadaci[0].ZadnjaPoruka);
        ImaBakove(z, "FirmaA2026", "Ostala");
        // The instance's Backup folder must be empty, which shows the local branch deleted the
        // server-side .bak.
        Assert.Empty(Directory.GetFiles(Path.Combine(Korijen, "sqlserver", ins, "Backup"))); // .bak obrisan sa servera
    }

    [Fact]
    public async Task UdaljeniServerPrekoUncPrekoKonekcijeIliSavjet()
    {
        var ins = Instanca();
        // "drugiracunar" is not local and "korisnik" is not sysadmin, so the run must stop with
        // the UNC advice.
        var z = SqlZadatak(@"drugiracunar\" + ins, "korisnik");
        var r = await new BackupMotor().PokreniAsync(z);
        Assert.False(r.Uspjeh);
        Assert.Contains("„Dijeljeni folder (UNC)“", r.Poruka);

        z.DijeljeniFolderUnc = Path.Combine(Korijen, "sqlserver", ins, "Backup");
        r = await new BackupMotor().PokreniAsync(z);
        Assert.True(r.Uspjeh, r.Poruka);
        ImaBakove(z, "FirmaA2026", "Ostala");

        // The "sa" login passes the sysadmin check, so with no UNC the OPENROWSET branch is used.
        // The missing database is reported and FirmaB2025 is still saved.
        z = SqlZadatak(@"drugiracunar\" + ins, "sa", "FirmaB2025\nNePostoji");
        z.PrivremeniFolderNaServeru = Folder("privremeni");
        r = await new BackupMotor().PokreniAsync(z);
        Assert.False(r.Uspjeh);
        Assert.Contains("NePostoji: Database 'NePostoji' does not exist", r.Poruka);
        ImaBakove(z, "FirmaB2025");
    }

    [Fact]
    public async Task EserpPostavkeISveEserpBaze()
    {
        // The server and database list are empty, because everything comes from the registry. With
        // the key cleared, Detekcija's exception becomes the result message.
        var z = SqlZadatak("", "", "");
        z.KoristiEserpPostavke = z.SveEserpBaze = true;
        DetekcijaTests.ObrisiEserp();
        var r = await new BackupMotor().PokreniAsync(z);
        Assert.Equal((false, "eSERP postavke nisu pronađene na ovom računaru."), (r.Uspjeh, r.Poruka));

        // "(local)" counts as local, so each .bak is read from the server's folder directly.
        DetekcijaTests.EserpURegistru(@"(local)\" + Instanca(), "sa");
        try
        {
            r = await new BackupMotor().PokreniAsync(z);
            Assert.True(r.Uspjeh, r.Poruka);
            ImaBakove(z, "Settings", "FirmaA2026", "FirmaB2025", "FA_Arhiva");
        }
        finally
        {
            DetekcijaTests.ObrisiEserp();
        }
    }
}
