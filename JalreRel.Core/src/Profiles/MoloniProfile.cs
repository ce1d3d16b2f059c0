/*
 * Connects the terminal to the cloud invoicing and stock service through its HTTP API. Every
 * public operation first gets an access token with the password grant (Token), then resolves the
 * company (Company), and only then calls endpoints through Call. Call posts form fields and turns
 * error payloads into FriendlyException. Catalog reads page through results 50 at a time, and most
 * fall back to file-based catalogs when the service fails. DeliverAsync turns counts and receipts
 * into one stock movement per changed article, and invoices or delivery notes into a single draft
 * document whose product lines are looked up by reference or EAN.
 */
using System.Net.Http;
using System.Text.Json.Nodes;

namespace JalreRel.Core.Profiles;

// Moloni (Cloud, API de escrita). Documentação oficial:
//   https://www.moloni.pt/dev/ → grant (password), companies/getAll,
//   productStocks/insert (company_id, product_id, movement_date, qty, warehouse_id, notes),
//   billsOfLading/insert, invoices/insert (company_id, date, document_set_id,
//   products[product_id,name,qty,price,summary,taxes], your_reference, notes, status).
// Chamadas como POST com parâmetros no corpo (application/x-www-form-urlencoded) e JSON de resposta; o grant vai por GET.
public sealed class MoloniProfile : ErpProfile
{
    /// <summary>
    /// Root of every endpoint URL built by Token and Call; it is init-only, so it can only be
    /// changed when the profile is constructed. A non-empty DC2C_MOLONI_BASE environment variable
    /// overrides it.
    /// </summary>
    public string Base { get; init; } =
        Environment.GetEnvironmentVariable("DC2C_MOLONI_BASE") is { Length: > 0 } ovr ? ovr : "https://api.moloni.pt/v1";

    public override string Id => "moloni";
    public override string Name => "Moloni";
    public override string Subtitle => "Cloud";
    public override string Initials => "MO";
    public override string Channel => "API direta";
    public override bool ProvidesArticles => true;
    public override string VerificationNote => "Documentação oficial: grant (password), companies/getAll, products/getAll, productStocks/insert (company_id, product_id, movement_date, qty, warehouse_id, notes), billsOfLading/insert e invoices/insert (company_id, date, document_set_id, products[], status=0 rascunho). Implementado; validar com conta Moloni de testes (Developer ID).";
    public override string[] SourcesUrls => new[] {
        "https://www.moloni.pt/dev/",
        "https://www.moloni.pt/dev/products/product-stocks/insert/",
        "https://www.moloni.pt/dev/documents/bills-of-lading/insert/",
        "https://www.moloni.pt/dev/documents/invoices/insert/" };

    /// <summary>
    /// The three optional ids change behaviour when left empty: Company then takes the first
    /// company, DeliverAsync takes the first document set, and stock movements leave out the
    /// warehouse field.
    /// </summary>
    public override IReadOnlyList<SettingDef> Settings => new List<SettingDef> {
        new("client_id", "Identificador de programador (client_id)", SettingKind.Text, "",
            "Onde encontrar: em moloni.pt, entre na sua conta, abra Developers e copie o Developer ID.", null, true),
        new("client_secret", "Código secreto (Client Secret)", SettingKind.Secret, "",
            "Onde encontrar: na mesma página Developers do Moloni, ao lado do Developer ID. Fica guardado em segurança no Windows.", null, true),
        new("username", "Email de acesso ao Moloni", SettingKind.Text, "",
            "Onde encontrar: o mesmo email com que entra em moloni.pt.", null, true),
        new("password", "Palavra-passe do Moloni", SettingKind.Secret, "",
            "Onde encontrar: a mesma palavra-passe com que entra em moloni.pt. Fica guardada em segurança no Windows.", null, true),
        new("company_id", "Número da empresa (opcional)", SettingKind.Text, "",
            "Onde encontrar: no Moloni, o identificador da empresa. Deixe vazio para usar a primeira empresa da conta.", null, false),
        new("warehouse_id", "Armazém (opcional)", SettingKind.Text, "",
            "Onde encontrar: no Moloni, o identificador do armazém. Deixe vazio para o armazém por omissão.", null, false),
        new("document_set_id", "Série de documentos (opcional)", SettingKind.Text, "",
            "Onde encontrar: no Moloni, a série de documentos. Deixe vazio para usar a primeira série.", null, false),
        new("customers_file", "Ficheiro de clientes (CSV, opcional)", SettingKind.File, "",
            "Se a API não listar clientes, exporte-os no programa e indique o ficheiro."),
        new("suppliers_file", "Ficheiro de fornecedores (CSV, opcional)", SettingKind.File),
        new("warehouses_file", "Ficheiro de armazéns (CSV, opcional)", SettingKind.File),
        new("orders_purchase_dir", "Pasta de encomendas a fornecedor (opcional)", SettingKind.Folder, "",
            "Um CSV por encomenda, para a Receção comparar o encomendado com o recebido."),
        new("orders_sale_dir", "Pasta de encomendas de cliente (opcional)", SettingKind.Folder, "",
            "Um CSV por encomenda, para o Picking e a Expedição conferirem por leitura.")
    };

