/*
 * Sends problem reports to a report endpoint as a multipart form and, when the network fails,
 * stores them on disk to resend later. BuildDiagnostics builds a redacted text summary of the
 * program, the machine, the engine settings, recent failed deliveries and log tails. SendAsync
 * fills in defaults and posts through Post, which builds the body with Form; on an
 * HttpRequestException or TaskCanceledException it calls Enqueue instead. FlushAsync later walks
 * the queued folders, drops those ReportQueuePolicy rejects, and reposts the rest. A folder is
 * deleted once the server accepts or refuses its report. MailtoUri builds an email fallback.
 */
using System.Text;
using System.Text.Json;

namespace JalreRel.Core;

/// <summary>
/// Report de erro v2: Program, Type, Message, device_id, app_version, installed_by (PESSOAL/EMPRESA),
/// installer_name, contact_email, diagnostics, os_version, client_ref, contact_name, source,
/// client_created_at, sent_by_version + anexos. Em caso de erro de rede guarda na fila local
/// (pasta reports) e reenvia mais tarde.
/// </summary>
public sealed class ReportService
{
    public const string Endpoint = "https://licencas.vendor.example/api/report";
    public const string Email = "suporte@vendor.example";

    /// <summary>
    /// The class never disposes this HttpClient, so the caller owns it.
    /// </summary>
    private readonly HttpClient http;
    private readonly string endpoint;
    public string QueueDir { get; }

    /// <summary>
    /// Without an endpoint, reports go to <see cref="Endpoint"/>, or to "report" under
    /// DC2C_LICENCE_BASE when that is set (<see cref="LicenceService.ServerUrl"/>).
    /// </summary>
    public ReportService(HttpClient http, string? endpoint = null, string? queueDir = null)
    {
        this.http = http;
        this.endpoint = endpoint ?? LicenceService.ServerUrl("report", Endpoint);
        // Each queued report becomes one subfolder here, named after its LocalId; QueuedCount and
        // FlushAsync both rely on that layout.
        QueueDir = queueDir ?? System.IO.Path.Combine(Paths.DataDir, "reports");
    }

    /// <summary>Diagnóstico automático (nunca inclui palavras-passe).</summary>
    public static string BuildDiagnostics(ConnectorEngine? e, string extra = "")
    {
        var b = new StringBuilder();
        b.AppendLine($"Programa: {Brand.Name} {Brand.Version}");
        b.AppendLine($"Windows: {Environment.OSVersion} · {(Environment.Is64BitOperatingSystem ? "64" : "32")} bits · PC {Environment.MachineName}");
        if (e != null)
        {
            b.AppendLine($"ID de licença: {e.Licence.MachineId} · {e.LicenceNow.Label}");
            b.AppendLine($"Perfil: {e.Profile?.Name ?? "(nenhum)"} ({e.Config.ProfileId}) · porta {e.Config.Port} · pasta {(e.Config.WatchInbox ? "ativa" : "desligada")}");
            // Settings whose key contains pass, token, secret, key or pwd (in any case) are left
            // out entirely, so "ApiKey" is omitted; the remaining values still go through
            // Redact.Text.
            foreach (var kv in e.Config.Settings.Where(kv => !System.Text.RegularExpressions.Regex.IsMatch(kv.Key, "(?i)pass|token|secret|key|pwd")))
                b.AppendLine($"  {kv.Key} = {Redact.Text(kv.Value)}");
            b.AppendLine($"Terminais: {e.Config.Terminals.Count} ({string.Join(", ", e.Config.Terminals.Select(t => t.Name + " v" + t.AppVersion))})");
            b.AppendLine($"Último teste ao programa: {e.LastErpTest}");
            b.AppendLine("Últimos envios com erro:");
            // Of the entries History.List(200) returns, at most the first 10 in Error state are
            // printed.
            foreach (var d in e.History.List(200).Where(d => d.State == DeliveryState.Error).Take(10))
                b.AppendLine($"  {d.ReceivedAt:dd/MM HH:mm} {d.Number} {d.Type}: {Redact.Text(d.Message)}");
            // History.List is called again for discarded documents, and that section is printed
            // only when at least one exists.
            var discarded = e.History.List(200).Where(d => d.State == DeliveryState.Discarded).Take(10).ToList();
            if (discarded.Count > 0)
            {
                b.AppendLine("Documentos descartados:");
                foreach (var d in discarded)
                    b.AppendLine($"  {(d.DiscardedAt ?? d.UpdatedAt):dd/MM HH:mm} {d.Number} {d.Type}: {Redact.Text(d.Message)}");
            }
        }
        b.AppendLine("Registo de arranque (últimas 30 linhas):");
        foreach (var l in Log.StartupTail(30)) b.AppendLine("  " + Redact.Text(l));
        b.AppendLine("Registo (últimas 40 linhas):");
        foreach (var l in Log.Tail(40)) b.AppendLine("  " + Redact.Text(l));
        // The extra text is appended only when it is non-empty, and it is redacted like every
        // other line.
        if (extra.Length > 0) b.AppendLine(Redact.Text(extra));
        return b.ToString();
    }

