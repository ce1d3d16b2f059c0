/*
 * Defines the contract every invoicing or stock program profile implements, plus the small types
 * it trades in: setting definitions, test results built step by step, and delivery outcomes. A
 * ProfileContext ties one profile to the loaded configuration, secret store and shared HttpClient,
 * and resolves setting values, secrets and field maps for it. The catalogue reads in ErpProfile
 * (articles, orders, partners, warehouses, inventories) read disk files by default, and profiles
 * may override them. Delivery and test paths call Require first, so an unsupported document type
 * or an empty document fails with operator advice before anything is sent.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace JalreRel.Core.Profiles;

/// <summary>
/// One setting a profile declares; LegacyDefault is set with init and is consulted only when the
/// loaded config carries no ConfigOrigin mark.
/// </summary>
public sealed record SettingDef(
    string Key,
    string Label,
    SettingKind Kind,
    string Default = "",
    string Help = "",
    string[]? Options = null,
    bool Required = false,
    bool optional = true,
    bool Folder = false)
{
    public string? LegacyDefault { get; init; }
}

public sealed record TestStep(bool Ok, string Text);

public sealed class TestResult
{
    /// <summary>
    /// Steps has only a getter, so Populate makes deserialization add the stored steps into this
    /// existing list instead of needing a setter.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<TestStep> Steps { get; } = new();
    /// <summary>
    /// A result with no steps counts as failed, and a single failing step fails the whole test.
    /// </summary>
    public bool Ok => Steps.Count > 0 && Steps.All(s => s.Ok);
    public string Fix { get; set; } = "";
    public string Preview { get; set; } = "";

    /// <summary>
    /// Returns the same instance so steps chain: Step(true, "a").Step(false, "b") leaves two steps
    /// and Ok false.
    /// </summary>
    public TestResult Step(bool ok, string text)
    {
        Steps.Add(new TestStep(ok, text));
        return this;
    }
}

public sealed class DeliveryResult
{
    public string? FilePath { get; set; }
    public string ErpNumber { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class ProfileContext
{
    public ConnectorConfig Config { get; init; } = new();
    public bool DryRun { get; init; }
    public ISecretStore Secrets { get; init; } = new MemorySecretStore();
    public HttpClient Http { get; init; } = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Must be assigned before S, Secret or Map is called, because all three dereference it.
    /// </summary>
    public ErpProfile Profile { get; init; } = null!;

    /// <summary>
    /// Picks the fallback handed to Config.Setting: an undeclared key gets "", a declared key gets
    /// LegacyDefault only when one exists and ConfigOrigin still equals its default value,
    /// otherwise Default.
    /// </summary>
    public string S(string key)
    {
        var def = Profile.Settings.FirstOrDefault(x => x.Key == key);
        // LegacyDefault stays a code fallback for old config.json without a ConfigOrigin mark.
        var fallback = def == null ? ""
            : (def.LegacyDefault != null && Config.ConfigOrigin == default
                ? def.LegacyDefault
                : def.Default);
        return Config.Setting(key, fallback);
    }

    /// <summary>Effective field text for GUI/site (same legacy rule as S).</summary>
    public static string DisplayValue(ConnectorConfig cfg, SettingDef s) =>
        cfg.Setting(s.Key, s.LegacyDefault != null && cfg.ConfigOrigin == default
            ? s.LegacyDefault
            : s.Default);

    /// <summary>
    /// Secrets are namespaced by profile: key "token" on profile Id "x" is looked up as "x.token",
    /// and a null from the store becomes "".
    /// </summary>
    public string Secret(string key) => Secrets.Get(Profile.Id + "." + key) ?? "";

    /// <summary>
    /// A user override stored under "Id:docType" wins only when it has at least one entry; an empty
    /// override list falls back to the profile's default map.
    /// </summary>
    public List<FieldMap> Map(string docType) =>
        Config.MappingOverrides.TryGetValue(Profile.Id + ":" + docType, out var o) && o.Count > 0
            ? o
            : Profile.DefaultMap(docType, this);
}

public abstract class ErpProfile
{
    public abstract string Id { get; }
    public abstract string Name { get; }
    public abstract string Subtitle { get; }
    public abstract string Channel { get; }
    public virtual string Initials => Name.Substring(0, 2).ToUpperInvariant();
    /// <summary>Build promise label. Verified profiles only state truthful technical validation, never client acceptance.</summary>
    public virtual Verification Verification => Verification.Verificado;
    public virtual string VerificationNote => "";
    /// <summary>Official documentation/support pages behind VerificationNote.</summary>
    public virtual string[] SourcesUrls => Array.Empty<string>();
    public bool InDevelopment => Verification == Verification.EmDesenvolvimento;
    public virtual string[] SupportedTypes => DocTypes.All;
    public virtual IReadOnlyList<SettingDef> Settings => Array.Empty<SettingDef>();
    public abstract string Describe(string docType);
    public abstract List<FieldMap> DefaultMap(string docType);
    /// <summary>
    /// The context-aware overload forwards to the plain one unless a profile overrides it, for
    /// example to read its settings through ctx.
    /// </summary>
    public virtual List<FieldMap> DefaultMap(string docType, ProfileContext ctx) => DefaultMap(docType);
    public virtual string Preview(Dc2Document doc, ProfileContext ctx) => "";
    public abstract Task<TestResult> TestAsync(ProfileContext ctx, CancellationToken ct = default);
    public abstract Task<DeliveryResult> DeliverAsync(Dc2Document doc, ProfileContext ctx, CancellationToken ct = default);

    // --- Catalogue service: it serves the lists the operator sees in Settings
    //     (customers, suppliers, warehouses, open inventories), the corresponding documents
    //     (receipts and inventories) and the pending orders — in every profile through
    //     the same files as CSV. Profiles with a vendor API override these reads; a failed
    //     listing is reported as failed, never turned into an empty one. ---

    public virtual bool ProvidesArticles => false;
    public virtual bool AllowsNewCustomer => false;
    public virtual bool AllowsNewSupplier => false;

    /// <summary>All the ERP's active articles in one sweep. Virtual so the API profiles can
    /// override it with the vendor contract; the base stays the disk reader so every profile
    /// keeps its fallback.
    /// Empty list = no catalogue (step 2 offers manual entry; nothing else changes).</summary>
    public virtual Task<List<ArticleDto>> ArticlesAsync(ProfileContext ctx, CancellationToken ct = default) =>
        FileArticles.Read(ctx);

    public virtual Task<List<OrderDto>> OrdersAsync(string kind, ProfileContext ctx, CancellationToken ct = default) =>
        Task.FromResult(FileOrders.Read(ctx, kind));

    /// <summary>Profiles override with the vendor API read and fall back to files.</summary>
    public virtual Task<CatalogResult<PartnerDto>> CustomersAsync(ProfileContext ctx, CancellationToken ct = default) =>
        Task.FromResult(FileCatalog.Customers(ctx, Name));

    /// <summary>Same primary-plus-file-fallback pattern for suppliers.</summary>
    public virtual Task<CatalogResult<PartnerDto>> SuppliersAsync(ProfileContext ctx, CancellationToken ct = default) =>
        Task.FromResult(FileCatalog.Suppliers(ctx, Name));

    public virtual Task<CatalogResult<WarehouseDto>> WarehousesAsync(ProfileContext ctx, CancellationToken ct = default) =>
        Task.FromResult(FileCatalog.Warehouses(ctx, Name));

    public virtual Task<CatalogResult<InventoryDto>> OpenInventoriesAsync(ProfileContext ctx, CancellationToken ct = default) =>
        Task.FromResult(FileCatalog.Inventories(ctx, Name));

    /// <summary>OFFICIAL pending purchase orders (delivery notes/orders awaiting reception)
    /// — the "products awaiting" the operator must see before receiving. Profiles with an
    /// online read override this and never break the listing on a connection error; the
    /// base implementation keeps the file list and labels it.</summary>
    public virtual async Task<CatalogResult<OrderDto>> PendingOrdersAsync(string kind, ProfileContext ctx, CancellationToken ct = default)
    {
        // Only FriendlyException becomes a failed listing; any other exception propagates to the
        // caller. A non-empty list is labelled "api-or-file" and an empty one "file".
        try
        {
            var list = await OrdersAsync(kind, ctx, ct);
            return CatalogResult<OrderDto>.Ok(list, list.Count > 0 ? "api-or-file" : "file");
        }
        catch (FriendlyException ex)
        {
            // Fix is appended after a space only when it has visible text.
            return CatalogResult<OrderDto>.Failed(ex.Message
                + (string.IsNullOrWhiteSpace(ex.Fix) ? "" : " " + ex.Fix));
        }
    }

    protected static void Require(Dc2Document d, ErpProfile p)
    {
        // The type check runs before the line check, so an unsupported type is reported even when
        // the document is also empty.
        if (!p.SupportedTypes.Contains(d.Type))
            throw new FriendlyException($"O perfil {p.Name} não recebe documentos do tipo {d.TypeLabel}.",
                "Escolha outro tipo no terminal ou use o perfil CSV genérico para este tipo.");
        if (d.Lines.Count == 0)
            throw new FriendlyException("O documento não tem linhas.", "Leia pelo menos um artigo no terminal.");
    }
}
