/*
 * Creates stock count and inventory documents in the ERP and reports the number the ERP returns.
 * Every authenticated call goes through SendAuthedAsync, which gets a token from GetTokenAsync.
 * With the combined login, that token is cached per base URL, tenant key and user key, renewed
 * under a per-key semaphore, and fetched again once if the ERP refuses it. Delivery first resolves
 * the series, tax and document type (the type by listing the tenant's types), then builds the body
 * and posts it with a hash-derived idempotency key. The cache, the locks and Clock are static
 * state shared by every profile, and only ResetForTests resets them.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;

namespace JalreRel.Core.Profiles;

/// <summary>
/// Cliente da API de integração do XD Soba. Cria no XD os documentos de stock (contagem /
/// inventário) lidos nos terminais.
///
/// Endpoint de escrita: POST {base}/gateway/stock/documents — documento de stock com
/// documentTypeId, serieId, documentDate, obs e o array documentBodies — autorização Bearer.
/// Os IDs (tipo de documento, série, imposto, armazém) são internos do tenant: indicam-se no
/// perfil XD ou no Programa de faturação; o tipo de documento pode ser procurado via GET.
/// Credenciais: chave + palavra-passe do tenant e utilizador + palavra-passe do utilizador
/// (POST /gateway/auth/combined-login → token renovável). Token direto (legado) continua válido.
/// </summary>
public static class XdSobaApi
{
    public const string Erp = "XD Soba";

    /// <summary>Token em cache ainda válido e fora da janela de renovação</summary>
    private static bool TryCached(string key, out string token)
    {
        // A missing entry, an expired one or one already inside its renewal window all return
        // false with an empty token, so the caller logs in again instead of using a token about to
        // lapse.
        token = "";
        if (!Cache.TryGetValue(key, out var entry)) return false;
        var now = Clock();
        if (entry.ExpiresAt <= now || entry.RenewAt <= now) return false;
        token = entry.Token;
        return true;
    }

    // ---- estado (testes) ---------------------------------------------------------------------

    /// <summary>Relógio usado na validade dos tokens (substituível nos testes). Repõe com <see cref="ResetForTests"/>.</summary>
    public static Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>
    /// Used when the login response gives no usable expiry; it also caps expiresIn at twelve times
    /// this value, which is 24 hours.
    /// </summary>
    private static readonly TimeSpan DefaultLifetime = TimeSpan.FromHours(2);
    /// <summary>
    /// Renewal margin: a token expiring at 12:00 is treated as stale from 11:55. Tokens shorter
    /// than this margin use the fallback in GetTokenAsync.
    /// </summary>
    private static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Keyed by CacheKey, so profiles with the same base URL, tenant key and user key share one
    /// token.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CachedToken> Cache = new();
    /// <summary>
    /// One semaphore per cache key, created on first use and kept until ResetForTests, so
    /// concurrent callers for the same key wait on a single login.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new();

    /// <summary>
    /// GetTokenAsync always sets RenewAt at or before ExpiresAt; TryCached treats the entry as
    /// stale from RenewAt on.
    /// </summary>
    private sealed record CachedToken(string Token, DateTimeOffset ExpiresAt, DateTimeOffset RenewAt, DateTimeOffset ObtainedAt);

    /// <summary>Limpa o token em memória e repõe o relógio — para os testes.</summary>
    public static void ResetForTests()
    {
        Cache.Clear();
        Locks.Clear();
        Clock = () => DateTimeOffset.UtcNow;
    }

    /// <summary>URL base normalizado (tolerante a «/gateway» a mais no fim).</summary>
    public static string Base(ProfileContext c)
    {
        // Spaces and trailing slashes are trimmed first, so a value ending in «/gateway/» is still
        // caught by the suffix check; an empty setting falls back to the built-in default host.
        var b = c.S("base").Trim().TrimEnd('/');
        if (b.Length == 0) b = "https://api.xdsoba.com";
        // Every endpoint below adds «/gateway/…» itself, so a base ending in «/gateway» (in any
        // case) loses that suffix and the path is not doubled.
        if (b.EndsWith("/gateway", StringComparison.OrdinalIgnoreCase))
            b = b[..^"/gateway".Length];
        return b;
    }

    /// <summary>Login combinado configurado (chaves + palavras-passe guardadas de forma segura)?</summary>
    public static bool HasCombinedLogin(ProfileContext c)
        => c.S("soba_tenant_key").Trim().Length > 0
           && c.S("soba_user_key").Trim().Length > 0
           && c.Secret("soba_tenant_password").Length > 0
           && c.Secret("soba_user_password").Length > 0;

    /// <summary>Qualquer credencial do XD configurada (login combinado ou token direto legado)?</summary>
    public static bool HasAnyCredentials(ProfileContext c) => HasCombinedLogin(c) || c.Secret("token").Length > 0;

    /// <summary>
    /// The key includes the normalised base, so the same credentials used against two servers get
    /// separate tokens. Passwords are not part of the key, so changing only a password reuses the
    /// cached token until it is renewed or refused.
    /// </summary>
    private static string CacheKey(ProfileContext c) => $"{Base(c)}|{c.S("soba_tenant_key").Trim()}|{c.S("soba_user_key").Trim()}";

    /// <summary>
    /// Token para as chamadas à API. Com login combinado usa (e renova) o cache em memória
    /// (auto-refresco ~5 min antes do fim da validade); com «Token XD» direto (legado) usa o
    /// guardado no Gestor de Credenciais (sem renovação).
    /// </summary>
    public static async Task<string> GetTokenAsync(ProfileContext c, bool forceRenew = false, CancellationToken ct = default)
    {
        // All four combined-login values must be present; otherwise the legacy direct token is
        // returned as it is, with no caching, expiry or renewal.
        if (!HasCombinedLogin(c))
        {
            var legado = c.Secret("token");
            if (legado.Length == 0)
                throw new FriendlyException("Faltam as credenciais do XD Soba.",
                    "Em Programa de faturação preencha a chave e a palavra-passe do tenant e o utilizador e a palavra-passe do XD Soba.");
            return legado;
        }

        var key = CacheKey(c);
        // Fast path without the lock. forceRenew skips it, so a token that has just been refused
        // is not handed back.
        if (!forceRenew && TryCached(key, out var token)) return token;

        var gate = Locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            // Second check after the wait: if another caller finished a login while this one
            // waited, its token is reused and no extra login is sent. With forceRenew, each
            // waiting caller logs in again.
            if (!forceRenew && TryCached(key, out token)) return token;
            // The entry is dropped before the login, so if the login fails, later calls do not
            // reuse the refused token.
            if (forceRenew) Cache.TryRemove(key, out _);

            var body = new JsonObject
            {
                ["tenantKey"] = c.S("soba_tenant_key").Trim(),
                ["tenantPassword"] = c.Secret("soba_tenant_password"),
                ["userKey"] = c.S("soba_user_key").Trim(),
                ["userPassword"] = c.Secret("soba_user_password"),
            };
            // The login request carries no Authorization header; the secrets travel only in this
            // JSON body.
            var req = new HttpRequestMessage(HttpMethod.Post, Base(c) + "/gateway/auth/combined-login")
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
            };
            req.Headers.Accept.ParseAdd("application/json");
            JsonNode? res;
            try
            {
                res = await Api.SendAsync(c.Http, req, Erp, ct);
            }
            catch (FriendlyException e) when (e.Message.Contains("recusou as credenciais"))
            {
                // Only a FriendlyException whose message contains «recusou as credenciais» is
                // rewritten here, pointing the user at the four login values; other failures reach
                // the caller unchanged.
                throw new FriendlyException("O XD Soba recusou as credenciais do login combinado.",
                    "Confirme a chave do tenant, a palavra-passe do tenant, o utilizador e a palavra-passe do utilizador " +
                    "(XD Gestão Comercial › Sistema › Smart Connect).");
            }

            // A blank result counts as a failed login even when the HTTP call itself succeeded.
            var newToken = ExtractToken(res);
            if (string.IsNullOrWhiteSpace(newToken))
                throw new FriendlyException("O XD Soba respondeu ao login sem token.", "Confirme as credenciais e tente «Testar».");

            // The expiry comes from the response fields or from the JWT exp claim; without either,
            // the token is assumed to last DefaultLifetime, which is two hours.
            var expires = TokenExpiry(res, newToken) ?? (Clock() + DefaultLifetime);
            var now = Clock();
            // With an expiry 60 minutes away, renewal is at 55 minutes. A 3-minute token would get
            // a renewal time in the past, so the fallback keeps one tenth of the remaining 180 s
            // and renews at 2 min 42 s. An already expired token gives a negative tenth clamped to
            // zero, so renew equals expires.
            var renew = expires - RenewBefore;
            if (renew <= now) renew = expires - TimeSpan.FromTicks(Math.Max(0, (expires - now).Ticks / 10)); // tokens curtos: renova a 90% do prazo

            // Overwrites any earlier entry for the key; the token is cached and also returned to
            // the caller.
            Cache[key] = new CachedToken(newToken, expires, renew, now);
            return newToken;
        }
        finally { gate.Release(); }
    }

    // ---- leitura do token ---------------------------------------------------------------------

    /// <summary>Token da resposta ao login: string ou JSON com token/accessToken/jwt/Bearer/data/result (até 3 níveis)</summary>
    public static string? ExtractToken(JsonNode? n, int depth = 0)
    {
        // Depth above 3 stops the recursion, so at most three nested data/result/value wrappers
        // are unwrapped.
        if (n is null || depth > 3) return null;
        if (n is JsonValue v && v.TryGetValue<string>(out var s))
            return LooksLikeJwt(s) ? s : null; // resposta em texto simples que não seja JWT nem conta como token
        if (n is JsonObject o)
        {
            // Known token fields are tried in this order and the first non-empty string wins, with
            // any «Bearer » prefix removed. Unlike a bare string, these values are not tested for
            // JWT shape.
            foreach (var key in new[] { "token", "accessToken", "access_token", "jwt", "jwtToken", "bearerToken", "Token", "AccessToken" })
            {
                if (o[key] is JsonValue t && t.TryGetValue<string>(out var ts) && ts.Length > 0)
                    return ts.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? ts[7..].Trim() : ts;
            }
            // Wrappers are searched only when no direct field matched. For example,
            // {"data":{"accessToken":"x"}} yields x, while {"result":"x"} yields nothing because x
            // does not look like a JWT.
            foreach (var key in new[] { "data", "result", "value" })
            {
                if (ExtractToken(o[key], depth + 1) is { } nested) return nested;
            }
        }
        return null;
    }

    /// <summary>
    /// A shape test only: exactly two dots and more than 20 characters; nothing is decoded or
    /// verified.
    /// </summary>
    private static bool LooksLikeJwt(string s) => s.Count(ch => ch == '.') == 2 && s.Length > 20;

    /// <summary>Validade da resposta: expiresIn/expires_in (segundos), expiresAt/expiration (data) ou claim exp do JWT</summary>
    private static DateTimeOffset? TokenExpiry(JsonNode? res, string token)
    {
        if (res is JsonObject o)
        {
            // A number or numeric string of seconds. Zero, negative or unparsable values fall
            // through to the next key. For example, expiresIn 3600 gives Clock() plus 1 hour, and
            // 100000 is capped to Clock() plus 24 hours.
            foreach (var key in new[] { "expiresIn", "expires_in", "ExpiresIn" })
            {
                if (o[key] is JsonValue v &&
                    (v.TryGetValue<double>(out var secs) || double.TryParse(v.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out secs)) &&
                    secs > 0)
                    return Clock() + TimeSpan.FromSeconds(Math.Min(secs, DefaultLifetime.TotalSeconds * 12));
            }
            // Dates without an offset are read as UTC; the first parsable key wins.
            foreach (var key in new[] { "expiresAt", "expiration", "expires", "ExpiresAt" })
            {
                if (o[key] is JsonValue v && DateTimeOffset.TryParse(v.ToString(), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out var exp))
                    return exp.ToUniversalTime();
            }
        }
        // Fallback to the JWT payload. The middle segment is base64url, so «-» and «_» are mapped
        // back and «=» padding restores a multiple of four: a 10-character segment gets 2 «=», a
        // 12-character one gets none.
        var parts = token.Split('.');
        if (parts.Length == 3)
        {
            try
            {
                var pad = parts[1].Replace('-', '+').Replace('_', '/');
                pad = pad.PadRight(pad.Length + ((4 - pad.Length % 4) % 4), '=');
                var payload = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(pad)));
                // exp is read as Unix seconds, from a number or a numeric string; anything else
                // leaves the expiry unknown.
                if (payload?["exp"] is JsonValue v && (v.TryGetValue<long>(out var exp) || long.TryParse(v.ToString(), out exp)))
                    return DateTimeOffset.FromUnixTimeSeconds(exp);
            }
            catch { /* JWT malformado — sem expiração */ }
        }
        return null;
    }

    private static HttpRequestMessage Auth(HttpMethod m, string url, string token, HttpContent? content = null)
    {
        // Every authenticated call gets the Bearer token, a JSON Accept header and a fixed
        // time-zone header; the time-zone header is added without validation.
        var req = new HttpRequestMessage(m, url) { Content = content, Headers = { Authorization = new("Bearer", token) } };
        req.Headers.Accept.ParseAdd("application/json");
        req.Headers.TryAddWithoutValidation("X-Timezone", "Europe/Lisbon");
        return req;
    }

    /// <summary>Envia a chamada com o token actual e, uma vez, com um token renovado se as credenciais forem recusadas.</summary>
    private static async Task<JsonNode?> SendAuthedAsync(ProfileContext c, Func<string, HttpRequestMessage> build, CancellationToken ct)
    {
        // An HttpRequestMessage cannot be sent twice, so the build delegate creates a fresh
        // request for each attempt.
        var token = await GetTokenAsync(c, ct: ct);
        try
        {
            return await Api.SendAsync(c.Http, build(token), Erp, ct);
        }
        catch (FriendlyException ex) when (HasCombinedLogin(c) && ex.Message.Contains("recusou as credenciais"))
        {
            // The retry happens once, and only with the combined login, because a legacy token
            // cannot be renewed. A second refusal propagates to the caller.
            var renewed = await GetTokenAsync(c, forceRenew: true, ct);
            return await Api.SendAsync(c.Http, build(renewed), Erp, ct);
        }
    }

    /// <summary>Array da resposta: o próprio array, ou dentro de items/data/results/value/records/list</summary>
    private static IEnumerable<JsonObject> Objects(JsonNode? n, int depth = 0)
    {
        // Yields the objects of a top-level array, or of the first listed wrapper key that holds
        // an array. Non-object elements are skipped, and anything else yields nothing.
        if (n is JsonArray a)
        {
            foreach (var x in a) if (x is JsonObject o) yield return o;
        }
        else if (n is JsonObject obj && depth < 3)
        {
            foreach (var key in new[] { "items", "data", "results", "value", "records", "list" })
            {
                if (obj[key] is JsonArray aa)
                {
                    foreach (var x in aa) if (x is JsonObject o) yield return o;
                    // Stops at the first array found, so a response with both items and data
                    // yields only items.
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Returns the text of the first key that is present as a value; the alternative names cover
    /// differently cased fields. A missing key gives an empty string.
    /// </summary>
    private static string Str(JsonObject o, params string[] keys)
    {
        foreach (var k in keys)
            if (o[k] is JsonValue v) return v.ToString();
        return "";
    }

    /// <summary>Tipo de documento de stock (id numérico do XD)</summary>
    public sealed record DocType(int Id, string KeyId, string Description, string StockFlow);

    public static async Task<List<DocType>> DocumentTypesAsync(ProfileContext c, CancellationToken ct = default)
    {
        // Only one page of up to 500 types is requested; entries whose id is not an integer are
        // dropped.
        var res = await SendAuthedAsync(c, t => Auth(HttpMethod.Get, Base(c) + "/gateway/document-type?page=1&pageSize=500", t), ct);
        var result = new List<DocType>();
        foreach (var o in Objects(res))
        {
            if (int.TryParse(Str(o, "id", "documentTypeId"), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var id))
                result.Add(new DocType(id, Str(o, "keyId", "KeyId"), Str(o, "description", "Description"), Str(o, "stockFlow", "StockFlow")));
        }
        return result;
    }

    private static string Fold(string s)
    {
        // sem acentos, minúsculas — para comparar «Inventário» com «inventario», «Contagem» com «contagem»
        var d = s.Normalize(NormalizationForm.FormD);
        var b = new StringBuilder();
        // FormD splits «á» into «a» plus a combining accent, which this loop drops; for example, «
        // Inventário » folds to «inventario».
        foreach (var ch in d)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                b.Append(char.ToLowerInvariant(ch));
        return b.ToString().Trim();
    }

    /// <summary>Tipo de documento «soba_document_type» (id ou keyId/descrição do XD); senão o de stockFlow Count/Inventory que combine com o tipo de documento DC2</summary>
    public static async Task<int> ResolveDocumentTypeAsync(ProfileContext c, XdLogicalProfile? lp, CancellationToken ct = default)
    {
        // A positive document type id in the logical profile wins. The soba_document_type_id
        // setting is used only when no logical profile is given. Otherwise the type is looked up
        // in the list from the API.
        if (lp is not null && lp.DocumentTypeId > 0) return lp.DocumentTypeId;
        if (int.TryParse(c.S("soba_document_type_id").Trim(), out var idForced) && idForced > 0 && lp is null) return idForced;
        var docLabel = (lp is not null && !string.IsNullOrWhiteSpace(lp.DocumentoStock) ? lp.DocumentoStock : c.S("soba_stock_kind")).Trim();
        // Any label whose normalised form starts with «inv» selects inventory; everything else,
        // including an empty label, selects count.
        var wantInventory = XdLogicalProfile.Norm(docLabel).StartsWith("inv");
        var wanted = wantInventory ? "inventory" : "count";
        var wantedPt = wantInventory ? "inventario" : "contagem";
        var match = (lp is not null && !string.IsNullOrWhiteSpace(lp.TipoDocumentoSoba)
            ? lp.TipoDocumentoSoba
            : c.S("soba_document_type")).Trim();
        var all = await DocumentTypesAsync(c, ct);
        // An explicit name must equal a keyId, or failing that a description, after Fold. Partial
        // matches are not accepted, and a miss throws instead of falling back to stockFlow.
        if (match.Length > 0)
        {
            var m = Fold(match);
            var exact = all.FirstOrDefault(t => Fold(t.KeyId) == m) ?? all.FirstOrDefault(t => Fold(t.Description) == m);
            if (exact is not null) return exact.Id;
            throw new FriendlyException(
                $"Não encontrei no XD Soba o tipo de documento «{match}».",
                "Indique o keyId ou a descrição exata do tipo de documento de stock (GET /gateway/document-type).");
        }
        // Without a name, the first type whose stockFlow folds to count or inventory is taken. If
        // there is none, the first whose description or keyId contains the Portuguese word is
        // taken. When several match, the API's order decides.
        var byFlow = all.Where(t => Fold(t.StockFlow) == wanted).ToList();
        if (byFlow.Count == 0) byFlow = all.Where(t => Fold(t.Description).Contains(wantedPt) || Fold(t.KeyId).Contains(wantedPt)).ToList();
        if (byFlow.Count >= 1) return byFlow[0].Id;
        throw new FriendlyException(
            $"Não encontrei no XD Soba um tipo de documento de {(wantInventory ? "inventário" : "contagem")}.",
            "Indique o tipo de documento Soba no perfil XD (keyId ou descrição).");
    }

    /// <summary>
    /// Returns the first candidate that parses as a positive integer, ignoring nulls and spaces.
    /// For example, («Loja 1», «3») gives 3, and («0», «») gives 0, which callers treat as missing.
    /// </summary>
    public static int ResolveInt(params string[] candidates)
    {
        foreach (var c in candidates)
        {
            if (int.TryParse((c ?? "").Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var id) && id > 0)
                return id;
        }
        return 0;
    }

    /// <summary>
    /// Body do documento de stock: tipo, série, data e observações do documento + array
    /// documentBodies. Linhas: itemKeyId (código do artigo), quantity, netUnitPrice (preço da
    /// etiqueta), taxId, originWarehouse (armazém).
    /// </summary>
    public static JsonObject BuildStockBody(Dc2Document d, ProfileContext c, XdLogicalProfile? lp, int documentTypeId, int serieId, int taxId)
    {
        var warehouseLabel = XdPdt.WarehouseFor(d, lp);
        // A positive warehouse id in the logical profile wins; otherwise the document's warehouse
        // label is used if it is numeric, and then the soba_warehouse_id setting.
        var warehouseId = lp is not null && lp.ArmazemSobaId > 0 ? lp.ArmazemSobaId : ResolveInt(warehouseLabel, c.S("soba_warehouse_id"));
        if (warehouseId == 0)
            throw new FriendlyException($"O armazém «{warehouseLabel}» não é um número de armazém do XD Soba.",
                "No perfil XD indique «Armazém Soba (id)» com o número do armazém no XD.");

        var bodies = new JsonArray();
        // Zero-quantity lines are dropped, except when the document type is exactly «inventario»,
        // where a zero count is still sent as a line.
        foreach (var l in d.Lines.Where(l => l.Qty != 0 || d.Type == "inventario"))
        {
            // A negative quantity aborts the whole document before any request is sent.
            if (l.Qty < 0) throw new FriendlyException("A contagem tem uma quantidade negativa.", "Corrija a quantidade no terminal.");
            // The item code is preferred over the EAN. Quantities and prices are rounded to six
            // decimals, and netUnitPrice is left out when the price is zero or negative.
            var row = new JsonObject
            {
                ["itemKeyId"] = string.IsNullOrWhiteSpace(l.Code) ? l.Ean : l.Code,
                ["quantity"] = Math.Round(l.Qty, 6),
                ["taxId"] = taxId,
                ["originWarehouse"] = warehouseId,
            };
            if (l.Price > 0) row["netUnitPrice"] = Math.Round(l.Price, 6);
            bodies.Add(row);
        }
        // A count whose quantities are all zero ends here, since every line was filtered out.
        if (bodies.Count == 0)
            throw new FriendlyException("O documento não tem linhas.", "Leia pelo menos um artigo no terminal.");

        // Trim removes the trailing space when TypeLabel or Number is empty. The text is cut to
        // 500 characters only after the profile name is appended.
        var obs = $"DC2 Inventory {d.TypeLabel} {d.Number}".Trim();
        if (lp is not null) obs += $" · {lp.DisplayName}";
        if (obs.Length > 500) obs = obs[..500];
        // documentDate is d.Date converted to UTC and written with a literal Z; new
        // DateTimeOffset(d.Date) treats an Unspecified date as local time.
        return new JsonObject
        {
            ["documentTypeId"] = documentTypeId,
            ["serieId"] = serieId,
            ["documentDate"] = new DateTimeOffset(d.Date).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
            ["obs"] = obs,
            ["documentBodies"] = bodies,
        };
    }

    /// <summary>Chave de idempotência do pedido (estável por versão do documento + perfil, para poder repetir depois de um timeout)</summary>
    public static string IdempotencyKey(Dc2Document d, XdLogicalProfile? lp)
    {
        // With no document id, the basis is the type, number, warehouse and round-trip date. The
        // logical profile id is appended, so the same document sent through two profiles gets two
        // keys. Only the first 24 hex characters of the SHA-256 are kept.
        var basis = string.IsNullOrWhiteSpace(d.Id) ? $"{d.Type}|{d.Number}|{d.Warehouse}|{d.Date:O}" : d.Id;
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(basis + "|" + lp?.Id)))
            .ToLowerInvariant()[..24];
        return "dc2-" + hash;
    }

    /// <summary>Entrega: cria o documento de stock (contagem / inventário) na API de integração do XD</summary>
    public static async Task<DeliveryResult> CreateStockDocumentAsync(Dc2Document d, ProfileContext c, XdLogicalProfile? lp, CancellationToken ct = default)
    {
        // Checked before any lookup, so missing credentials fail without a network call.
        if (!HasAnyCredentials(c))
            throw new FriendlyException("Faltam as credenciais do XD Soba.",
                "Em Programa de faturação preencha a chave e a palavra-passe do tenant e o utilizador e a palavra-passe do utilizador do XD Soba.");

        // Series and tax follow the same order: a positive id in the logical profile, else the
        // numeric setting. Zero means unresolved and stops delivery.
        var serieId = lp is not null && lp.SerieId > 0 ? lp.SerieId : ResolveInt(c.S("soba_serie_id"));
        if (serieId == 0)
            throw new FriendlyException("Falta a série de documentos do XD Soba.", "Em Programa de faturação indique a «Série (serieId)» do XD Soba.");
        var taxId = lp is not null && lp.TaxId > 0 ? lp.TaxId : ResolveInt(c.S("soba_tax_id"));
        if (taxId == 0)
            throw new FriendlyException("Falta o imposto (taxId) das linhas do XD Soba.", "Em Programa de faturação indique o «Imposto (taxId)» do XD Soba.");
        // This lists document types over the network before the body is built, so body errors such
        // as a non-numeric warehouse surface only after that call.
        var docTypeId = await ResolveDocumentTypeAsync(c, lp, ct);
        var body = BuildStockBody(d, c, lp, docTypeId, serieId, taxId);
        var idem = IdempotencyKey(d, lp);

        // The body and key are computed once, so a retry after a refused token posts the same JSON
        // with the same Idempotency-Key.
        var res = await SendAuthedAsync(c, t =>
        {
            var req = Auth(HttpMethod.Post, Base(c) + "/gateway/stock/documents", t, new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"));
            req.Headers.TryAddWithoutValidation("Idempotency-Key", idem);
            return req;
        }, ct);

        // The reference falls back to the guid when no documentNumber is returned, and to an empty
        // string when neither is present.
        var num = res?["documentNumber"]?.ToString() ?? res?["DocumentNumber"]?.ToString() ?? "";
        var guid = res?["guid"]?.ToString() ?? "";
        // The kind in the message comes from the same «inv» prefix rule as
        // ResolveDocumentTypeAsync, not from the resolved type.
        var kind = XdLogicalProfile.Norm(lp is not null && !string.IsNullOrWhiteSpace(lp.DocumentoStock)
            ? lp.DocumentoStock
            : c.S("soba_stock_kind")).StartsWith("inv") ? "inventário" : "contagem";
        return new DeliveryResult
        {
            ErpNumber = num.Length > 0 ? num : guid,
            Message = $"Documento de {kind} criado no XD Soba{(num.Length > 0 ? $": {num}" : "")}.",
        };
    }

    public static async Task TestAsync(ProfileContext c, TestResult r, CancellationToken ct = default)
    {
        // Without credentials, the test stops after one failed step, before any network call.
        if (!HasAnyCredentials(c))
        {
            r.Step(false, "Faltam as credenciais do XD Soba (login combinado)");
            r.Fix = "Preencha a chave e a palavra-passe do tenant e o utilizador e a palavra-passe do utilizador do XD Soba.";
            return;
        }
        r.Step(true, HasCombinedLogin(c)
            ? "Credenciais do login combinado guardadas no Gestor de Credenciais"
            : "Token JWT (legado) guardado no Gestor de Credenciais — sem renovação automática");
        try
        {
            // forceRenew makes the test perform a real login instead of reusing a cached token;
            // with the legacy token, it only checks that one is stored.
            await GetTokenAsync(c, forceRenew: true, ct);
            var types = await DocumentTypesAsync(c, ct);
            r.Step(true, $"Ligação ao XD Soba OK ({types.Count} tipos de documento)");
            // Counts types whose stockFlow folds to count or inventory; this step is reported only
            // when the list is not empty.
            var inv = types.Count(t => Fold(t.StockFlow) is "count" or "inventory");
            if (types.Count > 0) r.Step(inv > 0, inv > 0 ? $"{inv} tipo(s) de documento de contagem/inventário" : "Nenhum tipo de documento com stockFlow Count/Inventory — indique o tipo no perfil XD");
        }
        catch (FriendlyException e) { r.Step(false, Redact.Text(e.Message)); r.Fix = r.Fix == "" ? e.Fix : r.Fix; }
        catch (Exception e) { r.Step(false, $"Falha ao contactar o XD Soba: {Redact.Text(e.Message)}"); }
    }
}
