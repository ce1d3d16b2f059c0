/*
 * Stand-in da API Vendus v1.1 (substitui www.vendus.pt/ws/v1.1), só com o que o VendusProfile
 * chama: GET products, registers, documents (por tipo), clients, suppliers e stores, e POST
 * documents. A chave vai por autenticação Basic (a chave como utilizador). Cada documento emitido
 * é numerado por tipo (e à parte em modo de testes), baixa o stock dos artigos fora do modo de
 * testes e fica em Host.DataDir/vendus.json (ApiStandIn: POST /vendus/_seed, GET /vendus/_state,
 * «rateLimit»). Começa com uma conta de demonstração (chave «chave-demo»).
 */
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs;

public static class VendusStub
{
    public static void Map(WebApplication app)
    {
        var st = new ApiStandIn("vendus", Demo);
        var g = st.Group(app).MapGroup("/ws/v1.1").AddEndpointFilter(async (ctx, next) =>
        {
            var auth = ctx.HttpContext.Request.Headers.Authorization.ToString();
            string key;
            try { key = auth.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..])).Split(':')[0] : ""; }
            catch (FormatException) { key = ""; }
            if (key == "" || st.Read(r => r["api_key"]?.ToString()) != key) return ApiStandIn.Error(401, "Chave da API inválida.");
            return await next(ctx);
        });

        // Listas paginadas com per_page/page (página 1 = a primeira).
        IResult Page(string list, int? per_page, int? page, Func<JsonNode?, bool>? where = null) => st.Read(r =>
            ApiStandIn.Json(new JsonArray(ApiStandIn.List(r, list).Where(x => where?.Invoke(x) ?? true)
                .Skip(((page ?? 1) - 1) * (per_page ?? 20)).Take(per_page ?? 20).Select(x => x!.DeepClone()).ToArray())));
        g.MapGet("/products", (int? per_page, int? page) => Page("products", per_page, page));
        g.MapGet("/registers", () => Page("registers", 100, 1));
        g.MapGet("/clients", (int? per_page, int? page) => Page("clients", per_page, page));
        g.MapGet("/suppliers", (int? per_page, int? page) => Page("suppliers", per_page, page));
        g.MapGet("/stores", () => Page("stores", 100, 1));
        g.MapGet("/documents", (string? type, int? per_page, int? page) =>
            Page("documents", per_page, page, x => type is null || x?["type"]?.ToString() == type));

        g.MapPost("/documents", async (HttpContext h) =>
        {
            if (await ApiStandIn.Body(h) is not JsonObject d) return ApiStandIn.Error(400, "Corpo JSON inválido.");
            var type = d["type"]?.ToString() ?? "";
            if (type is not ("FT" or "FR" or "FS" or "GT" or "GR" or "EC"))
                return ApiStandIn.Error(400, $"Tipo de documento inválido: {type}.");
            if (d["items"] is not JsonArray { Count: > 0 } items) return ApiStandIn.Error(400, "O documento não tem artigos.");
            var tests = d["mode"]?.ToString() == "tests";
            return st.Do(r =>
            {
                if (d["register_id"] is { } reg && !ApiStandIn.Has(r, "registers", "id", reg.ToString()))
                    return ApiStandIn.Error(400, $"Caixa inexistente: {reg}.");
                var products = ApiStandIn.List(r, "products");
                foreach (var it in items)
                {
                    var p = products.FirstOrDefault(x => x?["reference"]?.ToString() == it?["reference"]?.ToString());
                    if (p is null) return ApiStandIn.Error(400, $"Artigo com a referência {it?["reference"]} não existe no Vendus.");
                    if (ApiStandIn.Num(it!["qty"]) <= 0) return ApiStandIn.Error(400, $"Quantidade inválida no artigo {it["reference"]}.");
                    it["title"] ??= p["title"]?.DeepClone();
                    it["gross_price"] ??= p["gross_price"]?.DeepClone();
                }
                // Emitido: fora do modo de testes, as vendas e guias baixam o stock.
                if (!tests && type != "EC")
                    foreach (var it in items)
                    {
                        var p = products.First(x => x?["reference"]?.ToString() == it?["reference"]?.ToString())!;
                        p["stock"] = ApiStandIn.Num(p["stock"]) - ApiStandIn.Num(it!["qty"]);
                    }
                var n = ApiStandIn.Next(r, tests ? type + "-testes" : type);
                d["id"] = ApiStandIn.Next(r, "document");
                d["number"] = $"{type} {(tests ? "T" : "")}{DateTime.Now.Year}/{n}";
                d["date"] = DateTime.Now.ToString("yyyy-MM-dd");
                ApiStandIn.List(r, "documents").Add(d);
                return ApiStandIn.Json(d.DeepClone(), 201);
            });
        });
    }

    /// <summary>Conta de demonstração: uma caixa, uma loja, os artigos de Samples, clientes, um
    /// fornecedor e uma encomenda (EC) pendente.</summary>
    const string Demo = """
    {
      "api_key": "chave-demo",
      "registers": [ { "id": 1, "title": "Caixa 1" } ],
      "stores": [ { "id": 1, "title": "Loja Principal" } ],
      "products": [
        { "id": 101, "reference": "LUS15P6", "barcode": "5601234567890", "title": "Água Luso 1,5 L · pack 6", "gross_price": 3.49, "stock": 30 },
        { "id": 102, "reference": "CMP1L", "barcode": "5601239870001", "title": "Sumo Compal Laranja 1 L", "gross_price": 1.29, "stock": 48 },
        { "id": 103, "reference": "GAL750", "barcode": "5601029384756", "title": "Azeite Gallo 750 ml", "gross_price": 6.99, "stock": 12 }
      ],
      "clients": [
        { "id": 201, "name": "Consumidor final", "fiscal_id": "999999990" },
        { "id": 202, "name": "Cliente Exemplo", "fiscal_id": "501442600", "email": "compras@exemplo.pt" }
      ],
      "suppliers": [ { "id": 301, "name": "Fornecedor Exemplo", "fiscal_id": "503004642", "email": "vendas@fornecedor.pt" } ],
      "documents": [
        { "id": 1, "type": "EC", "number": "EC 2026/1", "date": "2026-01-15", "client": { "name": "Cliente Exemplo", "fiscal_id": "501442600" },
          "items": [ { "reference": "CMP1L", "title": "Sumo Compal Laranja 1 L", "qty": 12, "gross_price": 1.29 } ] }
      ],
      "seq": { "document": 1, "EC": 1 }
    }
    """;
}
