/*
 * Entry point with two modes. With --sada it runs the matching tasks without a window, stores each
 * result on its task, saves the settings and returns 0 only if every run succeeded. Otherwise a
 * named mutex allows a single instance, and a second launch only signals the first before exiting.
 * The first instance starts the tray context.
 */
namespace EsBackup;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // ručno pokretanje ili test iz reda: esBackup.exe --sada [naziv zadatka | "sve"]
        if (args.Length > 0 && args[0].Equals("--sada", StringComparison.OrdinalIgnoreCase))
        {
            var p = Postavke.Ucitaj();
            // Remaining arguments are joined with spaces, so an unquoted multi-word task name
            // still matches; "sve" selects active tasks only, not a task with that name.
            var filter = args.Length > 1 ? string.Join(" ", args.Skip(1)) : "sve";
            var sve = true;
            var ijedan = false;
            foreach (var z in p.Zadaci.Where(z => filter == "sve" ? z.Aktivan : z.Naziv.Equals(filter, StringComparison.OrdinalIgnoreCase)))
            {
                // Blocks on the async run because Main is synchronous and runs on an STA thread.
                var r = new BackupMotor(null).PokreniAsync(z).GetAwaiter().GetResult();
                z.ZadnjePokretanje = DateTime.Now;
                z.ZadnjiUspjeh = r.Uspjeh;
                z.ZadnjaPoruka = r.Poruka;
                // One failed task is enough to make the exit code 1.
                sve &= r.Uspjeh;
                ijedan = true;
            }
            if (!ijedan) return 1; // nijedan zadatak (pogrešan naziv ili nečitljive postavke): ništa se ne snima
            p.Snimi();
            return sve ? 0 : 1;
        }

        // The using keeps the mutex for the whole process lifetime; prvi is false when another
        // process already owns it.
        using var jedno = new Mutex(true, @"Local\OBROTIA.esBackup", out var prvi);
        if (!prvi)
        {
            // već radi — probudi njegov prozor i izađi
            try
            {
                // Signals the named event only if it exists; any error is swallowed and this copy
                // still exits with 0.
                if (EventWaitHandle.TryOpenExisting(@"Local\OBROTIA.esBackup.Prikazi", out var ev))
                {
                    using (ev)
                    {
                        ev.Set();
                    }
                }
            }
            catch
            {
            }
            return 0;
        }

        ApplicationConfiguration.Initialize();
        // --tray can appear anywhere among the arguments and is passed on as a flag.
        Application.Run(new TrayKontekst(args.Contains("--tray", StringComparer.OrdinalIgnoreCase)));
        return 0;
    }
}
