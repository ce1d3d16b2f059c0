/*
 * Receives stock documents from paired terminals or from JSON files dropped in a watched folder,
 * records them in the history store, and delivers them to the chosen invoicing profile from one
 * background loop. Receive, Resend and SaveConfig, plus the folder watcher, release a shared
 * semaphore that wakes Loop. Loop scans the inbox and then calls DeliverOne for each pending id
 * that is not waiting on a retry time kept in nextTry. Inventory counts are held as contributions
 * and sent only once the session is finalized. Start must run once, after construction: it settles
 * the port, requeues interrupted deliveries, then starts the worker and the licence, update and
 * catalogue loops.
 */
using JalreRel.Core;
using JalreRel.Core.Profiles;

namespace JalreRel.Core;

/// <summary>
/// The brain of the Connector. One process, no matter whether it is the
/// tray app or the Windows service: it owns the configuration, the
/// document history, the queue and the ERP profile.
/// </summary>
public sealed class ConnectorEngine : IDisposable
{
    /// <summary>
    /// Sent with each licence and update check and written in the startup log line.
    /// </summary>
    public const string Version = "1.1.18";
    public DateTime StartedAt { get; } = DateTime.Now;
    public ConnectorConfig Config { get; private set; }
    private readonly string configPath;

    public HistoryStore History { get; }
    public ISecretStore Secrets { get; }
    public PairingService Pairing { get; }
    public LicenceService Licence { get; }
    public ReportService Reports { get; }
    public HttpClient Http { get; }
    public LicenceStatus LicenceNow { get; private set; }
    /// <summary>
    /// Null until TestAsync has run at least once.
    /// </summary>
    public bool? LastErpOk { get; private set; }
    public string LastErpTest { get; private set; } = "";
    public string TlsStatus { get; set; } = "";
    public UpdateInfo? Update { get; private set; }
    /// <summary>Atualização do Connector.</summary>
    public AppUpdateInfo? AppUpdate => AppUpdateCache.Current;

    /// <summary>
    /// Starts at zero, so the worker sleeps until something releases it or its 30-second wait times
    /// out.
    /// </summary>
    private readonly SemaphoreSlim signal = new SemaphoreSlim(0);
    private readonly CancellationTokenSource cts = new CancellationTokenSource();
    /// <summary>
    /// Earliest time each id may be retried after a transient failure. The worker and API calls
    /// both touch it, so every access takes a lock on it.
    /// </summary>
    private readonly Dictionary<string, DateTime> nextTry = new Dictionary<string, DateTime>();
    private FileSystemWatcher? watcher;
    private Task? worker;
    private LanDiscovery? discovery;

