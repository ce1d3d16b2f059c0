/*
 * Builds the cloud system's createDocument request for sales invoices, delivery notes and
 * shipments, and posts it with the raw access token in the Authorization header. Inventory and
 * goods-receipt documents never reach the API: DeliverAsync hands them to FileShim, which exports
 * a file. Body is shared by DeliverAsync and TestAsync, and TestAsync only renders a sample
 * invoice as a preview without sending it. Settings are read through ProfileContext on every call,
 * and all catalogs come from the configured CSV files.
 */
namespace JalreRel.Core.Profiles;

using System.Text;
using System.Text.Json.Nodes;

/// <summary>
/// Cegid PHC GO (cloud). A Simple API cria o documento a partir de um corpo JSON com a
/// referência do cliente, o tipo de documento e os produtos. A URL e o token saem do
/// Integrações › Simple API de cada cliente. Verificado contra o Help Center PHC GO.
/// </summary>
public sealed class PhcGoProfile : ErpProfile
{
    public override string Id => "phcgo";
    public override string Name => "PHC GO";
    public override string Subtitle => "Cegid PHC GO (cloud) · Simple API";
    public override string Initials => "PG";
    public override string Channel => "API direta";
    /// <summary>
    /// Any type other than "fatura" that reaches Body, such as "expedicao", is sent with the
    /// doc_guia docType.
    /// </summary>
    public override string[] SupportedTypes => new[] { "fatura", "guia", "expedicao", "inventario", "rececao" };

    public override string VerificationNote =>
        "Help Center PHC GO: Simple API createDocument com header Authorization: {accessToken}; corpo {customer, " +
        "document{docType}, products[{reference, quantity, unitPrice, taxIncluded, taxPercentage, taxRegion}], " +
        "requestOptions{option:2 rascunho}}. Implementado; validar URL da instância e docType com conta do cliente. " +
        "Inventário/receção por ficheiro.";

    public override string[] SourcesUrls => new[]
    {
        "https://helpcenter.phcgo.net/PT/sug/ptxview.aspx?stamp=78e3dbc8b9f219ebbeg584",
        "https://sis50.phcgo.net/FullApiDoc/",
    };

