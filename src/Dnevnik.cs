/*
 * Appends timestamped lines to a log file in the settings folder, starting a new file once the
 * current one passes about 5 MB, and raises NovaPoruka so a window can show each line.
 */
namespace EsBackup;

/// <summary>Dnevnik backup-a (%AppData%\esBackup\dnevnik.txt) + događaj za prikaz u prozoru.</summary>
public static class Dnevnik
{
    /// <summary>
    /// Shared by every caller so that rotating and appending from several threads never interleave.
    /// </summary>
    private static readonly object Brava = new();

    public static string Putanja => Path.Combine(Postavke.Folder, "dnevnik.txt");

    public static event Action<string>? NovaPoruka;

    public static void Upisi(string poruka)
    {
        var red = $"{DateTime.Now:dd.MM.yyyy HH:mm:ss}  {poruka}";
        lock (Brava)
        {
            try
            {
                Directory.CreateDirectory(Postavke.Folder);
                var fi = new FileInfo(Putanja);
                if (fi.Exists && fi.Length > 5_000_000) // preko ~5 MB počinje nov fajl
                {
                    // Overwriting means only one older log is kept; each rotation replaces the
                    // previous one.
                    File.Move(Putanja, Path.Combine(Postavke.Folder, "dnevnik.stari.txt"), true);
                }
                File.AppendAllText(Putanja, red + Environment.NewLine, new System.Text.UTF8Encoding(false));
            }
            catch
            {
                // dnevnik nikad ne smije da sruši backup
            }
        }
        // Raised outside the lock, even when the file write failed, on the caller's thread.
        NovaPoruka?.Invoke(red);
    }
}
