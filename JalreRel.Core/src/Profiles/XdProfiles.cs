/*
 * Describes logical XD profiles and loads and selects them. Load reads profiles from a file path
 * setting first, then from an inline JSON setting, and only then from the stored config list. A
 * path that is set but missing is an error, not a fallback. Match picks the active profile whose
 * warehouse and type filters fit a document most closely. UseApi then chooses API or PDT delivery,
 * falling back to the screen's mode setting when no profile matched.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalreRel.Core.Profiles;

/// <summary>
/// Um perfil lógico do importador XD: a que documentos do DC2 se aplica
/// (armazém e tipo) e como são entregues (ficheiro PDT ou API).
/// </summary>
public sealed class XdLogicalProfile
{
    /// <summary>
    /// The id also becomes the file name prefix in XdPdt.BaseFileName.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>Nome curto, para aparecer no registo e no ecrã («Factura AL»).</summary>
    public string Nome { get; set; } = "";

    /// <summary>
    /// Match skips inactive profiles.
    /// </summary>
    public bool Ativo { get; set; } = true;

    /// <summary>ficheiro (PDT, por defeito) ou api.</summary>
    public string Modo { get; set; } = "ficheiro";

    /// <summary>Armazém no DC2 que dispara este perfil (em branco = qualquer).</summary>
    public string ArmazemDc2 { get; set; } = "";

    /// <summary>Tipo de documento no DC2 (em branco = qualquer).</summary>
    public string TipoDocumento { get; set; } = "";

    /// <summary>Armazém do lado XD; em branco usa o do documento.</summary>
    public string Armazem { get; set; } = "";

    /// <summary>Pasta de drop deste perfil (em branco usa «Pasta PDT»).</summary>
    public string Pasta { get; set; } = "";

    /// <summary>Documento de stocks do XD.</summary>
    public string DocumentoStock { get; set; } = "";

    /// <summary>Tipo de documento no SOBA (API).</summary>
    public string TipoDocumentoSoba { get; set; } = "";

    /// <summary>Id numérico do tipo de documento no SOBA.</summary>
    public int DocumentTypeId { get; set; }

    /// <summary>Id numérico da série no SOBA.</summary>
    public int SerieId { get; set; }

    /// <summary>Id numérico da taxa de IVA no SOBA.</summary>
    public int TaxId { get; set; }

    /// <summary>Id numérico do armazém no SOBA.</summary>
    public int ArmazemSobaId { get; set; }

    public string DisplayName => !string.IsNullOrWhiteSpace(Nome) ? Nome
        : !string.IsNullOrWhiteSpace(Id) ? Id : "(sem nome)";

    /// <summary>
    /// Norm removes non-alphanumerics and lowercases, so "API", "Api-Soba" and "XD Soba" all mean
    /// API. Any other value, including the default "ficheiro", means file delivery.
    /// </summary>
    public bool IsApi => Norm(Modo) is "api" or "soba" or "apisoba" or "xdsoba";

    public static string Norm(string? s) => new((s ?? "").Where(char.IsLetterOrDigit)
        .Select(char.ToLowerInvariant).ToArray());
}

/// <summary>Carrega e emparelha os perfis lógicos do XD.</summary>
public static class XdProfiles
{
    public const string FileKey = "xd_profiles_file";
    public const string JsonKey = "xd_profiles_json";

    public static List<XdLogicalProfile> Load(ProfileContext c)
    {
        var path = c.S(FileKey).Trim();
        if (path.Length > 0)
        {
            if (!File.Exists(path))
                throw new FriendlyException("Não encontro o ficheiro de perfis XD: " + path,
                    "Corrija o caminho em Programa de faturação › Perfis XD, ou deixe o campo vazio.");
            // The file's encoding comes from Csv.DetectEncoding, and the path is named as the
            // source in error messages.
            return Parse(File.ReadAllText(path, Csv.DetectEncoding(path)), path);
        }
        var json = c.S(JsonKey).Trim();
        if (json.Length > 0) return Parse(json, "JSON dos perfis XD");
        // Null entries in the stored list are dropped, just as in Parse.
        return (c.Config.XdProfiles ?? new List<XdLogicalProfile>()).Where(p => p is not null).ToList();
    }

    public static List<XdLogicalProfile> Parse(string json, string source)
    {
        try
        {
            var node = JsonNode.Parse(json, null, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true
            });
            // An object without "profiles", or any other non-array root, yields an empty list
            // rather than an error.
            if (node is JsonObject o && o["profiles"] is JsonNode arr) node = arr;
            var list = node is JsonArray ? node.Deserialize<List<XdLogicalProfile>>(J) : null;
            return (list ?? new List<XdLogicalProfile>()).Where(p => p is not null).ToList();
        }
        catch (JsonException ex)
        {
            throw new FriendlyException($"O {source} não é um JSON válido.", "Verifique vírgulas e aspas. " + ex.Message);
        }
    }

    /// <summary>O perfil que serve este documento (o mais específico ganha); null = o único do ecrã.</summary>
    public static XdLogicalProfile? Match(IReadOnlyList<XdLogicalProfile> profiles, Dc2Document d)
    {
        // Each non-blank filter must match, trimmed and case-insensitively, or the profile is
        // excluded; each matching filter adds 1. A profile with both filters blank scores 0 and
        // fits everything. Ties keep the earlier profile, and null means nothing fits. For
        // example, A has warehouse "AL" and B has "AL" plus type "venda". An AL venda picks B (2
        // against 1), while an AL inventario skips B and picks A.
        XdLogicalProfile? best = null;
        int bestScore = -1;
        foreach (var p in profiles.Where(p => p.Ativo))
        {
            int score = 0;
            var wh = (p.ArmazemDc2 ?? "").Trim();
            var ty = (p.TipoDocumento ?? "").Trim();
            if (wh.Length > 0)
            {
                if (!string.Equals(wh, (d.Warehouse ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                score++;
            }
            if (ty.Length > 0)
            {
                if (!string.Equals(ty, (d.Type ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                score++;
            }
            if (score > bestScore) { best = p; bestScore = score; }
        }
        return best;
    }

    /// <summary>API?: por perfil, senão pelo «Modo XD / PDT» do único.</summary>
    public static bool UseApi(ProfileContext c, XdLogicalProfile? lp)
        => lp is not null ? lp.IsApi : XdLogicalProfile.Norm(c.S("xd_mode")).StartsWith("api");

    /// <summary>
    /// Web defaults with case-insensitive names let "armazemDc2" or "ArmazemDc2" bind to the same
    /// property. They also accept numbers written as strings, such as "serieId": "3".
    /// </summary>
    private static readonly JsonSerializerOptions J = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, PropertyNameCaseInsensitive = true
    };
}
