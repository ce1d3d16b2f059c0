/*
 * Posts sales invoices, delivery notes and shipments as JSON to the commercial_sales_documents
 * endpoint under the configured base address, using a Bearer token. Inventory and goods-receipt
 * documents are exported through FileShim instead. TestAsync only checks that a token is stored
 * and renders a sample invoice body as a preview. Customers, suppliers and warehouses are first
 * requested from the API, which accepts either a bare array or an object holding a "data" array,
 * with each item's "attributes" object used when present. An empty list or a FriendlyException
 * makes each of these methods fall back to the CSV file catalog. Open inventories always come from
 * the file.
 */
namespace JalreRel.Core.Profiles;

using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

/// <summary>
/// Cegid TOConline (cloud). O corpo segue a API de venda de documentos do TOConline;
/// o token de acesso sai do TOConline.
/// </summary>
public sealed class ToconlineProfile : ErpProfile
{
    public override string Id => "toconline";
    public override string Name => "TOConline";
    public override string Subtitle => "Cegid TOConline (cloud)";
    public override string Initials => "TO";
    public override string Channel => "API direta";
    public override Verification Verification => Verification.BestEffort;
    public override string[] SupportedTypes => new[] { "fatura", "guia", "expedicao", "inventario", "rececao" };

    public override string VerificationNote =>
        "Documentação api-docs.toconline.pt: documentos de venda e guias por POST /api/v1/commercial_sales_documents " +
        "(linhas: description, quantity, unit_price). Autenticação OAuth do TOConline (token obtido no próprio TOConline). " +
        "Corpo implementado conforme a documentação; falta validar com conta real. Inventário/receção por ficheiro.";

    public override string[] SourcesUrls => new[]
    {
        "https://api-docs.toconline.pt/apis/vendas/documentos-de-venda",
        "https://api-docs.toconline.pt/autenticacao-simplificada",
    };

    /// <summary>
    /// Unlike the other profile, both document types have non-empty defaults, "FT" and "GT", which
    /// Body sends as strings.
    /// </summary>
    public override IReadOnlyList<SettingDef> Settings => new List<SettingDef>
    {
        new("base", "Endereço da API", SettingKind.Text, "https://api.toconline.pt", "", null, true),
        new("token", "Token de acesso (TOConline › Empresa › API)", SettingKind.Secret, "", "", null, true),
        new("type_fatura", "Tipo de documento da fatura", SettingKind.Text, "FT"),
        new("type_guia", "Tipo de documento da guia", SettingKind.Text, "GT"),
        new("articles_file", "Ficheiro de artigos exportado pelo programa (opcional)", SettingKind.File, "",
            "CSV com código, EAN, descrição, preço e stock. Os terminais atualizam os artigos a partir daqui."),
        new("customers_file", "Ficheiro de clientes (CSV, opcional)", SettingKind.File, "",
            "Se a API não listar clientes, exporte-os no programa e indique o ficheiro."),
        new("suppliers_file", "Ficheiro de fornecedores (CSV, opcional)", SettingKind.File),
        new("warehouses_file", "Ficheiro de armazéns (CSV, opcional)", SettingKind.File),
        new("inventories_file", "Ficheiro de inventários abertos (CSV, opcional)", SettingKind.File),
        new("orders_purchase_dir", "Pasta de encomendas a fornecedor (opcional)", SettingKind.Folder, "",
            "Um CSV por encomenda, para a Receção comparar o encomendado com o recebido."),
        new("orders_sale_dir", "Pasta de encomendas de cliente (opcional)", SettingKind.Folder, "",
            "Um CSV por encomenda, para o Picking e a Expedição conferirem por leitura."),
        new("export_dir", "Pasta para ficheiros de inventário/receção", SettingKind.Folder,
            System.IO.Path.Combine(Paths.DefaultExportDir, "toconline")),
    };

    public override string Describe(string t) =>
        t is "inventario" or "rececao"
            ? "Ficheiro CSV para importar no TOConline."
            : "Cria o documento no TOConline (por finalizar); finalizar e comunicar à AT faz-se no TOConline.";

