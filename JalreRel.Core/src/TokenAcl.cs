/*
 * Decides which SIDs may read the Connector's secret file. PrincipalsToGrant merges SIDs from
 * several sources, drops empty entries and broad groups, and always adds SYSTEM, Administrators
 * and the interactive groups. ParseSidList and FormatSidList read and write the same filtered list
 * as text, so a list written by one reads back unchanged through the other.
 */
namespace JalreRel.Core;

/// <summary>
/// Política de quem pode ler o segredo do Connector: a ACL de um ficheiro, em SIDs.
/// O SYSTEM, os Administradores e as sessões interativas ficam sempre permitidos;
/// grupos amplos nunca são concedidos.
/// </summary>
public static class TokenAcl
{
    public const string LocalSystem = "S-1-5-18";
    public const string BuiltinAdministrators = "S-1-5-32-544";
    public const string Interactive = "S-1-5-4";
    public const string RemoteInteractive = "S-1-5-14";
    public const string World = "S-1-1-0";
    public const string AuthenticatedUsers = "S-1-5-11";
    public const string BuiltinUsers = "S-1-5-32-545";
    public const string Local = "S-1-2-0";

    /// <summary>Permitidos sempre.</summary>
    public static IReadOnlyList<string> AlwaysGrant { get; } =
        new[] { LocalSystem, BuiltinAdministrators, Interactive, RemoteInteractive };

    /// <summary>Grupos amplos (ou SID vazio), que nunca são concedidos.</summary>
    public static bool IsBroad(string sid)
    {
        // Empty or null counts as broad, so every caller drops it with the same test.
        if (string.IsNullOrWhiteSpace(sid)) return true;
        var s = sid.Trim();
        return Eq(s, World) || Eq(s, AuthenticatedUsers) || Eq(s, BuiltinUsers) || Eq(s, Local);
    }

    public static bool IsLocalSystem(string sid) => sid is not null && Eq(sid.Trim(), LocalSystem);

    /// <summary>
    /// SIDs que devem poder LER o ficheiro do segredo: os da ACL atual, os lembrados, os donos
    /// e o utilizador atual (ignorado quando é SYSTEM), sem grupos amplos, mais os de <see cref="AlwaysGrant"/>.
    /// </summary>
    public static HashSet<string> PrincipalsToGrant(
        IEnumerable<string>? existingAllowSids,
        IEnumerable<string>? rememberedSids,
        IEnumerable<string>? ownerSids,
        string? currentUserSid,
        bool currentIsLocalSystem)
    {
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Entries are trimmed before the broad check and the set ignores case, so " s-1-5-18" and
        // "S-1-5-18" collapse into one entry, keeping whichever came first.
        void add(string? s) { if (!string.IsNullOrWhiteSpace(s)) { s = s.Trim(); if (!IsBroad(s)) keep.Add(s); } }

        if (existingAllowSids is not null)
            foreach (var s in existingAllowSids) add(s);
        if (rememberedSids is not null)
            foreach (var s in rememberedSids) add(s);
        if (ownerSids is not null)
            foreach (var s in ownerSids) add(s);
        // When running as SYSTEM the current user is skipped, since SYSTEM is added below from
        // AlwaysGrant anyway.
        if (!currentIsLocalSystem)
            add(currentUserSid);
        // AlwaysGrant entries go in directly, after every other source, so no input can remove
        // them.
        foreach (var s in AlwaysGrant)
            keep.Add(s);
        return keep;
    }

    /// <summary>Lê uma lista de SIDs (linhas, vírgulas ou ponto e vírgula), sem comentários, duplicados nem grupos amplos.</summary>
    public static IReadOnlyList<string> ParseSidList(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<string>();
        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in text.Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var l = raw.Trim();
            // Lines beginning with '#' and anything not shaped like a SID are skipped rather than
            // rejected, so one bad entry never empties the list.
            if (l.StartsWith('#')) continue;
            if (!l.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase)) continue;
            if (IsBroad(l)) continue;
            // The order and casing of the first occurrence are kept; for example "S-1-5-18,
            // s-1-5-18; S-1-1-0" yields only "S-1-5-18".
            if (seen.Add(l)) list.Add(l);
        }
        return list;
    }

    /// <summary>SIDs distintos, sem entradas amplas, uma por linha.</summary>
    public static string FormatSidList(IEnumerable<string> sids)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();
        foreach (var raw in sids)
        {
            var s = (raw ?? "").Trim();
            if (string.IsNullOrWhiteSpace(s) || IsBroad(s) || !s.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase)) continue;
            if (!seen.Add(s)) continue;
            list.Add(s);
        }
        // Each SID ends with a newline, and an empty list gives an empty string rather than a lone
        // newline.
        return string.Join(Environment.NewLine, list) + (list.Count > 0 ? Environment.NewLine : "");
    }

    private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
