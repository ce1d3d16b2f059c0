/*
 * Manual export of one document from the history to a file, without sending it to the billing
 * program: CSV or TXT with the chosen profile's field mapping (semicolon or tab separated), or a
 * PDF report that can add the theoretical quantity and the difference.
 */
using System.Globalization;
using System.Text;
using JalreRel.Core.Profiles;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace JalreRel.Core;

public sealed record ExportFile(byte[] Bytes, string ContentType, string FileName);

public static class StandaloneExport
{
    public static string DefaultFolder(ConnectorConfig c) =>
        string.IsNullOrWhiteSpace(c.StandaloneExportDir) ? Paths.DefaultExportDir : c.StandaloneExportDir;

    /// <summary>Ex.: "inventario_INV-7.csv"; carateres que não servem num nome passam a "_".</summary>
    public static string SuggestName(Dc2Document d, string ext)
    {
        // An empty Number becomes "documento", and every character that is not a letter, digit or
        // hyphen turns into "_". So Number "A/12 b" with Type "inventario" and ext "csv" gives
        // "inventario_A_12_b.csv"; Type itself is not filtered.
        var safe = new string((d.Number.Length > 0 ? d.Number : "documento")
            .Select(ch => char.IsLetterOrDigit(ch) || ch == '-' ? ch : '_').ToArray());
        return $"{d.Type}_{safe}.{ext}";
    }

    public static ExportFile Build(Dc2Document d, ErpProfile profile, ProfileContext c, string format, bool includeDiff)
    {
        // Only "pdf" and "txt" are recognised; any other format value yields a semicolon-separated
        // CSV.
        if (format == "pdf")
            return new ExportFile(Pdf(d, profile, includeDiff), "application/pdf", SuggestName(d, "pdf"));
        var txt = format == "txt";
        var delim = txt ? '\t' : ';';
        // The header row and every line row walk the same mapping list in the same order, so each
        // value stays under its Target heading.
        var map = c.Map(d.Type);
        var sb = new StringBuilder();
        sb.Append(string.Join(delim, map.Select(m => Csv.Escape(m.Target, delim)))).Append("\r\n");
        int n = 0;
        foreach (var l in d.Lines)
        {
            // n is incremented before the call, so Mapper.Text sees the first line as 1.
            n++;
            sb.Append(string.Join(delim, map.Select(m => Csv.Escape(Mapper.Text(m, d, l, n), delim)))).Append("\r\n");
        }
        // Encoding.UTF8.GetBytes emits no byte order mark, so the three-byte UTF-8 preamble is
        // prepended here.
        var bytes = new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(sb.ToString())).ToArray();
        return new ExportFile(bytes, txt ? "text/plain; charset=utf-8" : "text/csv; charset=utf-8", SuggestName(d, txt ? "txt" : "csv"));
    }

    /// <summary>Relatório A4: cabeçalho do documento e uma linha por artigo, com páginas seguintes quando não cabe.</summary>
    private static byte[] Pdf(Dc2Document d, ErpProfile profile, bool includeDiff)
    {
        var pt = new CultureInfo("pt-PT");
        // With pt-PT and "0.###", 2.5 prints as "2,5", 3 as "3" and 1.23456 as "1,235".
        string Q(double v) => v.ToString("0.###", pt);
        using var pdf = new PdfDocument();
        pdf.Info.Title = $"{d.TypeLabel} {d.Number}";
        var font = new XFont("DejaVu Sans", 9, XFontStyle.Regular);
        var bold = new XFont("DejaVu Sans", 9, XFontStyle.Bold);
        var title = new XFont("DejaVu Sans", 14, XFontStyle.Bold);
        // Colunas: x de cada uma; a teórica e a diferença só com includeDiff.
        var cols = new List<(string Head, double X, Func<Dc2Line, string> Val)>
        {
            ("Código", 40, l => l.Code), ("Descrição", 140, l => l.Description), ("Lote", 330, l => l.Lot),
            ("Qtd.", 400, l => Q(l.Qty)), ("Un.", 450, l => l.Unit),
        };
        if (includeDiff)
        {
            cols.Add(("Teórica", 480, l => l.Expected is double e ? Q(e) : "—"));
            cols.Add(("Dif.", 530, l => l.Expected is null ? "—" : Q(l.Diff)));
        }
        // Heads, NewPage and the drawing loops share g and y. g stays null until the first
        // NewPage, which is why NewPage disposes it with "?.".
        XGraphics g = null!;
        double y = 0;
        void Heads()
        {
            foreach (var col in cols) g.DrawString(col.Head, bold, XBrushes.Black, col.X, y);
            y += 16;
        }
        void NewPage()
        {
            g?.Dispose();
            g = XGraphics.FromPdfPage(pdf.AddPage());
            // Each page restarts 40 points from the top, with y growing downward.
            y = 40;
        }
        NewPage();
        g.DrawString($"{d.TypeLabel} {d.Number}", title, XBrushes.Black, 40, y);
        y += 18;
        // When the partner has no name its line is empty and the Where drops it; Trim removes the
        // trailing space when Nif is empty.
        foreach (var info in new[]
        {
            $"Data: {d.Date:dd/MM/yyyy HH:mm} · Armazém: {d.Warehouse} · Terminal: {d.Device.Name}",
            d.Partner.Name.Length > 0 ? $"Entidade: {d.Partner.Name} {d.Partner.Nif}".Trim() : "",
            $"Programa: {profile.Name} · {d.Lines.Count} linhas · total {Q(d.Lines.Sum(l => l.Qty))}",
        }.Where(s => s.Length > 0))
        {
            g.DrawString(info, font, XBrushes.Black, 40, y);
            y += 13;
        }
        y += 8;
        Heads();
        foreach (var l in d.Lines)
        {
            // The break is checked before each row. With the partner line shown, rows start at y
            // 121, so the first page holds 53 rows; each later page, with headings at 40, holds
            // 58.
            if (y > 800) { NewPage(); Heads(); }
            foreach (var col in cols)
            {
                var v = col.Val(l);
                // Only the description is shortened: over 34 characters it becomes 33 plus an
                // ellipsis, which keeps it clear of the Lote column at x 330.
                if (col.Head == "Descrição" && v.Length > 34) v = v.Substring(0, 33) + "…";
                g.DrawString(v, font, XBrushes.Black, col.X, y);
            }
            y += 13;
        }
        // The last page's graphics are disposed here; NewPage disposed the earlier ones.
        g.Dispose();
        using var ms = new MemoryStream();
        pdf.Save(ms, false);
        return ms.ToArray();
    }
}
