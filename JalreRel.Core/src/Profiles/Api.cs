/*
 * Shared HTTP path for the vendor API profiles: SendAsync stamps the connector User-Agent, sends,
 * retries on HTTP 429, and returns the parsed JSON body on success. Every other outcome is turned
 * into a FriendlyException with operator advice. Because a sent request cannot be reused, each
 * attempt sends a clone rebuilt from a buffered copy of the body. The static delay, retry-count
 * and sleep hooks can be replaced, and ResetTestHooks restores all of them together with
 * NetboTraffic's. ErrorText pulls a vendor message out of an error body, and the remaining helpers
 * build JSON or form bodies and invariant numbers.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace JalreRel.Core.Profiles;

public static class Api
{
    /// <summary>Bounded retry for HTTP 429 (rate limit). Reaching the limit must not look like
    /// a hard error and fail a shipping. Exponential backoff, three retries, injected delay
    /// for tests.</summary>
    public static int RateLimitRetries { get; set; } = 3;
    /// <summary>
    /// Delay for retry index i is 5·2^i seconds capped at 30: 5, 10, 20, then 30 where 40 would
    /// have been.
    /// </summary>
    public static Func<int, TimeSpan> RateLimitDelay { get; set; } =
        i => TimeSpan.FromSeconds(Math.Min(30, 5 * (1 << i)));
    /// <summary>
    /// Receives the caller's token, so cancelling interrupts a backoff wait as well as a send.
    /// </summary>
    public static Func<TimeSpan, CancellationToken, Task> Sleep { get; set; } = Task.Delay;

    // Reset every static seam a test replaced, so a later test that would send for real
    // cannot silently inherit a stubbed limiter or a fake transport.
    public static void ResetTestHooks()
    {
        RateLimitRetries = 3;
        RateLimitDelay = i => TimeSpan.FromSeconds(Math.Min(30, 5 * (1 << i)));
        Sleep = Task.Delay;
        NetboTraffic.ResetTestHooks();
    }

    public static async Task<JsonNode?> SendAsync(HttpClient http, HttpRequestMessage req, string erp, CancellationToken ct)
    {
        // Every connector call shares ONE product User-Agent for the vendor trail; never a
        // browser-looking string.
        EnsureUserAgent(http, req);
        req.Headers.ExpectContinue = false; // endpoint-safe
        // The body is read into bytes once, before the loop, so every attempt can rebuild
        // identical content from them.
        var payload = req.Content == null ? null : await req.Content.ReadAsByteArrayAsync(ct);
        var contentType = req.Content?.Headers.ContentType?.ToString();
        var attempt = 0;
        HttpResponseMessage resp;
        while (true)
        {
            var sendReq = Clone(req, payload, contentType);
            // A cancellation the caller did not request is treated as the HttpClient timeout; a
            // caller-requested cancellation propagates unchanged.
            try { resp = await http.SendAsync(sendReq, ct); }
            catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
            { throw new FriendlyException($"O {erp} demorou demasiado a responder.", "Tente de novo daqui a pouco. O documento fica em fila e é reenviado sozinho.", true, ex); }
            catch (HttpRequestException ex)
            { throw new FriendlyException($"Sem ligação ao {erp}.", "Confirme a ligação à internet deste PC (ou o endereço do servidor nas definições do perfil).", true, ex); }
            // The loop ends on any status other than 429 or once the retries are spent; with
            // RateLimitRetries at 3 that is at most four sends.
            if (resp.StatusCode != HttpStatusCode.TooManyRequests || attempt >= RateLimitRetries) break;
            // The discarded 429 response is disposed before waiting, so its connection is
            // released.
            resp.Dispose();
            await Sleep(RateLimitDelay(attempt), ct);
            attempt++;
        }
        using (resp)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            JsonNode? j = null;
            var t = body.TrimStart();
            // Only bodies that look like JSON are parsed, and a parse failure leaves j null; a
            // successful call can therefore return null for an empty or non-JSON body.
            if (t.StartsWith("{") || t.StartsWith("[") || t.StartsWith("\"")) try { j = JsonNode.Parse(body); } catch { }
            if (resp.IsSuccessStatusCode) return j;
            var msg = ErrorText(j);
            // A last 429 still reaching this point means the retries ran out. 401/403 ignore the
            // vendor text, while the other statuses prefer the ErrorText message when there is
            // one. 429 and 5xx pass true as the third argument, as the timeout and no-connection
            // cases do.
            throw resp.StatusCode switch
            {
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                    new FriendlyException($"O {erp} recusou as credenciais.", "Confirme utilizador/palavra-passe ou a chave da API em Programa de faturação › Ligação e carregue em Testar."),
                HttpStatusCode.NotFound =>
                    new FriendlyException(msg ?? $"O {erp} não encontrou o recurso pedido.", "Confirme a empresa/servidor configurado."),
                HttpStatusCode.PaymentRequired =>
                    new FriendlyException(msg ?? $"O {erp} recusou o documento (402).", "Veja a mensagem, corrija no programa (ex.: artigo inexistente) e use Reenviar."),
                (HttpStatusCode)429 => // TooManyRequests
                    new FriendlyException(DeliveryRetry.RateLimitMessage(erp), DeliveryRetry.RateLimitFix, true, null),
                var c when (int)c >= 500 =>
                    new FriendlyException(msg ?? $"O {erp} está com problemas ({(int)c}).", "Tente mais tarde; o documento fica em fila.", true, null),
                var c =>
                    new FriendlyException(msg ?? $"O {erp} recusou o documento ({(int)c}).", "Veja a mensagem, corrija no programa (ex.: artigo inexistente) e use Reenviar."),
            };
        }
    }

    /// <summary>The single connector User-Agent product token (+version added by callers
    /// that stamp the build: "DC2InventoryConnector/X.Y.Z").</summary>
    public static string UserAgentProduct => "DC2InventoryConnector";

    /// <summary>Sets the shared User-Agent once (default client or per-request), never a
    /// browser string.</summary>
    public static void EnsureUserAgent(HttpClient http, HttpRequestMessage? req = null)
    {
        static void Add(System.Net.Http.Headers.HttpRequestHeaders h)
        {
            // A User-Agent is added only when none is present, so a value already set on the
            // client or request is kept.
            if (h.UserAgent.Count == 0) h.UserAgent.ParseAdd(UserAgentProduct + "/" + ConnectorEngine.Version);
        }
        Add(http.DefaultRequestHeaders);
        if (req != null) Add(req.Headers);
    }

    // Rebuild a request with fresh content for each bounded 429 retry.
    private static HttpRequestMessage Clone(HttpRequestMessage req, byte[]? payload, string? contentType)
    {
        // Copies method, URI and request headers; content is rebuilt from the buffered bytes with
        // only Content-Type reattached.
        var c = new HttpRequestMessage(req.Method, req.RequestUri);
        foreach (var h in req.Headers)
            c.Headers.TryAddWithoutValidation(h.Key, h.Value);
        if (payload != null)
        {
            c.Content = new ByteArrayContent(payload);
            if (!string.IsNullOrEmpty(contentType))
                c.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
        }
        c.Headers.ExpectContinue = false;
        return c;
    }

    public static string? ErrorText(JsonNode? j)
    {
        if (j == null) return null;
        try
        {
            // Keys are tried in this order and the first present one wins: a scalar is returned as
            // trimmed text, an object or array as its JSON.
            foreach (var k in new[] { "message", "error", "erro", "description", "detail", "Message", "msg" })
            {
                if (j is JsonObject o && o[k] is JsonNode n)
                    return n is JsonValue ? n.ToString().Trim() : n.ToJsonString();
            }
            // For an array body, the first element's text stands in as the message.
            if (j is JsonArray a && a.Count > 0) return a[0]?.ToString();
        }
        catch { }
        return null;
    }

    public static StringContent JsonBody(object o) =>
        new(JsonSerializer.Serialize(o, Dc2Document.Json), Encoding.UTF8, "application/json");
    public static FormUrlEncodedContent Form(IEnumerable<KeyValuePair<string, string>> kv) => new(kv);

    /// <summary>DC2 string value into a typed node: numbers travel as numbers, never as invariant-formatted strings.</summary>
    public static JsonNode? V(object? v) => v switch
    {
        null => null,
        string s => JsonValue.Create(s)!,
        double d => JsonValue.Create(d)!,
        long l => JsonValue.Create(l)!,
        int i => JsonValue.Create(i)!,
        bool b => JsonValue.Create(b)!,
        _ => JsonValue.Create(v.ToString())!,
    };

    /// <summary>Numbers for vendor contracts: canonical culture, never a Windows-borne string.</summary>
    public static string Num(double d) => d.ToString("0.######", CultureInfo.InvariantCulture);
}
