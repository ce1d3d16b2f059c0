/*
 * Stand-in da API NET-BO (substitui o serviço de empresas companies.api.net-bo.com e o servidor da
 * empresa), só com o que o NetboProfile chama: companies/detailed, v2/login, products, stores,
 * document_types, clients, suppliers e movements (list, create, line, detailed). Os movimentos
 * ficam em rascunho, numerados por tipo e guardados em Host.DataDir/netbo.json (ApiStandIn: semear
 * em POST /netbo/_seed, ver em GET /netbo/_state, limite de pedidos em «rateLimit»). Começa com
 * uma empresa de demonstração «demo» (utilizador admin/admin). O perfil fala em http simples com
 * servidores em loopback, por isso o servidor da empresa responde também num porto http
 * (STUBS_NETBO_HTTP_PORT; por omissão um porto livre), e é esse o endereço que o serviço de empresas
 * devolve.
 */
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Options;

namespace Stubs;

public static class NetboStub
{
    public static void Map(WebApplication app)
    {
        var httpPort = int.TryParse(Environment.GetEnvironmentVariable("STUBS_NETBO_HTTP_PORT"), out var hp) ? hp : 0;
        // Port 0 (the default when the variable is unset or not a number) lets the operating
        // system choose a free loopback port, so the real address is known only once Kestrel has
        // started; this is why Server() reads the bound addresses when a request arrives and not
        // here.
        app.Services.GetRequiredService<IOptions<KestrelServerOptions>>().Value.Listen(IPAddress.Loopback, httpPort);
        string Server() => app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!
            .Addresses.First(a => a.StartsWith("http://")) + "/netbo";
        var st = new ApiStandIn("netbo", Demo);
        var tokens = new Dictionary<string, (string Db, string User)>();
        var g = st.Group(app);

        g.MapGet("/companies/detailed", (string company) => ApiStandIn.Json(new JsonObject
        {
            ["name"] = company,
            ["server"] = st.Read(r => r["company"]?.ToString()) == company ? new JsonObject { ["url"] = Server() } : null
        }));

        g.MapPost("/v2/login", async (HttpRequest req, string db) =>
        {
            var f = await req.ReadFormAsync();
            var u = st.Read(r => r["company"]?.ToString() == db
                ? ApiStandIn.List(r, "users").FirstOrDefault(x => x?["login"]?.ToString() == f["login"] && x?["passwd"]?.ToString() == f["passwd"])?.DeepClone()
                : null);
            if (u is null) return ApiStandIn.Error(401, "Utilizador ou palavra-passe errados.");
            var token = Guid.NewGuid().ToString("N");
            lock (tokens) tokens[token] = (db, u["id"]!.ToString());
            return ApiStandIn.Json(new JsonObject { ["api_token"] = token, ["user"] = new JsonObject { ["id"] = u["id"]!.DeepClone(), ["name"] = u["login"]?.ToString() } });
        });

        // Os pedidos ao servidor da empresa levam o token (Bearer) e a empresa (db) da sessão.
        var api = g.MapGroup("").AddEndpointFilter(async (ctx, next) =>
        {
            var auth = ctx.HttpContext.Request.Headers.Authorization.ToString();
            var db = ctx.HttpContext.Request.Query["db"].ToString();
            lock (tokens)
                if (!auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth[7..], out var t) || t.Db != db)
                    return ApiStandIn.Error(401, "Sessão inválida ou expirada.");
            return await next(ctx);
        });

        api.MapGet("/products/list", () => st.Read(r => ApiStandIn.Json(ApiStandIn.List(r, "products"))));
        api.MapGet("/products/stocks", (long product_id) => st.Read(r => ApiStandIn.Json(new JsonArray(ApiStandIn.List(r, "stocks")
            .Where(x => x?["product_id"]?.ToString() == product_id.ToString())
            .Select(x => (JsonNode)new JsonObject
            {
                ["store_id"] = x!["store_id"]?.DeepClone(),
                ["store_fo_id"] = Store(r, x["store_id"]?.ToString())?["fo_id"]?.DeepClone(),
                ["curr_qtty"] = x["curr_qtty"]?.DeepClone()
            }).ToArray()))));
        api.MapGet("/stores/list", (HttpRequest req, string? bypass_auth) =>
        {
            string user;
            lock (tokens) user = tokens[req.Headers.Authorization.ToString()[7..]].User;
            // Sem bypass_auth, só as lojas a que o utilizador tem acesso (todas, se não tiver lista).
            return st.Read(r =>
            {
                var mine = (ApiStandIn.List(r, "users").FirstOrDefault(x => x?["id"]?.ToString() == user)?["stores"] as JsonArray)?.Select(x => x!.ToString()).ToList();
                return ApiStandIn.Json(new JsonArray(ApiStandIn.List(r, "stores")
                    .Where(x => bypass_auth == "true" || mine is null || mine.Contains(x!["id"]!.ToString()))
                    .Select(x => x!.DeepClone()).ToArray()));
            });
        });
        api.MapGet("/document_types/list", () => st.Read(r => ApiStandIn.Json(ApiStandIn.List(r, "document_types"))));
        api.MapGet("/clients/list", (int? limit, int? offset) => st.Read(r =>
        {
            var all = ApiStandIn.List(r, "clients").OrderBy(x => x?["name"]?.ToString()).ToList();
            return ApiStandIn.Json(new JsonObject
            {
                ["results"] = new JsonArray(all.Skip(offset ?? 0).Take(limit ?? 100).Select(x => x!.DeepClone()).ToArray()),
                ["metadata"] = new JsonObject { ["total"] = all.Count }
            });
        }));
        api.MapGet("/clients/get_final_consumer", () => st.Read(r =>
            ApiStandIn.List(r, "clients").FirstOrDefault(x => x?["fo_id"]?.ToString() == r["final_consumer"]?.ToString()) is { } fc
                ? ApiStandIn.Json(fc) : ApiStandIn.Error(404, "Sem consumidor final.")));
        api.MapGet("/suppliers/list", () => st.Read(r => ApiStandIn.Json(new JsonObject { ["results"] = ApiStandIn.List(r, "suppliers").DeepClone() })));

