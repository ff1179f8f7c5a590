/*
 * Centralizes the program's look: a color palette, name constants, icons and images read from
 * embedded assembly resources, and factory methods that build styled WinForms pieces. Zaglavlje
 * and Podnozje build the header and footer panels, Dugme builds styled buttons, and OProgramu
 * combines them into a modal dialog. OProgramu gets its window icon from the cached Ikona, while
 * Logo and Znak return a new Image on every read. The returned controls rely on WinForms docking
 * order, so the order of Controls.Add calls decides layout.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace EsBackup;

/// <summary>OBROTIA brend za esBackup — boje, ikona, logo i zajednički elementi prozora.</summary>
internal static class Brend
{
    /// <summary>Paleta boja — mornarska plava s plavim akcentom.</summary>
    public static readonly Color Navy = Color.FromArgb(7, 22, 47);
    public static readonly Color NavySvijetla = Color.FromArgb(11, 36, 77);
    public static readonly Color Plava = Color.FromArgb(37, 99, 235);
    public static readonly Color Zelena = Color.FromArgb(22, 163, 74);
    public static readonly Color Crvena = Color.FromArgb(220, 38, 38);
    public static readonly Color Pozadina = Color.FromArgb(241, 245, 249);
    public static readonly Color KarticaBoja = Color.White;
    public static readonly Color Rub = Color.FromArgb(215, 222, 232);
    public static readonly Color Tekst = Color.FromArgb(15, 23, 42);
    public static readonly Color TekstSivi = Color.FromArgb(100, 116, 139);

    /// <summary>
    /// These name constants are reused in the footer label, the footer link and the about text, so
    /// changing them here changes every place at once.
    /// </summary>
    public const string Firma = "OBROTIA";
    public const string Mjesto = "Primjerovo, Bosna i Hercegovina";
    public const string Web = "www.obrotia.example";
    public const string WebUrl = "https://www.obrotia.example";

    /// <summary>Verzija programa iz sklopa.</summary>
    public static string Verzija =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// Returns null when no embedded resource has exactly this manifest name, and every caller
    /// treats null as "use a fallback".
    /// </summary>
    private static Stream? Resurs(string ime) =>
        Assembly.GetExecutingAssembly().GetManifestResourceStream(ime);

    /// <summary>
    /// Cache for Ikona: filled on the first read and returned unchanged afterwards.
    /// </summary>
    private static Icon? _ikona;
    /// <summary>Ikona programa; bez resursa se koristi sistemska ikona štita.</summary>
    public static Icon Ikona
    {
        get
        {
            if (_ikona is null)
            {
                var s = Resurs("esBackup.ico");
                // The resource stream is read once, and every later read of Ikona returns this
                // same Icon instance.
                _ikona = s is null ? SystemIcons.Shield : new Icon(s);
            }
            return _ikona;
        }
    }

    /// <summary>Mala verzija ikone (16×16) za zaglavlje prozora.</summary>
    public static Icon IkonaMala
    {
        get
        {
            // Unlike Ikona, this is not cached, so each read opens the resource again and builds a
            // new 16×16 Icon.
            var s = Resurs("esBackup.ico");
            return s is null ? SystemIcons.Shield : new Icon(s, 16, 16);
        }
    }

    /// <summary>Logo firme za desnu stranu zaglavlja.</summary>
    public static Image? Logo { get { var s = Resurs("OBROTIA_brand.png"); return s is null ? null : Image.FromStream(s); } }
    /// <summary>Znak programa za lijevu stranu zaglavlja.</summary>
    public static Image? Znak { get { var s = Resurs("esBackup_256.png"); return s is null ? null : Image.FromStream(s); } }

    /// <summary>Dugme u OBROTIA stilu; primarno ima plavu popunu bijelim tekstom.</summary>
    public static Button Dugme(string tekst, Action akcija, Color? boja = null, bool primarno = false)
    {
        // The color argument boja matters only for primary buttons, where it sets the fill, border
        // and hover color. Non-primary buttons are always white with a Rub border, whatever boja
        // is.
        var b = new Button
        {
            Text = tekst,
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Padding = new Padding(10, 5, 10, 5),
            Margin = new Padding(4),
            Font = new Font("Segoe UI", 9.5f, primarno ? FontStyle.Bold : FontStyle.Regular),
            BackColor = primarno ? (boja ?? Plava) : Color.White,
            ForeColor = primarno ? Color.White : Tekst,
            UseVisualStyleBackColor = false,
        };
        b.FlatAppearance.BorderSize = 1;
        b.FlatAppearance.BorderColor = primarno ? (boja ?? Plava) : Rub;
        // For a primary button the hover color is the fill lightened by 15%. Other buttons use a
        // fixed pale blue.
        b.FlatAppearance.MouseOverBackColor = primarno
            ? ControlPaint.Light(boja ?? Plava, 0.15f)
            : Color.FromArgb(239, 246, 255);
        b.Click += (_, _) => akcija();
        return b;
    }

    /// <summary>Gornje zaglavlje u OBROTIA brendu — naslov lijevo, logo desno.</summary>
    public static Panel Zaglavlje(string naslov, string opis)
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 92 };
        // Logo and Znak build a new Image on each access, so they are read once here and captured
        // by the Paint handler instead of being decoded on every repaint.
        var logo = Logo;
        var znak = Znak;
        p.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            using (var pozadina = new System.Drawing.Drawing2D.LinearGradientBrush(p.ClientRectangle, Navy, NavySvijetla, System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                g.FillRectangle(pozadina, p.ClientRectangle);
            using (var sjaj = new SolidBrush(Plava))
                g.FillRectangle(sjaj, 0, p.Height - 3, p.Width, 3);

            // The text starts 18 px from the left. When the sign image exists, the text moves 72
            // px further right (58 px image plus a 14 px gap), so it starts at 90.
            int x = 18;
            if (znak is not null)
            {
                g.DrawImage(znak, new Rectangle(x, 16, 58, 58));
                x += 72;
            }

            using var naslovFont = new Font("Segoe UI Semibold", 19f);
            using var opisFont = new Font("Segoe UI", 9.5f);
            g.DrawString(naslov, naslovFont, Brushes.White, x, 14f);
            using (var opisKist = new SolidBrush(Color.FromArgb(199, 214, 240)))
                g.DrawString(opis, opisFont, opisKist, x + 2, 54f);

            if (logo is not null)
            {
                // The logo is scaled to 62 px high while keeping its aspect ratio. For example, a
                // 300×100 image gives a width of 300*62/100 = 186, drawn at p.Width-204 and
                // y=(92-62)/2-1=14. Math.Max stops a division by zero when the height is 0.
                int visina = 62, sirina = logo.Width * visina / Math.Max(1, logo.Height);
                g.DrawImage(logo, new Rectangle(p.Width - sirina - 18, (p.Height - visina) / 2 - 1, sirina, visina));
            }
        };
        // The gradient and the right-aligned logo depend on the panel size, so any resize forces a
        // full repaint.
        p.Resize += (_, _) => p.Invalidate();
        return p;
    }

    /// <summary>Donji OBROTIA red — copyright, klikabilni web sajt, verzija i "O programu".</summary>
    public static Panel Podnozje(Action? oProgramu = null)
    {
        var p = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 30,
            BackColor = Navy,
            Padding = new Padding(14, 0, 14, 0),
        };
        // The year comes from the clock when the footer is built, not on each paint.
        var copy = new Label
        {
            Text = $"© {DateTime.Now.Year} {Firma}, {Mjesto}",
            Dock = DockStyle.Left,
            AutoSize = false,
            Width = 420,
            ForeColor = Color.FromArgb(147, 170, 204),
            TextAlign = ContentAlignment.MiddleLeft,
        };
        var web = new LinkLabel
        {
            Text = Web,
            Dock = DockStyle.Right,
            AutoSize = false,
            Width = 120,
            TextAlign = ContentAlignment.MiddleRight,
            LinkColor = Color.FromArgb(147, 197, 253),
            ActiveLinkColor = Color.White,
        };
        web.LinkClicked += (_, _) => OtvoriWeb();
        var verzija = new LinkLabel
        {
            Text = $"esBackup v{Verzija}  ·  O programu",
            Dock = DockStyle.Right,
            AutoSize = false,
            Width = 220,
            TextAlign = ContentAlignment.MiddleRight,
            LinkColor = Color.FromArgb(147, 170, 204),
            ActiveLinkColor = Color.White,
        };
        // With no oProgramu callback, clicking the version link does nothing.
        verzija.LinkClicked += (_, _) => oProgramu?.Invoke();
        // Right-docked controls with a higher index dock first. Web is added last, so it takes the
        // far right, and verzija sits to its left.
        p.Controls.Add(copy);
        p.Controls.Add(verzija);
        p.Controls.Add(web);
        return p;
    }

    /// <summary>Otvara web sajt u podrazumijevanom browseru.</summary>
    public static void OtvoriWeb()
    {
        // UseShellExecute is needed so the URL opens in the default browser rather than being
        // started as an executable. Any failure is ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(WebUrl) { UseShellExecute = true }); }
        catch { /* best-effort */ }
    }

    /// <summary>Mali "O programu" dijalog u OBROTIA brendu (verzija, autor, kontakt).</summary>
    public static void OProgramu(IWin32Window? owner = null)
    {
        // The using statement disposes the form once the modal ShowDialog returns.
        using var f = new Form
        {
            Text = "O programu — esBackup",
            Width = 560,
            Height = 400,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Color.White,
            Icon = Ikona,
            Font = new Font("Segoe UI", 9.5f),
        };
        var opis = new Label
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(22, 16, 22, 10),
            ForeColor = Tekst,
            Text =
                $"esBackup  v{Verzija}\n\n" +
                "Automatski backup SQL Server, SQLite i MySQL baza, foldera i fajlova — " +
                "ZIP s AES-256 lozinkom, više zadataka i termina, lokalno, na mrežu, USB ili u Google Drive / Dropbox / OneDrive.\n\n" +
                "Za OBROTIA programe (eSERP, KasaPOS) backup se podešava sam.\n\n" +
                $"Razvoj i autor:  {Firma}, {Mjesto}\n" +
                $"Web:  {Web}",
        };
        // Primary button in the accent blue, and clicking it closes the dialog.
        var zatvori = Dugme("Zatvori", f.Close, Plava, primarno: true);
        zatvori.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        var donji = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 6, 12, 6) };
        // With RightToLeft flow, the first control added appears rightmost, so Zatvori sits at the
        // right edge and the web button sits to its left.
        donji.Controls.Add(zatvori);
        donji.Controls.Add(Dugme("🌐 www.obrotia.example", OtvoriWeb));
        // The header is added last, so it docks first at the top. Donji then takes the bottom, and
        // opis fills what remains.
        f.Controls.Add(opis);
        f.Controls.Add(donji);
        f.Controls.Add(Zaglavlje("esBackup", "Siguran, automatski backup — OBROTIA"));
        f.ShowDialog(owner);
    }

    /// <summary>Kartica sa naslovom i bijelom osnovom ispunjava ostatak prozora.</summary>
    public static Panel Kartica(string naslov, Control sadrzaj, Padding? margina = null)
    {
        // The outer panel shows the background color around the card. Without a margin, the
        // padding defaults to 8 px on each side.
        var spolja = new Panel { Dock = DockStyle.Fill, Padding = margina ?? new Padding(8), BackColor = Pozadina };
        var kutija = new Panel { Dock = DockStyle.Fill, BackColor = KarticaBoja, Padding = new Padding(10, 6, 10, 10) };
        kutija.Paint += (_, e) =>
        {
            using var kist = new Pen(Rub);
            // DrawRectangle covers width+1 by height+1 pixels, so 1 is subtracted to keep the
            // right and bottom border lines visible.
            e.Graphics.DrawRectangle(kist, 0, 0, kutija.Width - 1, kutija.Height - 1);
        };
        // Dock redoslijed: dodaje se sadržaj pa naslov — naslov ima viši indeks, usidri se prvi
        // pa sadržaj ispuni ostatak kartice.
        var naslovLabela = new Label
        {
            Text = naslov,
            Dock = DockStyle.Top,
            Height = 28,
            Font = new Font("Segoe UI Semibold", 11f),
            ForeColor = Tekst,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        // This sets Dock on the caller's control, overwriting any Dock value it had before.
        sadrzaj.Dock = DockStyle.Fill;
        kutija.Controls.Add(sadrzaj);
        kutija.Controls.Add(naslovLabela);
        spolja.Controls.Add(kutija);
        return spolja;
    }
}
