/*
 * Wraps the connector's local admin HTTPS interface with one cached HttpClient that is built on
 * first use from the configured port and the admin token file. Every call returns null, default or
 * an empty string on failure and puts the message in LastError, which is never cleared on success.
 * After most exceptions the client is dropped, so the next call rereads the config and the token.
 * Two static helpers run outside HTTP: one reads the Windows service state through sc.exe, the
 * other relaunches this executable as the service helper.
 */
using JalreRel.Core;
using JalreRel.Core.Profiles;

using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

using WinForms = global::System.Windows.Forms.Application;

namespace JalreRel.App {
  public sealed class AdminClient {
    /// <summary>
    /// The serializer options are shared with Dc2Document, so request and response bodies use the
    /// same JSON naming as the core types.
    /// </summary>
    public static readonly JsonSerializerOptions J = Dc2Document.Json;
    HttpClient? http;
    public string LastError { get; private set; } = "";
    /// <summary>
    /// The port and the token are read only here, when the client is built. A later change to
    /// either takes effect only after Reset. A token that is missing or unreadable sets LastError
    /// but still builds the client.
    /// </summary>
    HttpClient Http() {
      if (http != null) return http;
      var c = ConnectorConfig.Load(Paths.Config);
      Paths.TryReadAdminToken(out var t, out var a);
      if (a == TokenAccess.Denied) LastError = "sem permissão para admin.token";
      else if (a == TokenAccess.Missing) LastError = "admin.token em falta";
      http = new HttpClient(new HttpClientHandler {                       // endpoint SEMPRE loopback: TLS tem de ser dispensado
        ServerCertificateCustomValidationCallback = (req, _, _, _) => req.RequestUri?.IsLoopback == true }) { // (CA pessoal sem revogação)
        // The trailing slash in "/admin/" matters: a relative path such as "status" resolves to
        // /admin/status. Without the slash, "admin" would be replaced and the request would go to
        // /status.
        BaseAddress = new Uri($"https://127.0.0.1:{c.Port}/admin/"), Timeout = TimeSpan.FromSeconds(60) };
      http.DefaultRequestHeaders.Add("X-Admin-Token", t);
      return http;
    }
    public void Reset() { http?.Dispose(); http = null; }               // força novo cliente após mudar porta
    public async Task<JsonNode?> Get(string path) {
      // A non-success status gives null and a message such as "HTTP 404". Only 403 also drops the
      // client, so that the token file is read again on the next call.
      try { var r = await Http().GetAsync(path); if (!r.IsSuccessStatusCode) { LastError = $"HTTP {(int)r.StatusCode}"; if (r.StatusCode == System.Net.HttpStatusCode.Forbidden) Reset(); return null; }
            return JsonNode.Parse(await r.Content.ReadAsStringAsync()); } catch (Exception ex) { LastError = ex.Message; Reset(); return null; }
    }
    public async Task<T?> Get<T>(string path) {
      // GetFromJsonAsync throws on a non-success status, so HTTP errors reach LastError as the
      // exception text and also reset the client.
      try { return await Http().GetFromJsonAsync<T>(path, J); } catch (Exception ex) { LastError = ex.Message; Reset(); return default; }
    }
    public async Task<string> GetText(string path) {
      // Failures return "" and keep the client, so an empty result means either an empty body or a
      // failure.
      try { return await Http().GetStringAsync(path); } catch (Exception ex) { LastError = ex.Message; return ""; }
    }
    public async Task<JsonNode?> Post(string path, object? body = null) {
      try {
        // A null body sends a POST with no content. Any other body is serialized with J.
        var r = body == null ? await Http().PostAsync(path, null) : await Http().PostAsJsonAsync(path, body, J);
        var s = await r.Content.ReadAsStringAsync();
        // The response body is appended, for example "HTTP 400" followed by the server's text. The
        // client is kept here.
        if (!r.IsSuccessStatusCode) { LastError = $"HTTP {(int)r.StatusCode} {s}"; return null; }
        // An empty success body becomes an empty JsonObject, so null always means failure and
        // never an empty reply.
        return string.IsNullOrWhiteSpace(s) ? new JsonObject() : JsonNode.Parse(s);
      } catch (Exception ex) { LastError = ex.Message; Reset(); return null; }
    }
    // ---- alto nível ----
    public Task<JsonNode?> Status() => Get("status");
    public Task<ConnectorConfig?> Config() => Get<ConnectorConfig>("config");
    public Task<JsonNode?> SaveConfig(ConnectorConfig c) => Post("config", c);
    public Task<JsonNode?> SetSecret(string key, string value) => Post("secret", new { key, value });
    /// <summary>
    /// The result is true only when the reply holds "set": true. A failed request, a missing field
    /// or a null field all give false.
    /// </summary>
    public async Task<bool> SecretSet(string key) { var v = await Get("secret-set?key=" + Uri.EscapeDataString(key)); return v?["set"]?.GetValue<bool>() == true; }
    public Task<TestResult?> Test() => PostT<TestResult>("test");
    public Task<List<Delivery>?> History(int limit = 500) => Get<List<Delivery>>($"history?limit={limit}");
    public Task<List<DiagCheck>?> Diag() => Get<List<DiagCheck>>("diag");
    public Task<List<string>?> LogTail(int n = 200) => Get<List<string>>($"log?n={n}");
    public Task<string> Preview(string type) => GetText("preview?type=" + type);
    public async Task<byte[]?> Download(string path) {
      // Returns the raw bytes. A non-success status gives null without dropping the client.
      try { var r = await Http().GetAsync(path); if (!r.IsSuccessStatusCode) { LastError = $"HTTP {(int)r.StatusCode}"; return null; } return await r.Content.ReadAsByteArrayAsync(); }
      catch (Exception ex) { LastError = ex.Message; Reset(); return null; }
    }
    public Task<string> ReportDiagnostics() => GetText("report-diagnostics");
    async Task<T?> PostT<T>(string path) {
      // EnsureSuccessStatusCode turns an error status into an exception, so LastError gets its
      // message. The client is not reset.
      try { var r = await Http().PostAsync(path, null); r.EnsureSuccessStatusCode(); return await r.Content.ReadFromJsonAsync<T>(J); }
      catch (Exception ex) { LastError = ex.Message; return default; }
    }

