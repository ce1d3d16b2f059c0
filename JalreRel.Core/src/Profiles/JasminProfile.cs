/*
 * Connects the collector to one cloud invoicing API through an OAuth client-credentials token.
 * Every API call first gets a fresh token from Token and sends it as a Bearer header, so no token
 * is kept between calls. DeliverAsync posts either an invoice or a stock adjustment built straight
 * from the document lines. Customer, supplier and warehouse lists try the API first and fall back
 * to exported files when the call fails or returns nothing usable. Open inventories come only from
 * a file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace JalreRel.Core.Profiles;

public sealed class JasminProfile : ErpProfile
{
    public override string Id => "jasmin";
    public override string Name => "Cegid Jasmin";
    public override string Subtitle => "Jasmin (clientes existentes)";
    public override string Initials => "JA";
    public override string Channel => "API direta";
    public override string VerificationNote =>
        "Documentação oficial jasminsoftware.github.io: token client_credentials em identity.primaverabss.com, POST /billing/invoices e POST /materialsManagement/itemAdjustments. Implementado; validar com subscrição do cliente. Nota: Jasmin deixou de ser vendido a novos clientes (2025).";
    public override string[] SourcesUrls => new[] { "https://jasminsoftware.github.io/" };

    /// <summary>
    /// Hosts of the token service and of the API; the non-empty environment variables
    /// DC2C_JASMIN_IDENTITY_BASE and DC2C_JASMIN_API_BASE override them.
    /// </summary>
    public string IdentityBase { get; init; } =
        Environment.GetEnvironmentVariable("DC2C_JASMIN_IDENTITY_BASE") is { Length: > 0 } ovr ? ovr : "https://identity.primaverabss.com";
    public string ApiBase { get; init; } =
        Environment.GetEnvironmentVariable("DC2C_JASMIN_API_BASE") is { Length: > 0 } ovr ? ovr : "https://my.jasminsoftware.com/api";
    /// <summary>
    /// Only these two types are declared, and DeliverAsync treats every type other than "fatura" as
    /// a stock adjustment.
    /// </summary>
    public override string[] SupportedTypes => new[] { "fatura", "inventario" };

    /// <summary>
    /// Tenant and org become the first two path segments of every API URL, and Token sends
    /// client_id and client_secret. The code reads serie only for invoices and warehouse only for
    /// stock adjustments.
    /// </summary>
    public override IReadOnlyList<SettingDef> Settings => new List<SettingDef>
    {
        new("tenant", "Tenant", SettingKind.Text, "", "", null, true),
        new("org", "Organização", SettingKind.Text, "", "", null, true),
        new("client_id", "Client ID da aplicação", SettingKind.Text, "", "", null, true),
        new("client_secret", "Client Secret", SettingKind.Secret, "", "", null, true),
        new("serie", "Série das faturas", SettingKind.Text),
        new("warehouse", "Armazém", SettingKind.Text, "01"),
        new("articles_file", "Ficheiro de artigos exportado pelo programa (opcional)", SettingKind.File, "",
            "CSV com código, EAN, descrição, preço e stock. Os terminais atualizam os artigos a partir daqui."),
        new("customers_file", "Ficheiro de clientes (CSV, opcional)", SettingKind.File, "", "Se a API não listar clientes, exporte-os no programa e indique o ficheiro."),
        new("suppliers_file", "Ficheiro de fornecedores (CSV, opcional)", SettingKind.File),
        new("warehouses_file", "Ficheiro de armazéns (CSV, opcional)", SettingKind.File),
        new("inventories_file", "Ficheiro de inventários abertos (CSV, opcional)", SettingKind.File),
        new("orders_purchase_dir", "Pasta de encomendas a fornecedor (opcional)", SettingKind.Folder, "",
            "Um CSV por encomenda, para a Receção comparar o encomendado com o recebido."),
        new("orders_sale_dir", "Pasta de encomendas de cliente (opcional)", SettingKind.Folder, "",
            "Um CSV por encomenda, para o Picking e a Expedição conferirem por leitura."),
    };

    public override string Describe(string t) => t == "fatura"
        ? "Cria a fatura no Jasmin."
        : "Cria um acerto de stock (itemAdjustments) no Jasmin.";

    public override List<FieldMap> DefaultMap(string t) => new()
    {
        new FieldMap("salesItem", "code"), new FieldMap("quantity", "qty"), new FieldMap("unitPrice", "price"),
    };

    /// <summary>
    /// Requests an access token with the client-credentials grant, reading the secret through
    /// c.Secret. A null response or a missing access_token field throws FriendlyException with a
    /// hint to check the credentials.
    /// </summary>
    private async Task<string> Token(ProfileContext c, CancellationToken ct)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, IdentityBase + "/connect/token")
        {
            Content = Api.Form(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["scope"] = "application",
                ["client_id"] = c.S("client_id"),
                ["client_secret"] = c.Secret("client_secret"),
            })
        };
        var r = await Api.SendAsync(c.Http, req, "Jasmin", ct);
        return r?["access_token"]?.ToString()
               ?? throw new FriendlyException("O Jasmin não devolveu sessão.", "Confirme Client ID e Secret.");
    }

    /// <summary>
    /// Only proves that a token can be obtained and posts nothing, which is why the second step
    /// reports that no data was written. A FriendlyException becomes a failed step carrying its Fix
    /// text. Any other exception leaves this method.
    /// </summary>
    public override async Task<TestResult> TestAsync(ProfileContext c, CancellationToken ct = default)
    {
        var r = new TestResult();
        try { await Token(c, ct); r.Step(true, "Ligação ao Jasmin (token obtido)"); r.Step(true, "Modo de prova: nada foi gravado"); }
        catch (FriendlyException e) { r.Step(false, e.Message); r.Fix = e.Fix; }
        return r;
    }

    public override async Task<DeliveryResult> DeliverAsync(Dc2Document d, ProfileContext c, CancellationToken ct = default)
    {
        // Require runs before any network call, so a rejected document never costs a token
        // request.
        Require(d, this);
        var token = await Token(c, ct);
        var baseUrl = $"{ApiBase}/{c.S("tenant")}/{c.S("org")}";
        JsonObject body;
        string path;
        if (d.Type == "fatura")
        {
            path = "/billing/invoices";
            // Invoice lines keep only positive quantities, so lines with zero or negative Qty are
            // dropped, and the price is nested in an amount object. Example: code A1, Qty 3, Price
            // 2.5 becomes salesItem A1, quantity 3, unitPrice {amount 2.5}.
            body = new JsonObject
            {
                ["documentType"] = "FA",
                ["serie"] = c.S("serie"),
                ["buyerCustomerParty"] = d.Partner.Code,
                ["documentLines"] = new JsonArray(d.Lines.Where(l => l.Qty > 0).Select(l => (JsonNode)new JsonObject
                {
                    ["salesItem"] = l.Code,
                    ["quantity"] = l.Qty,
                    ["unitPrice"] = new JsonObject { ["amount"] = l.Price },
                }).ToArray()),
            };
        }
        else
        {
            // No line is filtered here, so lines with a zero Diff are sent too. The quantity is
            // Diff rather than Qty, and the warehouse comes from settings, not from the document.
            path = "/materialsManagement/itemAdjustments";
            body = new JsonObject
            {
                ["warehouse"] = c.S("warehouse"),
                ["documentLines"] = new JsonArray(d.Lines.Select(l => (JsonNode)new JsonObject
                {
                    ["materialsItem"] = l.Code,
                    ["quantity"] = l.Diff,
                }).ToArray()),
            };
        }

        var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + path)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var r = await Api.SendAsync(c.Http, req, "Jasmin", ct);
        // The identifier is the whole response text with surrounding quotes trimmed, so a JSON
        // string "ABC1" yields ABC1. A null response gives an empty ErpNumber.
        return new DeliveryResult { ErpNumber = r?.ToString().Trim('"') ?? "", Message = "Criado no Jasmin." };
    }

    public override async Task<CatalogResult<PartnerDto>> CustomersAsync(ProfileContext c, CancellationToken ct = default)
        => await JasminParties(c, "sales/customerParties", "customer", ct);

    public override async Task<CatalogResult<PartnerDto>> SuppliersAsync(ProfileContext c, CancellationToken ct = default)
        => await JasminParties(c, "purchases/sellerParties", "supplier", ct);

    /// <summary>
    /// Shared by customers and suppliers, which differ only in path and kind label. A
    /// FriendlyException from the token or the request, or a list with no usable code, falls back
    /// to the exported file that matches kind. Other exceptions propagate.
    /// </summary>
    private async Task<CatalogResult<PartnerDto>> JasminParties(ProfileContext c, string path, string kind, CancellationToken ct)
    {
        try
        {
            var token = await Token(c, ct);
            var req = new HttpRequestMessage(HttpMethod.Get,
                $"{ApiBase}/{c.S("tenant")}/{c.S("org")}/{path}");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var r = await Api.SendAsync(c.Http, req, "Jasmin", ct);
            // Accepts a bare array or an object that wraps it under data or items. Any other shape
            // counts as empty and leads to the file fallback.
            var arr = r as JsonArray
                      ?? (r as JsonObject)?["data"] as JsonArray
                      ?? (r as JsonObject)?["items"] as JsonArray
                      ?? new JsonArray();
            // Each field is filled from the candidate keys given to JsonCatalog.S, and entries
            // without a code are discarded. IsFinalConsumer is judged from the tax id, the name
            // and partyKey.
            var list = arr.Select(p => new PartnerDto
            {
                Code = JsonCatalog.S(p, "partyKey", "customerParty", "sellerParty", "naturalKey"),
                Name = JsonCatalog.S(p, "name", "companyName"),
                Nif = JsonCatalog.S(p, "fiscalId", "taxId"),
                Kind = kind,
                IsFinalConsumer = FileCatalog.IsFinal(JsonCatalog.S(p, "fiscalId", "taxId"), JsonCatalog.S(p, "name"), JsonCatalog.S(p, "partyKey")),
            }).Where(x => x.Code.Length > 0).ToList();
            if (list.Count > 0) return CatalogResult<PartnerDto>.Ok(list, "api");
        }
        catch (FriendlyException) { }
        return kind == "customer"
            ? FileCatalog.Customers(c, Name)
            : FileCatalog.Suppliers(c, Name);
    }

    /// <summary>
    /// Follows the same API-then-file pattern, but only a bare array or a data wrapper is
    /// recognised. Id comes only from warehouseKey, while Code may fall back to other keys.
    /// </summary>
    public override async Task<CatalogResult<WarehouseDto>> WarehousesAsync(ProfileContext c, CancellationToken ct = default)
    {
        try
        {
            var token = await Token(c, ct);
            var req = new HttpRequestMessage(HttpMethod.Get,
                $"{ApiBase}/{c.S("tenant")}/{c.S("org")}/materialsmanagement/warehouses");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var r = await Api.SendAsync(c.Http, req, "Jasmin", ct);
            var arr = r as JsonArray ?? (r as JsonObject)?["data"] as JsonArray ?? new JsonArray();
            var list = arr.Select(p => new WarehouseDto
            {
                Code = JsonCatalog.S(p, "warehouseKey", "naturalKey", "code"),
                Name = JsonCatalog.S(p, "description", "name"),
                Id = JsonCatalog.S(p, "warehouseKey"),
            }).Where(w => w.Code.Length > 0).ToList();
            if (list.Count > 0) return CatalogResult<WarehouseDto>.Ok(list, "api");
        }
        catch (FriendlyException) { }
        return FileCatalog.Warehouses(c, Name);
    }

    /// <summary>
    /// No API call is made; open inventories come only from the file catalogue.
    /// </summary>
    public override Task<CatalogResult<InventoryDto>> OpenInventoriesAsync(ProfileContext c, CancellationToken ct = default)
        => Task.FromResult(FileCatalog.Inventories(c, Name));
}
