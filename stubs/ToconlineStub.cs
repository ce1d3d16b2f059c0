/*
 * Stand-in da API do TOConline (substitui o servidor TOConline), só em loopback, sob /toconline:
 * lista clientes, fornecedores e armazéns semeados (GET /api/v1/customers|suppliers|warehouses,
 * em {"data":[{"id","type","attributes"}]}) e cria documentos de venda
 * (POST /api/v1/commercial_sales_documents) com token Bearer, validando os artigos e numerando por
 * tipo de documento; tudo fica em Host.DataDir/toconline.json (ver ApiStandIn).
 */
using System.Text.Json.Nodes;

namespace Stubs;

public static class ToconlineStub
{
    public static void Map(WebApplication app)
    {
        // Semear: {"token":"…","articles":[{"code":"…"}],"customers":[{"id":"1","business_name":"…",
        // "tax_registration_number":"…"}],"suppliers":[…],"warehouses":[{"id":"1","code":"…","name":"…"}]}.
        var st = new ApiStandIn("toconline", """{"token":"","articles":[],"customers":[],"suppliers":[],"warehouses":[],"documents":[]}""");
        var g = st.Group(app);
        // Only the one token seeded in the file is accepted, compared exactly and never expiring,
        // where TOConline takes OAuth access tokens. With the seeded token empty, every request
        // gets 401.
        bool Authed(HttpContext h) =>
            st.Read(r => r["token"]?.ToString() ?? "") is { Length: > 0 } tok && h.Request.Headers.Authorization.ToString() == "Bearer " + tok;

        foreach (var list in new[] { "customers", "suppliers", "warehouses" })
        {
            g.MapGet("/api/v1/" + list, (HttpContext h) =>
            {
                if (!Authed(h)) return ApiStandIn.Error(401, "Token inválido.");
                var size = int.TryParse(h.Request.Query["page[size]"], out var s) && s > 0 ? s : 50;
                return st.Read(r =>
                {
                    var data = new JsonArray();
                    foreach (var it in ApiStandIn.List(r, list).OfType<JsonObject>().Take(size))
                    {
                        var attrs = (JsonObject)it.DeepClone();
                        attrs.Remove("id");
                        data.Add(new JsonObject { ["id"] = it["id"]?.DeepClone(), ["type"] = list, ["attributes"] = attrs });
                    }
                    return ApiStandIn.Json(new JsonObject { ["data"] = data });
                });
            });
        }

        g.MapPost("/api/v1/commercial_sales_documents", async (HttpContext h) =>
        {
            if (!Authed(h)) return ApiStandIn.Error(401, "Token inválido.");
            var body = await ApiStandIn.Body(h);
            var type = body?["document_type"]?.ToString() ?? "";
            if (type == "") return ApiStandIn.Error(422, "Falta o tipo de documento.");
            if (body?["lines"] is not JsonArray { Count: > 0 } lines) return ApiStandIn.Error(422, "O documento não tem linhas.");
            foreach (var l in lines)
            {
                var code = l?["item_code"]?.ToString() ?? "";
                if (!st.HasArticle(code)) return ApiStandIn.Error(422, $"O artigo «{code}» não existe no TOConline.");
                if (ApiStandIn.Num(l?["quantity"]) <= 0) return ApiStandIn.Error(422, $"Quantidade inválida no artigo «{code}».");
            }
            return st.Do(r =>
            {
                var id = ApiStandIn.Next(r, "id").ToString();
                var attrs = (JsonObject)body.DeepClone();
                attrs["document_no"] = $"{type} {DateTime.Now.Year}/{ApiStandIn.Next(r, type)}";
                attrs["status"] = "por finalizar";
                ApiStandIn.List(r, "documents").Add(new JsonObject { ["id"] = id, ["attributes"] = attrs });
                return ApiStandIn.Json(new JsonObject
                {
                    ["data"] = new JsonObject { ["id"] = id, ["type"] = "commercial_sales_documents", ["attributes"] = attrs.DeepClone() },
                }, 201);
            });
        });
    }
}