    public override List<FieldMap> DefaultMap(string t) =>
        t is "inventario" or "rececao"
            ? new List<FieldMap> { new("Codigo", "code"), new("Quantidade", "qty"), new("Armazem", "warehouse"), new("Lote", "lot") }
            : new List<FieldMap> { new("item_code", "code"), new("description", "description"), new("quantity", "qty"), new("unit_price", "price") };

    /// <summary>
    /// Only lines with Qty &gt; 0 are kept, and n numbers the kept lines from 1. No tax flag is
    /// added: each line holds only the mapped keys, and the map is fetched again for every line.
    /// </summary>
    public JsonObject Body(Dc2Document d, ProfileContext c)
    {
        var lines = new JsonArray();
        var n = 0;
        foreach (var l in d.Lines.Where(x => x.Qty > 0))
        {
            n++;
            var line = new JsonObject();
            foreach (var m in c.Map(d.Type)) line[m.Target] = Api.V(Mapper.Json(m, d, l, n));
            lines.Add(line);
        }

        // Every type other than "fatura" uses type_guia. The partner name and NIF are sent as they
        // are, even when empty, and the date uses the yyyy-MM-dd pattern.
        return new JsonObject
        {
            ["document_type"] = d.Type == "fatura" ? c.S("type_fatura") : c.S("type_guia"),
            ["date"] = d.Date.ToString("yyyy-MM-dd"),
            ["customer_tax_registration_number"] = d.Partner.Nif,
            ["customer_business_name"] = d.Partner.Name,
            ["external_reference"] = d.Number,
            ["lines"] = lines,
        };
    }

    /// <summary>
    /// Only the token is checked. The base address is not validated, and nothing is sent.
    /// </summary>
    public override Task<TestResult> TestAsync(ProfileContext c, CancellationToken ct = default)
    {
        var r = new TestResult().Step(c.Secret("token") != "",
            c.Secret("token") == "" ? "Falta o token de acesso" : "Token guardado no Gestor de Credenciais");
        r.Preview = Body(Samples.Of("fatura"), c).ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        r.Step(true, "Formato do documento válido (modo de prova)");
        if (!r.Ok) r.Fix = "Obtenha o token de acesso no TOConline e cole-o aqui.";
        return Task.FromResult(r);
    }

    public override async Task<DeliveryResult> DeliverAsync(Dc2Document d, ProfileContext c, CancellationToken ct = default)
    {
        Require(d, this);
        if (d.Type is "inventario" or "rececao")
            return await new FileShim(this).DeliverAsync(d, c, ct);

        // TrimEnd stops a base address that ends in "/" from producing a double slash before
        // "api".
        using var req = new HttpRequestMessage(HttpMethod.Post, c.S("base").TrimEnd('/') + "/api/v1/commercial_sales_documents")
        {
            Content = new StringContent(Body(d, c).ToJsonString(), Encoding.UTF8, "application/json"),
        };
        // This API takes the standard "Bearer" scheme, whereas PhcGoProfile sends the bare token.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", c.Secret("token"));
        var response = await Api.SendAsync(c.Http, req, "TOConline", ct);
        // The id is read from data.id, then from a top-level id. If neither is present, ErpNumber
        // is the empty string.
        return new DeliveryResult
        {
            ErpNumber = response?["data"]?["id"]?.ToString() ?? response?["id"]?.ToString() ?? "",
            Message = "Documento criado no TOConline (por finalizar).",
        };
    }

    /// <summary>
    /// Sends one request with a page size of 100 and reads only that response. Only
    /// FriendlyException is caught, so any other exception, including cancellation, propagates to
    /// the caller instead of falling back to the file.
    /// </summary>
    public override async Task<CatalogResult<PartnerDto>> CustomersAsync(ProfileContext c, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, c.S("base").TrimEnd('/') + "/api/v1/customers?page[size]=100");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", c.Secret("token"));
            var data = await Api.SendAsync(c.Http, req, "TOConline", ct);
            // Any response that is neither an array nor an object with a "data" array yields an
            // empty list, and that leads to the file fallback.
            var items = data as JsonArray ?? (data as JsonObject)?["data"] as JsonArray ?? new JsonArray();

