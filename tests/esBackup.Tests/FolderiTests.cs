/*
 * Tests the folder and file source end to end, both through the built program (Sada) and through
 * BackupMotor directly. They cover the encrypted ZIP's entries and layout, errors that are
 * reported while the rest is still saved, configuration errors, and retention pruning.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace EsBackup.Tests;

public class FolderiTests : Pomoc
{
    [Fact]
    public void SadaSnimaFoldereIFajlUSifrovaniZipNaSvaOdredista()
    {
        var izvor = Folder("izvor");
        Directory.CreateDirectory(Path.Combine(izvor, "Racuni", "2026"));
        File.WriteAllText(Path.Combine(izvor, "Racuni", "2026", "r1.txt"), "račun 1");
        File.WriteAllText(Path.Combine(izvor, "Racuni", "privremeno.tmp"), "x");
        Directory.CreateDirectory(Path.Combine(izvor, "Ugovori"));
        File.WriteAllText(Path.Combine(izvor, "Ugovori", "u.txt"), "ugovor");
        File.WriteAllText(Path.Combine(izvor, "Ugovori", "~$u.txt"), "x");
        File.WriteAllText(Path.Combine(izvor, "cjenovnik.txt"), "cijene");
        // A second folder named "Racuni" forces Cilj to fall back to the sanitized full path.
        var drugi = Path.Combine(Folder("drugi"), "Racuni"); // isto ime iz drugog foldera
        Directory.CreateDirectory(drugi);
        File.WriteAllText(Path.Combine(drugi, "r1.txt"), "račun drugog");
        // d2 points to a folder that does not exist yet, to check that destinations are created.
        var (d1, d2) = (Folder("d1"), Path.Combine(Folder("d2"), "novi"));
        var z = new Zadatak
        {
            Naziv = "Dokumenti: firma", Putanje = string.Join("\n", Path.Combine(izvor, "Racuni"), Path.Combine(izvor, "Ugovori"), Path.Combine(izvor, "cjenovnik.txt"), drugi),
            Odredista = d1 + "\r\n" + d2, ZipLozinka = "tajna-123",
        };

        // Quoted because the job name contains a space and a colon.
        var (izlaz, zadaci) = Sada("\"Dokumenti: firma\"", z);

        Assert.Equal(0, izlaz);
        Assert.True(zadaci[0].ZadnjiUspjeh);
        Assert.EndsWith("  ✔", zadaci[0].ToString());
        foreach (var d in new[] { d1, d2 })
        {
            var zip = Assert.Single(Directory.GetFiles(d));
            Assert.Matches(@"Dokumenti_ firma_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d\.zip$", zip);
            using (var zf = new ZipFile(zip))
            {
                var stavke = zf.Cast<ZipEntry>().Where(e => e.IsFile).ToList();
                // The .tmp and "~$" files must be absent. The second "Racuni" sits under its
                // sanitized full path. Names are sorted ordinally to match the expected order.
                Assert.Equal(["Racuni/2026/r1.txt", "Ugovori/u.txt", BackupMotor.Sigurno(drugi) + "/r1.txt", "cjenovnik.txt"], stavke.Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal));
                Assert.All(stavke, e => Assert.True(e.IsCrypted && e.AESKeySize == 256));
            }
            // Extracting without the password must fail, which shows that the entries really are
            // encrypted.
            Assert.Throws<ZipException>(() => new FastZip().ExtractZip(zip, Folder("bez-lozinke"), null));
            var raspakovano = Raspakuj(d, "tajna-123");
            Assert.Equal("račun 1", File.ReadAllText(Path.Combine(raspakovano, "Racuni", "2026", "r1.txt")));
            Assert.Equal("račun drugog", File.ReadAllText(Path.Combine(raspakovano, BackupMotor.Sigurno(drugi), "r1.txt")));
        }
    }

    [Fact]
    public async Task GreskeIzvoraIOdredistaSeNavodeAOstaloSeSnima()
    {
        var izvor = Folder("izvor");
        File.WriteAllText(Path.Combine(izvor, "dobar.txt"), "ok");
        // The destination path is an existing file, so creating it as a folder throws. The other
        // destination must still receive the ZIP.
        var losOdrediste = Path.Combine(izvor, "dobar.txt"); // fajl, ne može biti folder
        var d = Folder("d");
        var z = new Zadatak { Naziv = "Greške", Putanje = izvor + "\n/nema/ovog/foldera", Odredista = losOdrediste + "\n" + d };

        var r = await new BackupMotor().PokreniAsync(z);

        Assert.False(r.Uspjeh);
        Assert.Contains("ne postoji: /nema/ovog/foldera", r.Poruka);
        Assert.Contains("odredište " + losOdrediste, r.Poruka);
        Assert.True(File.Exists(Path.Combine(Raspakuj(d), Path.GetFileName(izvor), "dobar.txt")));

        // nečitljiv fajl (link bez cilja) se navodi, ostatak foldera ide u ZIP
        File.WriteAllText(Path.Combine(izvor, "b.txt"), "b");
        // Makes a dangling symbolic link with ln -s. Opening it fails, and the error must name it
        // while b.txt is still archived.
        Assert.Equal(0, Komanda("ln", $"-s /nema/cilja \"{Path.Combine(izvor, "a-pokvaren.txt")}\"").Izlaz);
        var d2 = Folder("d2");
        r = await new BackupMotor().PokreniAsync(new Zadatak { Naziv = "Nečitljiv", Putanje = izvor, Odredista = d2 });
        Assert.False(r.Uspjeh);
        Assert.Contains("a-pokvaren.txt", r.Poruka);
        Assert.True(File.Exists(Path.Combine(Raspakuj(d2), Path.GetFileName(izvor), "b.txt")));

        // lozinka ZIP-a šifrovana na drugom nalogu: bez ZIP-a, ne nešifrovan ZIP
        var d3 = Folder("d3");
        // A stored encrypted password that does not yield a ZipLozinka must stop the run, and d3
        // must stay empty.
        r = await new BackupMotor().PokreniAsync(new Zadatak { Naziv = "Tuđa lozinka", Putanje = izvor, Odredista = d3, ZipLozinkaZ = "AQAAANCMnd8BFdERjHoAwE/Cl+sBAAAA" });
        Assert.False(r.Uspjeh);
        Assert.Contains("„Lozinka ZIP-a“", r.Poruka);
        Assert.Empty(Directory.GetFiles(d3));
    }

    [Fact]
    public void BezOdredistaIliIzvoraSadaVracaGreskuSaPoljem()
    {
        // Three jobs fail for three different reasons. "sve" runs them all, and exit code 1
        // signals that at least one failed.
        var (izlaz, zadaci) = Sada("sve",
            new Zadatak { Naziv = "Bez odredišta", Putanje = "/tmp" },
            new Zadatak { Naziv = "Bez izvora", Odredista = Folder("d") },
            new Zadatak { Naziv = "Nepostojeći", Putanje = "/nema/nista", Odredista = Folder("d") });

        Assert.Equal(1, izlaz);
        Assert.Contains("„Odredišta“", zadaci[0].ZadnjaPoruka);
        Assert.Contains("„Folderi i fajlovi“", zadaci[1].ZadnjaPoruka);
        Assert.Contains("ne postoji: /nema/nista", zadaci[2].ZadnjaPoruka);
        Assert.All(zadaci, z => Assert.EndsWith("  ✖", z.ToString()));

        // ručno pokvaren fajl: ništa se ne pokreće ni snima, izlaz 1
        const string pokvaren = """{ "Zadaci": [ { "Naziv": "Ručno", "CuvajDana": "30 dana" } ] }""";
        File.WriteAllText(Postavke.Putanja, pokvaren);
        Assert.Equal(1, Komanda("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "esBackup.exe")}\" --sada sve").Izlaz);
        Assert.Equal(pokvaren, File.ReadAllText(Postavke.Putanja));
    }

    [Fact]
    public async Task CuvanjeBriseStarijeOdDanaIPrekoBrojaAliNikadZadnjaTri()
    {
        var d = Folder("d");
        string zip(int danaStar) => Path.Combine(d, $"Kasa_{DateTime.Now.AddDays(-danaStar):yyyy-MM-dd_HH-mm-ss}.zip");
        // ZIPs aged 10, 40, 50, 60 and 70 days. tudji belongs to the name "Kasa_2" and must never
        // be pruned.
        var stari = new[] { 10, 40, 50, 60, 70 }.Select(zip).ToList();
        var tudji = Path.Combine(d, $"Kasa_2_{DateTime.Now.AddDays(-90):yyyy-MM-dd_HH-mm-ss}.zip");
        foreach (var f in stari.Append(tudji)) File.WriteAllText(f, "");
        var z = new Zadatak { Naziv = "Kasa", Putanje = Folder("izvor"), Odredista = d, CuvajDana = 30 };

        await new BackupMotor().PokreniAsync(z);
        // After the first run the newest three are the new ZIP and the ones aged 10 and 40 days.
        // Those aged 50, 60 and 70 days are older than 30 days and deleted.
        Assert.Equal(stari.Take(2), stari.Where(File.Exists)); // 40 dana ostaje: među zadnja tri

        z.CuvajDana = 0;
        z.ZadrzatiKopija = 1; // nikad manje od tri
        // Waits longer than one second so the second ZIP gets a different timestamp name instead
        // of overwriting the first.
        await Task.Delay(1100);
        await new BackupMotor().PokreniAsync(z);
        // Second run: the list holds new2, new1, 10 and 40 days. The limit Math.Max(3, 1) = 3
        // deletes index 3 (40 days), leaving three ZIPs plus tudji, which gives 4 files.
        Assert.Equal(stari.Take(1), stari.Where(File.Exists));
        Assert.True(File.Exists(tudji));
        Assert.Equal(4, Directory.GetFiles(d).Length);
    }
}