    public ConnectorEngine(
        ISecretStore? secrets = null,
        string? configPath = null,
        HttpClient? http = null,
        LicenceService? licence = null)
    {
        // Without a path, the standard config location is used, and every later save and reload
        // writes to the same file.
        this.configPath = configPath ?? Paths.Config;
        Config = ConnectorConfig.Load(this.configPath);
        Secrets = secrets ?? SecretStores.Default();
        History = new HistoryStore();
        Pairing = new PairingService(Secrets);
        if (http != null)
        {
            Http = http;
        }
        else
        {
            // Used only when no client is injected: connections time out after 15 seconds and
            // whole requests after 45.
            var handler = new SocketsHttpHandler
            {
                Expect100ContinueTimeout = TimeSpan.Zero,
                ConnectTimeout = TimeSpan.FromSeconds(15),
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2)
            };
            Http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(45) };
            // Expect: 100-continue is turned off, so request bodies go out at once instead of
            // waiting for the server to answer first.
            Http.DefaultRequestHeaders.ExpectContinue = false;
            Api.EnsureUserAgent(Http);
        }
        Licence = licence ?? new LicenceService(null, null, LicenceService.ServerUrl("check", "https://licencas.orbisoft.example/api/check"), null);
        Reports = new ReportService(Http, LicenceService.ServerUrl("report", "https://licencas.orbisoft.example/api/report"));
        LicenceNow = Licence.Evaluate();
        // The admin token is created only on the first run and kept afterwards. Its file is
        // protected before being read, and Trim drops any trailing newline from manual edits.
        if (!File.Exists(Paths.AdminToken))
            File.WriteAllText(Paths.AdminToken, PairingService.NewToken());
        Paths.ProtectAdminToken();
        AdminToken = File.ReadAllText(Paths.AdminToken).Trim();
    }

    public string AdminToken { get; }

    public ErpProfile? Profile => ProfileCatalog.Get(Config.ProfileId);

    /// <summary>
    /// When no profile is chosen, GenericFileProfile stands in. DeliverOne and TestAsync stop
    /// before that happens, so the fallback only serves other callers. A demo context (previews of
    /// sample documents) is a dry run too.
    /// </summary>
    public ProfileContext Context(bool dryRun = false, bool demo = false) => new ProfileContext
    {
        Config = Config,
        Secrets = Secrets,
        Http = Http,
        Profile = Profile ?? new GenericFileProfile(),
        DryRun = dryRun || demo
    };

    /// <summary>
    /// The config is written to disk before it replaces the live one. The watcher is then rebuilt
    /// for the new inbox, and the worker is woken so changes such as AutoDeliver or the profile act
    /// at once.
    /// </summary>
    public void SaveConfig(ConnectorConfig c)
    {
        c.Save(configPath);
        Config = c;
        SetupWatcher();
        signal.Release();
    }

    /// <summary>
    /// Unlike SaveConfig, this does not wake the worker, so reloaded settings apply on its next
    /// pass, at most 30 seconds later.
    /// </summary>
    public void ReloadConfig()
    {
        Config = ConnectorConfig.Load(configPath);
        SetupWatcher();
    }

    public void MarkHttpStarted() => httpStarted = true;
    private bool httpStarted;

    /// <summary>Porta que realmente vamos atar agora, se a preferida estiver ocupada. Chamar antes do HTTP subir.</summary>
    public int EnsureBindPort()
    {
        // Once Kestrel has bound, the port can no longer change, so the stored value is returned
        // without probing.
        if (httpStarted) return Config.Port;
        // If Config.Port is 5000 and PortPicker returns 5001, the config is changed to 5001 and
        // saved, so the firewall rule, QR and discovery all use 5001.
        var chosen = PortPicker.Pick(Config.Port);
        if (chosen != Config.Port)
        {
            Log.Write("aviso", $"A porta {Config.Port} estava ocupada. Passei a usar a {chosen}. O QR e a descoberta anunciam esta porta.");
            Config.Port = chosen;
            Config.Save(configPath);
        }
        return Config.Port;
    }

    // ---------------- lifecycle ----------------

    public void Start()
    {
        // Porta antes de tudo: regra de firewall e worker usam a porta final.
        EnsureBindPort();

        // Abre a porta no Windows mesmo a correr sem privilégios (best-effort).
        LanFirewall.Ensure(Config.Port);

        // A discovery failure is only logged, so the engine keeps running and terminals can still
        // pair by QR or address.
        try
        {
            // The offer is built by a lambda each time, so a port or PC name changed later is
            // announced without recreating the discovery.
            discovery = new LanDiscovery(() => new LanDiscovery.Offer(
                Config.Port, Config.PcName, Pairing.Fingerprint, PairingService.LocalAddresses()));
        }
        catch (Exception ex) { Log.Write("aviso", "Descoberta UDP: " + ex.Message); }
        // Must run before the worker starts, so documents left "delivering" by a crash are queued
        // again and not skipped.
        RequeueStaleDeliveries();
        worker = Task.Run(() => Loop(cts.Token));
        SetupWatcher();
        AppUpdateCache.LoadFromDisk();
        CatalogService.LoadFromDisk();
        // Licença a cada 5 minutos; envia também os reports pendentes.
        _ = Task.Run(async () =>
        {
            // LicenceNow is replaced on every pass, and DeliverOne reads it to decide whether
            // delivery is allowed.
            while (!cts.IsCancellationRequested)
            {
                LicenceNow = await Licence.CheckAsync(Version, cts.Token);
                await Reports.FlushAsync(cts.Token);
                // Task.Delay throws when cancelled; the empty catch lets the while condition end
                // the loop.
                try { await Task.Delay(TimeSpan.FromMinutes(5), cts.Token); } catch { }
            }
        });
        // Verifica atualizações periodicamente.
        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                await CheckUpdatesAsync(false, cts.Token);
                try { await Task.Delay(UpdateChecker.Interval, cts.Token); } catch { }
            }
        });
        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // Failures are logged and retried on the next 30-minute pass, so one failed
                    // sync never stops the loop.
                    await CatalogService.RefreshAsync(this, cts.Token);
                }
                catch (Exception ex) { Log.Write("aviso", "Sincronização do catálogo: " + ex.Message); }
                try { await Task.Delay(TimeSpan.FromMinutes(30), cts.Token); } catch { }
            }
        });
        Log.Write("info", $"Connector {Version} iniciado. Porta {Config.Port}. Perfil: {Profile?.Name ?? "(por escolher)"}");
    }

    public async Task CheckUpdatesAsync(bool force, CancellationToken ct = default)
    {
        // force lets a manual check run even when automatic update checks are turned off in the
        // config.
        if (!force && !Config.CheckUpdates) return;
        Update = await UpdateChecker.CheckAsync(Http, Version, ct);
        await AppUpdateCache.RefreshAsync(Http, ct);
    }

    // ---------------- receiving ----------------

    /// <summary>Results: (savedNow, delivery). Idempotent on Id.</summary>
    public (bool saved, Delivery delivery) Receive(Dc2Document doc, string source)
    {
        // Documents without an Id get a new Guid, so such a document sent twice is stored twice.
        if (string.IsNullOrWhiteSpace(doc.Id)) doc.Id = Guid.NewGuid().ToString();
        if (doc.Lines.Count > 20000)
            throw new FriendlyException("O documento é demasiado grande.",
                "Divida a contagem em vários documentos.");
        // A document that was discarded stays discarded: resends are logged and ignored, and the
        // old record is returned.
        var existing = History.Get(doc.Id);
        if (existing != null && DiscardPolicy.AlreadyDiscarded(existing))
        {
            Log.Write("info", DiscardPolicy.LogResendIgnored(existing));
            return (false, existing);
        }
        // An inventory count resent under the same Id replaces the stored payload and is queued
        // again, but only while it is not being or has not been delivered.
        if (existing != null && InventorySession.IsInventory(doc))
        {
            var st = existing.State;
            if (st != "delivered" && st != "delivering")
            {
                History.UpdatePayload(doc);
                var finalized = InventorySession.IsFinalized(doc);
                var msg = finalized
                    ? "Finalizado no terminal — a criar no programa."
                    : "Contagem atualizada.";
                History.Update(doc.Id, "queued", "", msg);
                Log.Write("info", $"Atualizado {doc.Number} ({doc.Lines.Count} linhas) de {doc.Device.Name} via {source}");
                signal.Release();
                return (false, History.Get(doc.Id)!);
            }
        }
        // Only a newly saved document wakes the worker. A duplicate Id returns the existing record
        // with saved false.
        var saved = History.Add(doc, source, Config.ProfileId);
        if (saved)
        {
            Log.Write("info", $"Recebido {doc.Number} ({doc.TypeLabel}, {doc.Lines.Count} linhas) de {doc.Device.Name} via {source}");
            signal.Release();
        }
        return (saved, History.Get(doc.Id)!);
    }

    public void Resend(string id)
    {
        var d = History.Get(id);
        if (d == null) return;
        if (DiscardPolicy.AlreadyDiscarded(d)) return;
        // The retry gate is cleared as well, so the document is tried on the very next pass and
        // does not wait out its backoff.
        History.Update(id, "queued", "", "Em fila para reenviar");
        lock (nextTry) nextTry.Remove(id);
        signal.Release();
    }

    public DiscardOutcome Discard(string id)
    {
        var r = History.Discard(id);
        if (r.Ok)
        {
            lock (nextTry) nextTry.Remove(id);
            var d = History.Get(id);
            if (d != null) Log.Write("info", DiscardPolicy.LogLine(d));
        }
        return r;
    }

    /// <summary>
    /// Distinct stops the same id from being discarded twice in one call.
    /// </summary>
    public List<DiscardOutcome> DiscardMany(IEnumerable<string> ids)
        => ids.Distinct().Select(Discard).ToList();

    // ---------------- delivery loop ----------------

    private async Task Loop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Waking every 30 seconds at most lets backoff times expire and inbox files finish
            // writing even when no signal arrives.
            try { await signal.WaitAsync(TimeSpan.FromSeconds(30), ct); }
            catch (OperationCanceledException) { break; }

            try { ScanInbox(); } catch (Exception ex) { Log.Write("erro", "Pasta de entrada: " + ex.Message); }

            // With AutoDeliver off, documents stay queued. Only the inbox is scanned, and
            // DeliverOne must be called directly.
            if (!Config.AutoDeliver) continue;
            foreach (var id in History.Pending())
            {
                lock (nextTry)
                    if (nextTry.TryGetValue(id, out var t) && t > DateTime.Now) continue;
                await DeliverOne(id, ct);
            }
        }
    }

    public async Task DeliverOne(string id, CancellationToken ct = default)
    {
        var d = History.Get(id);
        if (d == null) return;
        if (DiscardPolicy.AlreadyDiscarded(d) || d.State == "delivered") return;
        var doc = History.Payload(id);
        if (doc == null) return;
        // The profile is read once, so a config change during delivery cannot switch profiles
        // midway.
        var profile = Profile;
        if (profile == null)
        {
            // Waiting for a profile or a licence uses countAsAttempt false, so these waits never
            // use up the 20-attempt retry budget.
            History.Update(id, "error", "",
                "À espera: escolha o programa de faturação no Connector.",
                "Abra o Connector › Assistente.",
                countAsAttempt: false);
            return;
        }
        // Superfície de licenciamento: ação de software/licenciamento, nunca de gestão de stock.
        if (!LicenceNow.AllowsUse)
        {
            History.Update(id, "error", "",
                "Recebido, mas a licença do Connector não está ativa.",
                "Peça a ativação à Orbisoft (suporte@orbisoft.example). Os documentos ficam guardados e seguem assim que a licença for ativada.",
                countAsAttempt: false);
            return;
        }
        // "delivering" is saved before the ERP call, so RequeueStaleDeliveries can find it if the
        // process stops midway.
        History.Update(id, "delivering", "", "");
        try
        {
            DeliveryResult result;
            Dc2Document sendDoc;
            string notice;
            // A count that is not finalized is saved as a contribution and marked "accepted".
            // Nothing is created in the program; the message only shows how many articles the
            // merged session holds so far.
            if (InventorySession.IsInventory(doc) && !InventorySession.IsFinalized(doc))
            {
                // O coletor envia snapshots (como um balcão): guarda a contribuição,
                // mas NÃO cria nada no programa até finalizar.
                InventorySession.SaveContribution(doc);
                var aggPreview = InventorySession.Merge(InventorySession.LoadContributions(InventorySession.SessionKey(doc)));
                var msg = $"Contagem recebida ({doc.Lines.Count} linhas). {aggPreview.Lines.Count} artigos no armazém {doc.Warehouse}. À espera de finalizar.";
                History.Update(id, "accepted", "", msg, "", countAsAttempt: true);
                lock (nextTry) nextTry.Remove(id);
                Log.Write("ok", doc.Number + ": " + msg);
                return;
            }
            if (InventorySession.IsInventory(doc))
            {
                var key = InventorySession.SessionKey(doc);
                // A saved done record means the session was already created in the program, so a
                // later finalized copy reuses its ERP number and is not created twice.
                var done = InventorySession.TryGetDone(key);
                if (done != null)
                {
                    History.Update(id, "delivered", done.ErpNumber, done.Message, "", countAsAttempt: true);
                    lock (nextTry) nextTry.Remove(id);
                    Log.Write("ok", doc.Number + ": " + done.Message);
                    return;
                }
                InventorySession.SaveContribution(doc);
                // The ERP receives the merge of every contribution in the session, not just this
                // terminal's count.
                sendDoc = InventorySession.Merge(InventorySession.LoadContributions(key));
                result = await profile.DeliverAsync(sendDoc, Context(), ct);
                notice = InventorySession.Notice(result.ErpNumber);
                // The done record is saved before the history is updated, so a failure after this
                // point cannot create the session twice.
                InventorySession.SaveDone(key, result.ErpNumber, notice);
                History.Update(id, "delivered", result.ErpNumber, notice, "", countAsAttempt: true);
                // Every other contribution in the session is marked delivered with the same ERP
                // number, so none of them is sent again.
                foreach (var otherId in InventorySession.ContributionIds(key))
                {
                    if (otherId != id) History.Update(otherId, "delivered", result.ErpNumber, notice);
                }
                lock (nextTry) nextTry.Remove(id);
                Log.Write("ok", doc.Number + ": " + notice);
                return;
            }
            // Picking documents go to PickingDelivery and never through the ERP profile.
            result = doc.Type == "picking"
                ? PickingDelivery.Save(doc)
                : await profile.DeliverAsync(doc, Context(), ct);
            History.Update(id, "delivered", result.ErpNumber, result.Message, "", countAsAttempt: true);
            lock (nextTry) nextTry.Remove(id);
            Log.Write("ok", $"{doc.Number} entregue no {profile.Name}: {result.ErpNumber}");
        }
        catch (FriendlyException fe) when (fe.Transient)
        {
            // Example: a third transient failure gives attempts 3, and nextTry holds the document
            // back by DeliveryRetry.Delay(3). At attempt 20 the state becomes "error" and no retry
            // time is added to the message.
            var attempts = (History.Get(id)?.Attempts ?? 0) + 1;
            var wait = DeliveryRetry.Delay(attempts);
            lock (nextTry) nextTry[id] = DateTime.Now + wait;
            History.Update(id, attempts >= 20 ? "error" : "queued", "",
                fe.Message + (attempts >= 20 ? "" : $" Nova tentativa às {(DateTime.Now + wait):HH:mm}."),
                fe.Fix, countAsAttempt: true);
            Log.Write("aviso", $"{doc.Number}: {fe.Message} (tentativa {attempts})");
        }
        catch (FriendlyException fe)
        {
            // Non-transient errors set "error" with no retry time; the document moves again only
            // after Resend.
            History.Update(id, "error", "", fe.Message, fe.Fix, countAsAttempt: true);
            Log.Write("erro", doc.Number + ": " + fe.Message);
        }
        catch (Exception ex)
        {
            // The stored message is generic. The log gets the exception type and a redacted
            // message, so details stay out of the history.
            History.Update(id, "error", "", "Erro inesperado ao entregar o documento.",
                "Use Reenviar. Se repetir, envie um Report à Orbisoft (botão Reports).",
                countAsAttempt: true);
            Log.Write("erro", $"{doc.Number}: {ex.GetType().Name}: {Redact.Text(ex.Message)}");
        }
    }

    public async Task<TestResult> TestAsync(CancellationToken ct = default)
    {
        var profile = Profile;
        if (profile == null)
            return new TestResult { Fix = "Escolha primeiro o programa de faturação." }.Step(false, "Nenhum programa escolhido");
        TestResult r;
        // The test runs with dryRun set, and any exception becomes a failed step with a redacted
        // message.
        try { r = await profile.TestAsync(Context(dryRun: true), ct); }
        catch (Exception ex) { r = new TestResult { Fix = "Verifique as definições e tente de novo." }.Step(false, Redact.Text(ex.Message)); }
        LastErpOk = r.Ok;
        var firstFail = r.Steps.FirstOrDefault(s => !s.Ok)?.Text;
        // For example "OK · 14:05" on success, otherwise the text of the first failed step, or
        // "Falhou" when no step failed.
        LastErpTest = (r.Ok ? "OK" : firstFail ?? "Falhou") + $" · {DateTime.Now:HH:mm}";
        Log.Write(r.Ok ? "ok" : "aviso", "Teste " + profile.Name + ": " + (r.Ok ? "OK" : LastErpTest));
        return r;
    }

    public void RequeueStaleDeliveries()
    {
        // Only ids whose state is "delivering" are reset; other pending ids keep their state.
        foreach (var id in History.Pending())
        {
            var d = History.Get(id);
            if (d?.State == "delivering")
                History.Update(id, "queued", "", "A retomar o envio após reinício do serviço.");
        }
        // Wakes the worker so queued documents go out right away and do not wait for the 30-second
        // timeout.
        signal.Release();
    }

    // ---------------- watched folder (all profiles) ----------------

    private void SetupWatcher()
    {
        // The old watcher is always disposed first, so turning WatchInbox off, or changing the
        // inbox, leaves no stale watcher running.
        watcher?.Dispose();
        watcher = null;
        if (!Config.WatchInbox) return;
        try
        {
            Directory.CreateDirectory(Config.EffectiveInbox);
            watcher = new FileSystemWatcher(Config.EffectiveInbox, "*.json") { EnableRaisingEvents = true };
            // Events only wake the worker, which does the reading through ScanInbox, so files are
            // never handled on the watcher's thread.
            watcher.Created += (_, _) => signal.Release();
            watcher.Renamed += (_, _) => signal.Release();
        }
        catch (Exception ex) { Log.Write("erro", "Não foi possível vigiar a pasta de entrada: " + ex.Message); }
    }

    /// <summary>Processes *.json dropped in the inbox. Works for every profile.</summary>
    public int ScanInbox()
    {
        if (!Config.WatchInbox) return 0;
        var dir = Config.EffectiveInbox;
        if (!Directory.Exists(dir)) return 0;
        int count = 0;
        foreach (var file in Directory.GetFiles(dir, "*.json"))
        {
            try
            {
                // Files changed in the last two seconds are skipped and picked up on a later pass.
                if (DateTime.Now - File.GetLastWriteTime(file) < TimeSpan.FromSeconds(2)) continue; // still writing
                var doc = Dc2Document.Parse(File.ReadAllText(file));
                // Receive runs before the move; if it throws, for instance on a document over
                // 20000 lines, the file goes to Erros.
                Receive(doc, "pasta");
                count++;
                var done = Path.Combine(dir, "Processados");
                Directory.CreateDirectory(done);
                // With overwrite, a later file of the same name replaces the earlier one in
                // Processados or Erros.
                File.Move(file, Path.Combine(done, Path.GetFileName(file)), overwrite: true);
            }
            catch (Exception ex)
            {
                var bad = Path.Combine(dir, "Erros");
                Directory.CreateDirectory(bad);
                File.Move(file, Path.Combine(bad, Path.GetFileName(file)), overwrite: true);
                Log.Write("erro", "Ficheiro " + Path.GetFileName(file) + " inválido: " + ex.Message);
            }
        }
        return count;
    }

    // ---------------- device auth ----------------

    /// <summary>Authenticates a bearer token and updates LastSeen. Null if invalid.</summary>
    public TerminalInfo? Authenticate(string bearer)
    {
        if (string.IsNullOrEmpty(bearer)) return null;
        // Only token hashes are stored, so the bearer is hashed and compared against enabled
        // terminals.
        var hash = PairingService.Hash(bearer);
        var t = Config.Terminals.FirstOrDefault(x => x.TokenHash == hash && x.Enabled);
        // LastSeen is written at most once every five minutes, which keeps the config file from
        // being rewritten on every request. Save errors are ignored so authentication still
        // succeeds.
        if (t != null && DateTime.Now - t.LastSeen > TimeSpan.FromMinutes(5))
        {
            t.LastSeen = DateTime.Now;
            try { Config.Save(configPath); } catch { }
        }
        return t;
    }

    public string AddTerminal(string deviceId, string name, string version)
    {
        var token = PairingService.NewToken();
        var c = Config;
        // A device that pairs again loses its old token, so only the newest token authenticates.
        c.Terminals.RemoveAll(t => t.DeviceId == deviceId); // re-pairing replaces the old entry
        c.Terminals.Add(new TerminalInfo
        {
            DeviceId = deviceId,
            Name = string.IsNullOrWhiteSpace(name) ? deviceId : name,
            TokenHash = PairingService.Hash(token),
            PairedAt = DateTime.Now,
            LastSeen = DateTime.Now,
            AppVersion = version
        });
        c.Save(configPath);
        Log.Write("ok", $"Terminal emparelhado: {name} ({deviceId})");
        // The plain token is returned once to the caller; only its hash is kept in the config.
        return token;
    }

    public void Dispose()
    {
        // Cancelling stops the worker and the background loops at their next check or delay.
        cts.Cancel();
        discovery?.Dispose();
        watcher?.Dispose();
    }
}

