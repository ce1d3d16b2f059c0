/*
 * Leitura tolerante de campos JSON das APIs dos programas de faturação: texto, flags e números,
 * com a primeira chave presente a ganhar. Valores em falta dão "", false ou 0.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalreRel.Core.Profiles;

public static class JsonCatalog
{
    /// <summary>Texto da primeira chave presente com texto não vazio; senão "".</summary>
    public static string S(JsonNode? n, params string[] keys)
    {
        if (n is not JsonObject o) return "";
        foreach (var k in keys)
        {
            var v = o[k];
            if (v is null || v is JsonObject || v is JsonArray) continue;
            var t = v.ToString();
            if (!string.IsNullOrWhiteSpace(t)) return t;
        }
        return "";
    }

    /// <summary>Flag: JSON true, ou texto "true"/"1" (sem distinguir maiúsculas).</summary>
    public static bool B(JsonNode? n, string key)
    {
        if (n is not JsonObject o || o[key] is not JsonValue v) return false;
        if (v.GetValueKind() == JsonValueKind.True) return true;
        var t = v.ToString().Trim();
        return t == "1" || t.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Número da primeira chave presente, lido com a cultura invariante; 0 quando falta.</summary>
    public static double D(JsonNode? n, params string[] keys)
    {
        foreach (var k in keys)
            if (double.TryParse(S(n, k), NumberStyles.Any, CultureInfo.InvariantCulture, out var v)) return v;
        return 0;
    }
}
