/*
 * Shows and edits the list of backup tasks, runs them, and streams the shared log. The form loads
 * the settings into `_p`, shows each task as an owner-drawn list row, and edits the selected task
 * through the PropertyGrid and toolbar dialogs. Edits stay in memory with `_izmjena` set until
 * `Snimi` writes them to disk. Before writing, `Snimi` merges in newer run results, because
 * background runs record their outcome in the same settings file. Log lines arrive through the
 * `Dnevnik.NovaPoruka` event and may come from other threads, so they are marshalled onto the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using System.Diagnostics;

using Microsoft.Data.SqlClient;

namespace EsBackup;

/// <summary>
/// Glavni prozor programa: lista zadataka + detalji + dnevnik.
/// </summary>
sealed class GlavnaForma : Form
{
    /// <summary>
    /// In-memory settings that every action edits; they reach disk only through `Snimi`.
    /// </summary>
    Postavke _p;
    readonly ListBox _lista;
    readonly PropertyGrid _grid;
    readonly TextBox _log;
    readonly Label _stanje;
    readonly CheckBox _autostart;
    /// <summary>
    /// Dirty flag for unsaved edits. Set by grid changes and list actions, cleared by `Snimi` and
    /// on closing.
    /// </summary>
    bool _izmjena;

    /// <summary>
    /// Null when nothing is selected. Every task action starts by checking this and returns early
    /// on null.
    /// </summary>
    Zadatak? Odabrani => _lista.SelectedItem as Zadatak;

    public GlavnaForma()
    {
        _p = Postavke.Ucitaj();

        // Owner-draw with a fixed 46-pixel row height gives room for the title line and subtitle
        // line painted in `CrtajZadatak`.
        _lista = new ListBox
        {
            IntegralHeight = false,
            Font = new Font("Segoe UI", 10f),
            BorderStyle = BorderStyle.None,
            DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = 46
        };

        _grid = new PropertyGrid
        {
            ToolbarVisible = false,
            PropertySort = PropertySort.Categorized,
            HelpVisible = true,
            Font = new Font("Segoe UI", 9.5f),
            CategoryForeColor = Brend.Navy,
            LineColor = Color.FromArgb(226, 232, 240),
            HelpBackColor = Color.FromArgb(248, 250, 252),
        };

        _log = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 9f),
            BackColor = Color.FromArgb(248, 250, 252),
            BorderStyle = BorderStyle.None
        };

        _stanje = new Label
        {
            Dock = DockStyle.Top,
            Height = 48,
            Padding = new Padding(10, 6, 10, 4),
            Font = new Font("Segoe UI", 9.5f),
            AutoEllipsis = true,
            BackColor = Color.FromArgb(240, 253, 244)
        };

        _autostart = new CheckBox
        {
            Text = "Pokreći s Windowsom",
            AutoSize = true,
            Margin = new Padding(14, 10, 6, 0),
            ForeColor = Brend.Tekst
        };

        Text = "esBackup — automatski backup  ·  OBROTIA";
        Width = 1220;
        Height = 820;
        MinimumSize = new Size(980, 640);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Brend.Pozadina;
        Icon = Brend.Ikona;

        // === LIJEVO: lista zadataka + dugme dodati ===
        var lijevo = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };

        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 132,
            Padding = new Padding(2, 6, 2, 2),
            BackColor = Color.White
        };
        // The local `Dugme` below resolves these calls. Buttons given a colour are drawn with the
        // accent flag set.
        toolbar.Controls.Add(Dugme("+ Novi zadatak", NoviZadatak, Brend.Plava));
        toolbar.Controls.Add(Dugme("🔍 Pronađi eSERP / KasaPOS", PronadjiObrotia, Brend.Zelena));
        toolbar.Controls.Add(Dugme("⧉ Kopiraj", Kopiraj));
        toolbar.Controls.Add(Dugme("🗑 Obriši", Obrisi));

        // The Fill list is added before the Bottom toolbar, so the toolbar takes its edge first
        // and the list gets the remaining space.
        _lista.Dock = DockStyle.Fill;
        lijevo.Controls.Add(_lista);
        lijevo.Controls.Add(toolbar);
        _lista.DrawItem += CrtajZadatak;

        // Passes `boja != null` as the fourth argument, so only coloured buttons are marked as
        // primary.
        Control Dugme(string tekst, Action a, Color? boja = null) => Brend.Dugme(tekst, a, boja, boja != null);

        // === DESNO: detalji zadatka ===
        var desno = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        var alati = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 80,
            Padding = new Padding(0, 0, 0, 4),
            BackColor = Color.White
        };
        alati.Controls.Add(Dugme("☑ Odaberi baze…", OdaberiBaze, Brend.Plava));
        alati.Controls.Add(Dugme("+ Izvor: folder…", DodajFolderIzvor));
        alati.Controls.Add(Dugme("+ Izvor: fajl…", DodajFajlIzvor));
        alati.Controls.Add(Dugme("+ Odredište: disk / USB / mreža…", DodajOdrediste));
        alati.Controls.Add(Dugme("☁ Google Drive / Dropbox / OneDrive", DodajCloud));
        alati.Controls.Add(Dugme("🔌 Test", TestKonekcije));
        alati.Controls.Add(Dugme("📁 Otvori odredište", OtvoriOdrediste));

        // Fill grid first, then the Top status label and Top toolbar. Later Top-docked controls
        // sit above earlier ones, so the toolbar ends up on top and the status label sits just
        // below it.
        _grid.Dock = DockStyle.Fill;
        desno.Controls.Add(_grid);
        desno.Controls.Add(_stanje);
        desno.Controls.Add(alati);

        // === GORNJI DIO: lista + detalji ===
        var gore = new SplitContainer
        {
            Dock = DockStyle.Fill,
            FixedPanel = FixedPanel.Panel1,
            BackColor = Brend.Pozadina,
            SplitterWidth = 2
        };
        gore.Panel1.Controls.Add(Brend.Kartica("🗂  Backup zadaci", lijevo));
        gore.Panel2.Controls.Add(Brend.Kartica("⚙  Podešavanje zadatka", desno));

        // === DONJI DIO: akcije + dnevnik ===
        var donji = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        var akcije = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, BackColor = Color.White };
        akcije.Controls.Add(Dugme("▶  Pokreni odabrani sada", PokreniOdabrani, Brend.Zelena));
        // Saves first so the background run reads the current settings. It passes no id list,
        // whereas `PokreniOdabrani` passes only the selected task's id.
        akcije.Controls.Add(Dugme("▶▶  Pokreni sve aktivne", async () => { Snimi(); if (TrayKontekst.Trenutni != null) await TrayKontekst.Trenutni.PokreniAsync(null, true); }));
        akcije.Controls.Add(Dugme("💾  Snimi postavke", () => Snimi(true), Brend.Plava));
        // Opens the full log file in Notepad; any failure to start it is ignored.
        akcije.Controls.Add(Dugme("📄 Cijeli dnevnik", () => { try { Process.Start("notepad.exe", Dnevnik.Putanja); } catch { } }));
        akcije.Controls.Add(_autostart);

        _log.Dock = DockStyle.Fill;
        donji.Controls.Add(_log);
        donji.Controls.Add(akcije);

        var glavni = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            BackColor = Brend.Pozadina,
            SplitterWidth = 2
        };
        glavni.Panel1.Controls.Add(gore);
        glavni.Panel2.Controls.Add(Brend.Kartica("📋  Dnevnik", donji));

        // The Fill container is added before the header and footer, so they claim the top and
        // bottom edges and it fills what remains.
        Controls.Add(glavni);
        Controls.Add(Brend.Zaglavlje("esBackup",
            "Automatski backup baza i fajlova  ·  SQL Server · SQLite · MySQL · folderi  ·  lokalno, mreža, USB i cloud"));
        Controls.Add(Brend.Podnozje(() => Brend.OProgramu(this)));

        // Splitter distances are set after the form is shown, when the real sizes are known.
        // Out-of-range values throw, so the catch keeps a too-small window from failing. For
        // example, a height of 820 gives the log area about 230 pixels, but never less than 300
        // pixels for the upper part.
        Shown += (_, _) =>
        {
            try
            {
                gore.SplitterDistance = 360;
                glavni.SplitterDistance = Math.Max(300, glavni.Height - 230);
            }
            catch { }
        };

        // The initial state is assigned before the handler is attached, so loading the form does
        // not toggle autostart or trigger a save.
        _autostart.Checked = Autostart.Ukljucen;
        _autostart.CheckedChanged += (_, _) =>
        {
            if (_autostart.Checked) Autostart.Ukljuci(); else Autostart.Iskljuci();
            // The opposite of the checkbox is stored so the setting persists, and it is saved
            // immediately rather than waiting for the dirty flag.
            _p.BezAutostarta = !_autostart.Checked;
            Snimi();
        };

        // The grid edits the same `Zadatak` object that is in the list, so property changes apply
        // directly to `_p`.
        _lista.SelectedIndexChanged += (_, _) =>
        {
            _grid.SelectedObject = _lista.SelectedItem;
            PrikaziStanje();
        };
        // The grid is refreshed because one property can change what the others show. The list is
        // rebuilt because the name and active flag affect how rows are drawn.
        _grid.PropertyValueChanged += (_, _) => { _izmjena = true; _grid.Refresh(); OsvjeziListu(); };

        Dnevnik.NovaPoruka += Dodaj;
        // Offers to save unsaved edits. Answering No keeps them only in memory.
        FormClosing += (_, e) =>
        {
            if (_izmjena && MessageBox.Show(this, "Snimiti izmjene postavki?", "esBackup",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                Snimi();
            _izmjena = false;

            // A user close only hides the window, so the app keeps running. Shutdown or a
            // programmatic close lets the form close for real.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        };
        // Unsubscribes so the static log event does not keep calling into a disposed form.
        FormClosed += (_, _) => Dnevnik.NovaPoruka -= Dodaj;

        Load += (_, _) =>
        {
            try
            {
                // Shows only the last 200 lines of the log file, then scrolls to the end. A read
                // error just leaves the box empty.
                if (File.Exists(Dnevnik.Putanja))
                    _log.Text = string.Join(Environment.NewLine, File.ReadLines(Dnevnik.Putanja).TakeLast(200)) + Environment.NewLine;
            }
            catch { }
            _log.SelectionStart = _log.TextLength;
            _log.ScrollToCaret();
            OsvjeziListu();
            // With no tasks yet, program detection is offered right away.
            if (_p.Zadaci.Count == 0)
                PronadjiObrotia();
            if (_lista.Items.Count > 0)
                _lista.SelectedIndex = 0;
        };
    }

    /* ============== prikaz ============== */

    void OsvjeziListu()
    {
        // Remembers the selected object, because clearing `Items` loses the selection. It is
        // restored only if the same task is still in `_p.Zadaci`, for example not after a delete.
        var odabrani = Odabrani;
        _lista.BeginUpdate();
        _lista.Items.Clear();
        foreach (var z in _p.Zadaci)
            _lista.Items.Add(z);
        _lista.EndUpdate();
        if (odabrani != null && _p.Zadaci.Contains(odabrani))
            _lista.SelectedItem = odabrani;
        PrikaziStanje();
    }

    /// <summary>
    /// Two-line status for the selected task: last run result, then the next run time or a note
    /// that the task is off. Colours are red after a failure, green after a success, and neutral
    /// gray when the task has never run.
    /// </summary>
    void PrikaziStanje()
    {
        var z = Odabrani;
        if (z == null)
        {
            _stanje.Text = "";
            return;
        }
        var sljedeci = SljedeciTermin(z);
        _stanje.Text = (z.ZadnjePokretanje == null
                ? "Još nije pokretan."
                : $"Zadnji backup: {z.ZadnjePokretanje:dd.MM.yyyy HH:mm} — {(z.ZadnjiUspjeh == true ? "✔ " : "✖ ")}{z.ZadnjaPoruka}")
            + Environment.NewLine
            + (z.Aktivan ? "Sljedeći: " + sljedeci : "Zadatak je isključen (ne radi po rasporedu).");
        _stanje.ForeColor = z.ZadnjiUspjeh == false ? Color.FromArgb(153, 27, 27) : Color.FromArgb(22, 101, 52);
        _stanje.BackColor = z.ZadnjiUspjeh == false ? Color.FromArgb(254, 242, 242)
            : z.ZadnjiUspjeh == true ? Color.FromArgb(240, 253, 244) : Color.FromArgb(248, 250, 252);
    }

    /// <summary>
    /// Computes the earliest upcoming run from the daily times and the hourly interval. Example at
    /// 14:30 with times 02:00 and 23:00: 02:00 has already passed, so it moves to tomorrow, and
    /// 23:00 today wins. With `SvakihSati` 6 and a last run at 10:00, the hourly candidate is
    /// 16:00, which becomes the answer.
    /// </summary>
    static string SljedeciTermin(Zadatak z)
    {
        var sada = DateTime.Now;
        DateTime? najblizi = null;
        // Lines that do not parse as a TimeSpan are skipped without a message.
        foreach (var red in Zadatak.Redovi(z.Vremena))
            if (TimeSpan.TryParse(red, out var ts))
            {
                var t = sada.Date + ts;
                if (t <= sada) t = t.AddDays(1);
                if (najblizi == null || t < najblizi) najblizi = t;
            }
        if (z.SvakihSati > 0)
        {
            var t = (z.ZadnjePokretanje ?? sada).AddHours(z.SvakihSati);
            // An overdue interval, for example a last run at 07:00 plus 6 hours while it is now
            // 14:30, is shown as "now" rather than a time in the past.
            if (t < sada) t = sada;
            if (najblizi == null || t < najblizi) najblizi = t;
        }
        return najblizi == null ? "nije zakazan (upišite Vremena ili Svakih X sati)" : ((DateTime)najblizi).ToString("dd.MM.yyyy HH:mm");
    }
    /// <summary>
    /// Public refresh that can be called from any thread; it re-posts itself to the UI thread. It
    /// copies only the run outcome fields from disk into the in-memory tasks, matched by `Id`, so
    /// unsaved edits in `_p` are kept.
    /// </summary>
    public void OsvjeziStanje()
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(OsvjeziStanje); return; }
        // uzmi svježe stanje (zadnje pokretanje, ishod) sa diska
        var svjezi = Postavke.Ucitaj();
        foreach (var z in _p.Zadaci)
        {
            var novi = svjezi.Zadaci.FirstOrDefault(x => x.Id == z.Id);
            if (novi != null)
            {
                z.ZadnjePokretanje = novi.ZadnjePokretanje;
                z.ZadnjiUspjeh = novi.ZadnjiUspjeh;
                z.ZadnjaPoruka = novi.ZadnjaPoruka;
            }
        }
        _lista.Invalidate();
        OsvjeziListu();
    }
    /* ============== akcije nad zadacima ============== */

    void CrtajZadatak(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= _lista.Items.Count || _lista.Items[e.Index] is not Zadatak z) return;
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var oznacen = (e.State & DrawItemState.Selected) != 0;

        using (var pozadina = new SolidBrush(oznacen ? Color.FromArgb(219, 234, 254) : Color.White))
            g.FillRectangle(pozadina, e.Bounds);
        // Selected rows get a 4-pixel blue bar on the left edge in addition to the light blue
        // background.
        if (oznacen)
            using (var traka = new SolidBrush(Brend.Plava))
                g.FillRectangle(traka, e.Bounds.X, e.Bounds.Y, 4, e.Bounds.Height);

        // tačkica ispred: zeleno = ide po rasporedu i zadnji je uspio,
        // crveno = zadnji nije uspio, sivo = isključen
        var boja = z.Aktivan
            ? (z.ZadnjiUspjeh == true ? Brend.Zelena : z.ZadnjiUspjeh == false ? Brend.Crvena : Color.FromArgb(148, 163, 184))
            : Color.FromArgb(203, 213, 225);
        using (var kruzic = new SolidBrush(boja))
            g.FillEllipse(kruzic, e.Bounds.X + 12, e.Bounds.Y + 17, 12, 12);

        // The fonts are created per paint call and disposed when the method ends via `using var`.
        using var fnaslov = new Font("Segoe UI Semibold", 10f);
        using var fpod = new Font("Segoe UI", 8.5f);
        string vrstaTekst = z.Vrsta switch
        {
            VrstaIzvora.SqlServer => z.KoristiEserpPostavke ? "eSERP · SQL Server" : "SQL Server",
            VrstaIzvora.SQLite => "SQLite",
            VrstaIzvora.MySQL => "MySQL",
            _ => "Folderi i fajlovi"
        };
        string podnaslov = $"{vrstaTekst}  ·  " + (z.ZadnjePokretanje == null
            ? "još nije rađen" : $"zadnji {z.ZadnjePokretanje:dd.MM. HH:mm}");
        using (var n = new SolidBrush(z.Aktivan ? Brend.Tekst : Brend.TekstSivi))
            g.DrawString(z.Naziv + (z.Aktivan ? "" : "  (isključen)"), fnaslov, n, e.Bounds.X + 32, e.Bounds.Y + 5);
        using (var t = new SolidBrush(Brend.TekstSivi))
            g.DrawString(podnaslov, fpod, t, e.Bounds.X + 33, e.Bounds.Y + 25);
        using (var crta = new Pen(Color.FromArgb(241, 245, 249)))
            g.DrawLine(crta, e.Bounds.X + 8, e.Bounds.Bottom - 1, e.Bounds.Right - 8, e.Bounds.Bottom - 1);
    }

    void NoviZadatak()
    {
        // Numbers the name from the current count; with 3 tasks the new one is "Novi backup 4".
        // The destination comes from the detected default. The task is saved only when `Snimi`
        // runs.
        var z = new Zadatak { Naziv = "Novi backup " + (_p.Zadaci.Count + 1), Odredista = Detekcija.ZadanoOdrediste() };
        _p.Zadaci.Add(z);
        _izmjena = true;
        OsvjeziListu();
        _lista.SelectedItem = z;
    }

    void Kopiraj()
    {
        var z = Odabrani;
        if (z == null) return;
        // Deep copy: apsolutno sve se kopira (putanje, folderi, vremena, rotacija, SQL baze, lozinke),
        // pa identična kopija zadatka traje ~dva klika umjesto cijelog ponovnog unosa.
        var k = System.Text.Json.JsonSerializer.Deserialize<Zadatak>(System.Text.Json.JsonSerializer.Serialize(z))!;
        // A new `Id` is required because saving and status refresh match tasks by `Id`. A
        // duplicate would make them confuse the two tasks.
        k.Id = Guid.NewGuid().ToString("N");
        k.Naziv = z.Naziv + " (kopija)";
        // The three passwords are assigned explicitly, so the copy holds the same values however
        // the serializer treats those properties.
        k.Lozinka = z.Lozinka;
        k.MySqlLozinka = z.MySqlLozinka;
        k.ZipLozinka = z.ZipLozinka;
        // The run history is reset, so the copy shows as never run.
        k.ZadnjePokretanje = null;
        k.ZadnjiUspjeh = null;
        k.ZadnjaPoruka = "";
        _p.Zadaci.Add(k);
        _izmjena = true;
        OsvjeziListu();
        _lista.SelectedItem = k;
    }

    void Obrisi()
    {
        var z = Odabrani;
        if (z == null) return;
        if (MessageBox.Show(this, $"Obrisati zadatak „{z.Naziv}“?\n(Postojeći backup fajlovi se NE brišu.)",
                "esBackup", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Removes the task from the settings only and does not save; it is persisted on the next
        // `Snimi`.
        _p.Zadaci.Remove(z);
        _izmjena = true;
        OsvjeziListu();
        if (_lista.Items.Count > 0)
            _lista.SelectedIndex = 0;
        else
            _grid.SelectedObject = null;
    }

    /// <summary>
    /// Asks `Detekcija` for task proposals that do not already exist in `_p.Zadaci` and lists them
    /// for confirmation. If accepted, all of them are added and saved immediately, unlike the other
    /// list actions that only set the dirty flag.
    /// </summary>
    void PronadjiObrotia()
    {
        var predlozeni = Detekcija.PredloziZadatke(_p.Zadaci);
        if (predlozeni.Count == 0)
        {
            // The message depends on whether any tasks exist. With no tasks it explains how to
            // create one by hand; otherwise it says nothing new was found.
            MessageBox.Show(this, _p.Zadaci.Count == 0
                ? "Na ovom računaru nije pronađen eSERP ni KasaPOS.\nNapravite zadatak ručno: „+ Novi zadatak“ (SQL Server, SQLite, MySQL ili folderi i fajlovi)."
                : "Nema novih OBROTIA programa za dodati (eSERP / KasaPOS su već u zadacima ili nisu instalirani).",
                "esBackup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Proposals of the SQL Server kind are described per server; every other proposal uses the
        // second wording.
        string opis = string.Join(Environment.NewLine, predlozeni.Select(z => z.Vrsta == VrstaIzvora.SqlServer
            ? $"• eSERP — sve baze firmi na serveru {z.Server}, svaki dan u {z.Vremena.Replace(";", " i ")}, u {z.Odredista}"
            : $"• KasaPOS — baza kase, svaki dan u {z.Vremena}, u {z.Odredista}"));
        if (MessageBox.Show(this, "Pronađeni su OBROTIA programi. Dodati backup za njih?\n\n" + opis
                + "\n\nSve se može promijeniti poslije (vremena, odredišta, lozinka ZIP-a).",
                "esBackup — OBROTIA programi", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _p.Zadaci.AddRange(predlozeni);
        Snimi();
        OsvjeziListu();
        _lista.SelectedItem = predlozeni[0];
    }

    /// <summary>Dodaje red u text-box koji vodi više polja.</summary>
    void DodajRed(Func<Zadatak, string> get, Action<Zadatak, string> set, string vrijednost)
    {
        var z = Odabrani;
        if (z == null) return;
        var redovi = Zadatak.Redovi(get(z)).ToList();
        if (!redovi.Contains(vrijednost, StringComparer.OrdinalIgnoreCase)) redovi.Add(vrijednost);
        set(z, string.Join(Environment.NewLine, redovi));
        _izmjena = true;
        _grid.Refresh();
    }

    /// <summary>
    /// Reads the server's databases with descriptions, shows them in a checkable dialog, and stores
    /// the checked names in `Baze`. The connection uses the detected settings or the task's own
    /// server, and always targets master. Any failure reading the list shows a warning and leaves
    /// the task unchanged.
    /// </summary>
    async void OdaberiBaze()
    {
        var z = Odabrani;
        if (z == null) return;
        if (z.Vrsta != VrstaIzvora.SqlServer)
        {
            MessageBox.Show(this, "Odabir baza je za SQL Server zadatke. Za MySQL upišite baze u polje „Baze“.",
                "esBackup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        List<(string Baza, string Opis)> baze;
        try
        {
            Cursor = Cursors.WaitCursor;
            string conn;
            string? settings = null;
            if (z.KoristiEserpPostavke)
            {
                var ve = Detekcija.Eserp() ?? throw new InvalidOperationException("eSERP postavke nisu pronađene na ovom računaru.");
                conn = Detekcija.ConnString(ve.Server, ve.Windows, ve.Korisnik, ve.Lozinka, "master");
                settings = ve.SettingsBaza;
            }
            else
                conn = Detekcija.ConnString(z.Server, z.WindowsPrijava, z.Korisnik, z.Lozinka, "master");
            // The settings database is passed even for tasks with their own server settings, taken
            // from detection when it exists, so descriptions can still be looked up. It is null
            // when detection finds nothing.
            baze = await Detekcija.SveBazeSOpisomAsync(conn, settings ?? Detekcija.Eserp()?.SettingsBaza);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Ne mogu pročitati listu baza: " + ex.Message, "esBackup",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        finally { Cursor = Cursors.Default; }

        var odabrane = Zadatak.Redovi(z.Baze).ToHashSet(StringComparer.OrdinalIgnoreCase);
        using var f = new Form
        {
            Text = "Odaberite baze za backup — " + z.Naziv,
            Width = 720,
            Height = 600,
            StartPosition = FormStartPosition.CenterParent,
            Icon = Brend.Ikona,
            Font = Font,
            BackColor = Color.White,
            MinimizeBox = false
        };
        var lista = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            CheckBoxes = true,
            FullRowSelect = true,
            GridLines = false,
            BorderStyle = BorderStyle.None
        };
        lista.Columns.Add("Baza", 230);
        lista.Columns.Add("Opis", 430);
        foreach (var (baza, opis) in baze)
            lista.Items.Add(new ListViewItem(new[] { baza, opis })
            {
                // Pre-check rule: with `SveEserpBaze` on, databases are checked by description
                // prefix; otherwise only those already listed in `Baze` are checked. Rows without
                // a description are shown in gray.
                Checked = z.SveEserpBaze ? opis.StartsWith("eSERP") : odabrane.Contains(baza),
                ForeColor = opis == "" ? Brend.TekstSivi : Brend.Tekst
            });

        var filter = new TextBox { Dock = DockStyle.Top, Margin = new Padding(8) };
        // The filter only highlights matching rows, by name or description, in yellow and scrolls
        // to the first match. It does not hide rows, so hidden rows can never stay checked unseen.
        filter.TextChanged += (_, _) =>
        {
            string t = filter.Text.Trim();
            foreach (ListViewItem it in lista.Items)
                it.BackColor = t != "" && (it.Text + " " + it.SubItems[1].Text).Contains(t, StringComparison.CurrentCultureIgnoreCase)
                    ? Color.FromArgb(254, 249, 195) : Color.White;
            lista.Items.Cast<ListViewItem>().FirstOrDefault(it => it.BackColor != Color.White)?.EnsureVisible();
        };

        // The flow runs right to left, so Potvrdi, added first, appears at the far right.
        var dno = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8, 8, 8, 4),
            BackColor = Brend.Pozadina
        };
        var info = new Label { AutoSize = true, Margin = new Padding(8, 12, 8, 0), ForeColor = Brend.TekstSivi };
        // The count is updated on every `ItemChecked` event and once before the dialog opens.
        void azurirajInfo() => info.Text = $"Odabrano: {lista.CheckedItems.Count} od {lista.Items.Count}";
        lista.ItemChecked += (_, _) => azurirajInfo();
        dno.Controls.Add(Brend.Dugme("✔ Potvrdi", () => f.DialogResult = DialogResult.OK, Brend.Zelena, true));
        dno.Controls.Add(Brend.Dugme("Odustani", () => f.DialogResult = DialogResult.Cancel, null, false));
        dno.Controls.Add(Brend.Dugme("Ništa", () => { foreach (ListViewItem it in lista.Items) it.Checked = false; }, null, false));
        dno.Controls.Add(Brend.Dugme("Sve eSERP", () => { foreach (ListViewItem it in lista.Items) it.Checked = it.SubItems[1].Text.StartsWith("eSERP"); }, null, false));
        dno.Controls.Add(Brend.Dugme("Sve", () => { foreach (ListViewItem it in lista.Items) it.Checked = true; }, null, false));
        dno.Controls.Add(info);

        f.Controls.Add(lista);
        f.Controls.Add(filter);
        f.Controls.Add(dno);
        azurirajInfo();
        if (f.ShowDialog(this) != DialogResult.OK) return;

        var izabrane = lista.CheckedItems.Cast<ListViewItem>().Select(i => i.Text).ToList();
        // Confirming with nothing checked changes nothing, so a task can never be left with an
        // empty database list.
        if (izabrane.Count == 0)
        {
            MessageBox.Show(this, "Niste odabrali nijednu bazu — ništa nije promijenjeno.", "esBackup");
            return;
        }
        // Explicit selection turns off automatic inclusion, so later databases are no longer
        // picked up by themselves. The message says so, and it also reminds the user that nothing
        // is saved yet.
        z.SveEserpBaze = false;
        z.Baze = string.Join(Environment.NewLine, izabrane);
        _izmjena = true;
        _grid.Refresh();
        OsvjeziListu();
        MessageBox.Show(this, $"Za backup je odabrano {izabrane.Count} baza.\n„Sve eSERP baze“ je isključeno — nove firme se NEĆE same dodavati (dodajte ih ovdje).\nNe zaboravite „Snimi postavke“.", "esBackup", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    void DodajFolderIzvor()
    {
        var z = Odabrani;
        if (z == null) return;
        using var dlg = new FolderBrowserDialog { Description = "Folder koji se čuva (sa podfolderima)" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Adding a folder source turns the task into a folders-and-files task before the path is
        // appended.
        if (z.Vrsta != VrstaIzvora.FolderiIFajlovi)
        {
            z.Vrsta = VrstaIzvora.FolderiIFajlovi;
            _grid.Refresh();
        }
        DodajRed(x => x.Putanje, (x, v) => x.Putanje = v, dlg.SelectedPath);
    }

    void DodajFajlIzvor()
    {
        var z = Odabrani;
        if (z == null) return;
        using var dlg = new OpenFileDialog { Title = "Fajlovi koji se čuvaju (SQLite baze: .db / .sqlite)", Multiselect = true };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        foreach (var file in dlg.FileNames)
        {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            // SQLite is recognised by extension alone; the file contents are not inspected.
            bool jeSqlite = ext is ".db" or ".sqlite" or ".sqlite3" or ".db3";
            // The file goes to `SqliteFajlovi` if the task is already SQLite, or if it has a
            // SQLite extension and the task is none of the other three named kinds. Otherwise the
            // task becomes a folders-and-files task, so a `.db` picked for a SQL Server task
            // switches it and lands in `Putanje`.
            if (z.Vrsta == VrstaIzvora.SQLite ||
                (jeSqlite && z.Vrsta != VrstaIzvora.FolderiIFajlovi && z.Vrsta != VrstaIzvora.SqlServer && z.Vrsta != VrstaIzvora.MySQL))
            {
                DodajRed(x => x.SqliteFajlovi, (x, v) => x.SqliteFajlovi = v, file);
            }
            else
            {
                if (z.Vrsta != VrstaIzvora.FolderiIFajlovi)
                {
                    z.Vrsta = VrstaIzvora.FolderiIFajlovi;
                    _grid.Refresh();
                }
                DodajRed(x => x.Putanje, (x, v) => x.Putanje = v, file);
            }
        }
    }

    void DodajOdrediste()
    {
        // The dialog opens even with no selection; `DodajRed` then drops the chosen path.
        using var dlg = new FolderBrowserDialog { Description = "Gdje snimati backup (lokalni disk, USB, mrežni folder)", ShowNewFolderButton = true };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        DodajRed(x => x.Odredista, (x, v) => x.Odredista = v, dlg.SelectedPath);
    }

    void DodajCloud()
    {
        var z = Odabrani;
        if (z == null) return;
        var clouds = Detekcija.CloudFolderi();
        if (clouds.Count == 0)
        {
            MessageBox.Show(this,
                "Na računaru nije pronađen folder Google Drive, Dropbox ni OneDrive.\n\n" +
                "Instalirajte njihovu desktop aplikaciju (Google Drive for desktop, Dropbox ili OneDrive) i prijavite se — " +
                "tada esBackup snima ZIP u njihov folder, a oni ga sami šalju na cloud.\n\n" +
                "Preporuka: uključite i „Lozinka ZIP-a“.",
                "esBackup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Offers one menu entry per detected cloud sync folder, shown at the mouse cursor.
        var meni = new ContextMenuStrip();
        foreach (var (naziv, koren) in clouds)
        {
            // The target is `<sync root>\esBackup\<task name>`, with the name passed through
            // `BackupMotor.Sigurno` before it becomes a path segment.
            string cilj = Path.Combine(koren, "esBackup", BackupMotor.Sigurno(z.Naziv));
            meni.Items.Add(naziv + ": " + cilj, null, (_, _) =>
            {
                DodajRed(x => x.Odredista, (x, v) => x.Odredista = v, cilj);
                // After adding a cloud destination, the app recommends a ZIP password if none is
                // set.
                if (string.IsNullOrEmpty(z.ZipLozinka))
                    MessageBox.Show(this, "Backup ide na cloud — preporučujem da u „4. Odredište → Lozinka ZIP-a“ upišete lozinku (AES-256).\nZapamtite je: bez nje se backup ne može otvoriti.", "esBackup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
        }
        meni.Show(Cursor.Position);
    }

    /// <summary>
    /// Checks the task's sources and destinations and reports the result in one message. For SQL
    /// Server it connects to master, reads the version, edition and sysadmin membership, and
    /// explains how the backup file will be obtained. Any exception, such as a failed login, is
    /// shown as a failed test.
    /// </summary>
    async void TestKonekcije()
    {
        var z = Odabrani;
        if (z == null) return;
        try
        {
            Cursor = Cursors.WaitCursor;
            string poruka;
            switch (z.Vrsta)
            {
                case VrstaIzvora.SqlServer:
                {
                    string server, conn;
                    List<string> baze;
                    if (z.KoristiEserpPostavke)
                    {
                        var ve = Detekcija.Eserp() ?? throw new InvalidOperationException("eSERP postavke nisu pronađene na ovom računaru.");
                        server = ve.Server;
                        conn = Detekcija.ConnString(ve.Server, ve.Windows, ve.Korisnik, ve.Lozinka, "master");
                        // With `SveEserpBaze` on, the database list is queried live; otherwise it
                        // is the typed `Baze` list.
                        baze = z.SveEserpBaze ? await Detekcija.EserpBazeAsync(conn, ve.SettingsBaza) : Zadatak.Redovi(z.Baze).ToList();
                    }
                    else
                    {
                        server = z.Server;
                        conn = Detekcija.ConnString(z.Server, z.WindowsPrijava, z.Korisnik, z.Lozinka, "master");
                        baze = Zadatak.Redovi(z.Baze).ToList();
                    }
                    await using var cn = new SqlConnection(conn);
                    await cn.OpenAsync();
                    await using var cmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(50)), CAST(SERVERPROPERTY('Edition') AS nvarchar(200)), IS_SRVROLEMEMBER('sysadmin')", cn);
                    await using var r = await cmd.ExecuteReaderAsync();
                    await r.ReadAsync();
                    // `IS_SRVROLEMEMBER` can return NULL, so the flag is true only for a non-null
                    // value of 1.
                    bool sysadmin = !r.IsDBNull(2) && Convert.ToInt32(r.GetValue(2)) == 1;
                    bool lokalan = BackupMotor.JeLokalniServer(server);
                    // Lists at most 30 databases and adds an ellipsis beyond that. The last
                    // paragraph follows this order: a local server reads from disk, otherwise
                    // sysadmin fetches over SQL, otherwise a UNC share is needed and a warning is
                    // shown when none is set.
                    poruka = $"✔ Konekcija OK: {server}\nSQL Server {r.GetString(0)} — {r.GetString(1)}\n\nBaze za backup ({baze.Count}):\n  " +
                             string.Join("\n  ", baze.Take(30)) + (baze.Count > 30 ? "\n  …" : "") + "\n\n" +
                             (lokalan ? "Server je na ovom računaru — backup se uzima direktno sa diska."
                              : sysadmin ? "Server je na DRUGOM računaru — backup će se preuzeti preko SQL konekcije (prijava ima sysadmin pravo). ✔"
                              : string.IsNullOrWhiteSpace(z.DijeljeniFolderUnc)
                                  ? "⚠ Server je na drugom računaru, a prijava NEMA sysadmin pravo — upišite „Dijeljeni folder (UNC)“ ili koristite sa prijavu, ili instalirajte esBackup na server."
                                  : "Server je na drugom računaru — backup se preuzima iz dijeljenog foldera.");
                    break;
                }
                case VrstaIzvora.SQLite:
                    poruka = string.Join("\n", Zadatak.Redovi(z.SqliteFajlovi).Select(f => (File.Exists(f) ? "✔ " : "✖ ne postoji: ") + f));
                    break;
                case VrstaIzvora.FolderiIFajlovi:
                    poruka = string.Join("\n", Zadatak.Redovi(z.Putanje).Select(f => (File.Exists(f) || Directory.Exists(f) ? "✔ " : "✖ ne postoji: ") + f));
                    break;
                default:
                    poruka = "Za MySQL pokrenite backup ručno — greška mysqldump-a se vidi u dnevniku.";
                    break;
            }
            // Missing destination folders are not errors; they are marked as "will be created".
            poruka += "\n\nOdredišta:\n" + string.Join("\n", Zadatak.Redovi(z.Odredista).Select(o => (Directory.Exists(o) ? "✔ " : "○ biće kreiran: ") + o));
            MessageBox.Show(this, poruka, "esBackup — test", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "esBackup — test nije prošao", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { Cursor = Cursors.Default; }
    }

    void OtvoriOdrediste()
    {
        var z = Odabrani;
        // Only the first destination is opened. Nothing happens with no task selected or no
        // destinations.
        var put = z == null ? null : Zadatak.Redovi(z.Odredista).FirstOrDefault();
        if (put == null) return;
        try
        {
            // The folder is created first, so a not-yet-used destination still opens in Explorer.
            Directory.CreateDirectory(put);
            Process.Start("explorer.exe", put);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message); }
    }

    async void PokreniOdabrani()
    {
        var z = Odabrani;
        if (z == null) return;
        // Saves first so the background run uses the settings shown in the form.
        Snimi();
        if (TrayKontekst.Trenutni is { } t)
            await t.PokreniAsync(new List<string> { z.Id }, true);
    }

    /// <summary>
    /// Writes `_p` to disk while keeping run results that background runs wrote since the form
    /// loaded. A task takes the disk values only when the disk's last run is later, with null
    /// counting as `DateTime.MinValue`. For example, a form copy that never ran and a disk copy
    /// that ran at 10:00 gives 10:00. Failures are reported and leave `_izmjena` set.
    /// </summary>
    void Snimi(bool poruka = false)
    {
        try
        {
            // pokretanje rade zadaci u pozadini — sačuvaj samo postavke, a stanje
            // (zadnje pokretanje, ishod) uzmi sa diska da ga IZMJENA ne pregazi
            var svjezi = Postavke.Ucitaj();
            foreach (var z in _p.Zadaci)
            {
                var novi = svjezi.Zadaci.FirstOrDefault(x => x.Id == z.Id);
                if (novi?.ZadnjePokretanje > z.ZadnjePokretanje.GetValueOrDefault())
                {
                    z.ZadnjePokretanje = novi.ZadnjePokretanje;
                    z.ZadnjiUspjeh = novi.ZadnjiUspjeh;
                    z.ZadnjaPoruka = novi.ZadnjaPoruka;
                }
            }
            _p.Snimi();
            _izmjena = false;
            if (poruka)
                MessageBox.Show(this, "Postavke snimljene. Backup radi u pozadini (ikona pored sata) po zadanim vremenima.",
                    "esBackup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            OsvjeziListu();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Postavke nisu snimljene: " + ex.Message, "esBackup", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Log event handler. The event may be raised off the UI thread, so the call is re-posted with
    /// `BeginInvoke`, and it does nothing once the form is disposed.
    /// </summary>
    void Dodaj(string red)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            BeginInvoke(() => Dodaj(red));
            return;
        }
        _log.AppendText(red + Environment.NewLine);
    }
    /// <summary>
    /// Plain auto-sized button that calls `a` on each click.
    /// </summary>
    static Button Dugme(string tekst, Action a)
    {
        var b = new Button
        {
            Text = tekst,
            AutoSize = true,
            Padding = new Padding(6, 3, 6, 3),
            Margin = new Padding(3)
        };
        b.Click += (_, _) => a();
        return b;
    }
}
