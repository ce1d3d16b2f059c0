/*
 * Masks secrets in text before it is logged or shown. Three patterns run in a fixed order:
 * authorization schemes, key-value pairs with sensitive keys, and the code inside pairing links.
 */
using System.Text.RegularExpressions;

namespace JalreRel.Core;

/// <summary>Ocultação de segredos antes de qualquer log ou mensagem ser mostrada/guardada.</summary>
public static class Redact
{
    /// <summary>
    /// Pattern 0 needs at least six token characters after the scheme. Pattern 1's third group is
    /// the separator between key and value.
    /// </summary>
    static readonly Regex[] Rx =
    {
        new(@"(?i)(bearer|basic)\s+[A-Za-z0-9._~+/=-]{6,}", RegexOptions.Compiled),
        new(@"(?i)(pass(word)?|passwd|pwd|senha|token|secret|api[_-]?key|access_token|client_secret|authorization)" +
            @"(\s*[""']?\s*[:=]\s*[""']?)[^\s""'&;,}]+", RegexOptions.Compiled),
        new(@"(?i)(dc2c://pair\?[^\s]*?)c=\d{6}", RegexOptions.Compiled)
    };

    public static string? Text(string? s)
    {
        // null and "" come back as they are.
        if (string.IsNullOrEmpty(s)) return s;
        // "Bearer abcdef123" becomes "Bearer ***".
        s = Rx[0].Replace(s, "$1 ***");
        // $2 is the optional "word" of pass(word)?, so $3 is used to keep the separator. For
        // example, senha: abc becomes senha: ***. The value stops at a quote, so quotes around it
        // remain.
        s = Rx[1].Replace(s, "$1$3***");
        // Only the six-digit c= value is masked; the rest of the link before it is kept.
        s = Rx[2].Replace(s, "$1c=******");
        return s;
    }
}
