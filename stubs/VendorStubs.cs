/*
 * Stand-ins (not the real servers) for the vendor's four servers that the connector calls:
 *   - licence check  GET  /licencas/api/check                  always refuses (valid=false)
 *   - reports        POST /licencas/api/report                 keeps the multipart report
 *   - payments       POST /licencas/api/licence/payments/…     answers unpaid (status pending)
 *   - updates        GET  /norvale/apk/…                       both manifests and the APK
 * The connector reaches them through DC2C_LICENCE_BASE=https://127.0.0.1:9443/licencas/api/,
 * DC2C_PAY_BASE=https://127.0.0.1:9443/licencas/api/licence/payments/ and
 * DC2C_UPDATE_BASE=https://127.0.0.1:9443/norvale/apk/. Nothing here holds or imitates a vendor
 * key: the connector manifest has no signature, so the connector refuses it, as it must.
 * Reports, orders and the APK are kept under Host.DataDir (vendor-reports/, vendor-payments/,
 * vendor-updates/).
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs;

/// <summary>Licence server: every check is answered with a reply that is not valid and carries
/// no status of its own, so the connector keeps the trial (or the end of trial) it computes.</summary>
public static class VendorLicence
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/licencas/api/check", (HttpRequest r) =>
        {
            Console.WriteLine($"[licença] {r.Query["program"]} {r.Query["device_id"]} v{r.Query["version"]} ({r.Query["device_name"]}): recusada");
            return Results.Json(new
            {
                valid = false,
                status = "sem_licenca",
                expires = "",
                message = "Stand-in: não há licença ativa para este PC."
            });
        });
    }
}

/// <summary>Report server: takes the multipart form as ReportService sends it, keeps its fields
/// (report.json) and attachments in vendor-reports/&lt;number&gt;/, and answers with the number.</summary>
public static class VendorReports
{
    static readonly object Gate = new();

    public static string Dir => Path.Combine(Host.DataDir, "vendor-reports");

    public static void Map(WebApplication app)
    {
        app.MapPost("/licencas/api/report", async (HttpRequest r) =>
        {
            if (!r.HasFormContentType)
                return Results.Json(new { ok = false, message = "Esperado multipart/form-data." }, statusCode: 400);
            var form = await r.ReadFormAsync();
            string F(string k) => form[k].ToString();
            // The fields ReportService.Form always sends; a report without them is refused (400).
            var missing = new[] { "program", "type", "message", "device_id", "app_version" }.Where(k => F(k).Trim() == "").ToList();
            if (missing.Count > 0)
                return Results.Json(new { ok = false, message = "Campos em falta: " + string.Join(", ", missing) + "." }, statusCode: 400);
            if (F("program") != "jalrerel")
                return Results.Json(new { ok = false, message = "Programa desconhecido: " + F("program") + "." }, statusCode: 400);

            string number, dir;
            lock (Gate)
            {
                Directory.CreateDirectory(Dir);
                var seq = Directory.GetDirectories(Dir).Length + 1;
                do { number = $"R-{DateTime.Now:yyyyMMdd}-{seq++:0000}"; dir = Path.Combine(Dir, number); } while (Directory.Exists(dir));
                Directory.CreateDirectory(dir);
            }
            var attachments = new List<object>();
            foreach (var f in form.Files)
            {
                var name = Path.GetFileName(f.FileName);
                if (name == "") name = f.Name;
                await using (var s = File.Create(Path.Combine(dir, name))) await f.CopyToAsync(s);
                attachments.Add(new { part = f.Name, file = name, contentType = f.ContentType, size = f.Length });
            }
            var kept = new
            {
                number,
                receivedAt = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                fields = form.Keys.ToDictionary(k => k, k => F(k)),
                attachments
            };
            await File.WriteAllTextAsync(Path.Combine(dir, "report.json"),
                JsonSerializer.Serialize(kept, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            Console.WriteLine($"[reports] {number}: {F("type")} de {F("device_id")} ({form.Files.Count} anexo(s)) → {dir}");
            return Results.Json(new { ok = true, report_number = number, message = $"Report {number} recebido (stand-in)." });
        });
    }
}

/// <summary>Payment server: plans and methods, a started order (Multibanco entity/reference/
/// expiry, MB WAY waiting for the phone, card payment URL) and a status that stays pending, as
/// nobody ever pays a stand-in. Orders are kept in vendor-payments/&lt;order&gt;.json.</summary>
public static class VendorPayments
{
    const string Prefix = "/licencas/api/licence/payments/";

    public static string Dir => Path.Combine(Host.DataDir, "vendor-payments");

    /// <summary>(id, label, months, total, net, vat); "oferta…" plans are not for sale and the
    /// connector hides them.</summary>
    static readonly (string Id, string Label, int Months, string Total, string Net, string Vat)[] Plans =
    [
        ("anual", "Licença anual", 12, "184.50", "150.00", "34.50"),
        ("mensal", "Licença mensal", 1, "18.45", "15.00", "3.45"),
        ("oferta-parceiro", "Oferta a parceiros", 12, "0.00", "0.00", "0.00"),
    ];

    public static void Map(WebApplication app)
    {
        app.MapPost(Prefix + "options", async (HttpRequest r) =>
        {
            var b = await Body(r);
            if (b?["program"]?.ToString() != "jalrerel") return Refuse("Programa desconhecido.");
            return Results.Json(new
            {
                ok = true,
                enabled = true,
                message = "",
                plans = Plans.Select(p => new { id = p.Id, label = p.Label, months = p.Months, total = p.Total, net = p.Net, vat = p.Vat, defined = true }),
                methods = new object[]
                {
                    new { id = "multibanco", label = "Referência Multibanco", needs_phone = false, available = true },
                    new { id = "mbway", label = "MB WAY", needs_phone = true, available = true },
                    new { id = "ccard", label = "Cartão de crédito", needs_phone = false, available = true },
                    new { id = "paypal", label = "PayPal", needs_phone = false, available = false },
                },
                note = "Stand-in: nenhum pagamento é cobrado nem confirmado.",
                prefill = new { nif = "", name = "", email = "" },
                allow_nif_consumidor_final = false
            });
        });

        app.MapPost(Prefix + "start", async (HttpRequest r) =>
        {
            var b = await Body(r);
            string S(string k) => b?[k]?.ToString().Trim() ?? "";
            if (S("program") != "jalrerel") return Refuse("Programa desconhecido.");
            var plan = Plans.FirstOrDefault(p => p.Id == S("plan") && !p.Id.StartsWith("oferta"));
            if (plan.Id == null) return Refuse("Plano desconhecido.");
            var method = S("method");
            if (method is not ("multibanco" or "mbway" or "ccard")) return Refuse("Forma de pagamento indisponível.");
            if (new string(S("nif").Where(char.IsDigit).ToArray()).Length != 9) return Refuse("NIF inválido.");
            if (method == "mbway" && new string(S("phone").Where(char.IsDigit).ToArray()).Length < 9) return Refuse("Indique o telemóvel do MB WAY.");

            var id = "D64" + RandomNumberGenerator.GetInt32(100_000_000, 999_999_999) + RandomNumberGenerator.GetInt32(100, 999);
            var order = new JsonObject
            {
                ["ok"] = true,
                ["order_id"] = id,
                ["status"] = "pending",
                ["method"] = method,
                ["amount"] = plan.Total,
                ["plan"] = plan.Id,
                ["device_id"] = S("device_id"),
                ["valid_until"] = "",
                ["message"] = method switch
                {
                    "multibanco" => "Referência Multibanco criada.",
                    "mbway" => "Pedido MB WAY enviado para o telemóvel; aceite-o na app.",
                    _ => "Abra a página de pagamento com cartão."
                },
            };
            if (method == "multibanco")
                order["multibanco"] = new JsonObject
                {
                    ["entity"] = "11249",
                    ["reference"] = RandomNumberGenerator.GetInt32(100_000_000, 999_999_999).ToString(),
                    ["expiry_date"] = DateTime.Today.AddDays(3).ToString("yyyy-MM-dd")
                };
            if (method == "ccard")
                order["ccard"] = new JsonObject { ["payment_url"] = $"{r.Scheme}://{r.Host}/licencas/pagar/{id}" };
            Directory.CreateDirectory(Dir);
            await File.WriteAllTextAsync(Path.Combine(Dir, id + ".json"), order.ToJsonString());
            Console.WriteLine($"[pagamentos] {id}: {plan.Id} por {method}, {plan.Total} € (pendente)");
            return Results.Json(order);
        });

        app.MapPost(Prefix + "status", async (HttpRequest r) =>
        {
            var b = await Body(r);
            var id = Path.GetFileName(b?["order_id"]?.ToString() ?? "");
            var file = Path.Combine(Dir, id + ".json");
            if (id == "" || !File.Exists(file)) return Refuse("Pedido de pagamento desconhecido.");
            // Nobody pays a stand-in: the order is returned as it was started, still pending.
            return Results.Text(await File.ReadAllTextAsync(file), "application/json");
        });

        // The card payment page that payment_url opens in the browser.
        app.MapGet("/licencas/pagar/{id}", (string id) => Results.Content(
            $"<!doctype html><meta charset=utf-8><title>Pagamento {id}</title><p>Stand-in do pagamento com cartão do pedido {System.Net.WebUtility.HtmlEncode(id)}: nada é cobrado e o pedido fica pendente.</p>",
            "text/html; charset=utf-8"));
    }

    static async Task<JsonNode?> Body(HttpRequest r)
    {
        try { return await JsonNode.ParseAsync(r.Body); } catch (JsonException) { return null; }
    }

    static IResult Refuse(string message, int status = 400) => Results.Json(new { ok = false, message }, statusCode: status);
}

/// <summary>Update server: the connector manifest (with no signature: only the vendor's private
/// key could make one, so the connector refuses it) and the terminal app manifest with its APK.
/// Download URLs follow the address the request came in on.</summary>
public static class VendorUpdates
{
    const string Prefix = "/norvale/apk/";
    public const string ConnectorVersion = "1.1.99";
    public const int ApkVersionCode = 120;
    public const string ApkVersionName = "1.2.0";

    public static string Dir => Path.Combine(Host.DataDir, "vendor-updates");
    public static string ApkPath => Path.Combine(Dir, $"dc2-inventory-{ApkVersionName}.apk");
    public static string SetupPath => Path.Combine(Dir, $"DC2InventoryConnector_Setup_{ConnectorVersion}.exe");

    public static void Map(WebApplication app)
    {
        app.MapGet(Prefix + "norvale-jalrerel.json", (HttpRequest r) => Results.Json(new
        {
            version = ConnectorVersion,
            url = Url(r, Path.GetFileName(SetupPath)),
            notes = "Stand-in: versão de teste do Connector (sem assinatura do fornecedor).",
            sha256 = Sha256(Ensure(SetupPath, "stand-in setup " + ConnectorVersion)),
            mandatory = false,
            minAppVersion = "",
            severity = "normal"
        }));

        app.MapGet(Prefix + "norvale-dc2inventory.json", (HttpRequest r) => Results.Json(new
        {
            versionCode = ApkVersionCode,
            versionName = ApkVersionName,
            url = Url(r, Path.GetFileName(ApkPath)),
            notes = "Stand-in: versão de teste da aplicação dos terminais.",
            sha256 = Sha256(EnsureApk()),
            mandatory = false,
            minVersionCode = 0,
            minAppVersion = ""
        }));

        app.MapGet(Prefix + "{file}", (string file) =>
        {
            if (file == Path.GetFileName(ApkPath))
                return Results.File(EnsureApk(), "application/vnd.android.package-archive", file);
            if (file == Path.GetFileName(SetupPath))
                return Results.File(Ensure(SetupPath, "stand-in setup " + ConnectorVersion), "application/octet-stream", file);
            return Results.NotFound();
        });
    }

    static string Url(HttpRequest r, string file) => $"{r.Scheme}://{r.Host}{Prefix}{file}";

    static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();

    static readonly object Gate = new();

    static string Ensure(string path, string text)
    {
        lock (Gate)
        {
            if (!File.Exists(path)) { Directory.CreateDirectory(Dir); File.WriteAllText(path, text); }
        }
        return path;
    }

    /// <summary>A small zip (an APK is one) made once and then served unchanged.</summary>
    static string EnsureApk()
    {
        lock (Gate)
        {
            if (File.Exists(ApkPath)) return ApkPath;
            Directory.CreateDirectory(Dir);
            var tmp = ApkPath + ".tmp";
            using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("STAND-IN.txt").Open()))
                w.Write($"Stand-in da aplicação dos terminais {ApkVersionName} ({ApkVersionCode}); não é uma aplicação Android.");
            File.Move(tmp, ApkPath, true);
            return ApkPath;
        }
    }
}
