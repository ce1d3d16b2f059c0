/*
 * Builds one catalog snapshot from the active billing profile, writes it as JSON to a shared file
 * and keeps the same object in memory as Current. RefreshAsync lets only one sync run at a time
 * and, unless forced, returns the in-memory snapshot of the active profile while it is younger than
 * MinRefreshInterval.
 * RefreshLocked asks the profile for each list in turn, and Fill turns every result or exception
 * into a per-list status, so one failing list never aborts the others. Save replaces the file and
 * Current together under a lock, and Rev hashes the data so IfNewer can tell a terminal whether
 * its copy is already current.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalreRel.Core.Profiles;

namespace JalreRel.Core;

/// <summary>
/// Catálogo do terminal (clientes, fornecedores, artigos, armazéns, inventários, encomendas)
/// — o que o DC2 usa nos séletores do PC e do tablet, em vez do CK-000/CV-000 e das cadeias
/// vazias que prendiam a operação manual nas séries 2/4 (17-jun-2026).
///
/// <para>O Connector pede o catálogo ao programa de faturação (o perfil escolhido no
/// assistente) e guarda num único ficheiro em disco. Esse ficheiro é a fonte de <b>todos</b>
/// os terminais — PC e tablet, no mesmo computador ou em outros da rede — em vez de cada um
/// pedir por ligação ao programa, que só existe no computador onde este corre.</para>
/// </summary>
public static class CatalogService
{
    // Cache em MEMÓRIA do snapshot: o catálogo do programa é estável, e evita recarregar
    // e re-serializar o ficheiro a cada chamada do terminal (a "receção demorada").
    // Escrita atómica (.tmp + Move) atualiza o ficheiro e a cache juntos.
    public static CatalogSnapshot? Current { get; private set; }

    /// <summary>Apaga o resultado em memória (só para os testes).</summary>
    public static void ResetForTests() { Current = null; MinRefreshInterval = TimeSpan.Zero; }

    /// <summary>
    /// Every terminal reads this same folder and file, so changing the path changes what all of
    /// them see.
    /// </summary>
    public static string Dir => Path.Combine(Paths.DataDir, "Catalogo");
    public static string FilePath => Path.Combine(Dir, "catalogo.json");

    /// <summary>
    /// Names are written in camelCase and null properties are left out; the relaxed encoder writes
    /// accented characters as-is instead of escape sequences.
    /// </summary>
    static readonly JsonSerializerOptions J = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    /// <summary>
    /// Gate guards the file write and the swap of Current; RefreshLock below guards the whole sync,
    /// including the calls to the billing program.
    /// </summary>
    static readonly object Gate = new();

    // Uma sincronização de cada vez. O programa de faturação (PHC, Sage) guarda
    // para a sessão do ficheiro estado que não limpa entre chamadas na mesma
    // sessão, e acaba — por isso dois clientes a sincronizar em simultâneo
    // corrompem o estado um do outro, e as listas devolvem vazio. Acontecia no
    // Desktop: o pré-aquecimento e um carregamento manual disparavam duas
    // sincronizações em paralelo, e "Contas correntes" ficava a 0 em vez dos
    // clientes (16-06-2026).
    static readonly SemaphoreSlim RefreshLock = new(1, 1);

    /// <summary>Intervalo mínimo entre refreshes (10 min) para não martelar o processo externo.</summary>
    public static TimeSpan MinRefreshInterval { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// A missing file leaves Current as it was; a file that can't be read or parsed sets Current to
    /// null instead of throwing.
    /// </summary>
    public static void LoadFromDisk()
    {
        try
        {
            if (File.Exists(FilePath))
                Current = JsonSerializer.Deserialize<CatalogSnapshot>(File.ReadAllText(FilePath), J);
        }
        catch { Current = null; }
    }

    /// <summary>
    /// Pede o catálogo ao programa de faturação com o perfil activo e persiste.
    /// Uma listagem que falha é reportada no estado desse tipo correspondente (sem
    /// falhar o snapshot inteiro), para o terminal e o PC poderem avisar o que falta.
    /// </summary>
    public static async Task<CatalogSnapshot> RefreshAsync(ConnectorEngine e, CancellationToken ct = default, bool force = false)
    {
        // The freshness check runs after the semaphore is taken, so a caller that waited behind a
        // running sync usually gets the snapshot that sync just saved; for example a snapshot
        // synced 4 minutes earlier is returned as-is with the default 10-minute interval.
        await RefreshLock.WaitAsync(ct);
        try
        {
            // Cache entre refreshes (só com force == false), só do perfil activo.
            if (!force && Current is { } cached && cached.ProfileId == (e.Profile?.Id ?? "") && DateTimeOffset.Now - cached.SyncedAt < MinRefreshInterval)
                return cached;
            // The semaphore is released in finally, so a thrown or cancelled refresh never blocks
            // later callers.
            return await RefreshLocked(e, ct);
        }
        finally { RefreshLock.Release(); }
    }

    private static async Task<CatalogSnapshot> RefreshLocked(ConnectorEngine e, CancellationToken ct)
    {
        // SyncedAt is stamped before the lists are fetched, so the cache age counts from the start
        // of the sync.
        var snap = new CatalogSnapshot
        {
            ProfileId = e.Profile?.Id ?? "",
            ProfileName = e.Profile?.Name ?? "",
            SyncedAt = DateTimeOffset.Now,
            AllowsNewCustomer = e.Profile?.AllowsNewCustomer ?? false,
            AllowsNewSupplier = e.Profile?.AllowsNewSupplier ?? false,
        };

        // With no profile chosen, every list gets the same status object with the setup message,
        // and the snapshot is still saved so terminals can show that message.
        if (e.Profile is not { } p)
        {
            var msg = "Ainda não escolheu o programa de faturação no Connector. Abra o assistente e escolha o programa.";
            var status = new CatalogListStatus { Supported = false, Source = "none", Message = msg };
            snap.CustomersStatus = status;
            snap.SuppliersStatus = status;
            snap.ArticlesStatus = status;
            snap.WarehousesStatus = status;
            snap.InventoriesStatus = status;
            snap.PurchaseOrdersStatus = status;
            snap.SaleOrdersStatus = status;
            return Save(snap);
        }

        // Lists are fetched one after another with one shared context, never in parallel, keeping
        // a single session with the billing program busy at a time.
        var ctx = e.Context(false);
        snap.CustomersStatus = await Fill<PartnerDto>(ct, () => p.CustomersAsync(ctx, ct), x => snap.Customers = x, MissingFile(p.Name, "clientes", "customers_file"));
        snap.SuppliersStatus = await Fill<PartnerDto>(ct, () => p.SuppliersAsync(ctx, ct), x => snap.Suppliers = x, MissingFile(p.Name, "fornecedores", "suppliers_file"));
        try
        {
            // Articles come back as a plain list rather than a CatalogResult, so they get their
            // own try block instead of going through Fill.
            var articles = await p.ArticlesAsync(ctx, ct);
            // A null list becomes empty, and an empty list produces the hint naming the
            // articles_file setting.
            snap.Articles = articles ?? new List<ArticleDto>();
            snap.ArticlesStatus = new CatalogListStatus
            {
                Supported = true,
                Source = p.ProvidesArticles ? "api" : "file",
                Count = snap.Articles.Count,
                Message = snap.Articles.Count == 0 ? MissingFile(p.Name, "artigos", "articles_file") : "",
            };
        }
        catch (FriendlyException ex) { snap.ArticlesStatus = new CatalogListStatus { Supported = true, Source = "none", Message = Join(ex), Count = 0 }; }
        catch (Exception ex) when (!ct.IsCancellationRequested) { snap.ArticlesStatus = new CatalogListStatus { Supported = true, Source = "none", Message = "Não foi possível obter os artigos. " + Friendly(ex), Count = 0 }; }
        // Inventories and orders pass an empty hint, so an empty result shows only whatever
        // message the profile itself returned.
        snap.WarehousesStatus = await Fill<WarehouseDto>(ct, () => p.WarehousesAsync(ctx, ct), x => snap.Warehouses = x, MissingFile(p.Name, "armazéns", "warehouses_file"));
        snap.InventoriesStatus = await Fill<InventoryDto>(ct, () => p.OpenInventoriesAsync(ctx, ct), x => snap.OpenInventories = x, "");
        snap.PurchaseOrdersStatus = await Fill<OrderDto>(ct, () => p.PendingOrdersAsync("purchase", ctx, ct), x => snap.PurchaseOrders = x, "");
        snap.SaleOrdersStatus = await Fill<OrderDto>(ct, () => p.PendingOrdersAsync("sale", ctx, ct), x => snap.SaleOrders = x, "");
        // Revision is computed from the finished lists, so it has to come after every fetch.
        snap.Revision = Rev(snap);
        return Save(snap);
    }

    private static CatalogSnapshot Save(CatalogSnapshot snap)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Dir);
            var json = JsonSerializer.Serialize(snap, J);
            // Writing to a side file and then moving it over the target means the target never
            // holds half-written JSON, and Current changes only once the move succeeds.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, FilePath, true);
            Current = snap;
        }
        return snap;
    }

    /// <summary>Snapshot se for mais novo que <paramref name="since"/>; <c>null</c> se o cliente já tem esta revisão.</summary>
    public static CatalogSnapshot? IfNewer(string? since)
    {
        // Current is read once into a local so a concurrent Save can't swap it between the checks.
        var snap = Current;
        if (snap is null) return null;
        // A blank revision always gets the snapshot; a matching one, ignoring case, gets null so
        // nothing is resent.
        if (!string.IsNullOrWhiteSpace(since) && string.Equals(since, snap.Revision, StringComparison.OrdinalIgnoreCase)) return null;
        return snap;
    }

    /// <summary>
    /// Whatever happens, assign is called, so the snapshot field ends up with a non-null list even
    /// when the call throws.
    /// </summary>
    private static async Task<CatalogListStatus> Fill<T>(CancellationToken ct, Func<Task<CatalogResult<T>>> call, Action<List<T>> assign, string emptyHint)
    {
        try
        {
            var res = await call();
            assign(res.Items ?? new List<T>());
            var msg = res.Message;
            // The hint is used only when the source is supported, returned no items and gave no
            // message of its own.
            if (res.Supported && (res.Items is null || res.Items.Count == 0) && string.IsNullOrWhiteSpace(msg)) msg = emptyHint;
            return new CatalogListStatus { Supported = res.Supported, Source = res.Source, Count = res.Items?.Count ?? 0, Message = msg ?? "" };
        }
        catch (FriendlyException ex) { assign(new List<T>()); return new CatalogListStatus { Supported = true, Source = "none", Message = Join(ex) }; }
        catch (Exception ex) when (!ct.IsCancellationRequested) { assign(new List<T>()); return new CatalogListStatus { Supported = true, Source = "none", Message = Friendly(ex) }; }
    }

    private static string MissingFile(string erp, string what, string setting) =>
        $"Ainda não há {what} do {erp}. No Connector, em Programa de faturação, indique o ficheiro de {what} exportado pelo programa ({setting}) e toque em Sincronizar.";

    /// <summary>
    /// A FriendlyException's Fix text, when present, is appended after its message.
    /// </summary>
    private static string Join(FriendlyException e) => string.IsNullOrWhiteSpace(e.Fix) ? e.Message : e.Message + " " + e.Fix;

    static string Friendly(Exception e)
    {
        // Mantém curta a mensagem de uma falha inesperada (não despejar stack no ecrã).
        var m = e.Message;
        // A message under 200 characters is shown as-is; a longer one is swapped for a fixed
        // generic sentence.
        return m.Length < 200 ? m : "Falha ao consultar o programa de faturação.";
    }

    static string Rev(CatalogSnapshot s)
    {
        // Only the profile id and the lists are hashed, not SyncedAt or the statuses, so two syncs
        // that return identical data give the same revision and IfNewer sends nothing new.
        var json = JsonSerializer.Serialize(new { s.ProfileId, s.Customers, s.Suppliers, s.Articles, s.Warehouses, s.OpenInventories, s.PurchaseOrders, s.SaleOrders }, J);
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json));
        // The first 16 hex characters of the SHA-256 hash, lowered, form the revision string.
        return Convert.ToHexString(hash)[..16].ToLowerInvariant();
    }
}
