/*
 * Turns a CSV export of articles into a list of ArticleDto. Read checks the configured path,
 * detects the file's encoding through Csv and hands the text to Parse. Parse reduces each header
 * cell with Norm and matches it against the synonym table to find each field's column, then builds
 * one article per data row. Rows without a code are dropped, and only the first row for each code
 * is kept.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace JalreRel.Core.Profiles;

/// <summary>
/// Artigos lidos do ficheiro CSV exportado pelo programa. As colunas são descobertas pelos nomes do cabeçalho,
/// em português e inglês. Sem coluna de código nem de EAN reconhecível, o código é a primeira coluna.
/// </summary>
public static class FileArticles
{
    /// <summary>
    /// Each key is a field name that Parse and Get look up. Its synonyms must already be in Norm
    /// form (lowercase, no accents, words split by single spaces), because header cells are
    /// compared to them exactly.
    /// </summary>
    private static readonly Dictionary<string, string[]> Syn = new()
    {
        ["code"] = new[] { "codigo", "cod", "ref", "referencia", "artigo", "sku", "code", "reference", "item", "itemcode" },
        ["ean"] = new[] { "ean", "barcode", "codigo de barras", "codbarras", "cod barras", "gtin", "barras", "codebars" },
        ["description"] = new[] { "descricao", "designacao", "nome", "description", "name", "produto", "itemname" },
        ["unit"] = new[] { "unidade", "un", "unit", "uni" },
        ["price"] = new[] { "preco", "pvp", "price", "pv", "pvp1", "preco1" },
        ["stock"] = new[] { "stock", "existencia", "existencias", "qtd", "quantidade", "qty" },
        ["location"] = new[] { "localizacao", "local", "location", "loc" },
        ["family"] = new[] { "familia", "family", "categoria", "grupo" },
    };

    /// <summary>
    /// Reduces a header cell to the form used in Syn. FormD splits accented letters into base
    /// letter plus combining mark, the marks are dropped, the rest is lowercased, and each run of
    /// other characters becomes one space. Example: "Preço (€)" becomes "preco (€)", then "preco ",
    /// then "preco".
    /// </summary>
    public static string Norm(string s)
    {
        string t = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (char c in t)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) { sb.Append(char.ToLowerInvariant(c)); }
        }
        // Every character outside a-z and 0-9 is treated as a separator, including symbols and
        // letters with no decomposition.
        return Regex.Replace(sb.ToString(), @"[^a-z0-9]+", " ").Trim();
    }

    /// <summary>Lê o ficheiro de artigos indicado no perfil, em UTF-8 ou Windows-1252.</summary>
    public static Task<List<ArticleDto>> Read(ProfileContext ctx)
    {
        string path = ctx.S("articles_file");
        // A missing setting and a missing file both raise FriendlyException, which carries a
        // message and a suggested fix. An existing but empty file does not raise; it yields an
        // empty list.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new FriendlyException("Este perfil ainda não sabe onde estão os artigos.",
                "Em Programa de faturação indique o ficheiro de artigos exportado pelo programa (CSV), ou importe os artigos diretamente no terminal.");
        }
        if (!File.Exists(path))
        {
            throw new FriendlyException($"Não encontro o ficheiro de artigos: {path}",
                "Exporte os artigos no programa de faturação para esse caminho, ou corrija o caminho.");
        }
        // Reading the file twice (once to detect encoding, once here) keeps DetectEncoding
        // independent of the caller.
        string text = File.ReadAllText(path, Csv.DetectEncoding(path));
        return Task.FromResult(Parse(text));
    }

    public static List<ArticleDto> Parse(string text)
    {
        var rows = Csv.Parse(text);
        // Header only, or no rows at all: no articles.
        if (rows.Count < 2) { return new List<ArticleDto>(); }

        List<string> head = rows[0].Select(Norm).ToList();
        // For each field, the index of the first header column whose normalised text equals one of
        // its synonyms, or -1 if none does.
        var idx = Syn.Keys.ToDictionary(k => k, k => head.FindIndex(h => Syn[k].Any(s => s == h)));
        // Without this fallback every row would have an empty code and be dropped by the filter
        // below.
        if (idx["code"] < 0 && idx["ean"] < 0) { idx["code"] = 0; }  // sem cabeçalho reconhecível: primeira coluna

        // Returns "" when the field has no column or the row is shorter than the header, so ragged
        // rows never throw.
        string Get(List<string> r, string key)
            => idx[key] >= 0 && idx[key] < r.Count ? r[idx[key]].Trim() : "";

        // Code falls back to EAN, Unit defaults to "UN" and Price to 0, while Stock stays null
        // when not numeric. Rows still without a code are removed, and GroupBy plus First keeps
        // the earliest row for a repeated code.
        return rows.Skip(1).Select(r => new ArticleDto
        {
            Code = Get(r, "code").Length > 0 ? Get(r, "code") : Get(r, "ean"),
            Ean = Get(r, "ean"),
            Description = Get(r, "description"),
            Unit = Get(r, "unit").Length > 0 ? Get(r, "unit") : "UN",
            Price = ParseNumber(Get(r, "price")) ?? 0,
            Stock = ParseNumber(Get(r, "stock")),
            Location = Get(r, "location"),
            Family = Get(r, "family"),
        }).Where(a => a.Code.Length > 0).GroupBy(a => a.Code).Select(g => g.First()).ToList();
    }

    /// <summary>
    /// Drops euro signs and spaces and turns a decimal comma into a point before an invariant
    /// parse. Example: "12,50 €" becomes "12.50" and parses to 12.5. Text that still fails to parse
    /// yields null.
    /// </summary>
    internal static double? ParseNumber(string s)
        => double.TryParse(s.Replace("€", "").Replace(" ", "").Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double v) ? v : null;
}
