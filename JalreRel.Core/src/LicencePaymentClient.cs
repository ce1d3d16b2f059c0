/*
 * Sends POST requests with JSON bodies to a licence payment service. It turns every reply or
 * failure into typed records or into a FriendlyException that carries text for the user. All
 * requests pass through Post, which maps transport and status failures. The public calls then read
 * the JSON: option lists are filtered through PayText, and start and status replies become a
 * PayOrder. Invoice details can be checked locally before an order is created. PendingPaymentStore
 * keeps an order on disk only while it is still pending, so a caller can save every PayOrder it
 * gets and load it later to resume polling.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalreRel.Core;

/// <summary>Cliente do endpoint de pagamentos das licenças do programa: planos, pedido e estado
/// (POST/JSON). Sempre devolve mensagens amigáveis de <see cref="FriendlyException"/>.</summary>
public sealed class LicencePaymentClient
{
    /// <summary>
    /// Paths are appended to this string directly, so any base passed to the constructor must end
    /// with a slash.
    /// </summary>
    public const string Base = "https://licencas.lumetra.example/api/licence/payments/";
    private readonly HttpClient http;
    /// <summary>
    /// program and deviceId go into every request body to identify the caller.
    /// </summary>
    private readonly string program, deviceId, baseUrl;
    public LicencePaymentClient(HttpClient http, string program, string deviceId, string baseUrl = Base)
    { this.http = http; this.program = program; this.deviceId = deviceId; this.baseUrl = baseUrl; }

    /// <summary>
    /// Serialises body as UTF-8 JSON and posts it to baseUrl plus path. It then returns the parsed
    /// reply or throws a FriendlyException. Every failure it maps is flagged true in the third
    /// argument.
    /// </summary>
    private async Task<JsonNode> Post(string path, object body, CancellationToken ct)
    {
        string text;
        int code;
        // Cancellation through ct is not caught here and reaches the caller as the usual
        // cancellation exception.
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var r = await http.PostAsync(baseUrl + path, content, ct);
            text = await r.Content.ReadAsStringAsync(ct);
            code = (int)r.StatusCode;
            // These two throws sit inside the try, but only HttpRequestException is caught, so
            // they reach the caller unchanged. Other non-success codes are not rejected: their
            // body is still parsed, so a server error that returns JSON reaches the callers as
            // data.
            if (code == 404)
                throw new FriendlyException("O pagamento no programa ainda não está disponível.", "Pode continuar a usar o período de teste. Para ativar já, contacte a Lumetra: suporte@lumetra.example.", true);
            if (code == 429)
                throw new FriendlyException("Demasiadas tentativas seguidas.", "Espere um minuto e tente de novo.", true);
        }
        catch (HttpRequestException) { throw new FriendlyException("Sem ligação ao servidor da Lumetra.", "Confirme a ligação à internet deste PC e tente de novo.", true); }

        try
        {
            // JSON.parse("null") dá null sem exceção → o fallback cobre esse caso também.
            return JsonNode.Parse(text) ?? throw InvalidJson(code, text);
        }
        catch (JsonException) { throw InvalidJson(code, text); }
    }

    /// <summary>
    /// Builds the message for a body that is not JSON. It drops control characters and keeps at
    /// most 80 characters, so a long HTML error page shows only its start. An empty body leaves out
    /// the echo entirely.
    /// </summary>
    private static FriendlyException InvalidJson(int code, string t)
    {
        string t2 = new string((t ?? "").Where(ch => !char.IsControl(ch)).Take(80).ToArray());
        string where = t2.Length > 0 ? "O servidor devolveu: " + t2 + ". Tente de novo daqui a pouco. Se persistir: suporte@lumetra.example."
                                     : "Tente de novo daqui a pouco. Se persistir: suporte@lumetra.example.";
        return new FriendlyException("Resposta inválida do servidor da Lumetra (HTTP " + code + ").", where, true);
    }

    /// <summary>
    /// Reads any node as text: null gives "", a JSON string gives its content, and other values
    /// give their JSON text with quotes trimmed. For example, the number 12.5 gives "12.5".
    /// </summary>
    private static string S(JsonNode? n) => n is null ? ""
        : n is JsonValue v && v.TryGetValue<string>(out var s) ? s : n.ToJsonString().Trim('"');

    /// <summary>Planos vendáveis + métodos + defaults do comprador (NIF/nome/email passados do programa).</summary>
    public async Task<PayOptions> OptionsAsync(CancellationToken ct = default)
    {
        var j = await Post("options", new { program, device_id = deviceId }, ct);
        // Only a literal true continues; a missing or false ok throws with the server's own
        // message.
        if (j["ok"]?.GetValue<bool>() != true)
            throw new FriendlyException(S(j["message"]), "Contacte a Lumetra: suporte@lumetra.example.", false);
        // A missing plans array gives an empty list. total, net and vat become null unless they
        // are plain values, so VatOf can tell a missing field from an empty one.
        var plans = (j["plans"] as JsonArray ?? new JsonArray()).Select(p => new PayPlan(
            S(p?["id"]), S(p?["label"]), p?["months"]?.GetValue<int>() ?? 0,
            p?["total"] is JsonValue ? S(p["total"]) : null, p?["net"] is JsonValue ? S(p["net"]) : null,
            p?["vat"] is JsonValue ? S(p["vat"]) : null, p?["defined"]?.GetValue<bool>() ?? false)).ToList();
        // Plans whose id starts with "oferta" are removed before the caller ever sees them.
        plans = PayText.SellablePlans(plans);
        var methods = (j["methods"] as JsonArray ?? new JsonArray()).Select(m => new PayMethod(
            S(m?["id"]), S(m?["label"]), m?["needs_phone"]?.GetValue<bool>() ?? false, m?["available"]?.GetValue<bool>() ?? false)).ToList();
        // Reorders and filters the methods against the fixed allowed list, so ids the server adds
        // that are not on that list never reach the buyer.
        methods = PayText.AllowedMethods(methods);
        // Without a prefill object, nif, name and email all come back as "".
        var prefill = j["prefill"];
        return new PayOptions(
            j["enabled"]?.GetValue<bool>() ?? false, S(j["message"]),
            plans, methods, S(j["note"]),
            S(prefill?["nif"]), S(prefill?["name"]), S(prefill?["email"]),
            j["allow_nif_consumidor_final"]?.GetValue<bool>() ?? false);
    }

    /// <summary>Valida NIF (9 dígitos, consumidor final rejeitado), nome, email e telemóvel.</summary>
    public static string? ValidateCustomer(string nif, string name, string email, string method, string phone)
    {
        // Keeps only the digits, so "PT 123 456 789" is checked as "123456789".
        string n = new string(nif.Where(char.IsDigit).ToArray());
        if (n == "999999990")
            return "É obrigatório um NIF válido para a Fatura-Recibo. O NIF de consumidor final (999999990) não é aceite.";
        if (!ValidNif(n)) return "NIF inválido. Confirme os 9 dígitos do NIF para a fatura.";
        if (name.Trim().Length < 2) return "Indique o nome (ou denominação) para a fatura.";
        if (!System.Text.RegularExpressions.Regex.IsMatch(email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            return "Indique um email válido para receber a fatura.";
        // The phone is checked only for MB WAY. Its digits must be 9 followed by eight more, with
        // an optional 351 in front, so "+351 912 345 678" passes.
        if (method == "mbway" && !System.Text.RegularExpressions.Regex.IsMatch(
                new string(phone.Where(char.IsDigit).ToArray()), @"^(351)?9\d{8}$"))
            return "Indique o telemóvel do MB WAY (9 dígitos, começado por 9).";
        // null means every field passed. Otherwise the first failing check's message is returned.
        return null;
    }

    /// <summary>Algoritmo oficial do NIF português (módulo 11).</summary>
    public static bool ValidNif(string n)
    {
        if (n.Length != 9 || !n.All(char.IsDigit)) return false;
        // The first digit must be 1, 2, 3, 5, 6, 7, 8 or 9. A leading 4 is accepted only as 45.
        if (!"123568".Contains(n[0]) && !n.StartsWith("45") && !n.StartsWith("7") && !n.StartsWith("9")) return false;
        int soma = 0;
        // Weights run from 9 down to 2 over the first eight digits. For "123456789" the sum is
        // 9+16+21+24+25+24+21+16 = 156, and 156 % 11 = 2, so d = 9, which matches the last digit.
        for (int i = 0; i < 8; i++) soma += (n[i] - '0') * (9 - i);
        int d = 11 - (soma % 11);
        // A remainder of 0 or 1 gives 11 or 10, and both map to check digit 0.
        if (d >= 10) d = 0;
        return d == n[8] - '0';
    }

    /// <summary>
    /// When the reply is ok but has no status, the order counts as "pending".
    /// PendingPaymentStore.Save needs that status to keep the order.
    /// </summary>
    private static PayOrder Order(JsonNode j) => new(
        Ok: j["ok"]?.GetValue<bool>() == true, Message: S(j["message"]),
        OrderId: S(j["order_id"]),
        Status: S(j["status"]) is { Length: > 0 } st ? st : (j["ok"]?.GetValue<bool>() == true ? "pending" : ""),
        Method: S(j["method"]), Amount: S(j["amount"]),
        Entity: S(j["multibanco"]?["entity"]), Reference: S(j["multibanco"]?["reference"]),
        Expiry: S(j["multibanco"]?["expiry_date"]), PaymentUrl: S(j["ccard"]?["payment_url"]),
        ValidUntil: S(j["valid_until"]));

    /// <summary>Cria o pedido de pagamento pelo método escolhido.</summary>
    public async Task<PayOrder> StartAsync(string plan, string method, string nif, string name,
        string email, string phone = "", string address = "", CancellationToken ct = default)
        => Order(await Post("start", new { program, device_id = deviceId, plan, method, nif, name, email, phone, address }, ct));

    /// <summary>Consulta o estado do pedido.</summary>
    public async Task<PayOrder> StatusAsync(string orderId, CancellationToken ct = default)
        => Order(await Post("status", new { program, device_id = deviceId, order_id = orderId }, ct));
}

/// <summary>Utilitários de apresentação/validação do fluxo de pagamento do programa.</summary>
public static class PayText
{
    /// <summary>
    /// Unknown ids keep the fallback, which is the server's own label in AllowedMethods.
    /// </summary>
    public static string MethodLabel(string id, string fallback = "") => id switch
    {
        "mbway" => "MB WAY",
        "multibanco" => "Multibanco",
        "ccard" => "Cartão",
        _ => fallback
    };

    public static readonly string[] AllowedMethodIds = ["mbway", "multibanco", "ccard"];

    public static List<PayMethod> AllowedMethods(IEnumerable<PayMethod> methods)
    {
        var arr = methods.ToList();
        // The result follows the order of AllowedMethodIds, not the server's order. Only the first
        // method per id is kept, and absent ids are skipped.
        return AllowedMethodIds
            .Select(id => arr.FirstOrDefault(m => m.Id == id))
            .Where(m => m is not null).Cast<PayMethod>()
            .Select(m => m with { Label = MethodLabel(m.Id, m.Label) })
            .ToList();
    }

    public static List<PayPlan> SellablePlans(IEnumerable<PayPlan> plans)
        => plans.Where(p => !p.Id.StartsWith("oferta", StringComparison.OrdinalIgnoreCase)).ToList();

    static readonly System.Globalization.CultureInfo Pt = new("pt-PT");

    /// <summary>
    /// A comma is read as the decimal point, so "12,50" and "12.50" both give 12.50. Null or
    /// unparseable text gives null.
    /// </summary>
    public static decimal? Parse(string? v) => decimal.TryParse((v ?? "").Replace(',', '.'),
        System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>Montante com separador decimal vírgula e "€".</summary>
    public static string Eur(string? v) { var d = Parse(v); return d is null ? "—" : d.Value.ToString("0.00", Pt) + " €"; }

    /// <summary>IVA de um plano: o campo "vat" do servidor; se faltar, total − base.</summary>
    public static string VatOf(PayPlan p)
    {
        // A server vat value wins even if it disagrees with total minus net.
        if (!string.IsNullOrEmpty(p.Vat)) return Eur(p.Vat);
        var t = Parse(p.Total); var n = Parse(p.Net);
        // Without both total and net the VAT cannot be derived, so a dash is shown.
        if (t is null || n is null) return "—";
        // For example, total "123.00" and net "100.00" give "23,00 €" in pt-PT format.
        return (t.Value - n.Value).ToString("0.00", Pt) + " €";
    }

    /// <summary>yyyy-MM-dd (ou com hora) → dd/MM/yyyy.</summary>
    public static string Date(string? iso)
    {
        var s = (iso ?? "").Trim();
        // Only the first ten characters are parsed, so a timestamp with a time part works too.
        // Text that does not parse comes back trimmed but otherwise unchanged.
        return DateTime.TryParseExact(s.Length >= 10 ? s[..10] : s, "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,
            out var d) ? d.ToString("dd/MM/yyyy") : s;
    }
}

/// <summary>Lembrete do pagamento em curso: guarda o pedido enquanto está em estado "pending" e
/// apaga-o quando deixa de estar em curso.</summary>
public static class PendingPaymentStore
{
    public static string DefaultPath => System.IO.Path.Combine(Paths.DataDir, "pagamento_pendente.json");

    /// <summary>
    /// The lock only orders reads and writes within this process.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Guarda (não-vazio e de momento) ou apaga o pagamento pendente.</summary>
    public static void Save(PayOrder? o, string? path = null)
    {
        path ??= DefaultPath;
        // Any file error is swallowed, so a failed save simply loses the reminder without
        // interrupting payment.
        try
        {
            lock (Gate)
            {
                // An order that is null, not ok, no longer pending or without an id deletes the
                // file. Saving each status reply therefore clears the reminder once payment ends.
                if (o is null || !o.Ok || o.Status != "pending" || o.OrderId == "")
                {
                    if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                    return;
                }
                System.IO.File.WriteAllText(path, JsonSerializer.Serialize(o));
            }
        }
        catch { }
    }

    /// <summary>O pagamento pendente ainda válido, ou null.</summary>
    public static PayOrder? Load(string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            lock (Gate)
            {
                if (!System.IO.File.Exists(path)) return null;
                var o = JsonSerializer.Deserialize<PayOrder>(System.IO.File.ReadAllText(path));
                // The same rule is checked again on load, so a file that no longer describes a
                // pending order is ignored. A missing or corrupt file also gives null.
                return o is not null && o.Status == "pending" && o.OrderId != "" ? o : null;
            }
        }
        catch { return null; }
    }
}
