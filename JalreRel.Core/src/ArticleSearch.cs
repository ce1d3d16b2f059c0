/*
 * Finds articles for a query typed on the terminal by splitting it into accent-free, lower-case
 * words and keeping the articles whose code, barcode list and description together contain every
 * word. Filter ranks the survivors by how the whole normalized query meets the code, barcodes or
 * description, keeps input order within a rank, and cuts the result to a limit. Normalize is the
 * shared step, so the query and article text are always compared in the same form.
 */
using System.Globalization;
using System.Text;
using JalreRel.Core.Profiles;

namespace JalreRel.Core;

/// <summary>
/// Pesquisa de artigos para o terminal — por <b>código de barras</b> (EAN), referência ou
/// designação: «pode digitar o código de barras ou nome do
/// produto», para não consumir tempo a seguir a ordem alfabética quando se conhece pouco
/// da referência.
///
/// Comparação sem acentos, minúsculas e a trabalhar várias palavras (cada uma tem de
/// aparecer): em tablet com teclado virtual compor «bolacha chocolate» de seguida, mais do
/// uma substring contígua, acha o que se procura e poupa tempo. Os resultados ordenam-se
/// por relevância — exacto › começa por › contém.
/// </summary>
public static class ArticleSearch
{
    /// <summary>Normaliza para comparação (sem acentos, minúsculas).</summary>
    public static string Normalize(string? s)
    {
        // FormD splits an accented letter into the base letter plus a combining mark, so "Café"
        // becomes "Cafe" followed by a mark, and the loop below drops the mark to give "cafe".
        var d = (s ?? "").Trim().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (var c in d)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>Palavras normalizadas do pedido (sem vazios).</summary>
    public static List<string> Words(string? q) =>
        Normalize(q).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();

    // Um artigo cabe se TODAS as palavras estiverem no código, no EAN ou na designação.
    public static bool Matches(ArticleDto a, List<string> words)
    {
        // An empty word list matches nothing, never everything.
        if (words.Count == 0) return false;
        // Separators inside the barcode field become spaces, so each barcode sits as its own run
        // of text in the searched string.
        var hay = Normalize($"{a.Code} {a.Ean.Replace(',', ' ').Replace('|', ' ')} {a.Description}");
        // Each word is a substring test, so "bol choc" matches "Bolacha Chocolate" because "bol"
        // and "choc" both appear somewhere, in any order.
        return words.All(hay.Contains);
    }

    // 0 = exacto no código ou EAN · 1 = código/EAN começa por · 2 = designação começa
    // por · 3 = contém algures.
    private static int Rank(ArticleDto a, string nq)
    {
        // Rank compares the whole normalized query, not the single words; for "560" a code "5601"
        // gives 1, while an article found only through its description containing "560" gives 3.
        var code = Normalize(a.Code);
        var eans = a.Ean.Split(',', '|', ' ').Select(Normalize).Where(s => s.Length > 0).ToList();
        if (code == nq || eans.Any(e => e == nq)) return 0;
        if (code.StartsWith(nq) || eans.Any(e => e.StartsWith(nq))) return 1;
        if (Normalize(a.Description).StartsWith(nq)) return 2;
        return 3;
    }

    /// <summary>
    /// Filtra e ordena os artigos pela pesquisa — código-de-barras/EAN, referência ou
    /// designação, palavras múltiplas e sem acentos. Com o pedido em branco devolve
    /// vazio (o terminal usa isto enquanto a pessoa escreve; a lista inteira fica para o
    /// painel de Admin). <paramref name="limit"/> evita mandar milhares de linhas ao tablet.
    /// </summary>
    public static List<ArticleDto> Filter(IEnumerable<ArticleDto> list, string? q, int limit = 50)
    {
        var words = Words(q);
        // A blank or whitespace-only query returns an empty list before any article is examined.
        if (words.Count == 0) return new List<ArticleDto>();
        var nq = Normalize(q);
        // The original index is carried along so ThenBy keeps the input order among articles of
        // equal rank; Take runs after sorting, so the limit keeps the best-ranked ones.
        return list.Select((a, i) => (a, i))
            .Where(t => Matches(t.a, words))
            .OrderBy(t => Rank(t.a, nq)).ThenBy(t => t.i)
            .Select(t => t.a).Take(limit).ToList();
    }
}