    /// <summary>
    /// Any type other than the three named, including unknown ones, gets the delivery-note text,
    /// just as DeliverAsync sends every type that is not a stock or invoice type to
    /// billsOfLading/insert.
    /// </summary>
    public override string Describe(string t) => t switch
    {
        "inventario" => "Ajusta o stock no Moloni pela diferença entre o contado e o stock atual (movimento de stock).",
        "rececao" => "Dá entrada de stock no Moloni (movimento de stock positivo, com lote nas notas).",
        "fatura" => "Cria a fatura em RASCUNHO no Moloni; fechar e certificar faz-se no Moloni.",
        _ => "Cria a guia de transporte em RASCUNHO no Moloni; fechar e comunicar à AT faz-se no Moloni."
    };

    /// <summary>
    /// DeliverAsync reads only the reference, ean, notes and summary targets from the active map;
    /// quantity, price, date and warehouse come straight from the document and settings.
    /// </summary>
    public override List<FieldMap> DefaultMap(string t) => t is "inventario" or "rececao"
        ? new List<FieldMap> { new("reference","code"), new("ean","ean"), new("qty","qty"), new("warehouse_id","warehouse"),
            new("notes","lot_location"), new("movement_date","datetime","") }
        : new List<FieldMap> { new("reference","code"), new("ean","ean"), new("qty","qty"), new("price","price"), new("summary","lot_location") };

    /// <summary>
    /// Requests a fresh access token on every call; no token is cached between operations.
    /// </summary>
    private async Task<string> Token(ProfileContext c, CancellationToken ct)
    {
        var body = $"grant_type=password&client_id={E(c.S("client_id"))}&client_secret={E(c.Secret("client_secret"))}&username={E(c.S("username"))}&password={E(c.Secret("password"))}";
        // All four credentials must be non-empty, and this check runs before any request, so a
        // missing value never reaches the network.
        if (c.S("client_id")=="" || c.Secret("client_secret")=="" || c.S("username")=="" || c.Secret("password")=="")
            throw new FriendlyException("Faltam dados de acesso ao Moloni.", "Preencha Developer ID, Client Secret, email e palavra-passe e carregue em Testar.");
        JsonNode? r;
        try {
            // The grant goes as a GET with escaped query parameters. Only non-transient failures
            // are reworded as rejected credentials; transient ones propagate unchanged.
            r = await Api.SendAsync(c.Http, new HttpRequestMessage(HttpMethod.Get, Base + "/grant/?" + body), "Moloni", ct);
        } catch (FriendlyException e) when (!e.Transient) { throw new FriendlyException("O Moloni recusou os dados de acesso.", "Confirme o Developer ID, o Client Secret, o email e a palavra-passe."); }
        // A reply without access_token, including a null body, counts as a failed login.
        var token = r?["access_token"]?.ToString();
        if (token is null) throw new FriendlyException("O Moloni não devolveu sessão.", "Confirme os dados de acesso.");
        return token;
    }

    /// <summary>
    /// Percent-escapes a value for a URL query, so an &amp; or = inside a password or token cannot
    /// split the parameter list.
    /// </summary>
    private static string E(string s) => Uri.EscapeDataString(s);

