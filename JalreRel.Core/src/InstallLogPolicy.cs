/*
 * Turns the installer's log text into a list of Portuguese problem descriptions, one for each
 * check that fires; an empty list is what IsClean reports as clean.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace JalreRel.Core;

/// <summary>
/// Interprets the installer's own log (instalacao.log) and lists every problem it records.
/// </summary>
public static class InstallLogPolicy
{
    /// <summary>Every installation problem recorded in the log, in plain words. Empty = clean run.</summary>
    public static IReadOnlyList<string> Problems(string log)
    {
        var text = log ?? "";
        // Phrase checks run on the folded copy, so accents and case in the log don't matter; the
        // regexes run on the raw text with IgnoreCase instead.
        var norm = Fold(text);
        var problems = new List<string>();

        if (norm.Contains("nao esta a responder") || norm.Contains("ainda nao esta a responder"))
            problems.Add("o registo diz que o serviço não está a responder");
        if (norm.Contains("nao aparece como em execucao"))
            problems.Add("o instalador não confirmou o estado em execução");
        if (norm.Contains("instalacao com um aviso"))
            problems.Add("a página final mostrou um aviso");
        // Any exit code other than 0 is a failed check.
        if (Regex.IsMatch(text, @"ensure-service codigo=(?!0\b)\d+", RegexOptions.IgnoreCase))
            problems.Add("ensure-service não saiu com código 0");
        // The lookahead rejects a bare 0: 'codigo=0' passes, while 'codigo=5' or 'codigo=01'
        // counts as a problem.
        if (Regex.IsMatch(text, @"icacls admin\.token codigo=(?!0\b)\d+", RegexOptions.IgnoreCase))
            problems.Add("icacls admin.token não saiu com código 0");
        // Matches 1332 after any command's codigo=, not only icacls, so it can add a second entry
        // beside the icacls one.
        if (Regex.IsMatch(text, @"codigo=1332\b", RegexOptions.IgnoreCase))
            problems.Add("icacls devolveu 1332 (nome de conta sem SID)");
        // This check is case-sensitive, and \b keeps SERVICEOK=01 from matching.
        if (Regex.IsMatch(text, @"SERVICEOK=0\b"))
            problems.Add("SERVICEOK=0");

        return problems;
    }

    public static bool IsClean(string log) => Problems(log).Count == 0;

    /// <summary>
    /// Diacritics stripped and lower-cased, so checks hold whether the log holds
    /// "não está" or "nao esta".
    /// </summary>
    public static string Fold(string text)
    {
        // FormD splits 'ã' into 'a' plus a combining tilde; dropping NonSpacingMark characters
        // leaves 'a', so 'não' becomes 'nao'.
        var d = (text ?? "").Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (var c in d)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }
}
