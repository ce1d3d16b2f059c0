/*
 * Stand-in da Simple API do PHC GO (substitui o servidor da instância PHC GO do cliente), só em
 * loopback: POST /phcgo/createDocument valida o access token (header Authorization sem «Bearer»)
 * e os produtos contra os artigos semeados, numera o documento por docType e guarda-o em
 * Host.DataDir/phcgo.json. Aqui fica também ApiStandIn, o estado comum aos stand-ins de API
 * PHC GO, TOConline, XD Soba e SAP B1: o ficheiro JSON, POST /<prefixo>/_seed para semear,
 * GET /<prefixo>/_state para ver o que foi criado e o limite de pedidos (HTTP 429).
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Stubs;

public static class PhcGoStub
{
    public static void Map(WebApplication app)
    {
        // Semear: {"token":"…","articles":[{"code":"…","description":"…"}]}.
        var st = new ApiStandIn("phcgo", """{"token":"","articles":[],"documents":[]}""");
        var g = st.Group(app);
        g.MapPost("/createDocument", async (HttpContext h) =>
        {
            var tok = st.Read(r => r["token"]?.ToString() ?? "");
            if (tok == "" || h.Request.Headers.Authorization.ToString() != tok)
                return ApiStandIn.Error(401, "Access token inválido.");
            var body = await ApiStandIn.Body(h);
            if (body?["products"] is not JsonArray { Count: > 0 } products)
                return ApiStandIn.Error(400, "O documento não tem produtos.");
            foreach (var p in products)
            {
                var reference = p?["reference"]?.ToString() ?? "";
                if (!st.HasArticle(reference)) return ApiStandIn.Error(400, $"O produto «{reference}» não existe no PHC GO.");
                if (ApiStandIn.Num(p?["quantity"]) <= 0) return ApiStandIn.Error(400, $"Quantidade inválida no produto «{reference}».");
            }
            var docType = (int)ApiStandIn.Num(body["document"]?["docType"]);
            if (docType <= 0) return ApiStandIn.Error(400, "docType inválido.");
            return st.Do(r =>
            {
                var n = ApiStandIn.Next(r, "docType" + docType);
                var doc = new JsonObject
                {
                    ["docNumber"] = n,
                    ["docType"] = docType,
                    ["stamp"] = Guid.NewGuid().ToString("N"),
                    ["draft"] = ApiStandIn.Num(body["requestOptions"]?["option"]) == 2,
                    ["customer"] = body["customer"]?.DeepClone(),
                    ["externalReference"] = body["document"]?["externalReference"]?.DeepClone(),
                    ["products"] = products.DeepClone(),
                };
                ApiStandIn.List(r, "documents").Add(doc);
                return ApiStandIn.Json(new JsonObject
                {
                    ["result"] = new JsonArray(new JsonObject { ["docNumber"] = n, ["docType"] = docType, ["stamp"] = doc["stamp"]!.DeepClone() }),
                });
            });
        });
    }
}

/// <summary>
/// Estado de um stand-in de API: um objeto JSON em Host.DataDir/&lt;prefixo&gt;.json, semeado por
/// POST /&lt;prefixo&gt;/_seed (as chaves enviadas substituem as guardadas) e visto em
/// GET /&lt;prefixo&gt;/_state. «rateLimit»: {"max": n, "seconds": s} deixa passar n pedidos por
/// janela de s segundos e responde 429 com Retry-After aos restantes.
/// </summary>
internal sealed class ApiStandIn
{
    readonly string prefix;
    readonly string file;
    readonly object gate = new();
    readonly Queue<DateTime> hits = new();
    readonly JsonObject root;

    public ApiStandIn(string name, string initial)
    {
        prefix = "/" + name;
        file = Path.Combine(Host.DataDir, name + ".json");
        root = (File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) : JsonNode.Parse(initial)) as JsonObject ?? new JsonObject();
    }

    /// <summary>Mapeia _seed e _state e devolve o grupo das rotas da API, com o limite de pedidos.</summary>
    public RouteGroupBuilder Group(WebApplication app)
    {
        app.MapPost(prefix + "/_seed", async (HttpContext h) =>
        {
            if (await Body(h) is not JsonObject b) return Error(400, "Corpo JSON inválido.");
            return Do(r =>
            {
                foreach (var k in b.Select(kv => kv.Key).ToList())
                {
                    var v = b[k];
                    b.Remove(k);
                    r[k] = v;
                }
                return Json(r.DeepClone());
            });
        });
        app.MapGet(prefix + "/_state", () => Read(r => Json(r.DeepClone())));
        var g = app.MapGroup(prefix);
        g.AddEndpointFilter(async (ctx, next) =>
        {
            if (!Limited(out var wait)) return await next(ctx);
            ctx.HttpContext.Response.Headers.RetryAfter = wait.ToString(CultureInfo.InvariantCulture);
            return Error(429, "Demasiados pedidos. Tente daqui a pouco.");
        });
        return g;
    }

    bool Limited(out int wait)
    {
        wait = 0;
        lock (gate)
        {
            var max = (int)Num(root["rateLimit"]?["max"]);
            var secs = Num(root["rateLimit"]?["seconds"]);
            if (max <= 0 || secs <= 0) return false;
            var now = DateTime.UtcNow;
            while (hits.Count > 0 && (now - hits.Peek()).TotalSeconds >= secs) hits.Dequeue();
            if (hits.Count >= max)
            {
                wait = (int)Math.Ceiling(secs - (now - hits.Peek()).TotalSeconds);
                return true;
            }
            hits.Enqueue(now);
            return false;
        }
    }

    /// <summary>Lê o estado sob o trinco.</summary>
    public T Read<T>(Func<JsonObject, T> f) { lock (gate) return f(root); }

    /// <summary>Altera o estado sob o trinco e grava o ficheiro (temporário + troca).</summary>
    public T Do<T>(Func<JsonObject, T> f)
    {
        lock (gate)
        {
            var res = f(root);
            File.WriteAllText(file + ".tmp", root.ToJsonString());
            File.Move(file + ".tmp", file, true);
            return res;
        }
    }

    /// <summary>Artigo semeado em «articles» com este «code».</summary>
    public bool HasArticle(string code) => Read(r => Has(r, "articles", "code", code));

    public static bool Has(JsonObject r, string list, string key, string value) =>
        value != "" && List(r, list).Any(x => x?[key]?.ToString() == value);

    public static JsonArray List(JsonObject r, string key) =>
        r[key] as JsonArray ?? (JsonArray)(r[key] = new JsonArray());

    /// <summary>Próximo número da série (1, 2, …), guardado em «seq».</summary>
    public static int Next(JsonObject r, string series)
    {
        var seq = r["seq"] as JsonObject ?? (JsonObject)(r["seq"] = new JsonObject());
        var n = (int)Num(seq[series]) + 1;
        seq[series] = n;
        return n;
    }

    public static double Num(JsonNode? n) =>
        double.TryParse(n?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;

    public static async Task<JsonNode?> Body(HttpContext h)
    {
        try { return JsonNode.Parse(await new StreamReader(h.Request.Body).ReadToEndAsync()); }
        catch (Exception) { return null; }
    }

    public static IResult Json(JsonNode n, int status = 200) =>
        Results.Text(n.ToJsonString(), "application/json", null, status);

    public static IResult Error(int status, string message) => Json(new JsonObject { ["message"] = message }, status);
}
