/*
 * Supplies the shared colours, fonts and control factories that the admin panel's pages use, so
 * every screen gets matching labels, buttons, panels, cards, badges and info boxes. Ui returns
 * plain WinForms controls. Card is a bordered panel whose Body column holds the content, and Box
 * places an icon and wrapped text inside one. Page keeps a fixed three-control header and lets
 * subclasses clear and refill what follows it. Page runs async work through Fire, so a failure
 * becomes a toast instead of closing the window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using QRCoder;

namespace JalreRel.App;

/// <summary>Retoque visual do painel local: paleta azul-marinho/ciano, cartões com borda e botões.</summary>
public static class Ui
{
    /// <summary>
    /// Pairs such as Ok/OkBg, Error/ErrorBg, Warn/WarnBg and Info/InfoBg give the text and fill
    /// colours for one state, as StateStyle and Box use them.
    /// </summary>
    public static readonly Color Navy = Color.FromArgb(13, 54, 106);          // navy BRIROREL
    public static readonly Color NavyDark = Color.FromArgb(10, 43, 85);       // navy profundo
    public static readonly Color Cyan = Color.FromArgb(0, 193, 250);          // ciano BRIROREL
    public static readonly Color Bg = Color.FromArgb(238, 242, 247);          // fundo levemente frio
    public static readonly Color Line = Color.FromArgb(216, 223, 232);
    public static readonly Color Muted = Color.FromArgb(91, 107, 128);
    public static readonly Color Ink = Color.FromArgb(19, 35, 58);
    public static readonly Color Ok = Color.FromArgb(30, 142, 62);
    public static readonly Color OkBg = Color.FromArgb(230, 244, 234);
    public static readonly Color Error = Color.FromArgb(198, 40, 40);         // vermelho crítico
    public static readonly Color ErrorBg = Color.FromArgb(253, 236, 234);
    public static readonly Color Warn = Color.FromArgb(178, 106, 0);
    public static readonly Color WarnBg = Color.FromArgb(255, 244, 224);
    public static readonly Color Info = Color.FromArgb(21, 101, 192);
    public static readonly Color InfoBg = Color.FromArgb(228, 241, 251);
    public static readonly Color SelBg = Color.FromArgb(227, 236, 248);       // item selecionado/hover
    public static readonly Font F = new("Segoe UI", 10f);
    public static readonly Font FB = new("Segoe UI Semibold", 10f);
    public static readonly Font FS = new("Segoe UI", 9f);
    public static readonly Font FT = new("Segoe UI Semibold", 16f);
    public static readonly Font FH = new("Segoe UI Semibold", 12f);
    public static readonly Font FMono = new("Consolas", 9f);
    public static readonly Font FBig = new("Segoe UI Semibold", 22f);

    /// <summary>
    /// A null font or colour falls back to F and Ink, and the transparent background shows the
    /// parent's colour.
    /// </summary>
    public static Label L(string t, Font? f = null, Color? c = null, bool auto = true, bool wrap = false, bool bold = false) =>
        new() { Text = t, Font = bold ? new Font(f ?? F, FontStyle.Bold) : f ?? F, ForeColor = c ?? Ink, AutoSize = auto, BackColor = Color.Transparent,
            Margin = new Padding(0, 2, 0, 2), MaximumSize = wrap ? new Size(900, 0) : Size.Empty };

    /// <summary>
    /// A MaximumSize height of 0 caps only the width, so the auto-sized label wraps at width and
    /// grows downward as needed.
    /// </summary>
    public static Label Wrap(string t, int width, Font? f = null, Color? c = null) =>
        new() { Text = t, Font = f ?? F, ForeColor = c ?? Ink, AutoSize = true, MaximumSize = new Size(width, 0),
            BackColor = Color.Transparent, Margin = new Padding(0, 2, 0, 6) };

    /// <summary>
    /// Primary buttons are navy with white text, while the others are white with navy text and a
    /// Line border. UseVisualStyleBackColor is off so the flat BackColor is actually painted.
    /// </summary>
    public static Button Btn(string t, bool primary = true, EventHandler? click = null)
    {
        var b = new Button
        {
            Text = t, Font = FB, AutoSize = true, Padding = new Padding(14, 6, 14, 6), Margin = new Padding(0, 6, 8, 6),
            FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, BackColor = primary ? Navy : Color.White,
            ForeColor = primary ? Color.White : Navy, UseVisualStyleBackColor = false
        };
        b.FlatAppearance.BorderColor = primary ? Navy : Line;
        b.FlatAppearance.BorderSize = 1;
        if (click != null) b.Click += click;
        return b;
    }

    /// <summary>
    /// The width sets only a minimum, so the default 0 lets the column shrink to its content, and
    /// it never wraps into a second column.
    /// </summary>
    public static FlowLayoutPanel Col(int width = 0) => new()
    {
        FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0), Padding = new Padding(0),
        MinimumSize = new Size(width, 0)
    };

    public static FlowLayoutPanel Row() => new()
    {
        FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Margin = new Padding(0), BackColor = Color.Transparent
    };

    public static Card Card(int width, Color? border = null, Color? bg = null) =>
        new(width, border ?? Line, bg ?? Color.White);

    /// <summary>Selo colorido de estado.</summary>
    public static Label Badge(string t, Color fg, Color bg) => new()
    {
        Text = " " + t + " ", Font = new Font("Segoe UI Semibold", 8.5f), ForeColor = fg, BackColor = bg,
        AutoSize = true, Padding = new Padding(4, 2, 4, 2), Margin = new Padding(6, 4, 0, 0)
    };

    /// <summary>
    /// true gives a check on green, false a cross on red, and null falls to a warning sign on
    /// amber.
    /// </summary>
    public static (string icon, Color fg, Color bg) StateStyle(bool? ok) => ok switch
    {
        true => ("✓", Ok, OkBg),
        false => ("✕", Error, ErrorBg),
        _ => ("!", Warn, WarnBg)
    };

    /// <summary>Caixa informativa com ícone lateral.</summary>
    public static Control Box(string text, Color fg, Color bg, int width, string icon = "ℹ")
    {
        // The border and fill share one colour, so the outline blends into the tinted background.
        var card = Card(width, bg, bg);
        var row = Row();
        row.WrapContents = false;
        row.Controls.Add(L(icon, FH, fg, true));
        // The text wraps 60 pixels short of the box width to leave room for the icon and padding,
        // so a 400-pixel box wraps at 340.
        row.Controls.Add(Wrap(text, width - 60, F, fg));
        card.Body.Controls.Add(row);
        return card;
    }

    public static Image Logo()
    {
        // A missing resource yields a 1x1 bitmap instead of null, so callers always get an image.
        // The stream stays open for the image's lifetime, as Image.FromStream needs.
        var s = typeof(Ui).Assembly.GetManifestResourceStream("JalreRel.App.logo.png");
        return s != null ? Image.FromStream(s) : new Bitmap(1, 1);
    }

    /// <summary>Gera um QR Code em Bitmap com o texto informado (QRCoder, puro C#).</summary>
    public static Bitmap Qr(string text, int pixelsPerModule = 8)
    {
        using var gen = new QRCodeGenerator();
        // Uses medium error correction; the PNG bytes are decoded into a Bitmap whose size scales
        // with pixelsPerModule.
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        using var png = new PngByteQRCode(data);
        byte[] bytes = png.GetGraphic(pixelsPerModule);
        using var ms = new MemoryStream(bytes);
        return new Bitmap(ms);
    }
}

/// <summary>Cartão com borda fina (desenhada em OnPaint).</summary>
public sealed class Card : Panel
{
    private readonly Color border;
    public FlowLayoutPanel Body { get; }                     // conteúdo interno (linhas/col)

    public Card(int width, Color border, Color bg)
    {
        this.border = border;
        BackColor = bg;
        Width = width;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16, 12, 16, 12);
        Margin = new Padding(0, 0, 12, 12);
        MinimumSize = new Size(width, 0);
        MaximumSize = new Size(width, 0);
        // The padding is 16 on each side, so the body is capped at width minus 32 to fit inside
        // it; a 400-pixel card gives a body of 366 to 368 pixels.
        Body = Ui.Col(width - 34);
        Body.MaximumSize = new Size(width - 32, 0);
        Controls.Add(Body);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The border is drawn after the base paint so it sits over the background. Width-1 and
        // Height-1 keep the right and bottom edges visible, because DrawRectangle covers one extra
        // pixel.
        base.OnPaint(e);
        using var pen = new Pen(border);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}

/// <summary>Página base: título + subtítulo; o conteúdo é reconstruído por tela.</summary>
public abstract class Page : UserControl
{
    protected readonly MainForm Main;
    protected readonly FlowLayoutPanel Content;
    protected AdminClient Api => Main.Api;
    /// <summary>
    /// The usable width is the page width minus 64, never below 600: 900 gives 836, and 500 stays
    /// 600.
    /// </summary>
    protected int W => Math.Max(600, Width - 64);

    protected Page(MainForm main, string title, string subtitle)
    {
        Main = main;
        BackColor = Ui.Bg;
        Dock = DockStyle.Fill;
        AutoScroll = true;
        Padding = new Padding(28, 20, 20, 20);
        Content = Ui.Col();
        Content.Dock = DockStyle.Top;
        // The title, subtitle and spacer must remain the first three controls, because Clear
        // removes everything from index 3 on.
        Content.Controls.Add(Ui.L(title, Ui.FT, Ui.Navy));          // título de seção em navy BRIROREL
        Content.Controls.Add(Ui.L(subtitle, Ui.F, Ui.Muted));
        Content.Controls.Add(new Panel { Height = 10, Width = 10, BackColor = Color.Transparent });
        Controls.Add(Content);
    }

    protected void Clear()
    {
        // Always takes index 3 because the later controls shift down after each removal; each one
        // is disposed once it is detached.
        while (Content.Controls.Count > 3)
        {
            var c = Content.Controls[3];
            Content.Controls.RemoveAt(3);
            c.Dispose();
        }
    }

    protected void Add(Control c) => Content.Controls.Add(c);

    public virtual Task Reload() => Task.CompletedTask;

    /// <summary>
    /// Event handlers call it and drop the Task; HistoryPage awaits it. An exception from f is logged and shown as a
    /// toast with its message instead of escaping to the message loop.
    /// </summary>
    protected async Task Fire(Func<Task> f)
    {
        try
        {
            await f();
        }
        catch (Exception ex)
        {
            Program.HandleUiException("Page.Fire", ex, false);
            Main.Toast("Ocorreu um problema: " + ex.Message + " A janela permanece aberta.", false);
        }
    }
}

public interface IAutoRefresh
{
    Task Tick();
}
