/*
 * Writes one scanned document as a semicolon-separated CSV file in the picking folder and returns
 * a DeliveryResult that points to it. The file name is built from a cleaned document number and
 * the document's own timestamp. Each document line becomes one row that repeats the document-level
 * fields. Numbers are written in invariant culture, and text fields go through F.
 */
using JalreRel.Core.Profiles;

namespace JalreRel.Core;

/// <summary>Picking entregue diretamente no terminal, sem ERP do cliente: o documento chega ao PC como
/// CSV UTF-8 — pronto a importar numa expedição/guia.</summary>
public static class PickingDelivery
{
    /// <summary>Um CSV por documento, com prefixo DC2_picking_. Colunas e ordem fixas:
    /// Documento;Referencia;Entidade;NIF;Codigo;EAN;Descricao;Lote;Validade;Localizacao;Quantidade;
    /// Esperado;Diferenca;Preco;Terminal.</summary>
    public static JalreRel.Core.Profiles.DeliveryResult Save(Dc2Document d)
    {
        string dir = Paths.PickingDir;
        Directory.CreateDirectory(dir);

        // Any character other than a letter, digit or hyphen becomes an underscore, so "FT 2/15"
        // becomes "FT_2_15".
        string safeNo = new string(d.Number.Select(ch => char.IsLetterOrDigit(ch) || ch == '-' ? ch : '_').ToArray());
        // Two saves of the same document with the same timestamp produce the same name, and the
        // later save overwrites the earlier file.
        string fileName = "DC2_picking_" + safeNo + "_" + d.Date.ToString("yyyyMMdd_HHmmss") + ".csv";
        string path = Path.Combine(dir, fileName);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Documento;Referencia;Entidade;NIF;Codigo;EAN;Descricao;Lote;Validade;Localizacao;Quantidade;Esperado;Diferenca;Preco;Terminal");

        // Invariant culture gives a dot as the decimal separator, which keeps decimal commas away
        // from the column separator.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        foreach (var l in d.Lines)
        {
            string expected = l.Expected?.ToString("0.###", inv) ?? "";
            // Difference is read minus expected and stays blank when nothing was expected. For
            // example, Qty 10 and Expected 12 give "-2".
            string diff = l.Expected is { } e ? (l.Qty - e).ToString("0.###", inv) : "";
            sb.Append(F(d.Number)).Append(';').Append(F(d.Reference)).Append(';').Append(F(d.Partner.Name)).Append(';')
              .Append(F(d.Partner.Nif)).Append(';').Append(F(l.Code)).Append(';').Append(F(l.Ean)).Append(';')
              .Append(F(l.Description)).Append(';').Append(F(l.Lot)).Append(';').Append(F(l.Expiry)).Append(';')
              .Append(F(l.Location)).Append(';').Append(l.Qty.ToString("0.###", inv)).Append(';').Append(expected)
              .Append(';').Append(diff).Append(';').Append(l.Price.ToString("0.00", inv)).Append(';').Append(F(d.Device.Name))
              .AppendLine();
        }

        // The UTF-8 encoding is written without a byte-order mark.
        File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(false));

        // The file name doubles as the number returned in ErpNumber, since no ERP document is
        // created.
        return new JalreRel.Core.Profiles.DeliveryResult
        {
            FilePath = path,
            ErpNumber = fileName,
            Message = "Picking recebido. No terminal pode criar a expedição ou a guia com as quantidades lidas. Ficheiro: " + path
        };
    }

    /// <summary>
    /// Every text field is escaped for the ';' separator.
    /// </summary>
    internal static string F(string? s) => Core.Profiles.Csv.Escape(s, ';');
}
