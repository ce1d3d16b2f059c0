/*
 * Builds one OrderDto per CSV file found in the purchase or sale order folder set in the profile.
 * Columns are read by fixed position rather than by header name. The first data row with at least
 * seven columns supplies the order's reference and partner, and every such row adds a line. A
 * missing folder gives an empty list rather than an error.
 */
using System.Globalization;

namespace JalreRel.Core.Profiles;

/// <summary>
/// Encomendas que o programa tenha exportado para uma pasta (uma por ficheiro CSV, com cabeçalho). Colunas:
/// referência, nome do parceiro, NIF, código, EAN, descrição, quantidade e, opcionalmente, preço e localização.
/// </summary>
public static class FileOrders
{
    public static List<OrderDto> Read(ProfileContext ctx, string kind)
    {
        // Any kind other than "purchase" reads the sale folder.
        string dir = ctx.S(kind == "purchase" ? "orders_purchase_dir" : "orders_sale_dir");
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) { return new List<OrderDto>(); }
        var result = new List<OrderDto>();
        // Files are taken in path order, and at most the first 100 are read on each call.
        foreach (string path in Directory.GetFiles(dir, "*.csv").OrderBy(x => x).Take(100))
        {
            var rows = Csv.Parse(File.ReadAllText(path, Csv.DetectEncoding(path)));
            // A file with no data row below its header is skipped entirely. A file whose rows are
            // all too short is still added, with no lines.
            if (rows.Count < 2) { continue; }
            // Defaults in case the rows carry no reference: the file name without extension, and
            // the file's last write time as yyyy-MM-dd.
            var o = new OrderDto { Reference = Path.GetFileNameWithoutExtension(path), Date = File.GetLastWriteTime(path).ToString("yyyy-MM-dd") };
            foreach (var r in rows.Skip(1))
            {
                // Seven columns are the minimum: reference, partner name, NIF, code, EAN,
                // description and quantity, at indexes 0 to 6.
                if (r.Count < 7) { continue; }
                // Header values come only from the first accepted row. An empty reference there
                // keeps the file name.
                if (o.Lines.Count == 0)
                {
                    o.Reference = r[0].Length > 0 ? r[0] : o.Reference;
                    o.PartnerName = r[1];
                    o.PartnerNif = r[2];
                }
                // A decimal comma is turned into a point, so "2,5" reads as 2.5. When parsing
                // fails, TryParse leaves the quantity at 0 and the line is still added.
                double.TryParse(r[6].Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double qty);
                // Price (index 7) and location (index 8) are optional, defaulting to 0 and "".
                double price = 0; if (r.Count > 7) { double.TryParse(r[7].Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out price); }
                o.Lines.Add(new OrderLineDto { Code = r[3], Ean = r[4], Description = r[5], Qty = qty, Price = price, Location = r.Count > 8 ? r[8] : "" });
            }
            result.Add(o);
        }
        return result;
    }
}