    private async Task<JsonNode?> Call(ProfileContext c, string token, string ep, Dictionary<string,string> form, CancellationToken ct)
    {
        // The token and json=true travel in the query string while the fields go in a form body. A
        // new request is built per call because an HttpRequestMessage cannot be sent twice.
        var req = new HttpRequestMessage(HttpMethod.Post, $"{Base}/{ep}/?access_token={E(token)}&json=true") { Content = Api.Form(form) };
        // An array reply counts as an error list only when every element has a description and the
        // first also has a code; at most three descriptions go into the message. Any other array,
        // such as a product list, is returned unchanged.
        var r = await Api.SendAsync(c.Http, req, "Moloni", ct);
        // A API pode assinalar erros dentro do corpo da resposta.
        if (r is JsonArray arr && arr.Count > 0 && arr[0]?["code"] != null && arr[0]?["description"] != null
            && r.ToJsonString().Contains("\"code\"") && arr.All(x => x?["description"] != null))
            throw new FriendlyException("O Moloni recusou: " + string.Join("; ", arr.Select(x => x?["description"]?.ToString()).Take(3)),
                "Corrija no Moloni (ex.: artigo, série ou armazém) e use Reenviar.");
        // An object reply whose valid field is 0 is a rejection; the message prefers Api.ErrorText
        // and falls back to the raw JSON.
        if (r is JsonObject o && o["valid"]?.ToString() == "0")
            throw new FriendlyException("O Moloni recusou o documento: " + (Api.ErrorText(r) ?? o.ToJsonString()),
                "Corrija e use Reenviar.");
        // Replies that pass both checks are returned as is; most callers cast them to JsonArray
        // and treat a non-array as no data.
        return r;
    }

    /// <summary>
    /// A configured company_id is returned without any network call; otherwise the first company
    /// listed for the account is used, and an account with none raises FriendlyException.
    /// </summary>
    private async Task<string> Company(ProfileContext c, string tk, CancellationToken ct)
    {
        if (c.S("company_id") != "") return c.S("company_id");
        var all = await Call(c, tk, "companies/getAll", new(), ct) as JsonArray;
        var id = all?.FirstOrDefault()?["company_id"]?.ToString();
        if (id is null) throw new FriendlyException("A conta Moloni não tem empresas.", "Confirme a conta usada.");
        return id;
    }

    /// <summary>
    /// Runs read-only checks in order, one step each. The first FriendlyException ends the run with
    /// a failed step and its fix, so later steps are not recorded.
    /// </summary>
    public override async Task<TestResult> TestAsync(ProfileContext c, CancellationToken ct = default)
    {
        var result = new TestResult();
        try
        {
            var tk = await Token(c, ct); result.Step(true, "Ligação à API do Moloni");
            var company = await Company(c, tk, ct);
            result.Step(true, $"Empresa encontrada (company_id {company})");
            var wh = await Call(c, tk, "warehouses/getAll", new() { ["company_id"] = company }, ct) as JsonArray;
            // An empty or non-array warehouse list marks this step as failed, but the run
            // continues.
            result.Step((wh?.Count ?? 0) > 0, $"{wh?.Count ?? 0} armazém(ns)");
            // Asks for only three products, which is enough to prove read access.
            var prods = await Call(c, tk, "products/getAll", new() { ["company_id"] = company, ["qty"] = "3" }, ct) as JsonArray;
            result.Step(prods is not null, $"Artigos acessíveis ({prods?.Count ?? 0} de amostra)");
            result.Step(true, "Modo de prova: nada foi gravado no Moloni");
            // The preview renders the active inventory map against the first sample line as line
            // number 1, showing the fields a stock movement would carry; nothing is sent.
            var doc = Samples.Inventory(); var l = doc.Lines[0];
            result.Preview = "{ " + string.Join(",\n  ", c.Map("inventario").Select(m => $"\"{m.Target}\": \"{Mapper.Text(m, doc, l, 1)}\"")) + " }";
        }
        catch (FriendlyException e) { result.Step(false, e.Message); result.Fix = e.Fix; }
        return result;
    }

