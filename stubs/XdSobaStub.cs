/*
 * Stand-in da API do XD Soba (substitui o gateway XD Soba), só em loopback, sob /xdsoba:
 * login combinado (POST /gateway/auth/combined-login → token JWT com prazo), tipos de documento
 * (GET /gateway/document-type), documentos de stock com Idempotency-Key
 * (POST /gateway/stock/documents) e documentos de venda (POST /gateway/invoice/invoices). Valida
 * o token, os ids de tipo, série, imposto e armazém e os artigos semeados; numera e guarda tudo em
 * Host.DataDir/xdsoba.json (ver ApiStandIn).
 */
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs;

public static class XdSobaStub
{
    public static void Map(WebApplication app)
    {
        // Semear: {"logins":[{"tenantKey","tenantPassword","userKey","userPassword"}],"token":"(legado)",
        // "tokenSeconds":7200,"articles":[{"code"}],"documentTypes":[{"id","keyId","description","stockFlow"}],
        // "series":[{"id"}],"taxes":[{"id"}],"warehouses":[{"id"}]}.
        var st = new ApiStandIn("xdsoba", """{"logins":[],"token":"","tokenSeconds":7200,"tokens":{},"articles":[],"documentTypes":[],"series":[],"taxes":[],"warehouses":[],"stockDocuments":[],"invoices":[]}""");
        var g = st.Group(app);

        bool Authed(HttpContext h)
        {
            var auth = h.Request.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ")) return false;
            var t = auth[7..];
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return st.Read(r => (r["token"]?.ToString() is { Length: > 0 } legacy && legacy == t)
                                || (r["tokens"] is JsonObject ts && ApiStandIn.Num(ts[t]) > now));
        }

        g.MapPost("/gateway/auth/combined-login", async (HttpContext h) =>
        {
            var b = await ApiStandIn.Body(h);
            string F(string k) => b?[k]?.ToString() ?? "";
            return st.Do(r =>
            {
                var ok = ApiStandIn.List(r, "logins").Any(l => l?["tenantKey"]?.ToString() == F("tenantKey") && l?["tenantPassword"]?.ToString() == F("tenantPassword")
                    && l?["userKey"]?.ToString() == F("userKey") && l?["userPassword"]?.ToString() == F("userPassword"));
                if (!ok || F("tenantKey") == "") return ApiStandIn.Error(401, "Credenciais inválidas.");
                var secs = (long)ApiStandIn.Num(r["tokenSeconds"]);
                if (secs <= 0) secs = 7200;
                var exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + secs;
                string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                var token = B64("""{"alg":"none","typ":"JWT"}""") + "." + B64($$"""{"sub":"{{F("userKey")}}","exp":{{exp}}}""") + "." + Guid.NewGuid().ToString("N");
                var tokens = r["tokens"] as JsonObject ?? (JsonObject)(r["tokens"] = new JsonObject());
                foreach (var old in tokens.Where(kv => ApiStandIn.Num(kv.Value) <= exp - secs).Select(kv => kv.Key).ToList()) tokens.Remove(old);
                tokens[token] = exp;
                return ApiStandIn.Json(new JsonObject { ["token"] = token, ["expiresIn"] = secs });
            });
        });

        g.MapGet("/gateway/document-type", (HttpContext h) =>
        {
            if (!Authed(h)) return ApiStandIn.Error(401, "Token inválido ou expirado.");
            var size = int.TryParse(h.Request.Query["pageSize"], out var s) && s > 0 ? s : 50;
            var page = int.TryParse(h.Request.Query["page"], out var p) && p > 0 ? p : 1;
            return st.Read(r => ApiStandIn.Json(new JsonObject
            {
                ["items"] = new JsonArray(ApiStandIn.List(r, "documentTypes").Skip((page - 1) * size).Take(size).Select(x => x?.DeepClone()).ToArray()),
                ["page"] = page,
                ["total"] = ApiStandIn.List(r, "documentTypes").Count,
            }));
        });

        g.MapPost("/gateway/stock/documents", async (HttpContext h) =>
        {
            if (!Authed(h)) return ApiStandIn.Error(401, "Token inválido ou expirado.");
            var key = h.Request.Headers["Idempotency-Key"].ToString();
            var b = await ApiStandIn.Body(h);
            return st.Do(r =>
            {
                // Mesmo Idempotency-Key: devolve o documento já criado, sem criar outro.
                var done = ApiStandIn.List(r, "stockDocuments").FirstOrDefault(x => key != "" && x?["idempotencyKey"]?.ToString() == key);
                if (done != null) return ApiStandIn.Json(new JsonObject { ["guid"] = done["guid"]?.DeepClone(), ["documentNumber"] = done["documentNumber"]?.DeepClone() });
                var type = ApiStandIn.List(r, "documentTypes").FirstOrDefault(x => x?["id"]?.ToString() == b?["documentTypeId"]?.ToString());
                if (type == null) return ApiStandIn.Error(422, "Tipo de documento inexistente.");
                if (!ApiStandIn.Has(r, "series", "id", b?["serieId"]?.ToString() ?? "")) return ApiStandIn.Error(422, "Série inexistente.");
                if (b?["documentBodies"] is not JsonArray { Count: > 0 } lines) return ApiStandIn.Error(422, "O documento não tem linhas.");
                foreach (var l in lines)
                {
                    var code = l?["itemKeyId"]?.ToString() ?? "";
                    if (!ApiStandIn.Has(r, "articles", "code", code)) return ApiStandIn.Error(422, $"O artigo «{code}» não existe no XD Soba.");
                    if (!ApiStandIn.Has(r, "taxes", "id", l?["taxId"]?.ToString() ?? "")) return ApiStandIn.Error(422, "Imposto inexistente.");
                    if (!ApiStandIn.Has(r, "warehouses", "id", l?["originWarehouse"]?.ToString() ?? "")) return ApiStandIn.Error(422, "Armazém inexistente.");
                    if (ApiStandIn.Num(l?["quantity"]) < 0) return ApiStandIn.Error(422, $"Quantidade negativa no artigo «{code}».");
                }
                var prefix = type["keyId"]?.ToString() is { Length: > 0 } k ? k : "DOC";
                var doc = (JsonObject)b.DeepClone();
                doc["guid"] = Guid.NewGuid().ToString();
                doc["documentNumber"] = $"{prefix} {DateTime.Now.Year}/{ApiStandIn.Next(r, "stock" + type["id"])}";
                doc["idempotencyKey"] = key;
                ApiStandIn.List(r, "stockDocuments").Add(doc);
                return ApiStandIn.Json(new JsonObject { ["guid"] = doc["guid"]!.DeepClone(), ["documentNumber"] = doc["documentNumber"]!.DeepClone() }, 201);
            });
        });

        g.MapPost("/gateway/invoice/invoices", async (HttpContext h) =>
        {
            if (!Authed(h)) return ApiStandIn.Error(401, "Token inválido ou expirado.");
            var b = await ApiStandIn.Body(h);
            var type = b?["DocumentType"]?.ToString() ?? "";
            if (type == "") return ApiStandIn.Error(422, "Falta o tipo de documento.");
            if (b?["Lines"] is not JsonArray { Count: > 0 } lines) return ApiStandIn.Error(422, "O documento não tem linhas.");
            foreach (var l in lines)
            {
                var code = l?["ItemCode"]?.ToString() ?? "";
                if (!st.HasArticle(code)) return ApiStandIn.Error(422, $"O artigo «{code}» não existe no XD Soba.");
                if (ApiStandIn.Num(l?["Quantity"]) <= 0) return ApiStandIn.Error(422, $"Quantidade inválida no artigo «{code}».");
            }
            return st.Do(r =>
            {
                var doc = (JsonObject)b.DeepClone();
                doc["DocumentNumber"] = $"{type} {DateTime.Now.Year}/{ApiStandIn.Next(r, "invoice" + type)}";
                ApiStandIn.List(r, "invoices").Add(doc);
                return ApiStandIn.Json(new JsonObject { ["DocumentNumber"] = doc["DocumentNumber"]!.DeepClone() }, 201);
            });
        });
    }
}
