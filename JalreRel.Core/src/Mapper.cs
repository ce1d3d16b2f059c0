/*
 * Turns one mapped field of one document line into output. Raw resolves the source key to a typed
 * value, Format renders it as text for CSV/TXT, and Json returns a value shaped for a JSON writer.
 * Text and Json both start from Raw, so a new source key needs only a case there.
 */
using System.Globalization;

namespace JalreRel.Core;

public static class Mapper
{
    /// <summary>
    /// Valor de uma fonte, já como objeto tipado (double, DateTime, string), antes da formatação.
    /// </summary>
    public static object Raw(FieldMap m, Dc2Document d, Dc2Line l, int lineNo, string warehouseOverride = "")
    {
        // Line sources read from l and document sources read from d, so document fields repeat
        // unchanged on every line. A null Expected gives 0. For lot_location, lot "A1" with
        // location "B2" gives "Lote A1 · B2", and empty parts are dropped. An unknown key without
        // the const: prefix gives empty text.
        return m.Source switch
        {
            "code" => l.Code,
            "ean" => l.Ean,
            "description" => l.Description,
            "qty" => l.Qty,
            "expected" => l.Expected ?? 0,
            "diff" => l.Diff,
            "unit" => l.Unit,
            "price" => l.Price,
            "lot" => l.Lot,
            "expiry" => l.Expiry,
            "location" => l.Location,
            "lot_location" => string.Join(" · ", new[] { l.Lot.Length > 0 ? "Lote " + l.Lot : "", l.Location }.Where(s => s.Length > 0)),
            "warehouse" => warehouseOverride.Length > 0 ? warehouseOverride : d.Warehouse,
            "date" => d.Date.Date, // data sem componente horária
            "datetime" => d.Date,
            "number" => d.Number,
            "reference" => d.Reference,
            "partner_name" => d.Partner.Name,
            "partner_nif" => d.Partner.Nif,
            "partner_code" => d.Partner.Code,
            "device" => d.Device.Name,
            "line_no" => lineNo,
            "ean_or_code" => string.IsNullOrWhiteSpace(l.Ean) ? l.Code : l.Ean,
            "empty" => "",
            _ => m.Source.StartsWith("const:") ? m.Source[6..] : ""
        };
    }

    /// <summary>Texto de um campo texto-plano (CSV/TXT), já formatado segundo o formato do mapeamento.</summary>
    public static string Text(FieldMap m, Dc2Document d, Dc2Line l, int lineNo, char decimalSep = ',', string warehouse = "")
        => Format(Raw(m, d, l, lineNo, warehouse), m.Format, decimalSep);

    /// <summary>
    /// Formatação partilhada por CSV/TXT e JSON. Números usam o separador decimal
    /// <c>decimalSep</c> (nunca o da cultura da máquina) e nenhum separador de milhares.
    /// Datas usam o formato do mapeamento ou, por omissão, ISO
    /// (<c>yyyy-MM-dd</c>/<c>yyyy-MM-dd HH:mm:ss</c>).
    /// </summary>
    public static string Format(object? v, string fmt, char decimalSep)
    {
        // The invariant culture is used for ints and dates, so the machine's regional settings
        // never change the output.
        var invariant = CultureInfo.InvariantCulture;
        // Built on each call from decimalSep. With "0.###" and ',', 1234.5 gives "1234,5": no
        // grouping and at most three decimals.
        var nf = new NumberFormatInfo
        {
            NumberDecimalSeparator = decimalSep.ToString(),
            NumberGroupSeparator = "", // sem separador de milhares
        };

        switch (v)
        {
            // "int" uses Math.Round's default banker's rounding, so 2.5 gives 2 and 3.5 gives 4.
            // In a custom pattern, '.' is the decimal placeholder and prints as decimalSep.
            case double d:
                // "int" = valor inteiro, arredondado, sem separador decimal.
                if (fmt == "int") return Math.Round(d).ToString(invariant);
                return d.ToString(string.IsNullOrEmpty(fmt) ? "0.###" : fmt, nf);
            case int i:
                return i.ToString(invariant);
            case DateTime dt:
                // Without a format, a value at exactly midnight prints as a date only, so the date
                // source (time stripped) always gives yyyy-MM-dd.
                return dt.ToString(string.IsNullOrEmpty(fmt)
                    ? (dt.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss")
                    : fmt, invariant);
            case string s:
                // Texto: "upper" = maiúsculas, "max:N" = truncar; um formato de data reformata datas em texto.
                if (fmt == "upper") return s.ToUpperInvariant();
                // Example: "max:3" turns "ABCDE" into "ABC"; a non-numeric N skips truncation.
                if (fmt.StartsWith("max:") && int.TryParse(fmt[4..], out var len)) return s.Length <= len ? s : s[..len];
                // Any format containing yy or dd is tried as a date pattern on the text, such as
                // an expiry string; text that does not parse as a date is returned unchanged.
                if (fmt.Length > 0 && (fmt.Contains("yy") || fmt.Contains("dd")))
                    if (DateTime.TryParse(s, invariant, DateTimeStyles.None, out var parsed)) return parsed.ToString(fmt, invariant);
                return s;
            default:
                // A null value becomes empty text.
                return v?.ToString() ?? "";
        }
    }

    /// <summary>Valor no formato para JSON (números sem aspas, datas ISO por omissão).</summary>
    public static object? Json(FieldMap m, Dc2Document d, Dc2Line l, int lineNo, string warehouse = "")
    {
        // Numbers are rounded to six decimals, or to a long under "int". Dates and plain text go
        // through Format with '.', so the JSON output never carries a comma decimal.
        var raw = Raw(m, d, l, lineNo, warehouse);
        // "int" arredonda para inteiro; caso contrário o número sai com até 6 casas decimais.
        if (raw is double dd) return m.Format == "int" ? (object)(long)Math.Round(dd) : Math.Round(dd, 6);
        if (raw is DateTime dt) return Format(dt, m.Format, '.');
        // Under "number", text is parsed with NumberStyles.Any in the invariant culture, so
        // "1,234.5" gives 1234.5; unparsable text becomes 0.
        if (raw is string s1 && m.Format == "number") return double.TryParse(s1, NumberStyles.Any, CultureInfo.InvariantCulture, out var dd2) ? dd2 : 0d;
        // Under "int", text must be a plain integer; anything else becomes 0.
        if (raw is string s2 && m.Format == "int") return long.TryParse(s2, out var iv) ? iv : 0L;
        if (raw is string s) return Format(s, m.Format, '.');
        // Only the int line number reaches this point, and it is returned as is.
        return raw;
    }
}