    /// <summary>
    /// Pages through products 50 at a time; the offset limit of 20000 allows at most 400 pages, so
    /// at most 20000 articles are read.
    /// </summary>
    public override async Task<List<ArticleDto>> ArticlesAsync(ProfileContext c, CancellationToken ct = default)
    {
        var tk = await Token(c, ct);
        var company = await Company(c, tk, ct);
        var list = new List<ArticleDto>();
        for (var off = 0; off < 20000; off += 50)
        {
            var r = await Call(c, tk, "products/getAll",
                new() { ["company_id"]=company, ["qty"]="50", ["offset"]=off.ToString() }, ct) as JsonArray;
            if (r is null || r.Count == 0) break;
            // Stock stays null when the service omits it, so unknown stock is not confused with
            // zero; a missing unit defaults to UN.
            list.AddRange(r.Select(p => new ArticleDto {
                Code = p?["reference"]?.ToString() ?? "", Ean = p?["ean"]?.ToString() ?? "",
                Description = p?["name"]?.ToString() ?? "", Price = D(p?["price"]),
                Stock = p?["stock"] is null ? null : D(p["stock"]),
                Unit = p?["measurement_unit"]?["short_name"]?.ToString() ?? "UN"
            }));
            // A short page is taken as the last one, which saves a final empty request: 120
            // products take pages of 50, 50 and 20.
            if (r.Count < 50) break;
        }
        // Products without a reference are dropped, so every returned article has a non-empty
        // Code.
        return list.Where(a => a.Code != "").ToList();
    }
    /// <summary>
    /// Reads only the first 50 orders, with no paging. Any exception, or a result with no usable
    /// orders, falls back to FileOrders.Read, so callers never see the API error here.
    /// </summary>
    public override async Task<List<OrderDto>> OrdersAsync(string kind, ProfileContext c, CancellationToken ct = default)
    {
        try
        {
            var tk = await Token(c, ct); var company = await Company(c, tk, ct);
            // Only "purchase" selects supplier orders; every other kind reads customer orders.
            var ep = kind=="purchase" ? "supplierOrders/getAll" : "customerOrders/getAll";
            var r = await Call(c, tk, ep, new() { ["company_id"] = company, ["qty"] = "50" }, ct) as JsonArray;
            var list = new List<OrderDto>();
            foreach (var d in r ?? new JsonArray())
            {
                // The reference falls back from number to the document set name, then to empty;
                // the partner name falls back from entity_name to name.
                var o = new OrderDto { Reference = d?["number"]?.ToString() ?? d?["document_set_name"]?.ToString() ?? "",
                    PartnerName = d?["entity_name"]?.ToString() ?? d?["name"]?.ToString() ?? "",
                    PartnerNif = d?["entity_vat"]?.ToString() ?? "", Date = d?["date"]?.ToString() ?? "" };
                if (d?["products"] is JsonArray prods) foreach (var p in prods)
                    o.Lines.Add(new OrderLineDto { Code = p?["reference"]?.ToString() ?? "", Description = p?["name"]?.ToString() ?? "",
                        Qty = D(p?["qty"]), Price = D(p?["price"]), Ean = p?["ean"]?.ToString() ?? "" });
                // Orders without product lines are dropped, so an API reply with none leads to the
                // file fallback.
                if (o.Lines.Count>0) list.Add(o);
            }
            if (list.Count>0) return list;
        }
        catch { }
        return FileOrders.Read(c, kind);
    }