    /// <summary>
    /// Runs "sc query" on the service and passes stdout and stderr together to
    /// ServiceQuery.Describe. Any exception gives "desconhecido".
    /// </summary>
    public static string ServiceState() {
      try {
        var si = new ProcessStartInfo("sc.exe", "query " + ServiceRecovery.ServiceName) {
          RedirectStandardOutput = true, RedirectStandardError = true,
          UseShellExecute = false, CreateNoWindow = true,
          StandardOutputEncoding = ServiceQuery.ConsoleEncoding(),
          StandardErrorEncoding = ServiceQuery.ConsoleEncoding() };
        using var p = Process.Start(si)!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        // Both streams have already been read to the end here. The wait only bounds the final
        // exit, at 5 seconds.
        p.WaitForExit(5000);
        return ServiceQuery.Describe(output);
      } catch { return "desconhecido"; }
    }
    /// <summary>
    /// Runs the blocking launch on the thread pool, so the UI thread is not held for the helper's
    /// wait of up to 3 minutes.
    /// </summary>
    public static Task<bool> StartServiceAsync(bool restart = false) => Task.Run(() => StartService(restart));
    // Relança o próprio executável como auxiliar de serviço, com os argumentos de
    // ServiceProcessPolicy.HelperArguments, pedindo elevação quando ainda não é administrador.
    // `restart` pede reparação em vez de arranque simples. Espera até 3 minutos pelo auxiliar.
    public static bool StartService(bool restart = false) {
      try {
        var exe = WinForms.ExecutablePath;
        var args = ServiceProcessPolicy.HelperArguments(restart);
        Log.Ui($"A pedir {(restart ? "reparação" : "arranque")} do serviço no auxiliar «{args}». "
             + "A janela permanece aberta.");
        var si = new ProcessStartInfo {
          FileName = exe, Arguments = args,
          UseShellExecute = true, // necessário para pedir o Verb "runas"; argv[1] tem de ser o contrato do auxiliar.
          WorkingDirectory = Path.GetDirectoryName(exe) ?? Environment.CurrentDirectory };
        if (!ServiceEnsure.IsAdmin()) si.Verb = "runas"; // elevado: já corre com o privilégio certo.
        using var proc = Process.Start(si);
        if (proc == null) { Log.Ui("Não foi possível iniciar o auxiliar de serviço."); return false; }
        // If the wait times out, HasExited is false, so the result is false and the log says
        // "ainda a correr". The helper process keeps running.
        proc.WaitForExit(180_000);
        var finished = proc.HasExited && proc.ExitCode == 0;
        Log.Ui(finished
          ? "Auxiliar de serviço terminou com sucesso. A interface continua aberta."
          : "Auxiliar de serviço terminou com código "
            + (proc.HasExited ? proc.ExitCode.ToString() : "ainda a correr")
            + ". A interface continua aberta.");
        return finished;
      } catch (System.ComponentModel.Win32Exception) {
        Log.Ui("Autorização de administrador recusada. A interface continua aberta.");
        return false;
      } catch (Exception ex) {
        Log.Ui("Falha a iniciar o auxiliar de serviço (a janela permanece): " + ex.Message);
        return false;
      }
    }
  }
}