        api.MapGet("/movements/list", (string type, string? show_drafts, string? date_from, string? date_to) => st.Read(r =>
            ApiStandIn.Json(new JsonObject
            {
                [type] = new JsonArray(ApiStandIn.List(r, "movements").Where(m => m?["type"]?.ToString() == type
                        && (show_drafts == "1" || !Flag(m, "draft"))
                        && string.CompareOrdinal(m?["date"]?.ToString() ?? "", date_from ?? "") >= 0
                        && (date_to is null || string.CompareOrdinal(m?["date"]?.ToString() ?? "", date_to) <= 0))
                    .Select(m => m!.DeepClone()).ToArray())
            })));

        api.MapPost("/movements/create", async (HttpRequest req) =>
        {
            var f = await req.ReadFormAsync();
            var type = f["type"].ToString();
            if (type is not ("inventories" or "receptions" or "sales" or "transport_documents" or "orders"))
                return ApiStandIn.Error(400, $"Tipo de movimento desconhecido: {type}.");
            if (JsonNode.Parse(f["headers"].ToString()) is not JsonObject h) return ApiStandIn.Error(400, "Cabeçalhos inválidos.");
            return st.Do(r =>
            {
                // Regras do documento: a recusa vem como erro sem cabeçalhos (resposta 200).
                var store = Store(r, (h["store_id"] ?? h["origin_store"])?.ToString());
                if (store is null) return Refused("Loja inexistente.");
                if (type is ("sales" or "transport_documents" or "orders") && !ApiStandIn.Has(r, "clients", "fo_id", h["client_fo_id"]?.ToString() ?? ""))
                    return Refused($"Cliente inexistente: {h["client_fo_id"]}.");
                if (type == "receptions" && !ApiStandIn.Has(r, "suppliers", "id", h["supplier_id"]?.ToString() ?? ""))
                    return Refused("Fornecedor inexistente.");
                if (type != "inventories" && !ApiStandIn.Has(r, "document_types", "id", h["document_type_id"]?.ToString() ?? ""))
                    return Refused($"Tipo de documento inexistente: {h["document_type_id"]}.");
                h["id"] = ApiStandIn.Next(r, "movement");
                h["fo_id"] = ApiStandIn.Next(r, type).ToString();
                h["type"] = type;
                h["store_name"] = store["name"]?.DeepClone();
                h["lines"] = new JsonArray();
                ApiStandIn.List(r, "movements").Add(h);
                return ApiStandIn.Json(new JsonObject { ["headers"] = Head(h) });
            });
        });

        // A API NET-BO escreve as linhas por GET (operation=create, line=JSON).
        api.MapGet("/movements/line", (string type, long id, string operation, string line) => st.Do(r =>
        {
            var m = Movement(r, type, id);
            if (m is null) return ApiStandIn.Error(404, "Documento inexistente.");
            if (!Flag(m, "draft")) return ApiStandIn.Error(400, "O documento já não é um rascunho.");
            if (operation != "create") return ApiStandIn.Error(400, $"Operação desconhecida: {operation}.");
            var l = JsonNode.Parse(line) as JsonObject ?? new JsonObject();
            var p = ApiStandIn.List(r, "products").FirstOrDefault(x => x?["id"]?.ToString() == l["article_id"]?.ToString());
            if (p is null) return ApiStandIn.Error(400, $"Artigo inexistente: {l["article_id"]}.");
            if (ApiStandIn.Num(l["quantity"]) <= 0) return ApiStandIn.Error(400, "Quantidade inválida.");
            l["fo_id"] = p["fo_id"]?.DeepClone(); l["name"] = p["name"]?.DeepClone(); l["barcode"] = p["barcode"]?.DeepClone();
            ((JsonArray)m["lines"]!).Add(l);
            return ApiStandIn.Json(new JsonObject { ["line"] = l.DeepClone() });
        }));

