/*
 * Stand-in do Cegid Jasmin (substitui identity.primaverabss.com e my.jasminsoftware.com/api), só
 * com o que o JasminProfile chama: o token client_credentials (/jasmin/identity/connect/token) e,
 * sob /jasmin/api/{tenant}/{org}, customerParties, sellerParties, warehouses, billing/invoices e
 * materialsManagement/itemAdjustments. Faturas e acertos são numerados por série, o acerto muda o
 * stock do armazém, e a resposta é o número do documento criado (texto JSON). Tudo fica em
 * Host.DataDir/jasmin.json (ApiStandIn: POST /jasmin/_seed, GET /jasmin/_state, «rateLimit»).
 * Começa com uma subscrição de demonstração (tenant «demo», org «demo-org», client «dc2-app» /
 * «segredo»).
 */
using System.Text.Json.Nodes;

namespace Stubs;

public static class JasminStub
{
    public static void Map(WebApplication app)
    {
        var st = new ApiStandIn("jasmin", Demo);
        var tokens = new HashSet<string>();
        var g = st.Group(app);

        g.MapPost("/identity/connect/token", async (HttpRequest q) =>
        {
            var f = await q.ReadFormAsync();
            var ok = f["grant_type"] == "client_credentials" && f["client_id"].ToString() != "" && st.Read(r =>
                r["client"]?["client_id"]?.ToString() == f["client_id"] && r["client"]?["client_secret"]?.ToString() == f["client_secret"]);
            if (!ok) return ApiStandIn.Json(new JsonObject { ["error"] = "invalid_client" }, 401);
            // Tokens issued here stay valid for the life of the process: the stub reports
            // expires_in 3600 but never removes a token. The real identity server's access tokens
            // stop working once they expire.
            var token = Guid.NewGuid().ToString("N");
            lock (tokens) tokens.Add(token);
            return ApiStandIn.Json(new JsonObject { ["access_token"] = token, ["expires_in"] = 3600, ["token_type"] = "Bearer", ["scope"] = "application" });
        });

        var api = g.MapGroup("/api/{tenant}/{org}").AddEndpointFilter(async (ctx, next) =>
        {
            var req = ctx.HttpContext.Request;
            var auth = req.Headers.Authorization.ToString();
            lock (tokens)
                if (!auth.StartsWith("Bearer ") || !tokens.Contains(auth[7..])) return ApiStandIn.Error(401, "Token inválido.");
            if (!st.Read(r => r["tenant"]?.ToString() == req.RouteValues["tenant"]?.ToString() && r["org"]?.ToString() == req.RouteValues["org"]?.ToString()))
                return ApiStandIn.Error(404, "Subscrição ou organização inexistente.");
            return await next(ctx);
        });

        api.MapGet("/sales/customerParties", () => st.Read(r => ApiStandIn.Json(ApiStandIn.List(r, "customers"))));
        api.MapGet("/purchases/sellerParties", () => st.Read(r => ApiStandIn.Json(ApiStandIn.List(r, "suppliers"))));
        api.MapGet("/materialsmanagement/warehouses", () => st.Read(r => ApiStandIn.Json(ApiStandIn.List(r, "warehouses"))));

        api.MapPost("/billing/invoices", async (HttpContext h) =>
        {
            if (await ApiStandIn.Body(h) is not JsonObject d) return ApiStandIn.Error(400, "Corpo JSON inválido.");
            return st.Do(r =>
            {
                if (d["documentType"]?.ToString() != "FA") return ApiStandIn.Error(400, $"Tipo de documento inexistente: {d["documentType"]}.");
                var serie = d["serie"]?.ToString() is { Length: > 0 } s ? s : r["default_serie"]?.ToString() ?? "";
                if (!ApiStandIn.List(r, "series").Any(x => x?.ToString() == serie)) return ApiStandIn.Error(400, $"Série inexistente: {serie}.");
                if (!ApiStandIn.Has(r, "customers", "partyKey", d["buyerCustomerParty"]?.ToString() ?? ""))
                    return ApiStandIn.Error(400, $"Cliente inexistente: {d["buyerCustomerParty"]}.");
                if (Lines(r, d, "salesItem") is { } bad) return bad;
                d["serie"] = serie;
                d["naturalKey"] = $"FA.{serie}.{ApiStandIn.Next(r, "FA." + serie)}";
                ApiStandIn.List(r, "invoices").Add(d);
                return ApiStandIn.Json(JsonValue.Create(d["naturalKey"]!.ToString())!, 201);
            });
        });

        api.MapPost("/materialsManagement/itemAdjustments", async (HttpContext h) =>
        {
            if (await ApiStandIn.Body(h) is not JsonObject d) return ApiStandIn.Error(400, "Corpo JSON inválido.");
            return st.Do(r =>
            {
                var wh = d["warehouse"]?.ToString() ?? "";
                if (!ApiStandIn.Has(r, "warehouses", "warehouseKey", wh)) return ApiStandIn.Error(400, $"Armazém inexistente: {wh}.");
                if (Lines(r, d, "materialsItem") is { } bad) return bad;
                // O acerto soma a quantidade (diferença contada) ao stock do artigo nesse armazém.
                foreach (var l in (JsonArray)d["documentLines"]!)
                {
                    var item = ApiStandIn.List(r, "items").First(x => x?["itemKey"]?.ToString() == l?["materialsItem"]?.ToString())!;
                    var stock = item["stock"] as JsonObject ?? (JsonObject)(item["stock"] = new JsonObject());
                    stock[wh] = ApiStandIn.Num(stock[wh]) + ApiStandIn.Num(l!["quantity"]);
                }
                d["naturalKey"] = $"AS.{DateTime.Now.Year}.{ApiStandIn.Next(r, "AS")}";
                ApiStandIn.List(r, "itemAdjustments").Add(d);
                return ApiStandIn.Json(JsonValue.Create(d["naturalKey"]!.ToString())!, 201);
            });
        });
    }

