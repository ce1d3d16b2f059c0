/*
 * Decides whether this PC may run the program, from a small JSON state file and an occasional GET
 * to the licence endpoint. CheckAsync asks the server, copies its answer into the stored state and
 * then calls Evaluate. Evaluate needs no network: it stamps the clock into the state and turns the
 * state into a LicenceStatus. The state file is the only thing the two methods share, so a caller
 * can use Evaluate alone at start-up and call CheckAsync whenever it is online.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace JalreRel.Core;

/// <summary>
/// Licença / teste por PC. O controlo da licença faz-se com um pedido GET ao endpoint de
/// licenças, que devolve um estado. A resposta (<c>program=jalrerel</c>) traz
/// "valid", "status", "expires", "message" e, opcionalmente, "trial_ends" (AAAA-MM-DD).
///   status suspensa/bloqueada → o acesso é recusado.
///
/// Sem confirmação válida:
///   1) TESTE — <see cref="TrialDays"/> dias a contar da primeira execução (ou até à data
///      devolvida em trial_ends).
///   2) Teste terminado → bloqueado.
/// Sem rede: mantém a última confirmação do servidor durante <see cref="GraceDays"/> dias.
/// </summary>
public sealed record LicenceStatus(string State, string Label, int TrialDaysLeft, string Message, string Expires)
{
    /// <summary>O programa pode ser usado (qualquer estado exceto bloqueada).</summary>
    public bool AllowsUse => State != "bloqueada";

    /// <summary>
    /// True only for the trial state; an active licence and a blocked one both give false.
    /// </summary>
    public bool Trial => State == "teste";
}

/// <summary>
/// Keeps nothing in memory besides its settings; every call loads the state file again.
/// </summary>
public sealed class LicenceService
{
    public const string Program = "jalrerel";
    public const int TrialDays = 30;
    public const int GraceDays = 7;

    private readonly string path;
    private readonly HttpClient http;
    private readonly string endpoint;

    public string MachineId { get; }

    /// <summary>
    /// Each argument can be replaced, to point at another file, endpoint or a fixed machine ID;
    /// without a client, one is built with a 10-second timeout. Without an endpoint, the check
    /// goes to <see cref="ServerUrl"/>("check", the fixed address).
    /// </summary>
    public LicenceService(HttpClient? http = null, string? path = null, string? endpoint = null, string? machineId = null)
    {
        this.path = path ?? Paths.Licence;
        this.http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        this.endpoint = endpoint ?? ServerUrl("check", "https://licencas.fenveto.example/api/check");
        MachineId = machineId ?? ComputeMachineId();
    }

    /// <summary>
    /// Endereço no servidor de licenças (verificação e reports). Uma variável de ambiente
    /// DC2C_LICENCE_BASE não vazia substitui o endereço fixo pela base indicada (terminada em "/",
    /// p.ex. https://127.0.0.1:9443/licencas/api/) seguida de path.
    /// </summary>
    public static string ServerUrl(string path, string fixedUrl) =>
        Environment.GetEnvironmentVariable("DC2C_LICENCE_BASE") is { Length: > 0 } ovr ? ovr + path : fixedUrl;

    /// <summary>
    /// Identificador estável desta máquina: "PC-" seguido de 16 carateres hexadecimais do
    /// SHA-256 do MachineGuid do registo (ou do nome da máquina, se não houver).
    /// </summary>
    public static string ComputeMachineId()
    {
        // The machine name is kept when the registry value is missing, is not a string, or reading
        // it throws.
        var raw = Environment.MachineName;
        if (System.OperatingSystem.IsWindows())
            try
            {
                raw = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Cryptography", "MachineGuid", null) as string ?? raw;
            }
            catch { }

        // The text is prefixed before hashing and only the first 16 upper-case hex characters (8
        // of the 32 hash bytes) are kept, so the ID is always 19 characters and is the same for
        // the same input.
        return "PC-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("dc2c:" + raw)))[..16];
    }

    private LicenceState Load()
    {
        // A missing, unreadable or malformed file, or a JSON null, all yield a fresh state, which
        // Evaluate then treats as a first run.
        try { return JsonSerializer.Deserialize<LicenceState>(File.ReadAllText(path)) ?? new LicenceState(); }
        catch { return new LicenceState(); }
    }

    private void Save(LicenceState s)
    {
        // Write errors are ignored, and the caller carries on with the state it has in memory.
        try { File.WriteAllText(path, JsonSerializer.Serialize(s)); } catch { }
    }

    /// <summary>Estado local — sem rede. Usado no arranque e para decidir se o acesso é permitido.</summary>
    public LicenceStatus Evaluate(long? nowMs = null)
    {
        var s = Load();
        // Now is never earlier than the last time already recorded, so moving the system clock
        // back does not give the trial or the grace window extra days.
        var now = Math.Max(nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), s.LastSeen);
        s.LastSeen = now;
        // The first evaluation ever fixes the start of the trial; later calls leave it alone.
        if (s.FirstRun == 0) s.FirstRun = now;
        Save(s);

        // Último estado conhecido do servidor prevalece sobre tudo.
        switch (s.ServerStatus)
        {
            // A suspended or blocked status from the last server reply wins over a valid grace
            // window and over any trial days left; the server's message is used when it sent one.
            case "suspensa":
            case "bloqueada":
                return new LicenceStatus("bloqueada", "Licença suspensa",
                    0, s.Message.Length > 0 ? s.Message : "A licença deste PC está suspensa. Contacte a FENVETO: i@fenveto.example.", s.Expires);
        }

        // The grace window lasts 7 × 86,400,000 ms after the last valid reply. For example, if
        // that reply came 8 days ago, this branch is skipped and the trial rules decide.
        if (s.LastValid && now - s.LastOk <= GraceDays * 86400000L)
        {
            // An expiry date counts through its whole local day (exp plus one day). An empty
            // Expires means no end, and an unparsable one falls through to the trial rules.
            if (s.Expires == "" || (DateTime.TryParse(s.Expires, out var exp) && exp.AddDays(1) > DateTimeOffset.FromUnixTimeMilliseconds(now).LocalDateTime))
                return new LicenceStatus("ativa", s.Expires.Length > 0 ? $"Ativa até {DateTime.Parse(s.Expires):dd/MM/yyyy}" : "Ativa", 0, "", s.Expires);
        }

        // By default the trial ends 30 days after FirstRun. A parsable trial_ends replaces this
        // with the local midnight at the end of that day, which can lengthen or shorten the trial.
        var trialEnd = s.FirstRun + TrialDays * 86400000L;
        // Preferido: data que o servidor devolveu em trial_ends.
        if (DateTime.TryParse(s.TrialEnds, out var te))
            trialEnd = new DateTimeOffset(te.Date.AddDays(1)).ToUnixTimeMilliseconds();
        // Days left are rounded up: 29.2 days remaining shows 30, half a day shows 1, and zero or
        // less falls through to the blocked result.
        var left = (int)Math.Ceiling((trialEnd - now) / 86400000.0);
        if (left > 0)
        {
            var state = "teste";
            return new LicenceStatus(state, $"Teste: faltam {left} dia{(left == 1 ? "" : "s")}",
                left, "", "");
        }

        // Teste terminado: bloqueado.
        return new LicenceStatus("bloqueada", "Teste terminado",
            0, $"O período de teste de {TrialDays} dias terminou. Para continuar, peça a ativação à FENVETO (i@fenveto.example) indicando o ID deste PC: {MachineId}. Os documentos recebidos continuam guardados.", "");
    }

    /// <summary>Consulta o servidor. Em caso de falha de rede mantém o estado anterior.</summary>
    public async Task<LicenceStatus> CheckAsync(string version, CancellationToken ct = default)
    {
        var s = Load();
        try
        {
            // The program name is a constant and is sent unescaped; the ID, version and machine
            // name are escaped for the query string.
            var url = $"{endpoint}?program={Program}&device_id={Uri.EscapeDataString(MachineId)}&version={Uri.EscapeDataString(version)}&device_name={Uri.EscapeDataString(Environment.MachineName)}";
            using var doc = JsonDocument.Parse(await http.GetStringAsync(url, ct));
            var r = doc.RootElement;

            // Missing keys and values that are not JSON strings read as empty text.
            string Str(string k) => r.TryGetProperty(k, out var x) && x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "";

            // Only the JSON literal true counts as valid; the string "true" or a number does not.
            s.LastValid = r.TryGetProperty("valid", out var v) && v.ValueKind == JsonValueKind.True;
            s.Expires = Str("expires");
            s.Message = Str("message");
            // Lower-cased so that the comparison in Evaluate matches any casing of the suspended
            // or blocked status.
            s.ServerStatus = Str("status").ToLowerInvariant();
            s.TrialEnds = Str("trial_ends");
            // LastOk moves only on a valid reply. An invalid reply clears LastValid, which ends
            // the grace window at once.
            if (s.LastValid) s.LastOk = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Save(s);
        }
        catch { }
        // Network errors, timeouts, cancellation and malformed JSON are all swallowed and leave
        // the file untouched, so the result is then the local evaluation of the previous server
        // answer.
        return Evaluate();
    }
}
