/*
 * Tests settings persistence and migration, the schedule check TrayKontekst.NaRedu, DaniConverter
 * parsing and formatting, and ZadatakConverter's property filter by source kind.
 */
using System.ComponentModel;

namespace EsBackup.Tests;

public class PostavkeTests : Pomoc
{
    [Fact]
    public void SnimanjeIUcitavanjeMigrirajuSamoStareZadatke()
    {
        Directory.CreateDirectory(Postavke.Folder);
        // A file written before RetencijaPoDanima existed: after loading, the copy count becomes 0
        // and day-based retention is switched on.
        File.WriteAllText(Postavke.Putanja, """{ "Zadaci": [ { "Naziv": "Stari", "ZadrzatiKopija": 7, "CuvajDana": 14 } ] }""");
        var p = Postavke.Ucitaj();
        Assert.Equal((0, true, 14), (p.Zadaci[0].ZadrzatiKopija, p.Zadaci[0].RetencijaPoDanima, p.Zadaci[0].CuvajDana));

        // zadatak koji napravi program (npr. prijedlog KasaPOS sa 30 kopija) zadržava broj kopija
        p.Zadaci.Add(new Zadatak { Naziv = "KasaPOS", ZadrzatiKopija = 30, ZipLozinka = "zip-lozinka", MySqlLozinka = "m" });
        p.Snimi();
        // The ZIP password must not appear as plain text in the saved file, yet loading must give
        // it back.
        Assert.DoesNotContain("zip-lozinka", File.ReadAllText(Postavke.Putanja));
        var novi = Postavke.Ucitaj().Zadaci[1];
        Assert.Equal((30, "zip-lozinka", "m"), (novi.ZadrzatiKopija, novi.ZipLozinka, novi.MySqlLozinka));
    }

    [Fact]
    public void NaReduPoVremenuUnutarPetMinutaNadoknadiIPoSatima()
    {
        var sada = new DateTime(2026, 12, 11, 14, 3, 0);
        var z = new Zadatak { Vremena = "14:00; 23:00", NadoknadiPropusteni = false, ZadnjePokretanje = sada.AddHours(-3) };
        // At 14:03 the 14:00 slot lies within five minutes and the last run was three hours
        // earlier, so the job is due.
        Assert.True(TrayKontekst.NaRedu(z, sada));
        Assert.False(TrayKontekst.NaRedu(z, sada.AddMinutes(5))); // 8 minuta kasnije, bez nadoknade
        z.NadoknadiPropusteni = true;
        // Eleven hours after the missed 14:00 slot it is still inside the 12-hour catch-up window.
        Assert.True(TrayKontekst.NaRedu(z, sada.AddHours(11))); // propušteno u 14:00, nadoknada u roku od 12 h
        z.ZadnjePokretanje = sada;
        Assert.False(TrayKontekst.NaRedu(z, sada.AddMinutes(1))); // već urađeno
        Assert.True(TrayKontekst.NaRedu(z, new DateTime(2026, 12, 12, 1, 0, 0))); // 23:00 propušteno, poslije ponoći
        Assert.False(TrayKontekst.NaRedu(z, new DateTime(2026, 12, 12, 12, 0, 0))); // preko 12 h
        z.Vremena = "";
        z.SvakihSati = 4;
        // With SvakihSati 4 the job is due only after 4 hours since the last run, so 3 hours is
        // too early.
        Assert.False(TrayKontekst.NaRedu(z, sada.AddHours(3)));
        Assert.True(TrayKontekst.NaRedu(z, sada.AddHours(4)));
        z.Aktivan = false;
        Assert.False(TrayKontekst.NaRedu(z, sada.AddHours(4)));
    }

    [Fact]
    public void DaniConverterIFilterSvojstavaPoVrsti()
    {
        var k = new DaniConverter();
        // Months count as 30 days and years as 365. Leading spaces are allowed, "čuvaj sve" gives
        // 0, and text with no number throws FormatException.
        Assert.Equal(60, k.ConvertFrom("2 mjeseca"));
        Assert.Equal(365, k.ConvertFrom("1 godina"));
        Assert.Equal(45, k.ConvertFrom(" 45 dana"));
        Assert.Equal(0, k.ConvertFrom("čuvaj sve"));
        Assert.Equal("30 dana (1 mjesec)", k.ConvertTo(30, typeof(string)));
        Assert.Throws<FormatException>(() => k.ConvertFrom("mnogo"));

        // Collects the property names ZadatakConverter shows for a job of the given source kind.
        string[] svojstva(VrstaIzvora v) => new ZadatakConverter().GetProperties(null, new Zadatak { Vrsta = v }, null)!.Cast<PropertyDescriptor>().Select(p => p.Name).ToArray();
        Assert.Contains("SqliteFajlovi", svojstva(VrstaIzvora.SQLite));
        Assert.DoesNotContain("Putanje", svojstva(VrstaIzvora.SQLite));
        Assert.DoesNotContain("Server", svojstva(VrstaIzvora.MySQL));
        Assert.Contains("MysqldumpPutanja", svojstva(VrstaIzvora.MySQL));
        Assert.Contains("Odredista", svojstva(VrstaIzvora.SqlServer));
    }
}