        api.MapGet("/movements/detailed", (string type, long id) => st.Read(r =>
            Movement(r, type, id) is { } m
                ? ApiStandIn.Json(new JsonObject { ["headers"] = Head(m), ["lines"] = m["lines"]?.DeepClone() })
                : ApiStandIn.Error(404, "Documento inexistente.")));
    }

    static IResult Refused(string message) => ApiStandIn.Json(new JsonObject { ["error"] = true, ["message"] = message });
    static JsonObject? Store(JsonObject r, string? id) => ApiStandIn.List(r, "stores").FirstOrDefault(x => x?["id"]?.ToString() == id) as JsonObject;
    static JsonNode? Movement(JsonObject r, string type, long id) =>
        ApiStandIn.List(r, "movements").FirstOrDefault(x => x?["type"]?.ToString() == type && x["id"]?.ToString() == id.ToString());
    static bool Flag(JsonNode? n, string key) => n?[key]?.ToString() is "1" or "true" or "True";
    static JsonObject Head(JsonNode m)
    {
        var h = (JsonObject)m.DeepClone();
        h.Remove("lines");
        return h;
    }

    /// <summary>Empresa de demonstração: os artigos de Samples, duas lojas, clientes, fornecedor,
    /// tipos de documento e uma encomenda de cliente pendente.</summary>
    const string Demo = """
    {
      "company": "demo",
      "users": [ { "id": 7, "login": "admin", "passwd": "admin", "stores": [1, 2] } ],
      "stores": [
        { "id": 1, "fo_id": "1", "name": "Loja Centro", "deleted": 0, "allow_invoicing": 1, "can_sell": 1, "can_buy": 1 },
        { "id": 2, "fo_id": "5", "name": "Armazém", "deleted": 0, "allow_invoicing": 0, "can_sell": 0, "can_buy": 1 }
      ],
      "products": [
        { "id": 101, "fo_id": "LUS15P6", "barcode": "5601234567890", "name": "Água Luso 1,5 L · pack 6", "sale_unit_name": "PK", "price": 3.49, "family_name": "Bebidas", "deleted": 0 },
        { "id": 102, "fo_id": "CMP1L", "barcode": "5601239870001", "name": "Sumo Compal Laranja 1 L", "sale_unit_name": "UN", "price": 1.29, "family_name": "Bebidas", "deleted": 0 },
        { "id": 103, "fo_id": "GAL750", "barcode": "5601029384756", "name": "Azeite Gallo 750 ml", "sale_unit_name": "UN", "price": 6.99, "family_name": "Mercearia", "deleted": 0 }
      ],
      "stocks": [
        { "product_id": 101, "store_id": 1, "curr_qtty": 30 }, { "product_id": 101, "store_id": 2, "curr_qtty": 120 },
        { "product_id": 102, "store_id": 1, "curr_qtty": 48 }, { "product_id": 103, "store_id": 1, "curr_qtty": 12 }
      ],
      "clients": [
        { "id": 201, "fo_id": "CF", "name": "Consumidor final", "ncontrib": "999999990", "deleted": 0 },
        { "id": 202, "fo_id": "C001", "name": "Cliente Exemplo", "ncontrib": "501442600", "address": "Rua Direita 1, Lisboa", "email": "compras@exemplo.pt", "deleted": 0 }
      ],
      "final_consumer": "CF",
      "suppliers": [ { "id": 301, "fo_id": "F001", "name": "Fornecedor Exemplo", "ncontrib": "503004642", "email": "vendas@fornecedor.pt", "deleted": 0 } ],
      "document_types": [
        { "id": 39, "fo_id": "AT_FT", "abbrev": "FT", "name": "Fatura", "fiscal_type": 1, "sale_type": 1, "deleted": 0 },
        { "id": 48, "fo_id": "FTC", "abbrev": "FT", "name": "Fatura de fornecedor", "reception_type": 1, "deleted": 0 },
        { "id": 51, "fo_id": "AT_GT", "abbrev": "GT", "name": "Guia de transporte", "deleted": 0 }
      ],
      "movements": [
        { "id": 1, "type": "orders", "fo_id": "1", "date": "2026-01-15", "draft": 0, "closed": 0, "store_id": 1, "client_fo_id": "C001",
          "entity_name": "Cliente Exemplo", "nif": "501442600",
          "lines": [ { "article_id": 102, "fo_id": "CMP1L", "name": "Sumo Compal Laranja 1 L", "quantity": 12, "price": 1.29 } ] }
      ],
      "seq": { "movement": 1, "orders": 1 }
    }
    """;
}
