/*
 * Builds the HTTPS web application that the shop PC runs. Kestrel listens on the configured or
 * overridden port, and each TLS handshake takes its certificate from the pairing service.
 * Terminals use a bearer-token API; the local tray UI uses a loopback-only admin group. Every
 * handler reads the shared ConnectorEngine passed to Build at request time, so configuration,
 * history, pairing state and the chosen billing profile are current for each request. Status,
 * Network and Diagnose build the snapshot and check list that the admin routes return. Failures
 * leave as JSON with ok, message and fix fields.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using JalreRel.Core.Profiles;
using System.IO;

namespace JalreRel.Core;

/// <summary>Servidor HTTPS LAN: emparelhamento por código, histórico e diagnósticos.</summary>
public static class ConnectorServer
{
    /// <summary>
    /// Terminals get this version from ping, and status and diagnostics show it. The licence check
    /// also receives it, so changing this one constant updates all four.
    /// </summary>
    private const string AppVersion = "1.1.18";

    /// <summary>Constrói a aplicação. <paramref name="configure"/> corre antes do <c>Build</c>.</summary>
    public static WebApplication Build(ConnectorEngine e, Action<WebApplicationBuilder>? configure = null,
                                       int? portOverride = null)
    {
        // The slim builder registers fewer defaults than the full builder.
        var b = WebApplication.CreateSlimBuilder();
        // The caller's hook runs before the logging reset and the Kestrel setup below. Any logging
        // provider added here is therefore cleared on the next line, and Kestrel settings made
        // below win over the caller's for the same fields.
        configure?.Invoke(b);
        b.Logging.ClearProviders();                       // serviço silencioso: sem consola nem EventLog ao arrancar
        // This limit applies to every route, including /admin/report. Base64 adds about a third,
        // so an attachment near that route's 8,000,000-byte decoded cap takes roughly 10.7 MB of
        // the body.
        b.Services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(o =>
            o.Limits.MaxRequestBodySize = 20_000_000);   // documentos com imagens embebidas

        // ListenAnyIP binds all IPv4 and IPv6 interfaces. portOverride changes only the bound
        // port: Network, Diagnose and fix-firewall still inspect e.Config.Port.
        b.WebHost.ConfigureKestrel(k => k.ListenAnyIP(portOverride ?? e.Config.Port, l =>
        {
            // Over TLS, HTTP/2 is chosen by ALPN. Clients that don't offer it fall back to
            // HTTP/1.1.
            l.Protocols = Microsoft.AspNetCore.Server.Kestrel.Core.HttpProtocols.Http1AndHttp2;
            // Kestrel calls the selector for each new connection, so it serves whatever
            // e.Pairing.Certificate holds at that moment. A replaced certificate reaches new
            // connections without rebuilding the app.
            l.UseHttps(new HttpsConnectionAdapterOptions
            {
                ServerCertificateSelector = (_, _) => e.Pairing.Certificate
            });
        }));

        var app = b.Build();
        app.Lifetime.ApplicationStarted.Register(e.MarkHttpStarted);   // marca quando a porta já está atendida (health)

        // The same serializer options are used for every response and for reading posted documents
        // and configuration, so field naming matches on both sides.
        var J = Dc2Document.Json;
        // The fix argument defaults to an empty string, so the key is present in every error body.
        // For example, Fail(401, "Terminal não autorizado.") yields ok=false, that message and fix
        // "".
        IResult Fail(int code, string msg, string fix = "") => Results.Json(new { ok = false, message = msg, fix }, J, statusCode: code);
        // Every "Bearer " occurrence is removed case-insensitively and the rest is trimmed. For
        // example, "bearer abc " becomes "abc", and a missing header becomes "". A null result
        // means the caller is not a paired terminal.
        TerminalInfo? Auth(HttpContext c) => e.Authenticate(
            c.Request.Headers.Authorization.ToString().Replace("Bearer ", "", StringComparison.OrdinalIgnoreCase).Trim());
        // Both tests must pass. A request from another machine fails on the address alone, and
        // IPv6 ::1 also counts as loopback.
        bool Admin(HttpContext c)
        {
            var ip = c.Connection.RemoteIpAddress;
            return ip != null && System.Net.IPAddress.IsLoopback(ip)                // só no próprio PC
                && c.Request.Headers["X-Admin-Token"] == e.AdminToken;              // só a UI local da bandeja
        }

        // ---- API para o BRIROREL Inventory (Android) ----

        app.MapPost("/api/v1/pair", async (HttpContext c, CancellationToken ct) =>
        {
            // The whole body is parsed as JSON. Fields that are absent or null become empty
            // strings below.
            var body = await JsonNode.ParseAsync(c.Request.Body);
            var code = body?["code"]?.ToString() ?? "";
            // Bloqueio após tentativas erradas (contra adivinhar o código por tentativas).
            if (e.Pairing.LockedFor > TimeSpan.Zero)
            {
                // The lock check runs before Consume, so while it lasts even the right code is
                // refused and is not consumed.
                Log.Write("aviso", $"Emparelhamento recusado de {c.Connection.RemoteIpAddress} (bloqueado após tentativas erradas)");
                // Rounding up means a remaining 12.3 s is reported as 13. Because LockedFor is
                // above zero here, the reported value is at least 1.
                var secsL = (int)Math.Ceiling(e.Pairing.LockedFor.TotalSeconds);
                // Retry-After carries the same number of seconds as the message, for clients that
                // read the header.
                c.Response.Headers.RetryAfter = secsL.ToString();
                return Fail(429, $"Demasiadas tentativas com código errado. Aguarde {secsL} segundos.",
                            "Depois leia outra vez o QR que está no ecrã do Connector (o código foi trocado).");
            }
            // A wrong, expired or already-used code all give the same 410, so the terminal cannot
            // tell them apart.
            if (!e.Pairing.Consume(code))
            {
                Log.Write("aviso", $"Emparelhamento recusado de {c.Connection.RemoteIpAddress} (código errado/expirado)");
                return Fail(410, "O QR já expirou ou já foi usado.", "No Connector carregue em ‘Novo QR’ e leia outra vez.");
            }
            // Missing device fields are stored as empty strings. The returned token is what the
            // terminal sends as Bearer on every later call.
            var token = e.AddTerminal(body?["deviceId"]?.ToString() ?? "", body?["deviceName"]?.ToString() ?? "", body?["appVersion"]?.ToString() ?? "");
            // profileName is an empty string while no billing program is chosen.
            return Results.Json(new { token, pcName = e.Config.PcName, profileName = e.Profile?.Name ?? "" }, J);
        });

        app.MapGet("/api/v1/ping", (HttpContext c) =>
        {
            var t = Auth(c);
            if (t == null) return Fail(401, "Terminal não autorizado.");
            // erpOk uses the last ERP test result when one exists; otherwise it is true whenever a
            // profile is chosen. For example, after a fresh start with a profile and no test it is
            // true, and with no profile it is false. minAppVersion takes the connector update's
            // value first, then the app update's, then "". cached reflects only whether
            // AppUpdateCache holds a path.
            return Results.Json(new
            {
                pcName = e.Config.PcName,
                profileName = e.Profile?.Name ?? "(por escolher)",
                erpOk = e.LastErpOk ?? e.Profile != null,
                erpMessage = e.LastErpTest,
                version = AppVersion,
                licence = e.LicenceNow.Label,
                showTheoreticalDefault = e.Config.ShowTheoreticalDefault,
                minAppVersion = e.Update?.MinAppVersion ?? e.AppUpdate?.MinAppVersion ?? "",
                connectorUpdate = e.Update == null ? null : new
                {
                    version = e.Update.Version, fix = e.Update.Fix, mandatory = e.Update.Mandatory,
                    message = UpdateNotice.Title(e.Update)
                },
                appUpdate = e.AppUpdate == null ? null : new
                {
                    versionCode = e.AppUpdate.VersionCode, versionName = e.AppUpdate.VersionName,
                    notes = e.AppUpdate.Notes, sha256 = e.AppUpdate.Sha256,
                    mandatory = e.AppUpdate.Mandatory,
                    cached = AppUpdateCache.ApkPath != null
                }
            }, J);
        });

        // O terminal pergunta ao Connector se há APK novo (o terminal não sai para a internet).
        app.MapGet("/api/v1/updates/app", (HttpContext c) =>
        {
            if (Auth(c) == null) return Fail(401, "Terminal não autorizado.");
            var u = e.AppUpdate;
            // 204 tells the terminal that no app update is known, as distinct from an error or an
            // auth failure.
            if (u == null) return Results.NoContent();
            // Unlike ping, this reply includes the download url and the minimum version fields.
            // source marks the answer as coming from the PC.
            return Results.Json(new
            {
                versionCode = u.VersionCode, versionName = u.VersionName, url = u.Url, notes = u.Notes, sha256 = u.Sha256,
                mandatory = u.Mandatory, minVersionCode = u.MinVersionCode, minAppVersion = u.MinAppVersion,
                cached = AppUpdateCache.ApkPath != null,
                source = "connector"
            }, J);
        });

        app.MapGet("/api/v1/updates/apk", (HttpContext c) =>
        {
            if (Auth(c) == null) return Fail(401, "Terminal não autorizado.");
            var path = AppUpdateCache.ApkPath;
            // Both "nothing cached" and "cached file no longer on disk" give 404.
            if (path == null || !File.Exists(path)) return Results.NotFound();
            // With range processing off, Range headers are ignored and each request streams the
            // whole APK. An interrupted download starts again from the beginning.
            return Results.File(path, "application/vnd.android.package-archive",
                Path.GetFileName(path), enableRangeProcessing: false);
        });

        app.MapGet("/api/v1/articles", async (HttpContext c, CancellationToken ct) =>
        {
            if (Auth(c) == null) return Fail(401, "Terminal não autorizado.");
            // 503 signals that the setup wizard is unfinished rather than an ERP failure.
            if (e.Profile == null)
                return Fail(503, "O Connector ainda não tem programa de faturação escolhido.", "Termine o assistente no PC.");
            try
            {
                // The profile is asked for the full article list on every request. RequestAborted
                // lets a terminal disconnect cancel the ERP read.
                var all = await e.Profile!.ArticlesAsync(e.Context(), c.RequestAborted);
                var q = c.Request.Query["q"].ToString();
                // With a non-blank q, ArticleSearch.Filter is given a limit of 50; without q the
                // whole list is sent.
                if (!string.IsNullOrWhiteSpace(q))
                    all = ArticleSearch.Filter(all, q, 50);
                // Auth runs a second time here only to get the terminal's name for the log line.
                Log.Write("info", $"{all.Count} artigos enviados para {Auth(c)!.Name}" + (string.IsNullOrWhiteSpace(q) ? "" : $" (procura «{q}»)"));
                return Results.Json(new { articles = all }, J);
            }
            catch (FriendlyException fx) { return Fail(502, fx.Message, fx.Fix); }
        });

        // kind binds from the query string and defaults to "purchase".
        app.MapGet("/api/v1/orders", async (HttpContext c, string? kind) =>
        {
            if (Auth(c) == null) return Fail(401, "Terminal não autorizado.");
            // Unlike articles, a missing profile gives an empty list with 200 instead of 503.
            if (e.Profile == null) return Results.Json(new { orders = Array.Empty<OrderDto>() }, J);
            try { return Results.Json(new { orders = await e.Profile.OrdersAsync(kind ?? "purchase", e.Context(), c.RequestAborted) }, J); }
            catch (FriendlyException fx) { return Fail(502, fx.Message, fx.Fix); }
        });

        app.MapPost("/api/v1/catalog/sync", async (HttpContext c, CancellationToken ct) =>
        {
            if (Auth(c) == null) return Fail(401, "Terminal não autorizado.");
            // The refresh result is returned as is. This route passes false where
            // /admin/catalog-sync passes true.
            try { return Results.Json(await CatalogService.RefreshAsync(e, ct, false), J); }
            catch (FriendlyException fx) { return Fail(502, fx.Message, fx.Fix); }
        });

        app.MapGet("/api/v1/catalog", async (HttpContext c, CancellationToken ct) =>
        {
            if (Auth(c) == null) return Fail(401, "Terminal não autorizado.");
            // Sem catálogo em memória, atualiza-o antes de responder.
            if (CatalogService.Current == null)
            {
                try { await CatalogService.RefreshAsync(e, ct, false); }
                catch (FriendlyException fx) { return Fail(502, fx.Message, fx.Fix); }
            }
            // The terminal sends its known revision in since. When IfNewer returns null, the reply
            // carries only unchanged=true and the current revision and sync time, so the terminal
            // keeps its copy.
            var snap = CatalogService.IfNewer(c.Request.Query["since"].ToString());
            if (snap == null)
                return Results.Json(new { unchanged = true, revision = CatalogService.Current?.Revision, syncedAt = CatalogService.Current?.SyncedAt }, J);
            return Results.Json(snap, J);
        });

        app.MapGet("/api/v1/catalog/status", (HttpContext c) =>
        {
            if (Auth(c) == null) return Fail(401, "Terminal não autorizado.");
            // Before any sync, snapshot fields come back null, and the two allowsNew flags fall
            // back to false.
            var snap = CatalogService.Current;
            return Results.Json(new
            {
                syncedAt = snap?.SyncedAt,
                revision = snap?.Revision,
                counts = snap?.CountsLabel,
                profile = snap?.ProfileName,
                // Como o PC vê a capacidade do ERP — o terminal nunca precisa de inferir capacidades.
                allowsNewCustomer = snap?.AllowsNewCustomer ?? false,
                allowsNewSupplier = snap?.AllowsNewSupplier ?? false,
                // Estado por lista: quando uma vem vazia o terminal distingue "ERP não respondeu"
                // de "lista vazia" e reage ao que falhou, sem inferir de strings.
                customers = snap?.CustomersStatus,   suppliers = snap?.SuppliersStatus, articles = snap?.ArticlesStatus,
                warehouses = snap?.WarehousesStatus, inventories = snap?.InventoriesStatus,
                purchaseOrders = snap?.PurchaseOrdersStatus, saleOrders = snap?.SaleOrdersStatus
            }, J);
        });

        app.MapPost("/api/v1/documents", async (HttpContext c, CancellationToken ct) =>
        {
            var t = Auth(c);
            if (t == null) return Fail(401, "Terminal não autorizado.");
            Dc2Document doc;
            // Any failure while reading or deserializing, or a null result, becomes the same 400.
            try { doc = await JsonSerializer.DeserializeAsync<Dc2Document>(c.Request.Body, J) ?? throw new FormatException(); }
            catch { return Fail(400, "Documento inválido.", "Atualize o BRIROREL Inventory para a última versão."); }
            // A blank device name is filled from the paired terminal's record, so the history
            // still shows who sent the document.
            if (string.IsNullOrEmpty(doc.Device.Name)) doc.Device.Name = t.Name;
            // "wifi" tags how the document arrived. Receive reports whether it was accepted, plus
            // the delivery record used for the reply.
            var (accepted, d) = e.Receive(doc, "wifi");
            // Um documento já descartado não volta a entrar: o terminal recebe a mensagem própria
            // para o operador saber que NÃO entrou nada no ERP.
            var message = accepted ? "Recebido no PC"
                        : DiscardPolicy.AlreadyDiscarded(d) ? DiscardPolicy.PdaResendMessage(d)
                        : d.Message;
            // 202 means accepted. 200 means not accepted, and the terminal has to read state and
            // message to know why.
            return Results.Json(new { state = d.State, erpNumber = d.ErpNumber, message }, J, statusCode: accepted ? 202 : 200);
        });

        app.MapGet("/api/v1/documents/{id}", (HttpContext c, string id) =>
        {
            if (Auth(c) == null) return Fail(401, "Terminal não autorizado.");
            var d = e.History.Get(id);
            // An id the history doesn't know gives 404 with advice to send again.
            if (d == null) return Fail(404, "Documento desconhecido no PC.", "Volte a enviar.");
            // For documents that were not discarded, the fix is appended with a space only when
            // present. For example, "Falhou" plus "Verifique X" reads "Falhou Verifique X".
            var msg = DiscardPolicy.AlreadyDiscarded(d) ? DiscardPolicy.PdaResendMessage(d)
                   : d.Message + (d.Fix.Length > 0 ? " " + d.Fix : "");
            return Results.Json(new { state = d.State, erpNumber = d.ErpNumber, message = msg }, J);
        });

        // ---- API de administração (UI local da bandeja, exige também o token do PC) ----

        var admin = app.MapGroup("/admin").AddEndpointFilter(async (ctx, next) =>
            Admin(ctx.HttpContext) ? await next(ctx) : Results.StatusCode(403));

        admin.MapGet("/status", () => Results.Json(ConnectorServer.Status(e), J));
        // The new code is returned with the full status so the UI can redraw the QR from the same
        // reply.
        admin.MapPost("/newcode", () => { e.Pairing.NewCode(); return Results.Json(ConnectorServer.Status(e), J); });
        // The whole configuration object is returned, paired terminals included.
        admin.MapGet("/config", () => Results.Json(e.Config, J));
        admin.MapPost("/config", async (HttpContext c, CancellationToken ct) =>
        {
            // The posted JSON becomes a new object. Fields left out take ConnectorConfig's
            // defaults, not their current values, so the form must send every field.
            var n = await JsonSerializer.DeserializeAsync<ConnectorConfig>(c.Request.Body, J);
            // A JSON null body gives 400 and the configuration stays untouched.
            if (n == null) return Results.BadRequest();
            n.Terminals = e.Config.Terminals;    // nunca pelo formulário
            n.ConfigOrigin = e.Config.ConfigOrigin;  // a origem mantém-se
            e.SaveConfig(n);
            return Results.Json(new { ok = true }, J);
        });
        // Segredo do ERP: guarda-se à parte, fora da configuração.
        // Para apagar, envia-se vazio — o campo nunca é lido de volta (a ficha diz só se está definido).
        admin.MapPost("/secret", async (HttpContext c, CancellationToken ct) =>
        {
            var body = await JsonNode.ParseAsync(c.Request.Body);
            var key = body?["key"]?.ToString() ?? "";
            var value = body?["value"]?.ToString() ?? "";
            // An empty key is refused before any store is touched.
            if (key == "") return Results.BadRequest();
            if (value == "") e.Secrets.Delete(key);
            else e.Secrets.Set(key, value);
            return Results.Json(new { ok = true }, J);
        });
        // Only whether a non-empty value exists is returned. An empty stored string counts as not
        // set.
        admin.MapGet("/secret-set", (string key) => Results.Json(new { set = !string.IsNullOrEmpty(e.Secrets.Get(key)) }, J));
        admin.MapPost("/test", async (HttpContext c, CancellationToken ct) => Results.Json(await e.TestAsync(c.RequestAborted), J));
        // Without limit, up to 500 history entries are returned.
        admin.MapGet("/history", (int? limit) => Results.Json(e.History.List(limit ?? 500), J));

        admin.MapGet("/history/{id}", (string id) =>
        {
            var p = e.History.Payload(id);
            // 404 when the id has no stored payload.
            return p == null ? Results.NotFound() : Results.Json(p, J);
        });
        admin.MapGet("/export/{id}", (string id, string? format, bool? diff) =>
        {
            var p = e.History.Payload(id);
            if (p == null) return Results.NotFound();
            // format defaults to csv. diff defaults to the PdfIncludeDiff setting when the query
            // omits it.
            var ctx = e.Context();
            var f = StandaloneExport.Build(p, ctx.Profile, ctx, format ?? "csv", diff ?? e.Config.PdfIncludeDiff);
            return Results.File(f.Bytes, f.ContentType, f.FileName);
        });
        admin.MapPost("/resend/{id}", (string id) =>
        {
            var d = e.History.Get(id);
            // Um documento descartado não se reenvia.
            if (d != null && DiscardPolicy.AlreadyDiscarded(d))
                return Results.Json(new { ok = false, message = "Este documento foi descartado e não será reenviado." }, J);
            // ok=true is returned right after Resend is called; its outcome is not in this reply.
            e.Resend(id);
            return Results.Json(new { ok = true }, J);
        });
        admin.MapPost("/resend-errors", () =>
        {
            // At most 1000 entries with state "error" are taken from history and resent one by
            // one.
            foreach (var d in e.History.List(1000, "error")) e.Resend(d.DocId);
            return Results.Json(new { ok = true }, J);
        });
        // Descartar = tirar um documento da fila de pendentes SEM o enviar ao ERP.
        admin.MapPost("/discard/{id}", (string id) =>
        {
            var o = e.Discard(id);
            // State is read after the discard attempt, so the UI sees the resulting state. A
            // refusal gives 409 with the reason.
            return Results.Json(new { ok = o.Ok, id = o.Id, message = o.Reason, state = e.History.Get(id)?.State },
                                J, statusCode: o.Ok ? 200 : 409);
        });
        // Descarte em lote: vários documentos num só pedido.
        admin.MapPost("/discard", async (HttpContext c, CancellationToken ct) =>
        {
            var body = await JsonNode.ParseAsync(c.Request.Body, cancellationToken: ct);
            // Blank and null entries are dropped. For example, ["a", "", null] becomes ["a"].
            var ids = (body?["ids"] as JsonArray)?.Select(x => x?.ToString() ?? "").Where(x => x.Length > 0)
                      .ToList() ?? [];
            if (ids.Count == 0)
            {   // compatibilidade: um id apenas, se o outro cliente não mandar lista
                var one = body?["id"]?.ToString() ?? "";
                if (one.Length > 0) ids.Add(one);
            }
            if (ids.Count == 0) return Results.Json(new { ok = false, message = "Indique os documentos a descartar." }, J, statusCode: 400);

            // Every id is attempted. For example, with three ids of which one fails, the reply is
            // ok=false, discarded=2 and one failed entry, sent as 409.
            var outcomes = e.DiscardMany(ids);
            var allOk = outcomes.All(x => x.Ok);
            return Results.Json(new
            {
                ok = allOk,
                discarded = outcomes.Count(x => x.Ok),
                failed = outcomes.Where(x => !x.Ok).Select(x => new { id = x.Id, message = x.Reason })
            }, J, statusCode: allOk ? 200 : 409);
        });
        admin.MapPost("/terminals/{id}/revoke", (string id) =>
        {
            // The live configuration object is changed in place and then saved. Every entry with
            // that DeviceId is removed, and an id with no match still answers ok=true.
            var c = e.Config;
            c.Terminals.RemoveAll(t => t.DeviceId == id);
            e.SaveConfig(c);
            Log.Write("info", "Terminal " + id + " removido");
            return Results.Json(new { ok = true }, J);
        });
        // The sample for type is rendered with a demo context. With no profile, the reply is empty
        // text.
        admin.MapGet("/preview", (string type) => Results.Text(e.Profile?.Preview(Samples.Of(type), e.Context(demo: true)) ?? "",
                                                              "text/plain; charset=utf-8"));
        admin.MapGet("/diag", async (HttpContext c, CancellationToken ct) => Results.Json(await ConnectorServer.Diagnose(e, c.RequestAborted), J));
        // Without n, the last 200 log lines are returned, each passed through Redact.Text before
        // it leaves the PC.
        admin.MapGet("/log", (int? n) => Results.Json(Log.Tail(n ?? 200).Select(Redact.Text), J));
        // The connector's own version is passed to the licence check.
        admin.MapPost("/licence/check", async () => Results.Json(await e.Licence.CheckAsync(AppVersion), J));
        // After the check, the reply carries the engine's current Update and AppUpdate, either of
        // which may be null.
        admin.MapPost("/check-update", async (CancellationToken ct) => { await e.CheckUpdatesAsync(true, ct); return Results.Json(new { ok = true, update = e.Update, appUpdate = e.AppUpdate }, J); });
        admin.MapPost("/catalog-sync", async (CancellationToken ct) => Results.Json(await CatalogService.RefreshAsync(e, ct, true), J));

        // "Problema?" — resumo de diagnóstico para o relatório manual.
        admin.MapGet("/report-diagnostics", () => Results.Text(ReportService.BuildDiagnostics(e, ""), "text/plain; charset=utf-8"));

        // "Problema?" — envia o relatório com até 3 anexos em base64 e um contacto opcional;
        // se o envio falhar, devolve o link mailto para o cliente abrir o email à mão.
        admin.MapPost("/report", async (HttpContext c, CancellationToken ct) =>
        {
            var body = await JsonNode.ParseAsync(c.Request.Body, cancellationToken: ct);
            // Each request gets its own folder: 8 hex characters from a new Guid. Concurrent
            // reports therefore don't mix attachments.
            var tmpDir = Path.Combine(Paths.DataDir, "reports", "_tmp_" + Guid.NewGuid().ToString("N")[..8]);

            // type defaults to "Erro". InstalledBy keeps only "cliente", "parceiro" or "agente"
            // and becomes "" for anything else.
            var req = new ReportRequest
            {
                Type = body?["type"]?.ToString() ?? "Erro",
                Message = body?["message"]?.ToString() ?? "",
                InstalledBy = (body?["installedBy"]?.ToString() ?? "") is var ib && (ib == "cliente" || ib == "parceiro" || ib == "agente") ? ib : "",
                InstallerName = body?["installerName"]?.ToString() ?? "",
                Contact = (body?["contact"]?.ToString() ?? "").Trim(),
                ContactName = ContactInfo.CleanName(body?["contactName"]?.ToString()),
                Source = "manual",
                Diagnostics = ReportService.BuildDiagnostics(e, "")
            };
            // A contact passes if it is empty, a valid email, or 9 to 20 digits and spaces with an
            // optional leading +. For example, "+00 000 000 000" matches. A bad phone number also
            // gets the email message.
            if (req.Contact != "" && !ContactInfo.IsValidEmail(req.Contact)
                                  && !System.Text.RegularExpressions.Regex.IsMatch(req.Contact, @"^\+?[0-9 ]{9,20}$"))
                return Results.Json(new { sent = false, number = "", message = "O email de contacto não é válido.", mailto = "" }, J, statusCode: 400);
            // A pasta só é criada depois da validação: um relatório recusado não fica em fila.
            Directory.CreateDirectory(tmpDir);

            // Lembrar o contacto (só email válido); uma falha ao gravar não impede o envio.
            if (body?["saveContact"]?.GetValue<bool>() == true && ContactInfo.IsValidEmail(req.Contact))
            {
                // The stored contact is loaded first so fields not supplied in this report keep
                // their saved values.
                var known = ContactInfo.Load();
                known.Email = req.Contact;
                if (req.ContactName != "") known.Name = req.ContactName;
                if (req.InstalledBy != "") known.InstalledBy = req.InstalledBy; // sem escolha, mantém a última
                try { known.Save(); } catch (Exception x) { Log.Write("aviso", $"Contacto: {x.Message}"); }
            }

            // Only the first three attachments are read; any more are ignored.
            var atts = body?["attachments"] as JsonArray ?? [];
            ReportResult res;
            try
            {
                foreach (var a in atts.Take(3))
                {
                    // Only the last path segment of the supplied name is kept, so the file is written
                    // directly inside tmpDir.
                    var name = Path.GetFileName(a?["name"]?.ToString() ?? "anexo.png");
                    string b64 = a?["data"]?.ToString() ?? "";
                    var bytes = Convert.FromBase64String(b64);
                    // Empty attachments, and those of 8,000,000 bytes or more after decoding, are
                    // skipped without an error.
                    if (bytes.Length == 0 || bytes.Length >= 8_000_000) continue;
                    var path = Path.Combine(tmpDir, name);
                    // Um anexo com o nome de outro já gravado leva o número de ordem à frente.
                    if (File.Exists(path)) path = Path.Combine(tmpDir, $"{req.Attachments.Count + 1}_{name}");
                    File.WriteAllBytes(path, bytes);
                    req.Attachments.Add(path);
                }

                // The report is sent together with the licence's machine id.
                res = await e.Reports.SendAsync(req, e.Licence.MachineId, ct);
            }
            // The temporary folder is removed whether or not sending worked, also when an
            // attachment or the sending throws. A failure to delete it is ignored.
            finally { try { Directory.Delete(tmpDir, true); } catch { } }

            // mailto is filled only when sending failed, so the UI can offer the manual email
            // route.
            return Results.Json(new
            {
                sent = res.Sent,
                number = res.Number,
                message = res.Message,
                mailto = res.Sent ? "" : ReportService.MailtoUri(req)
            }, J);
        });

        // Contacto para avisos (Definições › Contacto).
        admin.MapGet("/contact", () =>
        {
            // Reads the saved contact; the reply exposes only name, email and installer.
            var ci = ContactInfo.Load();
            return Results.Json(new { name = ci.Name, email = ci.Email, installedBy = ci.InstalledBy }, J);
        });
        admin.MapPost("/contact", async (HttpContext c, CancellationToken ct) =>
        {
            var body = await JsonNode.ParseAsync(c.Request.Body, cancellationToken: ct);
            var name = body?["name"]?.ToString();
            var email = (body?["email"]?.ToString() ?? "").Trim();
            var inst = ContactInfo.CleanInstalledBy(body?["installedBy"]?.ToString());
            // Validate returns a message for the problem, or null when name and email are
            // acceptable.
            var problem = ContactInfo.Validate(name, email);
            if (problem != null)
                return Results.Json(new { ok = false, message = problem }, J, statusCode: 400);
            var ci = new ContactInfo { Name = ContactInfo.CleanName(name), Email = email, InstalledBy = inst };
            // Unlike the report route, this saves a fresh object that replaces every stored field.
            ci.Save();
            Log.Write("info", "Contacto para avisos da Norte Software atualizado.");
            return Results.Json(new { ok = true, message = "Contacto guardado." }, J);
        });

        // Repara a regra da firewall para a porta do Connector.
        admin.MapPost("/fix-firewall", () =>
        {
            // The rule is ensured for e.Config.Port, not for a port given through portOverride.
            var s = LanFirewall.Ensure(e.Config.Port);
            return Results.Json(new { ok = s.Ok, message = s.Detail, profiles = s.ProfilesText, present = s.Present }, J);
        });

        // Estado de rede: IPs, porta e se escuta em todas as interfaces, só em localhost ou em nada.
        admin.MapGet("/network", () => Results.Json(ConnectorServer.Network(e), J));
        // n is the count that ScanInbox returns.
        admin.MapPost("/scan-inbox", () => Results.Json(new { n = e.ScanInbox() }, J));

        return app;
    }

    // =================== estado / diagnósticos ===================

    public static object Status(ConnectorEngine e) => new
    {
        version = AppVersion,
        pcName = e.Config.PcName,
        port = e.Config.Port,
        profileId = e.Config.ProfileId,
        profileName = e.Profile?.Name ?? "",
        wizardDone = e.Config.WizardDone,
        licence = e.LicenceNow,
        machineId = e.Licence.MachineId,
        qr = e.Pairing.QrText(e.Config, e.Profile?.Name ?? ""),
        code = e.Pairing.CurrentCode,
        codeExpires = e.Pairing.ExpiresUtc,
        ips = PairingService.LocalAddresses(),
        fingerprint = e.Pairing.Fingerprint,
        terminals = e.Config.Terminals,
        lastErpTest = e.LastErpTest,
        lastErpOk = e.LastErpOk,
        update = e.Update,
        reportsQueued = e.Reports.QueuedCount,   // Problema? à espera de a ligação à internet voltar
        counts = new
        {
            today = e.History.List(1000).Count(d => d.ReceivedAt.Date == DateTime.Today),
            errors = e.History.List(1000, "error").Count,
            queued = e.History.Pending().Count,
            delivered = e.History.List(1000, "delivered").Count
        },
        inbox = e.Config.EffectiveInbox,
        startedAt = e.StartedAt,
        network = ConnectorServer.Network(e),
        tls = e.TlsStatus,
        contactMissing = !ContactInfo.Load().HasEmail   // sem email não há como avisar quando o problema é corrigido
    };

    /// <summary>Estado de rede + firewall para o mapa "Rede e firewall" da app local.</summary>
    public static object Network(ConnectorEngine e)
    {
        var listen = LanFirewall.Listen(e.Config.Port);
        var fw = LanFirewall.Inspect(e.Config.Port);
        // The port counts as reachable when bound on all interfaces, or bound on specific
        // addresses that are not loopback-only. The text "nada a escuta" from Listen marks the
        // case where nothing is bound.
        bool anyOk = listen.OnAny || (!listen.OnLoopbackOnly && listen.Addresses != "nada a escuta");
        return new
        {
            ips = PairingService.LocalAddresses(),
            port = e.Config.Port,
            listening = anyOk,
            listenAny = listen.OnAny,
            listenLoopbackOnly = listen.OnLoopbackOnly,
            listenAddresses = listen.Addresses,
            firewallPresent = fw.Present,
            firewallOk = fw.Ok,
            firewallProfiles = fw.ProfilesText,
            firewallDetail = fw.Detail
        };
    }

    /// <summary>
    /// Starts the program without a shell or window and reads all of standard output. It then waits
    /// up to 5 seconds for exit. Any exception yields an empty string.
    /// </summary>
    private static string Run(string exe, string args)
    {
        try
        {
            var p = new System.Diagnostics.ProcessStartInfo(exe, args)
            {
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true
            };
            using var proc = System.Diagnostics.Process.Start(p)!;
            // ReadToEnd blocks until the process closes its output, so this returns only after the
            // output ends.
            var outp = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(5000);
            return outp;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Builds the ordered list of checks for the admin UI. Each check's third argument is true,
    /// false or null, and null is used where the code treats a state as neither passed nor failed.
    /// Because it runs the ERP test when a profile exists, a call can take as long as TestAsync.
    /// </summary>
    public static async Task<List<DiagCheck>> Diagnose(ConnectorEngine e, CancellationToken ct)
    {
        var r = new List<DiagCheck>();
        var addresses = PairingService.LocalAddresses();

        r.Add(new DiagCheck("Serviço do Connector", $"A funcionar desde {e.StartedAt:dd/MM HH:mm} · versão {AppVersion}", true, ""));
        // With no local IPv4 address the check fails and points to connecting the PC to the
        // network.
        r.Add(new DiagCheck("Rede deste PC", addresses.Count > 0 ? $"IP {string.Join(", ", addresses)} · porta {e.Config.Port}" : "Sem rede local",
            addresses.Count > 0, "Ligue o PC à rede da loja/armazém (cabo ou Wi-Fi)."));

        // O ERRO QUE CUSTA MAIS DO QUE PARECE: listener em localhost — o telemóvel não consegue ligar.
        if (OperatingSystem.IsWindows())
        {
            // The listener, firewall and antivirus checks run only on Windows.
            var lw = LanFirewall.Listen(e.Config.Port);
            r.Add(new DiagCheck("Porta do Connector",
                lw.OnAny ? "A escuta em todas as interfaces (" + lw.Addresses + ")"
                         : lw.OnLoopbackOnly ? "Só escuta em localhost (" + lw.Addresses + ") — o telemóvel não consegue ligar"
                         : lw.Addresses == "nada a escuta" ? $"Nada a escuta na porta {e.Config.Port}" : "A escuta em " + lw.Addresses,
                lw.OnAny || (!lw.OnLoopbackOnly && lw.Addresses != "nada a escuta"),
                "Reinicie o serviço do Connector. Se persistir, em Definições confirme a porta (8765 por omissão)."));

            // Inspects the firewall rule for the configured port; fw.Ok decides pass or fail.
            var fw = LanFirewall.Inspect(e.Config.Port);
            r.Add(new DiagCheck("Firewall do Windows",
                fw.Detail + " Descoberta UDP 8765.",
                fw.Ok,
                "Em Terminais ou Diagnóstico carregue em «Reparar firewall» (pode pedir administrador). A regra tem de incluir a rede Pública — no Wi-Fi de casa o Windows marca-a muitas vezes assim — e a porta UDP de descoberta."));

            // Gets the detected products, the current time, each terminal's last contact and the
            // same reachability test as Network. It adds a check only when the policy returns one.
            var avDiag = DiagnosticPolicy.Antivirus(Antivirus.Detect(), DateTime.Now,
                e.Config.Terminals.Select(x => x.LastSeen), lw.OnAny || (!lw.OnLoopbackOnly && lw.Addresses != "nada a escuta"));
            if (avDiag != null) r.Add(avDiag);
        }

        // A blocked licence fails. A trial with 7 days or fewer left gives null; otherwise the
        // check passes. For example, 3 days left gives null and 10 days gives true.
        r.Add(new DiagCheck("Licença", e.LicenceNow.Label + " · ID " + e.Licence.MachineId,
            e.LicenceNow.State == "bloqueada" ? false : (e.LicenceNow.Trial && e.LicenceNow.TrialDaysLeft <= 7) ? null : true,
            "Peça a ativação à Norte Software (suporte@nortesoftware.example) com o ID " + e.Licence.MachineId + "."));

        if (e.Profile == null) r.Add(new DiagCheck("Programa de faturação", "Ainda não escolhido", false, "Abra o Assistente e escolha o programa."));
        else
        {
            // On failure, the detail shows the first failed step's text, or "Falhou" if no step is
            // marked failed.
            var test = await e.TestAsync(ct);
            r.Add(new DiagCheck("Programa de faturação · " + e.Profile.Name,
                test.Ok ? "Ligação e configuração OK" : test.Steps.FirstOrDefault(s => !s.Ok)?.Text ?? "Falhou",
                e.Profile.InDevelopment ? null : test.Ok, test.Fix));
        }

        var terms = e.Config.Terminals;
        // With no paired terminals the result is null rather than a failure.
        r.Add(new DiagCheck("Terminais emparelhados", terms.Count > 0 ? string.Join(" · ", terms.Select(x => $"{x.Name} (visto {x.LastSeen:dd/MM HH:mm})")) : "Nenhum",
            terms.Count > 0 ? true : null, "Em Terminais, leia o QR com o BRIROREL Inventory."));

        // Envios: os erros recebidos e os pendentes num só ponto.
        var failures = e.History.List(1000, "error");
        // Pending ids whose history entry is no longer found are dropped before the policy sees
        // them.
        var pendingNow = e.History.Pending().Select(id => e.History.Get(id)).Where(d => d != null).Cast<Delivery>().ToList();
        r.Add(DiagnosticPolicy.Envios(failures, pendingNow, DateTime.Now));
        // The inbox folder is checked only when watching is on. It passes if the effective folder
        // exists.
        if (e.Config.WatchInbox) r.Add(new DiagCheck("Pasta de entrada", e.Config.EffectiveInbox, Directory.Exists(e.Config.EffectiveInbox), "Confirme que a pasta existe e está acessível."));
        if (e.Reports.QueuedCount > 0) r.Add(new DiagCheck("Reports por enviar", $"{e.Reports.QueuedCount} em fila (sem internet?)", null, "Seguem sozinhos quando houver internet."));
        // The TLS check appears only when a status text exists. It passes only when that text
        // starts with "TLS ok", compared ordinally.
        if (!string.IsNullOrWhiteSpace(e.TlsStatus))
            r.Add(new DiagCheck("Ligação segura (HTTPS) neste PC", e.TlsStatus,
                e.TlsStatus.StartsWith("TLS ok", StringComparison.Ordinal),
                "Reinicie o serviço (Reparar serviço). O Connector recria o certificado sozinho; depois leia o QR de novo nos terminais."));

        // Sem email de contacto não há como avisar o cliente quando o problema é corrigido.
        var ci = ContactInfo.Load();
        // The contact check is added only when no email is saved, and it is never marked as a
        // failure.
        if (!ci.HasEmail)
            r.Add(new DiagCheck("Contacto para avisos", "Sem email de contacto neste PC", null,
                "Em Definições › Contacto, indique o nome e o email para a Norte Software o avisar quando um problema for corrigido."));

        // An update fails the check when it is a fix or mandatory; any other update gives null.
        if (e.Update != null)
            r.Add(new DiagCheck("Atualização", UpdateNotice.Title(e.Update), e.Update.Fix || e.Update.Mandatory ? false : null,
                "Carregue em «Atualizar agora» (Painel ou Definições)."));
        return r;
    }
}
