/*
 * Stand-in da API Moloni (substitui api.moloni.pt/v1), só com o que o MoloniProfile chama: grant
 * (password) e, por POST com o access_token na query e os campos em formulário, companies,
 * warehouses, products (getAll, getByReference, getByEAN), productStocks/insert, customers
 * (getAll, getByVat), suppliers, customerOrders, supplierOrders, documentSets e invoices/
 * billsOfLading insert. Os documentos ficam em rascunho com document_id próprio e o stock dos
 * movimentos é aplicado ao artigo; tudo em Host.DataDir/moloni.json (ApiStandIn: POST
 * /moloni/_seed, GET /moloni/_state, «rateLimit»). As recusas vêm como a lista de erros
 * [{code, description}] que o perfil reconhece. Começa com uma conta de demonstração.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Stubs;

public static class MoloniStub
{
    public static void Map(WebApplication app)
    {
        var st = new ApiStandIn("moloni", Demo);
        // Tokens are kept only in this in-memory set and never removed, so the reported expires_in
        // of 3600 is not enforced and a restart of the stub invalidates every token, whereas a
        // real Moloni access token stops working after that hour.
        var tokens = new HashSet<string>();
        var g = st.Group(app);

        g.MapGet("/v1/grant", (HttpRequest q) =>
        {
            // Only grant_type=password is accepted here, so the refresh_token handed out below can
            // never be exchanged: a refresh_token grant gets the invalid_grant reply, unlike
            // Moloni, which issues a new access token for it.
            var ok = q.Query["grant_type"] == "password" && st.Read(r => new[] { "client_id", "client_secret", "username", "password" }
                .All(k => q.Query[k].ToString() is { Length: > 0 } v && r["account"]?[k]?.ToString() == v));
            if (!ok) return ApiStandIn.Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "Dados de acesso inválidos." }, 400);
            var token = Guid.NewGuid().ToString("N");
            lock (tokens) tokens.Add(token);
            return ApiStandIn.Json(new JsonObject { ["access_token"] = token, ["expires_in"] = 3600, ["token_type"] = "bearer", ["refresh_token"] = Guid.NewGuid().ToString("N") });
        });

        g.MapPost("/v1/{group}/{method}", async (string group, string method, HttpRequest q) =>
        {
            lock (tokens)
                if (!tokens.Contains(q.Query["access_token"].ToString())) return ApiStandIn.Error(401, "access_token inválido.");
            var f = (q.HasFormContentType ? await q.ReadFormAsync() : FormCollection.Empty).ToDictionary(kv => kv.Key, kv => kv.Value.ToString());
            string F(string k) => f.TryGetValue(k, out var v) ? v : "";
            return st.Do(r =>
            {
                var ep = group + "/" + method;
                if (ep != "companies/getAll" && !ApiStandIn.Has(r, "companies", "company_id", F("company_id")))
                    return Errors("2 company_id", "Empresa inexistente.");
                // Listas paginadas com qty/offset.
                IResult Page(string list, Func<JsonNode?, bool>? where = null) => ApiStandIn.Json(new JsonArray(ApiStandIn.List(r, list)
                    .Where(x => where?.Invoke(x) ?? true).Skip(int.TryParse(F("offset"), out var o) ? o : 0)
                    .Take(int.TryParse(F("qty"), out var n) ? n : 50).Select(x => x!.DeepClone()).ToArray()));
                switch (ep)
                {
                    case "companies/getAll": return Page("companies");
                    case "warehouses/getAll": return Page("warehouses");
                    case "documentSets/getAll": return Page("document_sets");
                    case "products/getAll": return Page("products");
                    case "customers/getAll": return Page("customers");
                    case "suppliers/getAll": return Page("suppliers");
                    case "customerOrders/getAll": return Page("customer_orders");
                    case "supplierOrders/getAll": return Page("supplier_orders");
                    case "products/getByReference":
                        return Page("products", x => F("exact") == "1" ? x?["reference"]?.ToString() == F("reference")
                            : x?["reference"]?.ToString()?.Contains(F("reference"), StringComparison.OrdinalIgnoreCase) == true);
                    case "products/getByEAN": return Page("products", x => F("ean") != "" && x?["ean"]?.ToString() == F("ean"));
                    case "customers/getByVat": return Page("customers", x => F("vat") != "" && x?["vat"]?.ToString() == F("vat"));
                    case "productStocks/insert":
                    {
                        var p = ApiStandIn.List(r, "products").FirstOrDefault(x => x?["product_id"]?.ToString() == F("product_id"));
                        if (p is null) return Errors("2 product_id", "Artigo inexistente.");
                        if (F("warehouse_id") != "" && !ApiStandIn.Has(r, "warehouses", "warehouse_id", F("warehouse_id")))
                            return Errors("2 warehouse_id", "Armazém inexistente.");
                        var qty = N(F("qty"));
                        if (qty == 0)
                            return Errors("2 qty", "Quantidade inválida.");
                        p["stock"] = ApiStandIn.Num(p["stock"]) + qty;
                        var id = ApiStandIn.Next(r, "product_stock");
                        ApiStandIn.List(r, "stock_movements").Add(new JsonObject
                        {
                            ["product_stock_id"] = id, ["product_id"] = p["product_id"]?.DeepClone(), ["qty"] = qty,
                            ["movement_date"] = F("movement_date"), ["warehouse_id"] = F("warehouse_id"), ["notes"] = F("notes")
                        });
                        return ApiStandIn.Json(new JsonObject { ["valid"] = 1, ["product_stock_id"] = id });
                    }
                    case "invoices/insert" or "billsOfLading/insert":
                        return Insert(r, group, f);
                    default: return ApiStandIn.Error(404, $"Método desconhecido: {ep}.");
                }
            });
        });
    }

    /// <summary>Fatura ou guia em rascunho: série, cliente e artigos têm de existir; as linhas vêm
    /// como products[i][campo] (e products[i][taxes][j][campo]).</summary>
    static IResult Insert(JsonObject r, string group, Dictionary<string, string> f)
    {
        string F(string k) => f.TryGetValue(k, out var v) ? v : "";
        if (!ApiStandIn.Has(r, "document_sets", "document_set_id", F("document_set_id"))) return Errors("2 document_set_id", "Série de documentos inexistente.");
        if (!ApiStandIn.Has(r, "customers", "customer_id", F("customer_id"))) return Errors("2 customer_id", "Cliente inexistente.");
        if (F("date") == "") return Errors("1 date", "Falta a data.");
        var lines = new JsonArray();
        for (var i = 0; f.ContainsKey($"products[{i}][product_id]"); i++)
        {
            var k = $"products[{i}]";
            if (!ApiStandIn.Has(r, "products", "product_id", F(k + "[product_id]"))) return Errors($"2 products[{i}][product_id]", "Artigo inexistente.");
            var taxes = new JsonArray();
            for (var j = 0; f.ContainsKey($"{k}[taxes][{j}][tax_id]"); j++)
                taxes.Add(new JsonObject { ["tax_id"] = F($"{k}[taxes][{j}][tax_id]"), ["value"] = F($"{k}[taxes][{j}][value]") });
            lines.Add(new JsonObject
            {
                ["product_id"] = F(k + "[product_id]"), ["name"] = F(k + "[name]"), ["qty"] = N(F(k + "[qty]")),
                ["price"] = N(F(k + "[price]")), ["summary"] = F(k + "[summary]"),
                ["taxes"] = taxes, ["exemption_reason"] = F(k + "[exemption_reason]")
            });
        }
        if (lines.Count == 0) return Errors("1 products", "O documento não tem artigos.");
        var id = ApiStandIn.Next(r, "document");
        var doc = new JsonObject { ["document_id"] = id, ["document_type"] = group };
        foreach (var kv in f.Where(kv => !kv.Key.StartsWith("products[")))
            doc[kv.Key] = kv.Value;
        doc["products"] = lines;
        ApiStandIn.List(r, "documents").Add(doc);
        return ApiStandIn.Json(new JsonObject { ["valid"] = 1, ["document_id"] = id });
    }

    static double N(string s) => double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;

    static IResult Errors(string code, string description) =>
        ApiStandIn.Json(new JsonArray(new JsonObject { ["code"] = code, ["description"] = description }));

    /// <summary>Conta de demonstração (Developer ID «dc2», segredo «segredo», demo@exemplo.pt /
    /// «demo»): uma empresa, um armazém, uma série, os artigos de Samples, clientes, um fornecedor
    /// e uma encomenda de cliente.</summary>
    const string Demo = """
    {
      "account": { "client_id": "dc2", "client_secret": "segredo", "username": "demo@exemplo.pt", "password": "demo" },
      "companies": [ { "company_id": 5, "name": "Empresa Demo" } ],
      "warehouses": [ { "warehouse_id": 1, "code": "A1", "title": "Armazém principal" } ],
      "document_sets": [ { "document_set_id": 10, "name": "A" } ],
      "products": [
        { "product_id": 101, "reference": "LUS15P6", "ean": "5601234567890", "name": "Água Luso 1,5 L · pack 6", "price": 3.49, "stock": 30,
          "measurement_unit": { "short_name": "PK" }, "taxes": [ { "tax_id": 1, "value": 23 } ] },
        { "product_id": 102, "reference": "CMP1L", "ean": "5601239870001", "name": "Sumo Compal Laranja 1 L", "price": 1.29, "stock": 48,
          "measurement_unit": { "short_name": "UN" }, "taxes": [ { "tax_id": 1, "value": 23 } ] },
        { "product_id": 103, "reference": "GAL750", "ean": "5601029384756", "name": "Azeite Gallo 750 ml", "price": 6.99, "stock": 12,
          "measurement_unit": { "short_name": "UN" }, "taxes": [], "exemption_reason": "M01" }
      ],
      "customers": [
        { "customer_id": 201, "number": "CF", "name": "Consumidor final", "vat": "999999990" },
        { "customer_id": 202, "number": "C001", "name": "Cliente Exemplo", "vat": "501442600", "address": "Rua Direita 1, Lisboa", "email": "compras@exemplo.pt" }
      ],
      "suppliers": [ { "supplier_id": 301, "number": "F001", "name": "Fornecedor Exemplo", "vat": "503004642", "email": "vendas@fornecedor.pt" } ],
      "customer_orders": [
        { "document_id": 1, "number": "EC A/1", "entity_name": "Cliente Exemplo", "entity_vat": "501442600", "date": "2026-01-15",
          "products": [ { "reference": "CMP1L", "name": "Sumo Compal Laranja 1 L", "qty": 12, "price": 1.29, "ean": "5601239870001" } ] }
      ],
      "supplier_orders": [],
      "documents": [],
      "stock_movements": [],
      "seq": { "document": 1 }
    }
    """;
}