    /// <summary>
    /// doc_guia has an empty default. A delivery note sent before it is configured is refused in
    /// Body, so it never goes out with the invoice's docType.
    /// </summary>
    public override IReadOnlyList<SettingDef> Settings => new List<SettingDef>
    {
        new("url", "Endereço da Simple API (createDocument)", SettingKind.Text, "", "Copiado do PHC GO › Integrações › Simple API.", null, true),
        new("token", "Access token", SettingKind.Secret, "", "", null, true),
        new("doc_fatura", "docType da fatura", SettingKind.Number, "1"),
        new("doc_guia", "docType da guia", SettingKind.Number, ""),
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
            System.IO.Path.Combine(Paths.DefaultExportDir, "phcgo")),
    };

    public override string Describe(string t) =>
        t is "inventario" or "rececao"
            ? "Ficheiro CSV para importar no PHC GO."
            : "Cria o documento em RASCUNHO (sem assinar) no PHC GO; certificar faz-se no PHC GO.";

    /// <summary>
    /// The inventory map is used only by the file export. DeliverAsync diverts those types to
    /// FileShim before Body runs.
    /// </summary>
    public override List<FieldMap> DefaultMap(string t) =>
        t is "inventario" or "rececao"
            ? new List<FieldMap> { new("ref", "code"), new("qtt", "qty"), new("lote", "lot"), new("armazem", "warehouse") }
            : new List<FieldMap> { new("reference", "code"), new("quantity", "qty"), new("unitPrice", "price") };

    /// <summary>
    /// The mapped fields become the keys of each product object. n counts only the lines that are
    /// kept, so lines with Qty 3, 0 and 2 reach Mapper.Json as positions 1 and 2.
    /// </summary>
    public JsonObject Body(Dc2Document d, ProfileContext c)
    {
        var lines = new JsonArray();
        var n = 0;
        var map = c.Map(d.Type);
        foreach (var l in d.Lines.Where(x => x.Qty > 0))
        {
            n++;
            // taxIncluded is set before the mapping loop, so a mapping that targets "taxIncluded"
            // replaces this default.
            var line = new JsonObject { ["taxIncluded"] = true };
            foreach (var m in map) line[m.Target] = Api.V(Mapper.Json(m, d, l, n));
            lines.Add(line);
        }

        var docType = d.Type == "fatura" ? c.S("doc_fatura") : c.S("doc_guia");
        if (d.Type != "fatura" && docType == "")
            throw new FriendlyException("Falta o docType da guia do PHC GO.", "Em Programa de faturação indique o «docType da guia» do PHC GO.");

        // An empty partner name is sent as "Consumidor final". The VerificationNote ties
        // requestOptions option 2 to draft creation, which matches the text returned by Describe.
        return new JsonObject
        {
            ["customer"] = new JsonObject
            {
                ["name"] = d.Partner.Name == "" ? "Consumidor final" : d.Partner.Name,
                ["taxNumber"] = d.Partner.Nif,
            },
            ["document"] = new JsonObject
            {
                ["docType"] = int.TryParse(docType, out var dt) ? dt : 1,
                ["externalReference"] = d.Number,
            },
            ["products"] = lines,
            ["requestOptions"] = new JsonObject { ["option"] = 2 },
        };
    }

    public override Task<TestResult> TestAsync(ProfileContext c, CancellationToken ct = default)
    {
        var r = new TestResult();
        r.Step(c.S("url").StartsWith("https://"), c.S("url") == "" ? "Falta o endereço da Simple API" : "Endereço da Simple API indicado");
        r.Step(c.Secret("token") != "", c.Secret("token") == "" ? "Falta o access token" : "Access token guardado no Gestor de Credenciais");
        r.Preview = Body(Samples.Of("fatura"), c).ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        r.Step(true, "Formato do documento válido (modo de prova: nada foi enviado)");
        // Fix is set only when at least one step failed.
        if (!r.Ok) r.Fix = "No PHC GO abra Integrações › Simple API, copie o endereço e o token e cole-os aqui.";
        return Task.FromResult(r);
    }

    public override async Task<DeliveryResult> DeliverAsync(Dc2Document d, ProfileContext c, CancellationToken ct = default)
    {
        // Require runs before the file diversion, so every document type goes through its check.
        Require(d, this);
        if (d.Type is "inventario" or "rececao")
            return await new FileShim(this).DeliverAsync(d, c, ct);

        using var req = new HttpRequestMessage(HttpMethod.Post, c.S("url"))
        {
            Content = new StringContent(Body(d, c).ToJsonString(), Encoding.UTF8, "application/json"),
        };
        // PHC GO usa o token como valor directo do header, sem o prefixo "Bearer".
        req.Headers.TryAddWithoutValidation("Authorization", c.Secret("token"));
        // The number is read from result[0].docNumber, then from a top-level docNumber. If neither
        // is present, the literal "rascunho" is returned.
        var response = await Api.SendAsync(c.Http, req, "PHC GO", ct);
        return new DeliveryResult
        {
            ErpNumber = response?["result"]?[0]?["docNumber"]?.ToString() ?? response?["docNumber"]?.ToString() ?? "rascunho",
            Message = "Documento criado em rascunho no PHC GO.",
        };
    }

    /// <summary>
    /// All four catalogs come only from the CSV files named in the settings. No API request is made
    /// here.
    /// </summary>
    public override Task<CatalogResult<PartnerDto>> CustomersAsync(ProfileContext c, CancellationToken ct = default)
        => Task.FromResult(FileCatalog.Customers(c, Name));

    public override Task<CatalogResult<PartnerDto>> SuppliersAsync(ProfileContext c, CancellationToken ct = default)
        => Task.FromResult(FileCatalog.Suppliers(c, Name));

    public override Task<CatalogResult<WarehouseDto>> WarehousesAsync(ProfileContext c, CancellationToken ct = default)
        => Task.FromResult(FileCatalog.Warehouses(c, Name));

    public override Task<CatalogResult<InventoryDto>> OpenInventoriesAsync(ProfileContext c, CancellationToken ct = default)
        => Task.FromResult(FileCatalog.Inventories(c, Name));
}