    private async Task<MultipartFormDataContent> Form(ReportRequest r, string machineId, CancellationToken ct)
    {
        // Diagnostics is redacted again here, so text the user edited after BuildDiagnostics is
        // also filtered. client_created_at uses the offset that DateTimeOffset derives from
        // CreatedAt's Kind: a Utc value gives +00:00, and Local or Unspecified values give the
        // machine's offset.
        var form = new MultipartFormDataContent
        {
            { new StringContent("jalrerel"), "program" },
            { new StringContent(r.Type), "type" },
            { new StringContent(r.Message), "message" },
            { new StringContent(machineId), "device_id" },
            { new StringContent(string.IsNullOrWhiteSpace(r.AppVersion) ? Brand.Version : r.AppVersion), "app_version" },
            { new StringContent(r.InstalledBy), "installed_by" },
            { new StringContent(r.InstallerName), "installer_name" },
            { new StringContent(r.Contact), "contact_email" },
            { new StringContent(Redact.Text(r.Diagnostics)), "diagnostics" },
            { new StringContent(Environment.OSVersion.ToString()), "os_version" },
            { new StringContent(r.LocalId), "client_ref" },
            { new StringContent(r.ContactName), "contact_name" },
            { new StringContent(r.Source), "source" },
            { new StringContent(new DateTimeOffset(r.CreatedAt).ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture)), "client_created_at" },
            { new StringContent(Brand.Version), "sent_by_version" },
        };
        int i = 0;
        // Take(3) runs before the size check, so an existing file over 5,000,000 bytes still uses
        // one of the three slots. Part names stay consecutive because i only grows on add: if the
        // second file is too large, the third is sent as attachment2.
        foreach (var f in r.Attachments.Where(File.Exists).Take(3))
        {
            var data = await File.ReadAllBytesAsync(f, ct);
            if (data.Length > 5_000_000) continue;
            var part = new ByteArrayContent(data);
            // Only the .png and .jpg extensions get an image type; anything else, including .jpeg,
            // is sent as application/octet-stream.
            part.Headers.ContentType = new(f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png"
                : f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ? "image/jpeg" : "application/octet-stream");
            form.Add(part, $"attachment{++i}", Path.GetFileName(f));
        }
        return form;
    }

    /// <summary>
    /// recusado marks a final refusal. Transient failures are thrown as HttpRequestException
    /// instead, so SendAsync queues the report and FlushAsync keeps its folder.
    /// </summary>
    private async Task<(bool ok, bool recusado, string numero, string mensagem)> Post(ReportRequest r, string machineId, CancellationToken ct)
    {
        using var form = await Form(r, machineId, ct);
        await form.LoadIntoBufferAsync();
        using var req = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = form };
        Core.Profiles.Api.EnsureUserAgent(http, req);
        using var resp = await http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        string numero = "", mensagem = ""; bool ok = false;
        try
        {
            using var j = JsonDocument.Parse(text);
            // ok is true only when the JSON root has "ok" set to the literal true; a value such as
            // 1 or "true" counts as not ok.
            ok = j.RootElement.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
            numero = j.RootElement.TryGetProperty("report_number", out var n) ? n.GetString() ?? "" : "";
            mensagem = j.RootElement.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
        }
        catch (JsonException) { if (resp.IsSuccessStatusCode) throw new HttpRequestException("resposta inválida"); }
        int status = (int)resp.StatusCode;
        // Server errors and 429 are retryable: a 503 whose body carries a message throws with that
        // message, and one without a message throws "HTTP 503".
        if (!ok && (status >= 500 || status == 429))
            throw new HttpRequestException(string.IsNullOrWhiteSpace(mensagem) ? $"HTTP {status}" : mensagem);
        if (!ok && status == 404)
            return (false, true, "", "O serviço de reports da FENVETO não está disponível neste momento (HTTP 404). Envie por email para " + Email + ".");
        // Every other non-ok answer counts as refused, such as a 400 or a 200 with "ok": false.
        // FlushAsync then deletes the report without retrying.
        return (ok, !ok, numero, mensagem);
    }

    /// <summary>Preenche campos por omissão a partir do contacto guardado e do programa.</summary>
    public static void FillDefaults(ReportRequest r, ContactInfo? contact = null)
    {
        // The stored contact is read from disk only when none is passed. Fields are filled only
        // when blank, so values the user entered always win.
        contact ??= ContactInfo.Load();
        if (string.IsNullOrWhiteSpace(r.AppVersion)) r.AppVersion = Brand.Version;
        if (string.IsNullOrWhiteSpace(r.Contact) && contact.HasEmail) r.Contact = contact.Email;
        if (string.IsNullOrWhiteSpace(r.ContactName) && contact.Name != "") r.ContactName = contact.Name;
        if (string.IsNullOrWhiteSpace(r.InstalledBy) && contact.InstalledBy != "") r.InstalledBy = contact.InstalledBy;
        if (string.IsNullOrWhiteSpace(r.Source)) r.Source = "manual";
    }

    /// <summary>Envia o report; se não houver ligação, põe na fila.</summary>
    public async Task<ReportResult> SendAsync(ReportRequest r, string machineId, CancellationToken ct = default)
    {
        // Checked before any network or queue work: "  erro  " trims to 4 characters and is
        // rejected.
        if (r.Message.Trim().Length < 10) return new ReportResult(false, "", "Escreva pelo menos 10 caracteres na descrição.");
        FillDefaults(r);
        try
        {
            // Refusal and other non-ok results are not told apart here; both return a failed
            // result carrying the server message or a default.
            var (ok, _, numero, mensagem) = await Post(r, machineId, ct);
            if (ok) { Log.Write("ok", "Report enviado: " + numero); return new ReportResult(true, numero, mensagem.Length > 0 ? mensagem : "Obrigado! A FENVETO recebeu o seu report."); }
            return new ReportResult(false, "", mensagem.Length > 0 ? mensagem : "O pedido foi recusado.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Enqueue(r);
            // The "Q-" prefix marks a local queue reference rather than a server report number.
            return new ReportResult(false, "Q-" + r.LocalId.ToUpperInvariant(),
                "Sem ligação à FENVETO: o report ficou guardado neste PC e é enviado sozinho assim que houver internet.");
        }
    }

    /// <summary>
    /// Mutates r: existing attachments are copied into the report's folder, and Attachments is
    /// replaced by those copies, so the queued report no longer needs the original files. Missing
    /// files are dropped, and two attachments with the same file name end up as one copy.
    /// </summary>
    public void Enqueue(ReportRequest r)
    {
        var dir = System.IO.Path.Combine(QueueDir, r.LocalId);
        Directory.CreateDirectory(dir);
        var copied = new List<string>();
        foreach (var f in r.Attachments.Where(File.Exists))
        {
            var dst = System.IO.Path.Combine(dir, Path.GetFileName(f));
            // Skips the copy when the attachment already lives in this folder, because File.Copy
            // onto itself would fail.
            if (Path.GetFullPath(f) != Path.GetFullPath(dst)) File.Copy(f, dst, true);
            copied.Add(dst);
        }
        r.Attachments = copied;
        // Queuing the same LocalId again reuses the folder and overwrites report.json.
        File.WriteAllText(System.IO.Path.Combine(dir, "report.json"), JsonSerializer.Serialize(r));
    }

    /// <summary>
    /// Counts every subfolder, including ones whose report.json is missing or unreadable.
    /// </summary>
    public int QueuedCount => Directory.Exists(QueueDir) ? Directory.GetDirectories(QueueDir).Length : 0;

    /// <summary>Tenta enviar reports pendentes. Devolve quantos foram enviados com sucesso.</summary>
    public async Task<int> FlushAsync(CancellationToken ct = default, string? machineId = null)
    {
        if (!Directory.Exists(QueueDir)) return 0;
        int sent = 0;
        foreach (var dir in Directory.GetDirectories(QueueDir))
        {
            try
            {
                var json = System.IO.Path.Combine(dir, "report.json");
                // A missing or malformed report.json throws, and the catch below leaves the folder
                // in place.
                var r = JsonSerializer.Deserialize<ReportRequest>(File.ReadAllText(json));
                if (r == null) continue;
                // A non-null reason, worked out from the current local time and program version,
                // means the report is deleted unsent and only logged.
                var discard = ReportQueuePolicy.DiscardReason(r, DateTime.Now, Brand.Version);
                if (discard != null)
                {
                    Directory.Delete(dir, true);
                    Log.Write("info", $"Report em fila {r.LocalId} de {r.CreatedAt:dd/MM HH:mm} não foi enviado: {discard}.");
                    continue;
                }
                // Only the contact fields are refreshed for queued reports, from the contact
                // stored at flush time.
                var contact = ContactInfo.Load();
                if (string.IsNullOrWhiteSpace(r.Contact) && contact.HasEmail) r.Contact = contact.Email;
                if (string.IsNullOrWhiteSpace(r.ContactName) && contact.Name != "") r.ContactName = contact.Name;
                var (ok, recusado, numero, _) = await Post(r, machineId ?? LicenceService.ComputeMachineId(), ct);
                // A transient failure throws inside Post, so the folder is only removed after a
                // definite answer from the server.
                if (ok || recusado) Directory.Delete(dir, true); // enviado ou recusado: não repetimos
                if (ok) { sent++; Log.Write("ok", "Report em fila enviado: " + numero); }
            }
            catch { /* fica na fila para a próxima vez */ }
        }
        return sent;
    }

    /// <summary>Link mailto de recurso (o programa recomenda criar report; recurso por email).</summary>
    public static string MailtoUri(ReportRequest r)
    {
        // The installer label and name are added only when InstalledBy is non-empty, and the name
        // only when it is also non-empty.
        var subject = $"DC2 Inventory Connector · {r.Type}" + (r.InstalledBy != "" ? " · " + ReportRequest.InstalledByLabel(r.InstalledBy) + (r.InstallerName != "" ? " " + r.InstallerName : "") : "");
        var body = r.Message + "\n\n---\n" + Redact.Text(r.Diagnostics);
        // The body is cut to its first 1800 characters before escaping, so a 5000-character body
        // sends 1800 characters, each of which may then expand to several escaped ones.
        return $"mailto:{Email}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body.Length > 1800 ? body[..1800] : body)}";
    }
}
