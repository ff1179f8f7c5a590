using System.Text.Json;
using System.Text.Json.Serialization;

namespace EsBackup;

/// <summary>Sve postavke aplikacije i svi zadaci. Lozinke su DPAPI šifrovane.</summary>
public sealed class Postavke
{
    /// <summary>
    /// Enums are written and read by name, so VrstaIzvora values appear as text in postavke.json.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// A single lock covers both Ucitaj and Snimi, so within one process a read never sees a save
    /// halfway through.
    /// </summary>
    private static readonly object Brava = new();

    /// <summary>Ne uključuj se u autostart.</summary>
    public bool BezAutostarta { get; set; }

    public List<Zadatak> Zadaci { get; set; } = [];

    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "esBackup");

    public static string Putanja => Path.Combine(Folder, "postavke.json");

    public static bool Postoji => File.Exists(Putanja);

    public static Postavke Ucitaj()
    {
        lock (Brava)
        {
            try
            {
                if (File.Exists(Putanja))
                {
                    // A file that holds only JSON null deserializes to null and falls back to
                    // default settings.
                    var p = JsonSerializer.Deserialize<Postavke>(File.ReadAllText(Putanja), Json) ?? new();
                    // migracija: stari zadaci prelaze na retenciju po danima, bez ograničenja broja kopija
                    foreach (var z in p.Zadaci.Where(z => z.RetencijaPoDanima == null))
                    {
                        z.ZadrzatiKopija = 0;
                        z.RetencijaPoDanima = true;
                    }
                    return p;
                }
            }
            catch (Exception ex)
            {
                Dnevnik.Upisi("Postavke se ne mogu pročitati: " + ex.Message);
            }
            // Reached when the file is missing or cannot be parsed. Callers get settings with no
            // tasks, and Program relies on this to exit with 1 without saving.
            return new();
        }
    }

    public void Snimi()
    {
        lock (Brava)
        {
            Directory.CreateDirectory(Folder);
            foreach (var z in Zadaci) z.RetencijaPoDanima ??= true; // snimljeni zadaci ove verzije se ne migriraju ponovo
            // tmp pa zamijeni — nikad napola snimljen fajl
            var tmp = Putanja + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json), new System.Text.UTF8Encoding(false));
            // With overwrite set to true, the move replaces the existing file.
            File.Move(tmp, Putanja, true);
        }
    }
}