    /// <summary>
    /// Uses the same 50-per-page loop and stop rules as ArticlesAsync. On FriendlyException the
    /// file catalog is used if it has items; otherwise a failed result carries the message and fix.
    /// Other exceptions propagate.
    /// </summary>
    public override async Task<CatalogResult<PartnerDto>> CustomersAsync(ProfileContext c, CancellationToken ct = default)
    {
        try
        {
            var tk = await Token(c, ct); var company = await Company(c, tk, ct);
            var list = new List<PartnerDto>();
            for (var off = 0; off < 20000; off += 50)
            {
                var r = await Call(c, tk, "customers/getAll", new() { ["company_id"] = company, ["qty"] = "50", ["offset"] = off.ToString() }, ct) as JsonArray;
                if (r is null || r.Count == 0) break;
                foreach (var p in r)
                {
                    // Entries whose code comes back empty are skipped.
                    var code = JsonCatalog.S(p, "number", "customer_code", "customer_id"); if (code=="") continue;
                    list.Add(new() { Code=code, Name=JsonCatalog.S(p,"name","company_name"), Nif=JsonCatalog.S(p,"vat"), Kind="customer",
                        Address=JsonCatalog.S(p,"address"), Email=JsonCatalog.S(p,"email"), IsFinalConsumer=FileCatalog.IsFinal(JsonCatalog.S(p,"vat"),JsonCatalog.S(p,"name"),code) });
                }
                if (r.Count<50) break;
            }
            return CatalogResult<PartnerDto>.Ok(list, "api");
        } catch (FriendlyException e) { var f = FileCatalog.Customers(c, Name); return f.Items.Count>0 ? f : CatalogResult<PartnerDto>.Failed(e.Message + " " + e.Fix); }
    }

    /// <summary>
    /// Mirrors CustomersAsync with the supplier endpoint; suppliers get no final-consumer flag.
    /// </summary>
    public override async Task<CatalogResult<PartnerDto>> SuppliersAsync(ProfileContext c, CancellationToken ct = default)
    {
        try
        {
            var tk = await Token(c, ct); var company = await Company(c, tk, ct);
            var list = new List<PartnerDto>();
            for (var off = 0; off < 20000; off += 50)
            {
                var r = await Call(c, tk, "suppliers/getAll", new() { ["company_id"] = company, ["qty"] = "50", ["offset"] = off.ToString() }, ct) as JsonArray;
                if (r is null || r.Count == 0) break;
                foreach (var p in r)
                {
                    var code = JsonCatalog.S(p, "number", "supplier_code", "supplier_id"); if (code=="") continue;
                    list.Add(new() { Code=code, Name=JsonCatalog.S(p,"name","company_name"), Nif=JsonCatalog.S(p,"vat"), Kind="supplier",
                        Address=JsonCatalog.S(p,"address"), Email=JsonCatalog.S(p,"email") });
                }
                if (r.Count<50) break;
            }
            return CatalogResult<PartnerDto>.Ok(list, "api");
        } catch (FriendlyException e) { var f = FileCatalog.Suppliers(c, Name); return f.Items.Count>0 ? f : CatalogResult<PartnerDto>.Failed(e.Message + " " + e.Fix); }
    }

    public override async Task<CatalogResult<WarehouseDto>> WarehousesAsync(ProfileContext c, CancellationToken ct = default)
    {
        try
        {
            var tk = await Token(c, ct); var company = await Company(c, tk, ct);
            var r = await Call(c, tk, "warehouses/getAll", new() { ["company_id"] = company }, ct) as JsonArray;
            // Warehouses with neither code nor id are dropped; Id keeps warehouse_id so it can
            // still be sent when the code differs.
            var list = (r ?? new JsonArray()).Select(p => new WarehouseDto { Id=JsonCatalog.S(p,"warehouse_id"), Code=JsonCatalog.S(p,"code","warehouse_id"), Name=JsonCatalog.S(p,"title","name","code") })
                .Where(w => w.Code.Length>0 || w.Id.Length>0).ToList();
            // An empty list, like a FriendlyException, falls through to the file catalog, which is
            // then returned whatever it holds.
            if (list.Count>0) return CatalogResult<WarehouseDto>.Ok(list, "api");
        } catch (FriendlyException) { }
        return FileCatalog.Warehouses(c, Name);
    }

    /// <summary>
    /// Always reports unsupported without contacting the service, so no token is requested.
    /// </summary>
    public override Task<CatalogResult<InventoryDto>> OpenInventoriesAsync(ProfileContext c, CancellationToken ct = default)
        => Task.FromResult(CatalogResult<InventoryDto>.Unsupported("O Moloni não disponibiliza inventários abertos por API para retomar no terminal. Comece um inventário novo e escolha o armazém. Se exportar um CSV, indique-o no Connector."));