/// <summary>
/// One history row per document: its state, ERP number, messages and attempt count, as read and
/// written through HistoryStore.
/// </summary>
public sealed class Delivery
{
    public string DocId { get; set; } = "";
    public string Number { get; set; } = "";
    public string Type { get; set; } = "";
    public string Device { get; set; } = "";
    public string State { get; set; } = "queued";   // queued|accepted|delivering|delivered|error|discarded
    public string ErpNumber { get; set; } = "";
    public string Message { get; set; } = "";
    public string Fix { get; set; } = "";
    public string Source { get; set; } = "wifi";
    public string Profile { get; set; } = "";
    public DateTime ReceivedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public int Attempts { get; set; }
    public int Lines { get; set; }
    /// <summary>Quando foi descartado. Null = nunca descartado. Só regista UTC.</summary>
    public DateTime? DiscardedAt { get; set; }

    /// <summary>
    /// "queued" and any unknown state show as "Em fila". DiscardedAt is stored in UTC and shown
    /// here in local time.
    /// </summary>
    public string StateLabel => State switch
    {
        "delivered" => "Criado no programa",
        "error" => "Erro",
        "delivering" => "A enviar…",
        "accepted" => "À espera de finalizar",
        "discarded" => DiscardedAt is { } at ? $"Descartado ({at.ToLocalTime():dd/MM HH:mm})" : "Descartado",
        _ => "Em fila"
    };

    public bool CanDiscard => DiscardPolicy.CanDiscard(this);
}
