/*
 * Reads delimited text exported by other programs. DetectEncoding picks strict UTF-8 when the
 * bytes decode cleanly and a single-byte code page otherwise. Parse guesses the separator from the
 * opening lines and then splits the whole text in one pass that honours double quotes. Escape does
 * the reverse for a single value being written.
 */
using System.Text;

namespace JalreRel.Core.Profiles;

/// <summary>
/// Texto exportado por programas de faturação: UTF-8 ou, se não for UTF-8 válido, Windows-1252 (Latin-1 em último
/// caso). O separador (";", TAB, "," ou "|") é o mais frequente nas primeiras linhas. Só leitura.
/// </summary>
public static class Csv
{
    public static Encoding DetectEncoding(string path)
    {
        // The whole file is loaded into memory to test it.
        byte[] bytes = File.ReadAllBytes(path);
        try
        {
            // With throwOnInvalidBytes, a single invalid UTF-8 sequence anywhere throws and sends
            // the file to the fallback. Plain ASCII is valid UTF-8 and is reported as UTF-8.
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
            return Encoding.UTF8;
        }
        catch
        {
            return Latin1Or1252();
        }
    }

    public static Encoding Latin1Or1252()
    {
        try
        {
            // The code-page provider must be registered before code page 1252 can be obtained on
            // .NET. If either step throws, Latin-1 is used instead.
            Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1252);
        }
        catch
        {
            return Encoding.Latin1;
        }
    }

    public static List<List<string>> Parse(string text)
    {
        // A byte-order mark left at the start would otherwise stick to the first header cell.
        text = text.TrimStart('\uFEFF');
        string first = string.Join("\n", text.Split('\n').Take(5));
        // The separator is whichever of the four characters occurs most often in the first five
        // lines, quotes included. On a tie, including when none occurs, the earlier one in the
        // array wins, because OrderByDescending keeps the original order of equal keys; text with
        // no separator is therefore split on ';'.
        char delim = new[] { ';', '\t', ',', '|' }.OrderByDescending(d => first.Count(c => c == d)).First();

        var rows = new List<List<string>>();
        var cur = new List<string>();
        var buf = new StringBuilder();
        bool inQuotes = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Inside quotes, separators and line breaks are kept as text. A doubled quote becomes
            // one literal quote; a single quote closes the quoted part.
            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"') { buf.Append('"'); i++; }
                    else { inQuotes = false; }
                }
                else { buf.Append(c); }
                continue;
            }
            // A quote outside quotes opens a quoted part even in the middle of a field; the quote
            // characters are never kept.
            if (c == '"') { inQuotes = true; continue; }
            // Values are trimmed, so spaces around separators disappear, but so do spaces a quoted
            // value began or ended with.
            if (c == delim) { cur.Add(buf.ToString().Trim()); buf.Clear(); continue; }
            if (c == '\n')
            {
                cur.Add(buf.ToString().Trim()); buf.Clear();
                // Rows whose cells are all empty, such as blank lines, are not added, so row
                // indexes count only non-empty rows.
                if (cur.Any(x => x.Length > 0)) { rows.Add(cur); }
                cur = new List<string>();
                continue;
            }
            // A carriage return outside quotes is dropped, so CRLF and LF line endings give the
            // same rows.
            if (c == '\r') { continue; }
            buf.Append(c);
        }
        // Closes the last row when the text does not end with a line break.
        cur.Add(buf.ToString().Trim());
        if (cur.Any(x => x.Length > 0)) { rows.Add(cur); }
        return rows;
    }

    /// <summary>
    /// Quotes a value only when it contains the separator, a quote or a line break, and doubles any
    /// inner quotes. Example with ';': a"b;c becomes "a""b;c".
    /// </summary>
    public static string Escape(string s, char delim)
        => s.IndexOfAny(new[] { delim, '"', '\n', '\r' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
}