    /// <summary>Recusa um documento sem linhas ou com um artigo que não existe; null se está bem.</summary>
    static IResult? Lines(JsonObject r, JsonObject d, string itemKey)
    {
        if (d["documentLines"] is not JsonArray { Count: > 0 } lines) return ApiStandIn.Error(400, "O documento não tem linhas.");
        foreach (var l in lines)
            if (!ApiStandIn.Has(r, "items", "itemKey", l?[itemKey]?.ToString() ?? ""))
                return ApiStandIn.Error(400, $"Artigo inexistente: {l?[itemKey]}.");
        return null;
    }

    /// <summary>Subscrição de demonstração: clientes, um fornecedor, dois armazéns, os artigos de
    /// Samples (com stock no armazém 01) e a série 2026.</summary>
    const string Demo = """
    {
      "tenant": "demo", "org": "demo-org",
      "client": { "client_id": "dc2-app", "client_secret": "segredo" },
      "series": [ "2026" ], "default_serie": "2026",
      "customers": [
        { "partyKey": "0001", "name": "Consumidor final", "fiscalId": "999999990" },
        { "partyKey": "C0001", "name": "Cliente Exemplo", "fiscalId": "501442600" }
      ],
      "suppliers": [ { "partyKey": "F0001", "name": "Fornecedor Exemplo", "fiscalId": "503004642" } ],
      "warehouses": [ { "warehouseKey": "01", "description": "Armazém principal" }, { "warehouseKey": "02", "description": "Loja" } ],
      "items": [
        { "itemKey": "LUS15P6", "description": "Água Luso 1,5 L · pack 6", "stock": { "01": 30 } },
        { "itemKey": "CMP1L", "description": "Sumo Compal Laranja 1 L", "stock": { "01": 48 } },
        { "itemKey": "GAL750", "description": "Azeite Gallo 750 ml", "stock": { "01": 12 } }
      ],
      "invoices": [],
      "itemAdjustments": []
    }
    """;
}
