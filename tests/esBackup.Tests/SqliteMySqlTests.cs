/*
 * Tests for the backup engine against SQLite files and a live MariaDB server. Each test builds a
 * task, runs it either directly through BackupMotor or through Sada, then unpacks the archive
 * written to the destination folder and checks its contents or the error message. The MySQL tests
 * need the server account named below.
 */
namespace EsBackup.Tests;

public class SqliteMySqlTests : Pomoc
{
    // korisnik koji .ci/run napravi na pokrenutom MariaDB serveru
    const string Korisnik = "esbackup", Lozinka = "esb-lozinka";

    /// <summary>
    /// Runs the mysql client through sh, with the password passed in the MYSQL_PWD environment
    /// variable. The -N flag drops column headers, so results compare as bare text. A nonzero exit
    /// code fails the test with the client's error output.
    /// </summary>
    static string MySql(string sql, string? baza = null)
    {
        var r = Komanda("sh", $"-c \"MYSQL_PWD={Lozinka} mysql -u{Korisnik} -N {baza}\"", sql);
        Assert.True(r.Izlaz == 0, r.Greska);
        return r.Izlazni.Trim();
    }

    [Fact]
    public async Task SqliteBazeSeKopirajuOnlineIDokIhDrugiPise()
    {
        var (a, b) = (Path.Combine(Folder("a"), "kasa.db"), Path.Combine(Folder("b"), "skladiste.db"));
        Sql(a, "CREATE TABLE Racun(Broj INT); INSERT INTO Racun VALUES (1), (2);");
        Sql(b, "CREATE TABLE Artikal(Naziv TEXT); INSERT INTO Artikal VALUES ('hljeb');");
        var c = Path.Combine(Folder("c"), "kasa.db"); // isto ime iz drugog foldera
        Sql(c, "CREATE TABLE Racun(Broj INT); INSERT INTO Racun VALUES (9);");
        using var pisac = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={a};Pooling=False");
        pisac.Open();
        // This transaction inserts 3 and is never committed before the backup runs. The assertion
        // expecting only 1 and 2 therefore checks that the copy sees committed data while another
        // connection is still writing.
        using var t = pisac.BeginTransaction();
        using (var k = pisac.CreateCommand()) { k.CommandText = "INSERT INTO Racun VALUES (3)"; k.ExecuteNonQuery(); }
        var d = Folder("d");

        var r = await new BackupMotor().PokreniAsync(new Zadatak { Naziv = "Kasa", Vrsta = VrstaIzvora.SQLite, SqliteFajlovi = a + "\n" + b + "\n" + c, Odredista = d });

        Assert.True(r.Uspjeh, r.Poruka);
        var raspakovano = Raspakuj(d);
        Assert.Equal(["1", "2"], Redovi(Path.Combine(raspakovano, "kasa.db"), "SELECT Broj FROM Racun ORDER BY Broj"));
        Assert.Equal(["hljeb"], Redovi(Path.Combine(raspakovano, "skladiste.db"), "SELECT Naziv FROM Artikal"));
        // The archive already holds a kasa.db from folder a, so this same-named file is expected
        // under the name BackupMotor.Sigurno gives it.
        Assert.Equal(["9"], Redovi(Path.Combine(raspakovano, BackupMotor.Sigurno(c)), "SELECT Broj FROM Racun"));

        // One missing path fails the whole run, even though file b exists.
        r = await new BackupMotor().PokreniAsync(new Zadatak { Naziv = "Kasa", Vrsta = VrstaIzvora.SQLite, SqliteFajlovi = b + "\n/nema/baza.db", Odredista = Folder("d") });
        Assert.False(r.Uspjeh);
        Assert.Contains("ne postoji: /nema/baza.db", r.Poruka);
    }

    [Fact]
    public void MySqlBazeSeDumpajuSvakaUSvojFajlIVracajuSe()
    {
        MySql("DROP DATABASE IF EXISTS esb_prva; DROP DATABASE IF EXISTS esb_druga; CREATE DATABASE esb_prva; CREATE DATABASE esb_druga;" +
              "CREATE TABLE esb_prva.Kupac(Ime VARCHAR(20)); INSERT INTO esb_prva.Kupac VALUES ('Ana'), ('Edo');" +
              "CREATE TABLE esb_druga.Racun(Broj INT); INSERT INTO esb_druga.Racun VALUES (7);");
        var d = Folder("d");
        var z = new Zadatak
        {
            Naziv = "MariaDB", Vrsta = VrstaIzvora.MySQL, MySqlKorisnik = Korisnik, MySqlLozinka = Lozinka,
            MySqlBaze = "esb_prva\nesb_druga", MysqldumpPutanja = "/usr/bin/mysqldump", Odredista = d,
        };

        var (izlaz, zadaci) = Sada("MariaDB", z);

        Assert.Equal(0, izlaz);
        // The databases are dropped before the dumps are replayed, so the rows checked below can
        // only come from the dumped files.
        MySql("DROP DATABASE esb_prva; DROP DATABASE esb_druga;");
        var raspakovano = Raspakuj(d);
        Assert.Equal(["esb_druga.sql", "esb_prva.sql"], Directory.GetFiles(raspakovano).Select(Path.GetFileName).OrderBy(f => f));
        // The password must not appear in the log file.
        Assert.DoesNotContain(Lozinka, File.ReadAllText(Path.Combine(Postavke.Folder, "dnevnik.txt")));
        foreach (var f in Directory.GetFiles(raspakovano)) MySql(File.ReadAllText(f));
        Assert.Equal("Ana\nEdo", MySql("SELECT Ime FROM esb_prva.Kupac ORDER BY Ime"));
        Assert.Equal("7", MySql("SELECT Broj FROM esb_druga.Racun"));

        // With a wrong password, the run returns exit code 1 and keeps the server's refusal in the
        // task's last message.
        z.MySqlLozinka = "pogresna";
        (izlaz, zadaci) = Sada("MariaDB", z);
        Assert.Equal(1, izlaz);
        Assert.Contains("Access denied for user 'esbackup'", zadaci[0].ZadnjaPoruka);
        Assert.EndsWith("  ✖", zadaci[0].ToString());
    }

    [Fact]
    public async Task MysqldumpKojiNePostojiIliNijePronadjen()
    {
        var z = new Zadatak { Naziv = "MySQL", Vrsta = VrstaIzvora.MySQL, MysqldumpPutanja = "/nema/mysqldump.exe", Odredista = Folder("d") };
        var r = await new BackupMotor().PokreniAsync(z);
        Assert.False(r.Uspjeh);
        Assert.Contains("/nema/mysqldump.exe", r.Poruka);

        // An empty path gives a message naming the setting to fill in.
        z.MysqldumpPutanja = "";
        r = await new BackupMotor().PokreniAsync(z);
        Assert.False(r.Uspjeh);
        Assert.Contains("„Putanja do mysqldump.exe“", r.Poruka);
    }
}
