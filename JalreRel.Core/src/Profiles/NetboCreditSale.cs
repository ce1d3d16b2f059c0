/*
 * Picks a company's fiscal FT document type out of a JSON type list and builds the header of a
 * draft sale from it. Pick returns the type, or null when none qualifies. DraftHeaders then writes
 * that type's Id and FoId into the header as document_type_id and movement_type.
 */
using System.Text.Json.Nodes;

namespace JalreRel.Core.Profiles;

public readonly record struct NetboCreditSaleType(long Id, string FoId, string Name, string Abbrev);

/// <summary>
/// NET-BO "Faturar a Crédito" (Venda ▸ Faturar a Crédito) — POST /sales with hdrs,
/// only draft:1 so nothing is certified.
/// </summary>
public static class NetboCreditSale
{
    public const string Abbrev = "FT";
    public const string ApiType = "sales";
    public const string MissingTypeTitle =
        "Esta empresa NET-BO não tem o tipo de documento fiscal Fatura (FT) usado em Venda › Faturar a Crédito.";
    public const string MissingTypeFix =
        "Peça ao administrador NET-BO para ativar o tipo de fatura a crédito (FT fiscal) nesta empresa. O Connector não usa faturas importadas, simplificadas, nem um número de tipo de outra empresa.";
    public const string DraftMessage =
        "Fatura criada em rascunho em Venda › Faturar a Crédito no NET-BO. Confirme e emita no NET-BO; o Connector não certifica o documento.";

    /// <summary>Active fiscal FT in this company — the fiscal FT used by Faturar a Crédito.</summary>
    public static NetboCreditSaleType? Pick(JsonArray? types)
    {
        if (types is null) return null;
        var fts = new List<NetboCreditSaleType>();
        foreach (var node in types)
        {
            if (node is null || JsonCatalog.B(node, "deleted") || !JsonCatalog.B(node, "fiscal_type"))
                continue;
            if (!JsonCatalog.S(node, "abbrev").Equals(Abbrev, StringComparison.OrdinalIgnoreCase)) continue;
            // The id is read as a double and cast to long, so a missing id becomes 0.
            long id = (long?)node["id"]?.GetValue<double>() ?? 0;
            string fo = JsonCatalog.S(node, "fo_id");
            // Entries without a nonzero id or without an fo_id are dropped, so every candidate can
            // be written into a header.
            if (id == 0 || fo.Length == 0) continue;
            fts.Add(new NetboCreditSaleType(id, fo, JsonCatalog.S(node, "name"), Abbrev));
        }
        if (fts.Count == 0) return null;
        // For a struct, FirstOrDefault yields a default value with Id 0 when nothing matches. For
        // example, with candidates "X" and "at_ft", the second is chosen, since the match ignores
        // case.
        var fiscal = fts.FirstOrDefault(t => t.FoId.Equals("AT_FT", StringComparison.OrdinalIgnoreCase));
        return fiscal.Id > 0 ? fiscal : fts[0];
    }

    /// <summary>
    /// Header body for POST /sales.
    /// draft:1 keeps it editable in the Faturar a Crédito form.
    /// </summary>
    public static JsonObject DraftHeaders(
        NetboCreditSaleType t, DateTime date, long storeId, string clientFoId, string? obs, long userId = 0)
    {
        // Date and hour come from the same DateTime. A null obs is stored as a JSON null, not left
        // out.
        var hdrs = new JsonObject
        {
            ["date"] = date.ToString("yyyy-MM-dd"),
            ["hour"] = date.ToString("HH:mm:ss"),
            ["draft"] = 1,
            ["store_id"] = storeId,
            ["client_fo_id"] = clientFoId,
            ["movement_type"] = t.FoId,
            ["document_type_id"] = t.Id,
            ["obs"] = obs,
        };
        // With the default userId of 0, user_id is left out of the header.
        if (userId > 0) hdrs["user_id"] = userId;
        return hdrs;
    }
}
