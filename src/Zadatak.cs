/*
 * Defines the backup task that is edited in a PropertyGrid and serialized to JSON, plus the
 * converters that shape how the grid shows it. ZadatakConverter hides every property whose ZaVrstu
 * attribute does not list the task's current Vrsta, and RefreshProperties on Vrsta makes the grid
 * ask again after a change. DaNeConverter and DaniConverter show bools and day counts as readable
 * text and parse typed text back. Each password is a JsonIgnore wrapper over a DPAPI-encrypted
 * field, so only ciphertext reaches the JSON. Redovi splits the multi-line and semicolon-separated
 * fields into trimmed, non-empty entries.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace EsBackup;

/// <summary>Atribut: koja vrsta izvora dopušta svojstvo.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ZaVrstuAttribute(params VrstaIzvora[] vrste) : Attribute
{
    /// <summary>
    /// The source kinds for which the marked property is shown.
    /// </summary>
    public VrstaIzvora[] Vrste { get; } = vrste;
}

/// <summary>Filtrira svojstva u listi: prikazuje samo ona koja važe za odabranu vrstu izvora.</summary>
public sealed class ZadatakConverter : ExpandableObjectConverter
{
    /// <summary>
    /// Returning true makes the grid call GetProperties below to build the property list.
    /// </summary>
    public override bool GetPropertiesSupported(ITypeDescriptorContext? context) => true;

    public override PropertyDescriptorCollection? GetProperties(ITypeDescriptorContext? context, object value, Attribute[]? attributes)
    {
        // The cast assumes this converter is only attached to Zadatak.
        var z = (Zadatak)value;
        // Properties without ZaVrstu are always kept, while tagged ones are kept only when Vrsta
        // is in their list. For example, with Vrsta = SQLite the grid shows Naziv, the schedule
        // and SqliteFajlovi, but hides Server and Putanje.
        return new PropertyDescriptorCollection(
            TypeDescriptor.GetProperties(value, attributes, true).Cast<PropertyDescriptor>()
                .Where(p => p.Attributes[typeof(ZaVrstuAttribute)] is not ZaVrstuAttribute a || a.Vrste.Contains(z.Vrsta))
                .ToArray());
    }
}

/// <summary>Bool prikazan kao "Da/Ne".</summary>
public sealed class DaNeConverter : BooleanConverter
{
    public override object? ConvertTo(ITypeDescriptorContext? c, System.Globalization.CultureInfo? k, object? v, Type t)
    {
        // Only bool to string is handled here; every other conversion goes to BooleanConverter.
        if (t != typeof(string) || v is not bool b)
        {
            return base.ConvertTo(c, k, v, t);
        }

        return b ? "Da" : "Ne";
    }

    public override object? ConvertFrom(ITypeDescriptorContext? c, System.Globalization.CultureInfo? k, object v)
    {
        if (v is not string s)
        {
            return base.ConvertFrom(c, k, v);
        }

        // Accepts "Da" or "True" in any case after trimming. Any other text, including "Ne" or
        // "yes", gives false rather than an error.
        return s.Trim().Equals("Da", StringComparison.OrdinalIgnoreCase) || s.Trim().Equals("True", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The dropdown therefore lists Da before Ne.
    /// </summary>
    public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? c) => new(new[] { true, false });
}

/// <summary>Retencija u danima sa pametnim unosom: odaberi (7 dana, 1 mjesec…) ili upiši broj ("45", "2 mjeseca", "1 godina"). 0 = sve.</summary>
public sealed class DaniConverter : Int32Converter
{
    /// <summary>
    /// This order is the dropdown order, with 0 ("keep all") last.
    /// </summary>
    private static readonly (int Dana, string Tekst)[] Ponuda =
    [
        (7, "7 dana"),
        (14, "14 dana"),
        (30, "30 dana (1 mjesec)"),
        (60, "60 dana (2 mjeseca)"),
        (90, "90 dana (3 mjeseca)"),
        (180, "180 dana (6 mjeseci)"),
        (365, "365 dana (1 godina)"),
        (0, "čuvaj sve"),
    ];

    public override bool GetStandardValuesSupported(ITypeDescriptorContext? c) => true;
    public override bool GetStandardValuesExclusive(ITypeDescriptorContext? c) => false; // dozvoljen i ručni unos

    /// <summary>
    /// The grid gets only the numbers and turns each into its label through ConvertTo.
    /// </summary>
    public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? c) => new(Ponuda.Select(x => x.Dana).ToArray());

    public override object? ConvertTo(ITypeDescriptorContext? c, System.Globalization.CultureInfo? k, object? v, Type t)
    {
        if (t == typeof(string) && v is int d)
        {
            // For an unlisted value FirstOrDefault returns a default tuple whose Tekst is null, so
            // the fallback is used. For example, 45 gives "45 dana" and 30 gives "30 dana (1
            // mjesec)".
            return Ponuda.FirstOrDefault(x => x.Dana == d).Tekst ?? $"{d} dana";
        }

        return base.ConvertTo(c, k, v, t);
    }

    public override object? ConvertFrom(ITypeDescriptorContext? c, System.Globalization.CultureInfo? k, object v)
    {
        if (v is not string s)
        {
            return base.ConvertFrom(c, k, v);
        }

        // Lowercasing lets "Čuvaj sve" or "SVE" match the checks below.
        s = s.Trim().ToLowerInvariant();
        if (s.StartsWith("čuvaj sve") || s == "sve")
        {
            return 0;
        }
        // Only leading digits count: "2 mjeseca" gives "2" and "30 dana (1 mjesec)" gives "30".
        // Text starting with a sign or a letter, such as "-5", has no leading digits and is
        // rejected.
        var broj = new string(s.TakeWhile(char.IsDigit).ToArray());
        if (broj.Length == 0)
        {
            throw new FormatException("Upišite broj dana (npr. 30) ili odaberite iz liste.");
        }
        var n = int.Parse(broj);
        // The "dana" check keeps dropdown labels in days, so "60 dana (2 mjeseca)" stays 60. "2
        // mjeseca" becomes 60 and "1 godina" becomes 365; months are checked first when both words
        // appear.
        if (s.Contains("mjesec") && !s.Contains("dana"))
        {
            n *= 30;
        }
        else if (s.Contains("godin") && !s.Contains("dana"))
        {
            n *= 365;
        }
        return Math.Max(0, n);
    }
}

/// <summary>Jedan zadatak backupa (čuva se u postavke.json).</summary>
[TypeConverter(typeof(ZadatakConverter))] // filtrira svojstva po vrsti izvora u gridu
public sealed class Zadatak
{
    /// <summary>
    /// A new GUID is made for each new task; on deserialization the stored value replaces it.
    /// </summary>
    [Browsable(false)]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    [Category("1. Opšte"), DisplayName("Naziv zadatka"), Description("Koristi se i u nazivu ZIP fajla.")]
    public string Naziv { get; set; } = "Novi backup";

    [Category("1. Opšte")]
    [DisplayName("Aktivan"), Description("Ako nije aktivan, ne pokreće se po rasporedu (ručno može).")]
    [TypeConverter(typeof(DaNeConverter))]
    public bool Aktivan { get; set; } = true;

    /// <summary>
    /// RefreshProperties.All makes the grid rebuild the list through ZadatakConverter whenever the
    /// source kind changes.
    /// </summary>
    [Category("1. Opšte"), DisplayName("Šta se čuva")]
    [RefreshProperties(RefreshProperties.All)]
    public VrstaIzvora Vrsta { get; set; } = VrstaIzvora.FolderiIFajlovi;

    // ----- SQL Server -----
    [Category("2. SQL Server"), DisplayName("Server"), ZaVrstu(VrstaIzvora.SqlServer)]
    [Description("npr. .\\SQLEXPRESS ili 192.168.1.10\\SQLEXPRESS (ignoriše se ako se koriste eSERP postavke)")]
    public string Server { get; set; } = @".\SQLEXPRESS";

    [Category("2. SQL Server"), DisplayName("Korisnik"), ZaVrstu(VrstaIzvora.SqlServer)]
    public string Korisnik { get; set; } = "sa";

    /// <summary>
    /// Every read decrypts LozinkaZ and every write encrypts into it. Empty text maps to an empty
    /// string both ways, and a failed decryption also reads as empty.
    /// </summary>
    [Category("2. SQL Server"), DisplayName("Lozinka"), ZaVrstu(VrstaIzvora.SqlServer), PasswordPropertyText(true), JsonIgnore]
    public string Lozinka { get => Dpapi.Otkljucaj(LozinkaZ); set => LozinkaZ = Dpapi.Zakljucaj(value); }

    /// <summary>
    /// Hidden from the grid but public, so the serializer stores only the ciphertext.
    /// </summary>
    [Browsable(false)]
    public string LozinkaZ { get; set; } = "";

    /// <summary>
    /// The grid refreshes all properties after this flag changes.
    /// </summary>
    [Category("2. SQL Server")]
    [DisplayName("Koristi eSERP postavke")]
    [ZaVrstu(VrstaIzvora.SqlServer), RefreshProperties(RefreshProperties.All)]
    [Description("Server, korisnik i lozinka se čitaju iz eSERP-a na ovom računaru (prate promjene lozinke).")]
    [TypeConverter(typeof(DaNeConverter))]
    public bool KoristiEserpPostavke { get; set; }

    [Category("2. SQL Server")]
    [DisplayName("Sve eSERP baze"), ZaVrstu(VrstaIzvora.SqlServer)]
    [Description("Sve firme i godine iz eSERP-a + Settings + arhive priloga. Nove firme se same uključuju.")]
    [TypeConverter(typeof(DaNeConverter))]
    public bool SveEserpBaze { get; set; }

    [Category("2. SQL Server")]
    [DisplayName("Windows prijava"), ZaVrstu(VrstaIzvora.SqlServer)]
    [TypeConverter(typeof(DaNeConverter))]
    public bool WindowsPrijava { get; set; }

    [Category("2. SQL Server"), DisplayName("Baze"), ZaVrstu(VrstaIzvora.SqlServer)]
    [Description("Nazivi baza, svaki u novom redu (ne koristi se ako je uključeno „Sve eSERP baze“).")]
    [Editor("System.ComponentModel.Design.MultilineStringEditor, System.Design", typeof(System.Drawing.Design.UITypeEditor))]
    public string Baze { get; set; } = "";

    [Category("2. SQL Server")]
    [DisplayName("Privremeni folder na serveru"), ZaVrstu(VrstaIzvora.SqlServer)]
    [Description("Gdje SQL Server privremeno piše .bak (na disku SERVERA). Prazno = zadani backup folder SQL Servera.")]
    public string PrivremeniFolderNaServeru { get; set; } = "";

    [Category("2. SQL Server")]
    [DisplayName("Dijeljeni folder (UNC)"), ZaVrstu(VrstaIzvora.SqlServer)]
    [Description("Opciono, za backup s drugog računara bez sysadmin prava: isti folder kao gore, ali kao mrežna putanja (\\\\server\\share). Prazno = .bak se preuzima preko SQL konekcije.")]
    public string DijeljeniFolderUnc { get; set; } = "";

    // ----- SQLite -----
    [Category("2. SQLite"), DisplayName("SQLite baze"), ZaVrstu(VrstaIzvora.SQLite)]
    [Description("Putanje do .db fajlova, svaka u novom redu. Backup je siguran i dok program radi.")]
    [Editor("System.ComponentModel.Design.MultilineStringEditor, System.Design", typeof(System.Drawing.Design.UITypeEditor))]
    public string SqliteFajlovi { get; set; } = "";

    // ----- MySQL / MariaDB -----
    [Category("2. MySQL / MariaDB"), DisplayName("Host"), ZaVrstu(VrstaIzvora.MySQL)]
    public string MySqlHost { get; set; } = "localhost";

    [Category("2. MySQL / MariaDB"), DisplayName("Port"), ZaVrstu(VrstaIzvora.MySQL)]
    public int MySqlPort { get; set; } = 3306;

    [Category("2. MySQL / MariaDB"), DisplayName("Korisnik"), ZaVrstu(VrstaIzvora.MySQL)]
    public string MySqlKorisnik { get; set; } = "root";

    /// <summary>
    /// Same encrypt-on-set, decrypt-on-get pattern as Lozinka, backed by MySqlLozinkaZ.
    /// </summary>
    [Category("2. MySQL / MariaDB"), DisplayName("Lozinka"), ZaVrstu(VrstaIzvora.MySQL), PasswordPropertyText(true), JsonIgnore]
    public string MySqlLozinka { get => Dpapi.Otkljucaj(MySqlLozinkaZ); set => MySqlLozinkaZ = Dpapi.Zakljucaj(value); }

    [Browsable(false)]
    public string MySqlLozinkaZ { get; set; } = "";

    [Category("2. MySQL / MariaDB"), DisplayName("Baze"), ZaVrstu(VrstaIzvora.MySQL)]
    [Description("Svaka u novom redu. Prazno = sve baze.")]
    [Editor("System.ComponentModel.Design.MultilineStringEditor, System.Design", typeof(System.Drawing.Design.UITypeEditor))]
    public string MySqlBaze { get; set; } = "";

    [Category("2. MySQL / MariaDB"), DisplayName("Putanja do mysqldump.exe"), ZaVrstu(VrstaIzvora.MySQL)]
    [Description("Prazno = traži se u Program Files (MySQL / MariaDB).")]
    public string MysqldumpPutanja { get; set; } = "";

    // ----- Folderi i fajlovi -----
    [Category("2. Folderi i fajlovi"), DisplayName("Folderi i fajlovi"), ZaVrstu(VrstaIzvora.FolderiIFajlovi)]
    [Description("Putanje, svaka u novom redu (dugme „+ Izvor“ dodaje lakše).")]
    [Editor("System.ComponentModel.Design.MultilineStringEditor, System.Design", typeof(System.Drawing.Design.UITypeEditor))]
    public string Putanje { get; set; } = "";

    [Category("2. Folderi i fajlovi"), DisplayName("Isključi"), ZaVrstu(VrstaIzvora.FolderiIFajlovi)]
    [Description("Maske odvojene sa ; npr. *.tmp;*.log;~$*")]
    public string Iskljuci { get; set; } = "*.tmp;~$*;Thumbs.db";

    // ----- Raspored -----
    [Category("3. Raspored"), DisplayName("Svakih X sati")]
    [Description("0 = isključeno. Npr. 4 = backup svaka 4 sata.")]
    public int SvakihSati { get; set; } = 0;

    [Category("3. Raspored"), DisplayName("Vremena")]
    [Description("Dnevno u ova vremena, odvojeno sa ; npr. 14:00;23:00. Prazno = ne po satu.")]
    public string Vremena { get; set; } = "23:00";

    [Category("3. Raspored"), DisplayName("Nadoknadi propušteni")]
    [Description("Ako je računar bio ugašen u zakazano vrijeme, backup se radi čim se upali (u roku od 12 sati).")]
    [TypeConverter(typeof(DaNeConverter))]
    public bool NadoknadiPropusteni { get; set; } = true;

    // ----- Odredište -----
    [Category("4. Odredište"), DisplayName("Odredišta")]
    [Description("Folderi gdje se snima ZIP, svaki u novom redu: lokalni disk, USB, mreža (\\\\server\\backup), ili folder Google Drive / Dropbox / OneDrive na ovom računaru (njihova aplikacija ga sama šalje na cloud).")]
    [Editor("System.ComponentModel.Design.MultilineStringEditor, System.Design", typeof(System.Drawing.Design.UITypeEditor))]
    public string Odredista { get; set; } = "";

    /// <summary>
    /// Has no ZaVrstu, so it is shown for every source kind; backed by ZipLozinkaZ.
    /// </summary>
    [Category("4. Odredište"), DisplayName("Lozinka ZIP-a")]
    [Description("AES-256. Preporučeno ako backup ide na cloud. ZAPAMTITE je — bez nje se backup ne može otvoriti.")]
    [PasswordPropertyText(true), JsonIgnore]
    public string ZipLozinka { get => Dpapi.Otkljucaj(ZipLozinkaZ); set => ZipLozinkaZ = Dpapi.Zakljucaj(value); }

    [Browsable(false)]
    public string ZipLozinkaZ { get; set; } = "";

    /// <summary>
    /// DaniConverter shows the label and parses typed text; 0 means keep all.
    /// </summary>
    [Category("4. Odredište"), DisplayName("Čuvaj backupe")]
    [TypeConverter(typeof(DaniConverter))]
    [Description("Koliko dugo se čuvaju backupi ovog zadatka na odredištu: odaberite (7 dana … 1 godina) ili upišite broj dana. Stariji se brišu. Zadnja 3 backupa se NIKAD ne brišu (zaštita ako backup neko vrijeme ne radi). 0 = čuvaj sve.")]
    public int CuvajDana { get; set; } = 30;

    /// <summary>
    /// Loading settings resets this to 0 for tasks that need migration.
    /// </summary>
    [Category("4. Odredište")]
    [DisplayName("Najviše kopija")]
    [Description("Dodatno ograničenje broja backupa po odredištu (npr. ako se radi više puta dnevno). 0 = bez ograničenja.")]
    public int ZadrzatiKopija { get; set; }

    /// <summary>
    /// Null marks a task saved before this setting existed. Postavke.Ucitaj migrates such tasks and
    /// Snimi fills in true, so each task is migrated once.
    /// </summary>
    [Browsable(false)]
    public bool? RetencijaPoDanima { get; set; }

    /// <summary>
    /// Set after each --sada run, together with the two properties below.
    /// </summary>
    [Browsable(false)]
    public DateTime? ZadnjePokretanje { get; set; }

    [Browsable(false)]
    public bool? ZadnjiUspjeh { get; set; }

    [Browsable(false)]
    public string ZadnjaPoruka { get; set; } = "";

    /// <summary>Redovi iz polja sa više redova ili vrijednosti odvojene sa ;.</summary>
    public static IEnumerable<string> Redovi(string? s) =>
        (s ?? "").Split(['\r', '\n', ';'], StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim())
        .Where(x => x.Length > 0);

    public override string ToString()
    {
        // No marker before the first run; ✔ after a success, ✖ after a failure. For example, an
        // inactive task "Baza" that failed shows as "(isklj.) Baza  ✖".
        var znak = ZadnjiUspjeh == null ? "" : ZadnjiUspjeh.Value ? "  ✔" : "  ✖";
        return (Aktivan ? "" : "(isklj.) ") + Naziv + znak;
    }
}
