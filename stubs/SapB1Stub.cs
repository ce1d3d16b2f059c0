/*
 * Stand-in do Service Layer do SAP Business One (substitui o servidor SAP B1), só em loopback, sob
 * /sapb1/b1s/v1: Login (CompanyDB, UserName, Password → SessionId, cookie B1SESSION nos pedidos
 * seguintes), listas BusinessPartners, Warehouses e InventoryCountings com $select/$filter/$top
 * simples, e criação de InventoryCountings, PurchaseDeliveryNotes, DeliveryNotes e Drafts, com os
 * artigos, parceiros e armazéns validados e numeração própria; guarda em Host.DataDir/sapb1.json
 * (ver ApiStandIn).
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Stubs;

public static class SapB1Stub
{
    public static void Map(WebApplication app)
    {
        // Semear: {"users":[{"CompanyDB","UserName","Password"}],"articles":[{"code"}],
        // "BusinessPartners":[{"CardCode","CardName","FederalTaxID","CardType":"cCustomer|cSupplier","Address"}],
        // "Warehouses":[{"WarehouseCode","WarehouseName"}],"InventoryCountings":[…]}.
        var st = new ApiStandIn("sapb1", """{"users":[],"articles":[],"BusinessPartners":[],"Warehouses":[],"InventoryCountings":[],"PurchaseDeliveryNotes":[],"DeliveryNotes":[],"Drafts":[]}""");
        var sessions = new ConcurrentDictionary<string, DateTime>();
        var g = st.Group(app).MapGroup("/b1s/v1");

        // Sessão válida durante 30 minutos desde o último uso.
        bool Authed(HttpContext h)
        {
            var m = Regex.Match(h.Request.Headers.Cookie.ToString(), @"B1SESSION=([^;\s]+)");
            if (!m.Success || !sessions.TryGetValue(m.Groups[1].Value, out var last) || DateTime.UtcNow - last > TimeSpan.FromMinutes(30)) return false;
            sessions[m.Groups[1].Value] = DateTime.UtcNow;
            return true;
        }

        g.MapPost("/Login", async (HttpContext h) =>
        {
            var b = await ApiStandIn.Body(h);
            string F(string k) => b?[k]?.ToString() ?? "";
            var ok = st.Read(r => ApiStandIn.List(r, "users").Any(u => F("UserName") != "" && u?["CompanyDB"]?.ToString() == F("CompanyDB")
                && u?["UserName"]?.ToString() == F("UserName") && u?["Password"]?.ToString() == F("Password")));
            if (!ok) return ApiStandIn.Error(401, "Utilizador, palavra-passe ou CompanyDB inválidos.");
            var id = Guid.NewGuid().ToString();
            sessions[id] = DateTime.UtcNow;
            // Only the session id goes back in the body. Unlike the Service Layer, which sets the
            // B1SESSION cookie on Login, this stub sets no cookie, so the client must build that
            // cookie itself.
            return ApiStandIn.Json(new JsonObject { ["SessionId"] = id, ["SessionTimeout"] = 30 });
        });

        foreach (var list in new[] { "BusinessPartners", "Warehouses", "InventoryCountings" })
        {
            g.MapGet("/" + list, (HttpContext h) =>
            {
                if (!Authed(h)) return ApiStandIn.Error(401, "Sessão inválida ou expirada.");
                var q = h.Request.Query;
                // Only a single `Field eq 'value'` clause is understood. Any other $filter is not
                // refused but ignored, so every row comes back. $skip is never read and no
                // next-page link is returned, unlike the Service Layer's paging.
                var f = Regex.Match(q["$filter"].ToString(), @"^\s*(\w+)\s+eq\s+'([^']*)'\s*$");
                var top = int.TryParse(q["$top"], out var t) && t > 0 ? t : 20;
                var select = q["$select"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                return st.Read(r => ApiStandIn.Json(new JsonObject
                {
                    ["value"] = new JsonArray(ApiStandIn.List(r, list).OfType<JsonObject>()
                        .Where(x => !f.Success || x[f.Groups[1].Value]?.ToString() == f.Groups[2].Value)
                        .Take(top)
                        .Select(x => select.Length == 0 ? x.DeepClone()
                            : new JsonObject(select.Where(x.ContainsKey).Select(k => KeyValuePair.Create(k, x[k]?.DeepClone()))))
                        .ToArray()),
                }));
            });
        }

        foreach (var kind in new[] { "InventoryCountings", "PurchaseDeliveryNotes", "DeliveryNotes", "Drafts" })
        {
            g.MapPost("/" + kind, async (HttpContext h) =>
            {
                if (!Authed(h)) return ApiStandIn.Error(401, "Sessão inválida ou expirada.");
                var b = await ApiStandIn.Body(h) as JsonObject;
                var counting = kind == "InventoryCountings";
                if (b?[counting ? "InventoryCountingLines" : "DocumentLines"] is not JsonArray { Count: > 0 } lines)
                    return ApiStandIn.Error(400, "O documento não tem linhas.");
                return st.Do(r =>
                {
                    // Receção: fornecedor; entrega e rascunho de venda: cliente.
                    var cardType = kind == "PurchaseDeliveryNotes" ? "cSupplier" : "cCustomer";
                    var card = b["CardCode"]?.ToString() ?? "";
                    if (!counting && !ApiStandIn.List(r, "BusinessPartners").Any(p => p?["CardCode"]?.ToString() == card && p?["CardType"]?.ToString() == cardType))
                        return ApiStandIn.Error(400, $"O parceiro «{card}» não existe ({cardType}).");
                    foreach (var l in lines)
                    {
                        var code = l?["ItemCode"]?.ToString() ?? "";
                        if (!ApiStandIn.Has(r, "articles", "code", code)) return ApiStandIn.Error(400, $"O artigo «{code}» não existe.");
                        if (l?["WarehouseCode"]?.ToString() is { Length: > 0 } wh && !ApiStandIn.Has(r, "Warehouses", "WarehouseCode", wh))
                            return ApiStandIn.Error(400, $"O armazém «{wh}» não existe.");
                        if (ApiStandIn.Num(l?[counting ? "CountedQuantity" : "Quantity"]) < (counting ? 0 : 0.000001))
                            return ApiStandIn.Error(400, $"Quantidade inválida no artigo «{code}».");
                    }
                    var doc = (JsonObject)b.DeepClone();
                    var entry = ApiStandIn.Next(r, "entry" + kind);
                    var num = ApiStandIn.Next(r, "num" + kind);
                    if (counting)
                    {
                        doc["DocumentEntry"] = entry;
                        doc["DocumentNumber"] = num;
                        doc["DocumentStatus"] = "O";
                    }
                    else
                    {
                        doc["DocEntry"] = entry;
                        doc["DocNum"] = num;
                    }
                    ApiStandIn.List(r, kind).Add(doc);
                    return ApiStandIn.Json(doc.DeepClone(), 201);
                });
            });
        }
    }
}
