/*
 * Adapts the connector's documents, catalogues and orders to a cloud invoicing API that takes its
 * key as HTTP Basic credentials. Every call builds its request through Req, sends it with
 * Api.SendAsync and maps the JSON arrays it gets back into the connector's DTOs. Lists are read in
 * pages of 100 until a page comes back short or empty. Invoices and guides are posted as JSON
 * built by Body, while inventory and reception go to FileShim, which writes a stock import file.
 * Catalogue and order reads fall back to local files when the API gives nothing or fails.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace JalreRel.Core.Profiles;

/// API 1.1 do Vendus: chave enviada por autenticação Basic; documentos com type FT/FR/FS/GT/GR e
/// mode=tests para prova. Artigos no campo "items" dos documentos. Inventário e receção geram
/// o ficheiro de importação de stock.
public sealed class VendusProfile : ErpProfile
{
    /// <summary>
    /// Request paths such as "/products/" are appended directly, so each path begins with a slash
    /// and the base has none at its end. A non-empty DC2C_VENDUS_BASE environment variable overrides
    /// it.
    /// </summary>
    public string Base { get; init; } =
        Environment.GetEnvironmentVariable("DC2C_VENDUS_BASE") is { Length: > 0 } ovr ? ovr : "https://www.vendus.pt/ws/v1.1";
    public override string Id => "vendus";
    public override string Name => "Vendus";
    public override string Subtitle => "Cloud · Cegid Vendus";
    public override string Initials => "VE";
    public override string Channel => "API direta";
    public override bool ProvidesArticles => true;
    public override string VerificationNote =>
        "Documentação oficial Cegid Vendus API v1.1: GET /products, POST /documents (type FT/FR/FS/GT/GR, items[{reference, qty, gross_price}], client, stock_operation, movement_of_goods, mode normal|tests). Os documentos ficam emitidos e certificados pelo Vendus. Inventário/receção por CSV de importação de stock (Ajuda Vendus › Gerir stock).";
    public override string[] SourcesUrls => new[] {
        "https://www.vendus.cv/ws/v1.1/documents.doc",
        "https://www.vendus.pt/ajuda/implementar-api-vendus/",
        "https://www.vendus.pt/ajuda/gerir-stock/" };

    /// <summary>
    /// Read through c.Secret and c.S: api_key feeds Req, and register_id, invoice_type, guide_type
    /// and tests feed Body. The check box counts as on only when it equals "1", so its default "0"
    /// means normal mode.
    /// </summary>
    public override IReadOnlyList<SettingDef> Settings => new[]
    {
        new SettingDef("api_key", "Chave da API (Vendus › Apps › API)", SettingKind.Secret, "", "Fica no Gestor de Credenciais do Windows.", null, true),
        new SettingDef("register_id", "Caixa (register_id)", SettingKind.Text, "", "Vazio = caixa por omissão da conta."),
        new SettingDef("guide_type", "Tipo de guia", SettingKind.Select, "GT", "", new[]{"GT","GR"}),
        new SettingDef("invoice_type", "Tipo de fatura", SettingKind.Select, "FT", "", new[]{"FT","FR","FS"}),
        new SettingDef("tests", "Modo de testes do Vendus (documentos sem valor fiscal)", SettingKind.Check, "0"),
        new SettingDef("export_dir", "Pasta para ficheiros de stock (inventário/receção)", SettingKind.Folder, Path.Combine(Paths.DefaultExportDir, "vendus")),
        new SettingDef("customers_file", "Ficheiro de clientes (CSV, opcional)", SettingKind.File, "",
            "Se a API não listar clientes, exporte-os no programa e indique o ficheiro."),
        new SettingDef("suppliers_file", "Ficheiro de fornecedores (CSV, opcional)", SettingKind.File),
        new SettingDef("warehouses_file", "Ficheiro de armazéns (CSV, opcional)", SettingKind.File),
        new SettingDef("orders_purchase_dir", "Pasta de encomendas a fornecedor (opcional)", SettingKind.Folder, "",
            "Um CSV por encomenda, para a Receção comparar o encomendado com o recebido."),
        new SettingDef("orders_sale_dir", "Pasta de encomendas de cliente (opcional)", SettingKind.Folder, "",
            "Um CSV por encomenda, para o Picking e a Expedição conferirem por leitura.")
    };

    /// <summary>
    /// Any type other than fatura, guia and expedicao gets the stock-file text, which matches the
    /// file branch in DeliverAsync.
    /// </summary>
    public override string Describe(string t) => t switch
    {
        "fatura" => "Emite a fatura no Vendus (o Vendus numera e certifica).",
        "guia" or "expedicao" => "Emite a guia no Vendus com dados de carga/descarga; a comunicação à AT é feita pelo Vendus.",
        _ => "Cria o ficheiro de importação de stock do Vendus (Referência; Quantidade; Armazém)."
    };

    /// <summary>
    /// Stock-file types map output columns by header text. Every other type maps JSON fields of
    /// each entry in items. Only invoices take gross_price from the line price; other types map it
    /// to the source named "empty".
    /// </summary>
    public override List<FieldMap> DefaultMap(string t)
    {
        if (t == "inventario" || t == "rececao")
            return new List<FieldMap> {
                new("Referência", "code"), new("Quantidade", "qty"), new("Loja", "warehouse"),
                new("Lote", "lot")};
        return new List<FieldMap> {
            new("reference", "code"), new("qty", "qty"),
            new("gross_price", t == "fatura" ? "price" : "empty"),
            new("text", "lot_location")};
    }

    /// <summary>
    /// The key is the Basic user name with an empty password, so the encoded credential is the key
    /// followed by a colon. An empty key stops here, before any network call, with a message and a
    /// fix hint.
    /// </summary>
    private HttpRequestMessage Req(ProfileContext c, HttpMethod m, string path)
    {
        var key = c.Secret("api_key");
        if (key == "")
            throw new FriendlyException("Falta a chave da API do Vendus.",
                "No Vendus abra Apps › API, copie a chave e cole-a em Programa de faturação.");
        var req = new HttpRequestMessage(m, Base + path);
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(key + ":")));
        return req;
    }

    /// <summary>
    /// Makes only read calls: a three-product sample and the register list. It then renders the
    /// invoice body the sample would produce, without sending it. A FriendlyException adds one
    /// failed step with its fix hint, and the steps already recorded stay.
    /// </summary>
    public override async Task<TestResult> TestAsync(ProfileContext c, CancellationToken ct = default)
    {
        var r = new TestResult();
        try
        {
            var products = await Api.SendAsync(c.Http,
                Req(c, HttpMethod.Get, "/products/?per_page=3"), "Vendus", ct);
            r.Step(true, "Ligação à API do Vendus");
            // A response that is not an array counts as zero products, yet this step still passes
            // because the call itself succeeded.
            r.Step(true, $"Artigos acessíveis ({(products as JsonArray)?.Count ?? 0} de amostra)");
            var regs = await Api.SendAsync(c.Http,
                Req(c, HttpMethod.Get, "/registers/"), "Vendus", ct) as JsonArray;
            r.Step((regs?.Count ?? 0) > 0, $"{regs?.Count ?? 0} caixa(s) disponível(eis)");
            r.Step(true, "Modo de prova: nada foi emitido no Vendus");
            r.Preview = Body(Samples.Of("fatura"), c).ToJsonString(
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }
        catch (FriendlyException ex) { r.Step(false, ex.Message); r.Fix = ex.Fix; }
        return r;
    }

    /// <summary>
    /// For example, 250 products take three requests, which return 100, 100 and 50 rows. Numbers
    /// are parsed in invariant culture, so "12.50" reads as 12.5. An unparsable price becomes 0,
    /// but a missing or unparsable stock becomes null, which keeps it apart from zero stock.
    /// </summary>
    public override async Task<List<ArticleDto>> ArticlesAsync(ProfileContext c, CancellationToken ct = default)
    {
        var all = new List<ArticleDto>();
        for (int page = 1; page < 200; page++)
        {
            var data = await Api.SendAsync(c.Http,
                Req(c, HttpMethod.Get, $"/products/?per_page=100&page={page}"), "Vendus", ct) as JsonArray;
            if (data == null || data.Count == 0) break;
            all.AddRange(data.Select(p => new ArticleDto
            {
                Code = p?["reference"]?.ToString() ?? "",
                Ean = p?["barcode"]?.ToString() ?? "",
                Description = p?["title"]?.ToString() ?? "",
                Price = double.TryParse(p?["gross_price"]?.ToString(),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var pr) ? pr : 0,
                Stock = p?["stock"] == null ? (double?)null : double.TryParse(p["stock"]!.ToString(),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var q) ? q : (double?)null
            }));
            if (data.Count < 100) break;
        }
        // Products without a reference are dropped only after paging, so they still count toward
        // the page size that ends the loop.
        return all.Where(a => a.Code != "").ToList();
    }

    public override async Task<List<OrderDto>> OrdersAsync(string kind, ProfileContext c, CancellationToken ct = default)
    {
        // Compras não passam pela API; as restantes tentam documents type=EC, senão lê o
        // ficheiro JSON/CSV da pasta de entrada (fluxo clássico de trocas com o ERP).
        try
        {
            if (kind != "purchase")
            {
                // Reads a single page of up to 50 documents of type EC.
                var data = await Api.SendAsync(c.Http,
                    Req(c, HttpMethod.Get, "/documents/?type=EC&per_page=50"), "Vendus", ct) as JsonArray;
                var list = new List<OrderDto>();
                foreach (var doc in data ?? new JsonArray())
                {
                    var o = new OrderDto
                    {
                        Reference = doc?["number"]?.ToString() ?? "",
                        PartnerName = doc?["client"]?["name"]?.ToString() ?? "",
                        PartnerNif = doc?["client"]?["fiscal_id"]?.ToString() ?? "",
                        Date = doc?["date"]?.ToString() ?? ""
                    };
                    if (doc?["items"] is JsonArray items)
                        foreach (var ln in items)
                            o.Lines.Add(new OrderLineDto
                            {
                                Code = ln?["reference"]?.ToString() ?? "",
                                Description = ln?["title"]?.ToString() ?? "",
                                Qty = double.TryParse(ln?["qty"]?.ToString(), System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture, out var q) ? q : 0,
                                Price = double.TryParse(ln?["gross_price"]?.ToString(), System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture, out var pp) ? pp : 0
                            });
                    // Orders without items are skipped. If none remain, or any exception is
                    // raised, the list comes from the input folder instead.
                    if (o.Lines.Count > 0) list.Add(o);
                }
                if (list.Count > 0) return list;
            }
        }
        catch { }
        return FileOrders.Read(c, kind);
    }

    /// <summary>
    /// A row's code is its id, or else its reference, and rows with neither are skipped.
    /// FileCatalog.IsFinal sets the final-consumer flag from the tax id, name and code. Only a
    /// FriendlyException leads to the customer file, and if that file is empty too, the result
    /// carries the API message and fix text. A successful call with no customers still returns Ok.
    /// </summary>
    public override async Task<CatalogResult<PartnerDto>> CustomersAsync(ProfileContext c, CancellationToken ct = default)
    {
        try
        {
            var all = new List<PartnerDto>();
            for (int page = 1; page < 200; page++)
            {
                var data = await Api.SendAsync(c.Http,
                    Req(c, HttpMethod.Get, $"/clients/?per_page=100&page={page}"), "Vendus", ct) as JsonArray;
                if (data == null || data.Count == 0) break;
                foreach (var p in data)
                {
                    var code = JsonCatalog.S(p, "id", "reference");
                    if (code == "") continue;
                    all.Add(new PartnerDto {
                        Code = code, Name = JsonCatalog.S(p, "name", "title"),
                        Nif = JsonCatalog.S(p, "fiscal_id", "nif"), Kind = "customer",
                        Email = JsonCatalog.S(p, "email"),
                        IsFinalConsumer = FileCatalog.IsFinal(
                            JsonCatalog.S(p, "fiscal_id", "nif"), JsonCatalog.S(p, "name"), code)
                    });
                }
                if (data.Count < 100) break;
            }
            return CatalogResult<PartnerDto>.Ok(all, "api");
        }
        catch (FriendlyException ex)
        {
            var file = FileCatalog.Customers(c, Name);
            return file.Items.Count > 0 ? file : CatalogResult<PartnerDto>.Failed(ex.Message + " " + ex.Fix);
        }
    }

    /// <summary>
    /// Uses the same paging and code rules as customers, but has no final-consumer flag. An empty
    /// API result also falls through to the supplier file, which is returned whatever it holds.
    /// </summary>
    public override async Task<CatalogResult<PartnerDto>> SuppliersAsync(ProfileContext c, CancellationToken ct = default)
    {
        try
        {
            var all = new List<PartnerDto>();
            for (int page = 1; page < 200; page++)
            {
                var data = await Api.SendAsync(c.Http,
                    Req(c, HttpMethod.Get, $"/suppliers/?per_page=100&page={page}"), "Vendus", ct) as JsonArray;
                if (data == null || data.Count == 0) break;
                foreach (var p in data)
                {
                    var code = JsonCatalog.S(p, "id", "reference");
                    if (code == "") continue;
                    all.Add(new PartnerDto {
                        Code = code, Name = JsonCatalog.S(p, "name", "title"),
                        Nif = JsonCatalog.S(p, "fiscal_id", "nif"), Kind = "supplier",
                        Email = JsonCatalog.S(p, "email")
                    });
                }
                if (data.Count < 100) break;
            }
            if (all.Count > 0) return CatalogResult<PartnerDto>.Ok(all, "api");
        }
        catch (FriendlyException) { }
        return FileCatalog.Suppliers(c, Name);
    }

    /// <summary>
    /// Tries three paths in order and returns the first that yields at least one entry with a code
    /// or a name. A response may be a bare array or an object holding a data array. A failure on
    /// one path moves on to the next, and when none gives entries, the warehouse file is used.
    /// </summary>
    public override async Task<CatalogResult<WarehouseDto>> WarehousesAsync(ProfileContext c, CancellationToken ct = default)
    {
        try
        {
            foreach (var path in new[] { "/stores/", "/store/", "/warehouses/" })
            {
                try
                {
                    var data = await Api.SendAsync(c.Http, Req(c, HttpMethod.Get, path), "Vendus", ct);
                    var arr = data as JsonArray ?? (data as JsonObject)?["data"] as JsonArray ?? new JsonArray();
                    var list = arr.Select(p => new WarehouseDto
                    {
                        Id = JsonCatalog.S(p, "id"),
                        Code = JsonCatalog.S(p, "id", "reference"),
                        Name = JsonCatalog.S(p, "title", "name")
                    }).Where(w => w.Code.Length > 0 || w.Name.Length > 0).ToList();
                    if (list.Count > 0) return CatalogResult<WarehouseDto>.Ok(list, "api");
                }
                catch { }
            }
        }
        catch { }
        return FileCatalog.Warehouses(c, Name);
    }

    public override Task<CatalogResult<InventoryDto>> OpenInventoriesAsync(ProfileContext c, CancellationToken ct = default) =>
        Task.FromResult(CatalogResult<InventoryDto>.Unsupported(
            "O Vendus não disponibiliza inventários abertos por API para retomar no terminal. " +
            "Comece um inventário novo e escolha o armazém (ou importe stock por CSV)."));

    /// <summary>
    /// Also renders the preview in TestAsync, so it makes no network call. Lines with zero or
    /// negative quantity are left out, and n counts only the kept lines: with quantities 2, 0 and
    /// 5, the items get positions 1 and 2. A mapped value that is an empty string leaves that field
    /// out.
    /// </summary>
    public JsonObject Body(Dc2Document d, ProfileContext c)
    {
        var map = c.Map(d.Type);
        var items = new JsonArray();
        int n = 0;
        foreach (var ln in d.Lines.Where(x => x.Qty > 0))
        {
            n++;
            var item = new JsonObject();
            foreach (var m in map)
            {
                var v = Mapper.Json(m, d, ln, n);
                if (v is string s && s == "") continue;
                item[m.Target] = Api.V(v);
            }
            items.Add(item);
        }
        // Only fatura uses the invoice-type setting; every other type sent here uses the guide
        // type.
        var body = new JsonObject
        {
            ["type"] = d.Type == "fatura" ? c.S("invoice_type") : c.S("guide_type"),
            ["items"] = items,
            ["external_reference"] = d.Number,
            ["mode"] = c.S("tests") == "1" ? "tests" : "normal"
        };
        // Sent as a number, and only when set; when empty, the account's default register applies.
        if (c.S("register_id") != "") body["register_id"] = long.TryParse(c.S("register_id"), out var reg) ? reg
            : throw new FriendlyException("A caixa (register_id) do Vendus tem de ser um número.", "Em Programa de faturação corrija a «Caixa (register_id)» ou deixe-a vazia.");
        // A client is added when either the tax id or the name is present.
        if (d.Partner.Nif != "" || d.Partner.Name != "")
            body["client"] = new JsonObject { ["fiscal_id"] = d.Partner.Nif, ["name"] = d.Partner.Name };
        // The load point takes the document's date and a time five minutes later, so a document
        // dated 10:00 loads at 10:05. Missing transport details are sent as empty strings.
        if (d.Type != "fatura")
            body["movement_of_goods"] = new JsonObject
            {
                ["vehicle_id"] = d.Transport?.Vehicle ?? "",
                ["show_prices"] = "no",
                ["loadpoint"] = new JsonObject { ["date"] = d.Date.AddMinutes(5).ToString("yyyy-MM-dd"),
                    ["time"] = d.Date.AddMinutes(5).ToString("HH:mm"), ["address"] = d.Transport?.LoadPlace ?? "" },
                ["landpoint"] = new JsonObject { ["address"] = d.Transport?.UnloadPlace ?? "" }
            };
        return body;
    }

    /// <summary>
    /// Stock types go to FileShim, which writes the import file under this profile's identity and
    /// column map. For the API types, the request is built before the dry-run check, so a missing
    /// key still fails in dry run although nothing is posted. ErpNumber is empty when the response
    /// has no number.
    /// </summary>
    public override async Task<DeliveryResult> DeliverAsync(Dc2Document d, ProfileContext c, CancellationToken ct = default)
    {
        Require(d, this);
        if (d.Type == "inventario" || d.Type == "rececao")
            return await new FileShim(this).DeliverAsync(d, c, ct);
        var req = Req(c, HttpMethod.Post, "/documents/");
        req.Content = new StringContent(Body(d, c).ToJsonString(), Encoding.UTF8, "application/json");
        if (c.DryRun) return new DeliveryResult { Message = "Modo de prova" };
        var doc = await Api.SendAsync(c.Http, req, "Vendus", ct);
        return new DeliveryResult { ErpNumber = doc?["number"]?.ToString() ?? "",
            Message = "Documento emitido no Vendus" + (c.S("tests") == "1" ? " (modo de testes)" : "") };
    }
}

/// Reaproveita o gerador de ficheiro para o Vendus.
internal sealed class FileShim : FileProfile
{
    /// <summary>
    /// The profile whose identity, descriptions and column maps the file generator uses.
    /// </summary>
    private readonly ErpProfile p;
    public FileShim(ErpProfile p) { this.p = p; }
    public override string Id => p.Id;
    public override string Name => p.Name;
    public override string Subtitle => p.Subtitle;
    public override string Describe(string t) => p.Describe(t);
    public override List<FieldMap> DefaultMap(string t) => p.DefaultMap(t);
}