    /// <summary>
    /// Parses any node as an invariant-culture number, so "12.5" gives 12.5 whatever the machine
    /// locale; null, empty or non-numeric text gives 0, which callers cannot tell apart from a real
    /// zero.
    /// </summary>
    private static double D(JsonNode? n) => double.TryParse(n?.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

    public override async Task<DeliveryResult> DeliverAsync(Dc2Document d, ProfileContext c, CancellationToken ct = default)
    {
        Require(d, this);
        var tk = await Token(c, ct);
        var co = await Company(c, tk, ct);
        var map = c.Map(d.Type);
        // Returns empty text when the active map has no entry for the target, so an unmapped notes
        // or summary field becomes an empty string.
        string Map(Dc2Line l, string target, int n)
        {
            var m = map.FirstOrDefault(x => x.Target == target);
            return m is null ? "" : Mapper.Text(m, d, l, n);
        }
        // Tries an exact reference match first, and the EAN only when that finds nothing and the
        // line has an EAN; the first hit wins. No hit throws and stops the delivery at that line,
        // and in the stock branch the movements of earlier lines have already been inserted.
        async Task<JsonNode> FindProduct(Dc2Line l, int n)
        {
            var reference = Map(l, "reference", n);
            var ean = Map(l, "ean", n);
            var byRef = await Call(c, tk, "products/getByReference", new() { ["company_id"] = co, ["reference"] = reference, ["exact"] = "1" }, ct) as JsonArray;
            if ((byRef is null || byRef.Count==0) && ean!="")
                byRef = await Call(c, tk, "products/getByEAN", new() { ["company_id"] = co, ["ean"] = ean }, ct) as JsonArray;
            var hit = byRef?.FirstOrDefault();
            if (hit is null) throw new FriendlyException($"O artigo {reference} não existe no Moloni.", "Crie o artigo no Moloni (ou corrija a referência) e use Reenviar.");
            return hit;
        }
        // n is the 1-based line number passed to Mapper.Text; it advances once per product lookup.
        int n = 0;
        if (d.Type is "inventario" or "rececao")
        {
            var moves = 0;
            var counted = new HashSet<string>();
            foreach (var l in d.Lines)
            {
                var p = await FindProduct(l, ++n);
                // A receipt adds the line quantity as it is. A count posts the difference from
                // current stock: counted 7 with stock 10 sends -3. A further line of the same
                // article (another lot or place) adds its count, so the stock ends at the sum.
                var diff = d.Type=="rececao" || !counted.Add(p["product_id"]!.ToString()) ? l.Qty : l.Qty - D(p["stock"]); // inventário: ajuste face ao stock atual
                // Differences below 1e-9 count as zero, so counted 10 with stock 10 sends nothing
                // and does not add to the total.
                if (Math.Abs(diff) < 1e-9) continue;
                // Notes always start with DC2 and the document number, followed by the mapped
                // notes; the movement date keeps the time of day.
                var form = new Dictionary<string, string> { ["company_id"]=co, ["product_id"]=p["product_id"]!.ToString(),
                    ["movement_date"]=d.Date.ToString("yyyy-MM-dd HH:mm:ss"), ["qty"]=Api.Num(diff), ["notes"]="DC2 "+d.Number+" "+Map(l,"notes",n) };
                // The warehouse is sent only when configured; otherwise the field is left out.
                var w = c.S("warehouse_id"); if (w!="") form["warehouse_id"] = w;
                // In dry-run mode products are still looked up and counted, but no movement is
                // inserted, so the result reports what would have moved.
                if (!c.DryRun) await Call(c, tk, "productStocks/insert", form, ct);
                moves++;
            }
            // The result counts movements, not lines, because skipped zero differences are left
            // out.
            return new DeliveryResult { ErpNumber = $"{moves} movimento(s) de stock", Message = $"Stock atualizado no Moloni ({moves} artigos)." };
        }
        var series = c.S("document_set_id");
        // Without a configured series, the first document set is used; if the account lists none,
        // an empty series is sent.
        if (series=="") { var ds = await Call(c, tk, "documentSets/getAll", new() { ["company_id"]=co }, ct) as JsonArray; series = ds?.FirstOrDefault()?["document_set_id"]?.ToString() ?? ""; }
        // your_reference carries the document's reference and notes carries its number, which
        // links the draft back to the terminal document.
        var docForm = new Dictionary<string, string> { ["company_id"]=co, ["date"]=d.Date.ToString("yyyy-MM-dd"), ["document_set_id"]=series,
            ["status"]="0" /* rascunho */, ["your_reference"]=d.Reference, ["notes"]="DC2 "+d.Number };
        // A customer NIF is required and must match an existing customer. Both checks run before
        // any product lookup, so a missing customer fails before the per-line calls.
        if (d.Partner.Nif != "") {
            var cs = await Call(c, tk, "customers/getByVat", new() { ["company_id"]=co, ["vat"]=d.Partner.Nif }, ct) as JsonArray;
            docForm["customer_id"] = cs?.FirstOrDefault()?["customer_id"]?.ToString()
                ?? throw new FriendlyException($"O cliente com NIF {d.Partner.Nif} não existe no Moloni.", "Crie o cliente no Moloni e use Reenviar.");
        } else throw new FriendlyException("O documento não tem cliente (NIF).", "Indique o cliente no terminal. Para consumidor final use o NIF 999999990 criado no Moloni.");
        // Invoices fall due 30 days after the document date. Delivery notes get a delivery time 30
        // minutes after the document time and the transport unload place, which is empty when
        // there is no transport data.
        if (d.Type=="fatura") docForm["expiration_date"] = d.Date.AddDays(30).ToString("yyyy-MM-dd");
        else { docForm["delivery_datetime"] = d.Date.AddMinutes(30).ToString("yyyy-MM-dd HH:mm:ss"); docForm["delivery_destination_address"] = d.Transport?.UnloadPlace ?? ""; docForm["vehicle_id"] = ""; }
        // pi numbers only the lines that are sent, keeping the products[] indexes contiguous:
        // lines with quantities 2, 0 and 5 become products[0] and products[1].
        var pi = 0;
        foreach (var l in d.Lines.Where(x => x.Qty > 0))
        {
            var p = await FindProduct(l, ++n); var k = $"products[{pi}]";
            docForm[k+"[product_id]"] = p["product_id"]!.ToString();
            // The service's product name takes priority over the line description.
            docForm[k+"[name]"] = p["name"]?.ToString() ?? l.Description;
            docForm[k+"[qty]"] = Api.Num(l.Qty);
            // A line price above zero is used; otherwise the product's own price is sent, so line
            // price 0 with product price 4.5 sends 4.5.
            docForm[k+"[price]"] = Api.Num(l.Price>0 ? l.Price : D(p["price"]));
            docForm[k+"[summary]"] = Map(l, "summary", n);
            // Taxes are copied from the product record with index-numbered keys; a product without
            // taxes sends its exemption reason instead, if it has one.
            if (p["taxes"] is JsonArray tx && tx.Count > 0)
            { for (var i = 0; i < tx.Count; i++) { docForm[$"{k}[taxes][{i}][tax_id]"] = tx[i]?["tax_id"]?.ToString() ?? ""; docForm[$"{k}[taxes][{i}][value]"] = tx[i]?["value"]?.ToString() ?? "0"; } }
            else if (p["exemption_reason"]?.ToString() is { Length: > 0 } er) docForm[k+"[exemption_reason]"] = er;
            pi++;
        }
        var ep = d.Type=="fatura" ? "invoices/insert" : "billsOfLading/insert";
        // Dry run returns only after every customer and product lookup, so it proves they exist
        // without creating a document.
        if (c.DryRun) return new DeliveryResult { Message="Modo de prova" };
        var r = await Call(c, tk, ep, docForm, ct);
        // A reply without document_id still counts as success and leaves the number suffix empty.
        var docId = r?["document_id"]?.ToString() ?? "";
        return new DeliveryResult { ErpNumber = (d.Type=="fatura" ? "Fatura rascunho #" : "Guia rascunho #") + docId, Message = "Criado em rascunho no Moloni. Feche/certifique no Moloni." };
    }
}