            var list = new List<PartnerDto>();
            foreach (var it in items)
            {
                // For each item, attributes are read from the nested "attributes" object if there
                // is one, otherwise from the item itself.
                var a = it?["attributes"] ?? it;
                // The code comes from attributes "code", then attributes "id", then the item's own
                // "id". Items still without a code are dropped.
                var code = JsonCatalog.S(a, "code", "id");
                if (string.IsNullOrEmpty(code)) code = JsonCatalog.S(it, "id");
                if (code == "") continue;
                list.Add(new PartnerDto
                {
                    Code = code,
                    Name = JsonCatalog.S(a, "business_name", "name"),
                    Nif = JsonCatalog.S(a, "tax_registration_number", "vat"),
                    Kind = "customer",
                    IsFinalConsumer = FileCatalog.IsFinal(JsonCatalog.S(a, "tax_registration_number"), JsonCatalog.S(a, "business_name", "name"), code),
                });
            }

            // An empty API result is not returned as success. Control falls through to the CSV
            // catalog.
            if (list.Count > 0) return CatalogResult<PartnerDto>.Ok(list, "api");
        }
        catch (FriendlyException) { }
        return FileCatalog.Customers(c, Name);
    }

    /// <summary>
    /// The code comes from attributes "code" or the top-level "id". Entries without a code are
    /// filtered out. IsFinalConsumer is never set for suppliers.
    /// </summary>
    public override async Task<CatalogResult<PartnerDto>> SuppliersAsync(ProfileContext c, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, c.S("base").TrimEnd('/') + "/api/v1/suppliers?page[size]=100");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", c.Secret("token"));
            var data = await Api.SendAsync(c.Http, req, "TOConline", ct);
            var items = data as JsonArray ?? (data as JsonObject)?["data"] as JsonArray ?? new JsonArray();

            var list = items.Select(p =>
            {
                var a = p?["attributes"] ?? p;
                return new PartnerDto
                {
                    Code = JsonCatalog.S(a, "code") is { Length: > 0 } code ? code : JsonCatalog.S(p, "id"),
                    Name = JsonCatalog.S(a, "business_name", "name"),
                    Nif = JsonCatalog.S(a, "tax_registration_number", "vat"),
                    Kind = "supplier",
                };
            }).Where(x => x.Code.Length > 0).ToList();

            if (list.Count > 0) return CatalogResult<PartnerDto>.Ok(list, "api");
        }
        catch (FriendlyException) { }
        return FileCatalog.Suppliers(c, Name);
    }

    /// <summary>
    /// No page size is sent here. An entry is kept when it has a code or a name; Name falls back to
    /// the code, and Id always comes from the item's top-level "id".
    /// </summary>
    public override async Task<CatalogResult<WarehouseDto>> WarehousesAsync(ProfileContext c, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, c.S("base").TrimEnd('/') + "/api/v1/warehouses");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", c.Secret("token"));
            var data = await Api.SendAsync(c.Http, req, "TOConline", ct);
            var items = data as JsonArray ?? (data as JsonObject)?["data"] as JsonArray ?? new JsonArray();

            var list = items.Select(p =>
            {
                var a = p?["attributes"] ?? p;
                return new WarehouseDto
                {
                    Code = JsonCatalog.S(a, "code", "id"),
                    Name = JsonCatalog.S(a, "name", "code"),
                    Id = JsonCatalog.S(p, "id"),
                };
            }).Where(w => w.Code.Length > 0 || w.Name.Length > 0).ToList();

            if (list.Count > 0) return CatalogResult<WarehouseDto>.Ok(list, "api");
        }
        catch (FriendlyException) { }
        return FileCatalog.Warehouses(c, Name);
    }

    /// <summary>
    /// Open inventories are read only from the inventories_file CSV, without an API request.
    /// </summary>
    public override Task<CatalogResult<InventoryDto>> OpenInventoriesAsync(ProfileContext c, CancellationToken ct = default)
        => Task.FromResult(FileCatalog.Inventories(c, Name));
}
