/*
 * Runs the app as a tray icon whose menu, double-click and a cross-process named event open the
 * main window, and whose menu can start backups or exit. A 30-second timer, plus one check at
 * startup, reloads settings and runs every task NaRedu reports as due. Runs go task by task
 * through BackupMotor on the thread pool, and each result is written back into freshly reloaded
 * settings. The _radi flag keeps scheduled and manual runs from overlapping.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace EsBackup;

sealed class TrayKontekst : ApplicationContext
{
    readonly NotifyIcon _ikona;
    readonly SynchronizationContext _ui;
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 30000 };
    readonly EventWaitHandle _prikazi = new(false, EventResetMode.AutoReset, @"Local\OBROTIA.esBackup.Prikazi");
    GlavnaForma? _forma;
    bool _radi;
    public static TrayKontekst? Trenutni { get; private set; }

    public TrayKontekst(bool tiho)
    {
        // The context is captured so thread-pool callbacks from the named event can post Prikazi
        // back to the UI thread.
        Trenutni = this; _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

        var izbor = new ContextMenuStrip();
        izbor.Items.Add("Otvori esBackup", null, (_, _) => Prikazi());
        izbor.Items.Add("▶ Pokreni sve aktivne sada", null, (_, _) => _ = PokreniAsync(null, rucno: true));
        izbor.Items.Add("📂 Otvori dnevnik", null, (_, _) => { try { Process.Start("notepad.exe", Dnevnik.Putanja); } catch { } });
        izbor.Items.Add(new ToolStripSeparator());
        izbor.Items.Add("ℹ O programu — OBROTIA", null, (_, _) => Brend.OProgramu());
        izbor.Items.Add("🌐 www.obrotia.ba", null, (_, _) => Brend.OtvoriWeb());
        izbor.Items.Add(new ToolStripSeparator());
        izbor.Items.Add("Izlaz (backup se više neće raditi)", null, (_, _) => Izlaz());

        _ikona = new NotifyIcon
        {
            Icon = Brend.Ikona, Text = "esBackup — OBROTIA", Visible = true, ContextMenuStrip = izbor
        };
        _ikona.DoubleClick += (_, _) => Prikazi();

        _timer.Tick += (_, _) => _ = ProvjeriRasporedAsync();
        _timer.Start();

        // signal imenovanog događaja (npr. iz druge instance) prikazuje formu
        ThreadPool.RegisterWaitForSingleObject(_prikazi, (_, _) => _ui.Post(_ => Prikazi(), null), null, -1, false);

        // Re-registers the Run value on every start unless settings opt out.
        if (!Postavke.Ucitaj().BezAutostarta) Autostart.Ukljuci();

        // pri ručnom startu (ili ako je prvo pokretanje) — otvori prozor
        if (!Postavke.Postoji || !tiho) Prikazi();
        // Checks once immediately instead of waiting for the first 30-second tick.
        _ = ProvjeriRasporedAsync();
    }

    public void Prikazi()
    {
        if (_forma == null || _forma.IsDisposed) _forma = new GlavnaForma();
        _forma.Show();
        if (_forma.WindowState == FormWindowState.Minimized) _forma.WindowState = FormWindowState.Normal;
        _forma.Activate();
    }

    /// <summary>
    /// A task is due when its hour interval has elapsed since the last run (a task never run counts
    /// as MinValue), or when a listed time of today or yesterday has passed with no run since.
    /// Example: slot 02:00, last run the day before: at 02:03 the lag is 3 minutes, so it is due;
    /// at 09:00 the lag is 7 hours, due only with NadoknadiPropusteni.
    /// </summary>
    public static bool NaRedu(Zadatak z, DateTime sada)
    {
        if (!z.Aktivan) return false;
        var zadnje = z.ZadnjePokretanje ?? DateTime.MinValue;
        if (z.SvakihSati > 0 && sada - zadnje >= TimeSpan.FromHours(z.SvakihSati)) return true;
        foreach (var r in Zadatak.Redovi(z.Vremena))
            if (TimeSpan.TryParse(r, out var t))
                foreach (var dan in new[] { sada.Date, sada.Date.AddDays(-1) })
                {
                    var kad = dan + t;
                    if (kad > sada || zadnje >= kad) continue;
                    var izmak = sada - kad;
                    if (izmak <= TimeSpan.FromMinutes(5) || (z.NadoknadiPropusteni && izmak <= TimeSpan.FromHours(12))) return true;
                }
        return false;
    }

    async Task ProvjeriRasporedAsync()
    {
        // While a run is active this check is skipped, and the next tick checks again.
        if (_radi) return;
        var s = Postavke.Ucitaj();
        var sada = DateTime.Now;
        var dospjeli = s.Zadaci.Where(z => NaRedu(z, sada)).Select(z => z.Id).ToList();
        if (dospjeli.Count > 0) await PokreniAsync(dospjeli, rucno: false);
    }

    public async Task PokreniAsync(List<string>? idovi, bool rucno)
    {
        if (_radi) { _ikona.ShowBalloonTip(3000, "esBackup", "Backup je već u toku.", ToolTipIcon.Info); return; }
        // Check and set both happen before the first await, so two callers on the UI thread cannot
        // both get past them.
        _radi = true;
        try
        {
            var zadaci = Postavke.Ucitaj().Zadaci
                .Where(z => idovi == null ? z.Aktivan : idovi.Contains(z.Id)).ToList();
            foreach (var z in zadaci)
            {
                _ikona.Text = Skrati("esBackup — radi: " + z.Naziv);
                var r = await Task.Run(() => new BackupMotor().PokreniAsync(z));

                // Settings are reloaded so edits made during the backup survive; only the status
                // fields change, and a deleted task's result is dropped.
                var s = Postavke.Ucitaj();
                var svjez = s.Zadaci.FirstOrDefault(x => x.Id == z.Id);
                if (svjez != null)
                {
                    svjez.ZadnjePokretanje = DateTime.Now;
                    svjez.ZadnjiUspjeh = r.Uspjeh;
                    svjez.ZadnjaPoruka = r.Poruka;
                    s.Snimi();
                }
                // Errors always raise a balloon; successes do so only for manual runs.
                if (!r.Uspjeh) _ikona.ShowBalloonTip(10000, "esBackup — GREŠKA: " + z.Naziv, Skrati(r.Poruka, 250), ToolTipIcon.Error);
                else if (rucno) _ikona.ShowBalloonTip(4000, "esBackup — " + z.Naziv, Skrati(r.Poruka, 250), ToolTipIcon.Info);
                _forma?.OsvjeziStanje();
            }
        }
        finally { _radi = false; _ikona.Text = "esBackup — OBROTIA"; }
    }

    public bool Radi => _radi;

    void Izlaz()
    {
        var pitanje =
            "Ako zatvorite esBackup, automatski backup se neće raditi dok se ponovo ne pokrene " +
            "(ili do sljedećeg uključenja računara).\nZatvoriti?";
        if (MessageBox.Show(pitanje, "esBackup", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        _timer.Stop();
        _ikona.Visible = false;
        _ikona.Dispose();
        _forma?.Dispose();
        ExitThread();
    }

    /// <summary>
    /// The result never exceeds n characters: for n=5, "abcdefg" becomes "abcd…".
    /// </summary>
    static string Skrati(string s, int n = 63) => s.Length <= n ? s : s[..(n - 1)] + "…";
}
