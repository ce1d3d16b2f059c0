/*
 * Connects the back office to the ERP's web API. It finds the company's server through the
 * companies service, signs in for a bearer token and keeps that session in a lock-guarded cache
 * for eight minutes, which is the only shared mutable state. Reads go through Get, which renews
 * the session once when the token is refused. All traffic is routed through NetboTraffic, and
 * creates and line writes are flagged high volume. DeliverAsync is the write path: it signs in,
 * loads the product list to turn line codes into internal ids, picks a store, creates a draft
 * movement header, adds each positive line and reads back the document number. Document types
 * other than the four draft kinds are passed to a nested file profile that writes CSV.
 */
using System.Text.Json.Nodes;
namespace JalreRel.Core.Profiles;

/// <summary>
/// NET-BO (software da X64) — ERP de retalho: POS, stocks, faturação AT certificada e integração de
/// hardware. Integração por API direta. Documentos saem em RASCUNHO: o programa valida e completa
/// (série, ATDoc); o Connector não emite documentos fiscais movimentados.
/// </summary>
public sealed class NetboProfile : ErpProfile
{
    // Sessão de API em cache: evita um /login por pedido.
    private readonly object sessionGate = new();
    /// <summary>
    /// Shared by every call and thread and touched only inside sessionGate; null forces the next
    /// LoginAsync to sign in again.
    /// </summary>
    private Session? cachedSession;
    /// <summary>
    /// UTC time of the last successful sign-in; LoginAsync reuses the cached session only while
    /// less than eight minutes have passed since then.
    /// </summary>
    private DateTime cachedAt;
    public override string Id        => "netbo";
    public override string Name      => "NET-BO";
    public override string Subtitle  => "Software da X64";
    public override string Initials  => "NE";
    public override string Channel   => "API direta";
    /// <summary>
    /// True because ArticlesAsync builds the article catalogue from the API instead of from files.
    /// </summary>
    public override bool ProvidesArticles => true;

    /// <summary>
    /// User-facing list of the endpoints this profile relies on; the request shapes it names are
    /// the ones built in GetOnce, CreateMovement and AddLines.
    /// </summary>
    public override string VerificationNote =>
        "API validada na empresa de testes x64demo: products/list + products/stocks?product_id= " +
        "(stock por loja, curr_qtty); stores/list?bypass_auth=true; movements/list type=inventories " +
        "(abertos/rascunhos); movements/create type=inventories|receptions|sales|transport_documents " +
        "em rascunho + movements/line. A emissão fiscal e o fecho do inventário fazem-se no NET-BO.";

    public override string[] SourcesUrls => new[] { "netbo_pos_app/android/README.md (API NET-BO, app X64 Guias)" };

    /// <summary>URL base do serviço de empresas NET-BO (descobre o servidor da empresa). A variável
    /// de ambiente DC2C_NETBO_BASE, se preenchida, sobrepõe-se.</summary>
    public string CompaniesBase { get; init; } =
        Environment.GetEnvironmentVariable("DC2C_NETBO_BASE") is { Length: > 0 } ovr ? ovr : "https://companies.api.net-bo.com";

    /// <summary>
    /// These keys are the ones read back from the context: db, user and password are checked by
    /// LoginAsync, store by PickStore, and client_fo_id by the guide and invoice paths when the
    /// terminal sends no customer.
    /// </summary>
    public override IReadOnlyList<SettingDef> Settings => new List<SettingDef>
    {
        new("db", "Empresa (base de dados NET-BO)", SettingKind.Text, "",
            "Ex.: x64demo — a mesma que usa para entrar no NET-BO.", null, true),
        new("user", "Utilizador NET-BO", SettingKind.Text, "", "", null, true),
        new("password", "Palavra-passe", SettingKind.Secret, "",
            "Fica guardada no Gestor de Credenciais do Windows.", null, true),
        new("store", "Loja/armazém de origem (fo_id ou nome)", SettingKind.Text, "",
            "Vazio = primeira loja do utilizador.", null, false),
        new("client_fo_id", "Cliente por omissão nas guias (fo_id)", SettingKind.Text, "",
            "Usado quando o terminal não indica cliente.", null, false),
        new("export_dir", "Pasta para ficheiros de inventário/receção", SettingKind.Folder,
            Path.Combine(Paths.DefaultExportDir, "netbo"), "", null, false),
        new("orders_purchase_dir", "Pasta de encomendas a fornecedor (opcional)", SettingKind.Folder, "",
            "Um CSV por encomenda, para a Receção comparar o encomendado com o recebido."),
        new("orders_sale_dir", "Pasta de encomendas de cliente (opcional)", SettingKind.Folder, "",
            "Um CSV por encomenda, para o Picking e a Expedição conferirem por leitura.")
    };

    /// <summary>
    /// The fallback text covers every document type that DeliverAsync writes as CSV instead of
    /// sending to the API.
    /// </summary>
    public override string Describe(string t) => t switch
    {
        "guia" or "expedicao" => "Cria a guia de transporte em RASCUNHO no NET-BO (artigos e quantidades). Emitir e comunicar à AT faz-se no NET-BO.",
        "fatura" => "Cria a fatura em rascunho em Venda › Faturar a Crédito no NET-BO (tipo fiscal FT da própria empresa). Emitir e certificar faz-se no NET-BO; o Connector nunca finaliza o documento.",
        "rececao" => "Cria a receção em RASCUNHO no NET-BO (fornecedor, artigos e quantidades).",
        "inventario" => "Cria o inventário em RASCUNHO no NET-BO (fica aberto para continuar depois). O fecho e o acerto de stock fazem-se no NET-BO.",
        _ => "Cria um ficheiro CSV (código; quantidade; lote; armazém) para importar no NET-BO."
    };

    /// <summary>
    /// For the four draft types the targets are keys of the line JSON; AddLines sets article_id,
    /// quantity and price itself and copies only other targets, so this default adds nothing extra.
    /// Other types get the CSV column layout.
    /// </summary>
    public override List<FieldMap> DefaultMap(string t) =>
        t is "guia" or "expedicao" or "fatura" or "rececao" or "inventario"
            ? new() { new("article_id", "code"), new("quantity", "qty", "0.###"), new("price", "price") }
            : new() { new("Codigo", "code"), new("EAN", "ean"), new("Quantidade", "qty", "0.###"),
                      new("Lote", "lot"), new("Validade", "expiry"), new("Armazem", "warehouse"),
                      new("Localizacao", "location"), new("Preco", "price") };

    /// <summary>
    /// Mutable on purpose: a session renewal overwrites these fields in place, so every holder of
    /// the object sends the new token afterwards.
    /// </summary>
    private sealed class Session
    {
        /// <summary>
        /// Taken from user.id in the login reply, 0 when absent; only the invoice headers use it.
        /// </summary>
        public long UserId;
        /// <summary>
        /// Holds the scheme plus the host with no trailing slash, so paths starting with "/" can be
        /// appended directly.
        /// </summary>
        public string Server = "";
        public string Db = "";
        public string Token = "";
    }

    /// <summary>Descarta a sessão em cache.</summary>
    public void ClearSession() { lock (sessionGate) cachedSession = null; }

    /// <summary>
    /// Two requests: the companies service maps the company name to its server, then POST /v2/login
    /// on that server returns api_token. forceRefresh skips the cache; without it, a cached session
    /// is reused only for the same db and within eight minutes.
    /// </summary>
    private async Task<Session> LoginAsync(ProfileContext c, CancellationToken ct, bool forceRefresh = false)
    {
        var db = c.S("db").Trim(); var user = c.S("user").Trim(); var pass = c.Secret("password");
        // Checked before any network call, so missing settings fail fast with a message that names
        // the three fields.
        if (db == "" || user == "" || pass == "")
            throw new FriendlyException("Faltam dados de acesso ao NET-BO.", "Preencha empresa, utilizador e palavra-passe em Programa de faturação.");

        // Reutilizar sessão recente (8 min); um token recusado renova a sessão em Get.
        lock (sessionGate)
            if (!forceRefresh && cachedSession is not null && cachedSession.Db == db && DateTime.UtcNow - cachedAt < TimeSpan.FromMinutes(8))
                return cachedSession;

        // Looks the company up by name; the reply is expected to carry server.url.
        var company = await Api.SendAsync(c.Http,
            new HttpRequestMessage(HttpMethod.Get, $"{CompaniesBase}/companies/detailed?company={Uri.EscapeDataString(db)}"), "NET-BO", ct);
        var server = company?["server"]?["url"]?.ToString().Replace("https://", "").Replace("http://", "").TrimEnd('/') ?? "";
        if (server == "")
            throw new FriendlyException($"A empresa «{db}» não existe no NET-BO.", "Confirme o nome da empresa (base de dados) tal como usa para entrar no NET-BO.");

        // Loopback hosts get plain http and every other host gets https, whatever scheme the
        // companies service reported.
        var scheme = server.StartsWith("127.") || server.StartsWith("localhost") ? "http" : "https";
        var req = new HttpRequestMessage(HttpMethod.Post, $"{scheme}://{server}/v2/login?db={Uri.EscapeDataString(db)}")
        { Content = Api.Form(new Dictionary<string, string> { ["login"] = user, ["passwd"] = pass }) };
        JsonNode? j;
        // Only non-transient failures are turned into the wrong-password message; transient ones
        // pass through unchanged.
        try { j = await Api.SendAsync(c.Http, req, "NET-BO", ct); }
        catch (FriendlyException e) when (!e.Transient)
        { throw new FriendlyException("O NET-BO recusou o utilizador ou a palavra-passe.", "Confirme os dados de acesso (os mesmos do NET-BO web) e carregue em Testar."); }
        // A reply without a token is treated the same as a rejected login.
        var token = j?["api_token"]?.ToString() ?? "";
        if (token == "")
            throw new FriendlyException("O NET-BO recusou o utilizador ou a palavra-passe.", "Confirme os dados de acesso e carregue em Testar.");
        // The id is read as a number and truncated to long; a missing user or id leaves 0.
        var uid = j?["user"]?["id"]?.GetValue<double>() is double u ? (long)u : 0L;
        var session = new Session { Server = scheme + "://" + server, Db = db, Token = token, UserId = uid };
        // The cache and its timestamp are set together and only after a successful sign-in.
        // Concurrent logins may each run, and the last one to finish wins.
        lock (sessionGate) { cachedSession = session; cachedAt = DateTime.UtcNow; }
        return session;
    }

    /// <summary>
    /// A refused token is recognised by the message text containing "credenciais", ignoring case.
    /// It triggers one forced sign-in and one repeat; a second failure propagates. The caller's
    /// session object is updated in place, so loops such as the stock reads and AddLines keep using
    /// the renewed token.
    /// </summary>
    private async Task<JsonNode?> Get(ProfileContext c, Session s, string path, string q, CancellationToken ct)
    {
        try { return await GetOnce(c, s, path, q, ct); }
        catch (FriendlyException e) when (e.Message.Contains("credenciais", StringComparison.OrdinalIgnoreCase))
        {
            // Token recusado (ex.: 401): renova a sessão automaticamente.
            ClearSession();
            var fresh = await LoginAsync(c, ct, forceRefresh: true);
            s.Token = fresh.Token; s.Server = fresh.Server; s.Db = fresh.Db; s.UserId = fresh.UserId;
            return await GetOnce(c, s, path, q, ct);
        }
    }

    /// <summary>
    /// Builds the query with db always first and appends q after "&amp;" only when q is non-empty;
    /// for example path "/stores/list" with q "bypass_auth=true" gives
    /// "/stores/list?db=…&amp;bypass_auth=true".
    /// </summary>
    private static async Task<JsonNode?> GetOnce(ProfileContext c, Session s, string path, string q, CancellationToken ct)
    {
        // Line writes go through Get as GET requests, so this flag is what marks them high volume
        // in the traffic gate.
        var lineWrite = path.Contains("/movements/line", StringComparison.OrdinalIgnoreCase);
        return await NetboTraffic.RunAsync(async () =>
        {
            var req = new HttpRequestMessage(HttpMethod.Get,
                $"{s.Server}{path}?db={Uri.EscapeDataString(s.Db)}{(q.Length > 0 ? "&" + q : "")}");
            req.Headers.Authorization = new("Bearer", s.Token);
            req.Headers.Accept.Add(new("application/json"));
            return await Api.SendAsync(c.Http, req, "NET-BO", ct);
        }, highVolume: lineWrite, ct);
    }

    /// <summary>Testa o caminho de escrita sem gravar nada: POST /movements/create com um tipo inválido
    /// propositado. Só limite de pedidos ou credenciais recusadas marcam falha; outras rejeições
    /// confirmam o acesso.</summary>
    private static async Task ProbeWriteAsync(ProfileContext c, Session s, TestResult r, CancellationToken ct)
    {
        // The type value is deliberately one the ERP does not know, so the create call is rejected
        // and nothing is stored.
        var req = new HttpRequestMessage(HttpMethod.Post,
            $"{s.Server}/movements/create?db={Uri.EscapeDataString(s.Db)}")
        { Content = Api.Form(new Dictionary<string, string> { ["type"] = "__dc2_probe__", ["headers"] = "{}" }) };
        req.Headers.Authorization = new("Bearer", s.Token);
        // The response body is ignored; only whether the call throws, and with what, matters.
        try { await NetboTraffic.RunAsync(async () => { await Api.SendAsync(c.Http, req, "NET-BO", ct); return 0; }, highVolume: true, ct); }
        catch (FriendlyException e) when (DeliveryRetry.IsRateLimit(e) || e.Message.Contains("credenciais", StringComparison.OrdinalIgnoreCase)) { r.Step(false, e.Message); r.Fix = e.Fix; return; }
        catch (FriendlyException) { /* rejeição = salvaguarda confirmada, nada gravado no ERP */ }
        r.Step(true, "Caminho de escrita (/movements/create) acessível — nada foi gravado no NET-BO");
    }

    /// <summary>
    /// Forces a fresh sign-in, then checks products, stores, the guide document type and the write
    /// path in that order. A FriendlyException at any step records one failing step and ends the
    /// test.
    /// </summary>
    public override async Task<TestResult> TestAsync(ProfileContext c, CancellationToken ct = default)
    {
        var r = new TestResult();
        try
        {
            var s = await LoginAsync(c, ct, forceRefresh: true);
            r.Step(true, $"Ligação à API do NET-BO ({s.Db})");
            // A reply that is not a JSON array gives null and a failed step.
            var prods = await Get(c, s, "/products/list", "", ct) as JsonArray;
            r.Step(prods is not null, $"{prods?.Count ?? 0} artigos encontrados");
            var stores = await Stores(c, s, ct);
            // PickStore is called only when stores exist, because it throws on an empty list. With
            // no warehouse argument it shows the store deliveries would use by default.
            r.Step(stores.Count > 0, stores.Count > 0 ? "Loja de origem: " + PickStore(c, stores).Name : "Nenhuma loja disponível para este utilizador");
            // GtType returns 0 when no matching type exists, which this step reports as a failure.
            var gt = await GtType(c, s, ct);
            r.Step(gt > 0, gt > 0 ? "Tipo de documento Guia de Transporte (AT_GT) encontrado" : "Tipo de documento AT_GT não encontrado");
            await ProbeWriteAsync(c, s, r, ct);
            // Display text only: it shows the shape of the guide request with the real document
            // type id, and is never sent.
            r.Preview = $"POST /movements/create  type=transport_documents\nheaders={{\"draft\":1,\"origin_store\":…,\"document_type_id\":{gt},\"stock_movement_type\":\"out\"}}\n" +
                        $"GET /movements/line  line={{\"article_id\":…,\"quantity\":24}}";
            // The generic fix is set only when some step failed and no exception supplied its own
            // fix.
            if (!r.Ok) r.Fix = "Peça ao administrador NET-BO acesso a uma loja e ao tipo de documento Guia de Transporte para este utilizador.";
        } catch (FriendlyException fe) { r.Step(false, fe.Message); r.Fix = fe.Fix; }
        return r;
    }

    /// <summary>Lojas (estabelecimentos) NET-BO: (id interno, fo_id, nome, pode faturar). O endpoint /stores/list
    /// respeita as permissões do utilizador — se vier vazio, repete com bypass_auth=true.</summary>
    private async Task<List<(long Id, string Fo, string Name, bool AllowInvoicing)>> Stores(ProfileContext c, Session s, CancellationToken ct)
    {
        // The first call lists only the stores the user is allowed to see; the bypass call runs
        // only when that list parses empty.
        var arr = await Get(c, s, "/stores/list", "", ct);
        var list = ParseStores(arr);
        if (list.Count > 0) return list;
        return ParseStores(await Get(c, s, "/stores/list", "bypass_auth=true", ct));
    }
    /// <summary>
    /// Keeps entries whose deleted value reads "0" or is missing, so {"deleted":1} is dropped. A
    /// missing id gives 0. AllowInvoicing is true when the key is absent. A reply that is not an
    /// array gives an empty list.
    /// </summary>
    internal static List<(long Id, string Fo, string Name, bool AllowInvoicing)> ParseStores(JsonNode? j) =>
        j is JsonArray a ? a.Where(o => (o?["deleted"]?.GetValue<object>()?.ToString() ?? "0") == "0")
            .Select(o => (Id: (long)(o["id"]?.GetValue<double>() ?? 0), Fo: o["fo_id"]?.ToString() ?? "",
                Name: o["name"]?.ToString() ?? "", AllowInvoicing: !o.AsObject().ContainsKey("allow_invoicing") || JsonCatalog.B(o, "allow_invoicing"))).ToList()
        : new List<(long, string, string, bool)>();

    /// <summary>
    /// Order of choice: the warehouse sent by the terminal, then the store setting, then the first
    /// store. The default tuple returned by FirstOrDefault has Id 0, which is why the Id != 0 tests
    /// mean "found".
    /// </summary>
    private static (long Id, string Fo, string Name, bool AllowInvoicing) PickStore(ProfileContext c,
        List<(long Id, string Fo, string Name, bool AllowInvoicing)> st, string warehouse = "",
        bool preferBuy = false, bool preferInvoice = false)
    {
        // Faturação: só estabelecimentos que permitem faturar, se houver algum.
        if (preferInvoice)
        {
            // For invoices, stores without invoicing are removed only if at least one store allows
            // it; otherwise every store stays eligible.
            var eligible = st.Where(x => x.AllowInvoicing).ToList();
            if (eligible.Count > 0) st = eligible;
        }
        // Throws only when no stores are left, for example when both the normal and the bypass
        // listings came back empty.
        if (st.Count == 0)
            throw new FriendlyException("Não há lojas/armazéns no NET-BO para este utilizador.", "Peça ao administrador acesso a uma loja.");
        // 1.º: armazém indicado no terminal, por código ou nome; 2.º: loja das definições do perfil
        var want = warehouse.Trim();
        var hit = st.FirstOrDefault(x => WantsStore(x, want));
        if (hit.Id != 0) return hit;
        // Example: the terminal sends no warehouse and the setting is "loja 2"; a store named
        // "Loja 2" matches because names are compared ignoring case.
        want = c.S("store").Trim();
        hit = st.FirstOrDefault(x => WantsStore(x, want));
        if (hit.Id != 0) return hit;
        // Neither the terminal nor the settings named a store that exists, so the first one in API
        // order is used.
        return st[0];
    }
    /// <summary>
    /// An empty want never matches. fo_id and name are compared ignoring case, while the internal
    /// id must match its decimal text exactly.
    /// </summary>
    private static bool WantsStore((long Id, string Fo, string Name, bool AllowInvoicing) x, string want) =>
        want != "" && (x.Fo.Equals(want, StringComparison.OrdinalIgnoreCase) || x.Id.ToString() == want
                       || x.Name.Equals(want, StringComparison.OrdinalIgnoreCase));

    // Tipo de documento Guia de Transporte: fo_id AT_GT ou, em alternativa, abreviatura GT.
    private async Task<long> GtType(ProfileContext c, Session s, CancellationToken ct)
    {
        // Prefers fo_id AT_GT and falls back to abbrev GT. The result is 0 when neither exists,
        // and DeliverAsync sends that 0 as document_type_id.
        var dt = await Get(c, s, "/document_types/list", "", ct) as JsonArray;
        var gt = dt?.FirstOrDefault(o => o?["fo_id"]?.ToString() == "AT_GT") ?? dt?.FirstOrDefault(o => o?["abbrev"]?.ToString() == "GT");
        return gt is null ? 0L : (long)(gt["id"]?.GetValue<double>() ?? 0);
    }

    /// <summary>
    /// Phase one builds articles from the product list; phase two fills per-store stock with one
    /// request per product, two products at a time.
    /// </summary>
    public override async Task<List<ArticleDto>> ArticlesAsync(ProfileContext c, CancellationToken ct = default)
    {
        var s = await LoginAsync(c, ct);
        var prods = await Get(c, s, "/products/list", "", ct) as JsonArray ?? new JsonArray();
        var list = new List<(ArticleDto A, long PId)>();
        // Only a missing deleted or the text "0" counts as not deleted here.
        foreach (var o in prods.Where(o => o is not null && (o!["deleted"]?.ToString() ?? "0") == "0"))
        {
            // Code is fo_id when non-empty, else the internal id. Unit defaults to "UN". Price
            // reads price and falls back to pvp, with Num turning unreadable values into 0.
            var art = new ArticleDto
            {
                Code = o!["fo_id"]?.ToString() is { Length: > 0 } fo ? fo : o["id"]?.ToString() ?? "",
                Ean = o["barcode"]?.ToString() ?? "",
                Description = o["name"]?.ToString() ?? "",
                Unit = o["sale_unit_name"]?.ToString() is { Length: > 0 } u ? u : "UN",
                Price = Num(o["price"] ?? o["pvp"]),
                Family = o["family_name"]?.ToString() ?? ""
            };
            // Articles with an empty code are dropped. The internal id is kept alongside, 0 when
            // missing, for the stock requests.
            if (art.Code != "") list.Add((art, (long)(o["id"]?.GetValue<double>() ?? 0)));
        }
        // Stock por loja: o listado só traz preço. /products/stocks?product_id= devolve curr_qtty
        // por armazém; fica no artigo pela ordem de preferência do catálogo.
        const int maxConcurrency = 2;
        // Both workers share the same session object, so a token renewal made by one worker is
        // seen by the other.
        await Parallel.ForEachAsync(list, new ParallelOptions { MaxDegreeOfParallelism = maxConcurrency, CancellationToken = ct },
            async (item, token) =>
            {
                // An article without an internal id keeps an empty stock list.
                if (item.PId == 0) return;
                try
                {
                    // A reply that is not an array leaves the article without stock entries.
                    if (await Get(c, s, "/products/stocks", $"product_id={item.PId}", token) is not JsonArray st) return;
                    foreach (var x in st)
                    {
                        var fo = JsonCatalog.S(x, "store_fo_id", "store_id");
                        // Entries for which no store code can be read are skipped.
                        if (fo == "") continue;
                        // The lock is taken on the article's own stock list while a worker adds to
                        // it.
                        lock (item.A.Stocks) item.A.Stocks.Add(new WarehouseStock { Warehouse = fo, Qty = Num(x?["curr_qtty"]) });
                    }
                    // Stock takes the quantity of the first entry whose warehouse is "1" or "5",
                    // otherwise the first entry; with no entries it is left unchanged.
                    var best = item.A.Stocks.FirstOrDefault(x => x.Warehouse is "1" or "5") ?? item.A.Stocks.FirstOrDefault();
                    if (best is not null) item.A.Stock = best.Qty;
                }
                catch { /* um produto sem stock legível não bloqueia o catálogo */ }
            });
        // Results follow product list order, not the order in which the stock reads finished.
        return list.Select(x => x.A).ToList();
    }

    /// <summary>
    /// Pages through the customer list, then makes sure the ERP's final-consumer customer is
    /// present and flagged.
    /// </summary>
    public override async Task<CatalogResult<PartnerDto>> CustomersAsync(ProfileContext c, CancellationToken ct = default)
    {
        var s = await LoginAsync(c, ct);
        var l = new List<PartnerDto>();
        // Paginar de 100 em 100 até ao total indicado pelo próprio ERP.
        for (var off = 0; off < 50000; off += 100)
        {
            // Sorting by name keeps the pages stable while offset moves forward.
            var page = await Get(c, s, "/clients/list", $"limit=100&offset={off}&sort_by=name&sort_dir=asc", ct);
            // Accepts either an envelope with a results array or a bare array.
            var arr = Arr(page, "results") ?? page as JsonArray ?? new JsonArray();
            foreach (var o in arr.Where(NotDeleted)) l.Add(Client(o!));
            // When metadata.total is absent, total equals the count so far, so the loop stops
            // after the first page.
            var total = (int)(page?["metadata"]?["total"]?.GetValue<double>() ?? l.Count);
            // Example: total 230 gives pages of 100, 100 and 30; the third page is short and ends
            // the loop. The offset cap stops the loop after at most 500 pages.
            if (arr.Count < 100 || l.Count >= total) break;
        }
        // Consumidor final: sempre marcado e promovido.
        try
        {
            // Any failure here is swallowed, leaving the per-record FileCatalog detection in
            // Client.
            var fc = await Get(c, s, "/clients/get_final_consumer", "", ct);
            if (fc is not null)
            {
                // Inserted at the front when no customer has the same code, ignoring case;
                // otherwise the existing entry is only flagged.
                var p = Client(fc); p.IsFinalConsumer = true;
                if (l.All(x => !x.Code.Equals(p.Code, StringComparison.OrdinalIgnoreCase))) l.Insert(0, p);
                else l.First(x => x.Code.Equals(p.Code, StringComparison.OrdinalIgnoreCase)).IsFinalConsumer = true;
            }
        }
        catch { /* se falhar, basta a deteção pelo NIF em FileCatalog */ }
        return CatalogResult<PartnerDto>.Ok(l, "api");
    }
    /// <summary>Registo não apagado no NET-BO (deleted ausente, 0 ou false).</summary>
    private static bool NotDeleted(JsonNode? o) =>
        o is not null
        && (o["deleted"]?.ToString() ?? "0") is "0" or "false";

    /// <summary>
    /// Same shape as Client but marked as supplier and without final-consumer detection.
    /// </summary>
    private static PartnerDto NetboSupplierMap(JsonNode o) => new PartnerDto
    {
        Code = JsonCatalog.S(o, "fo_id", "id"),
        Name = JsonCatalog.S(o, "name"),
        Nif = JsonCatalog.S(o, "ncontrib", "nif"),
        Kind = "supplier",
        Address = JsonCatalog.S(o, "address"),
        Email = JsonCatalog.S(o, "email")
    };

    public override async Task<CatalogResult<PartnerDto>> SuppliersAsync(ProfileContext c, CancellationToken ct = default)
    {
        var s = await LoginAsync(c, ct);
        // When the first reply is neither an array nor an envelope holding one, the list is
        // requested a second time and read as an array.
        var arr = Arr(await Get(c, s, "/suppliers/list", "", ct), "results")
                  ?? await Get(c, s, "/suppliers/list", "", ct) as JsonArray ?? new JsonArray();
        // Só marcação remota de apagado do próprio NET-BO (`deleted=1`) sai da escolha na receção.
        var l = arr.Where(NotDeleted).Select(o => NetboSupplierMap(o!))
                   .Where(x => x.Code != "").ToList();
        return CatalogResult<PartnerDto>.Ok(l, "api");
    }

    /// <summary>Armazéns para operar (POS/inventário): lojas do utilizador + `can_sell`/`can_buy`
    /// vindos de /stores/list?bypass_auth=true. Sem esses campos, fica o que /stores/list devolve.</summary>
    public override async Task<CatalogResult<WarehouseDto>> WarehousesAsync(ProfileContext c, CancellationToken ct = default)
    {
        // Starts from the stores the user can see, with selling and buying allowed, and narrows
        // those flags from the admin listing when it carries them.
        var s = await LoginAsync(c, ct);
        var st = await Stores(c, s, ct);
        var list = st.Select(x => new WarehouseDto
        {
            Id = x.Id.ToString(), Code = x.Fo.Length > 0 ? x.Fo : x.Id.ToString(), Name = x.Name,
            CanSell = true, CanBuy = true
        }).ToList();
        try
        {
            // The admin listing is read from an array, a results envelope or a data envelope; when
            // none fits it is requested again as a bare array.
            if ((Arr(await Get(c, s, "/stores/list", "bypass_auth=true", ct), null) ?? await Get(c, s, "/stores/list", "bypass_auth=true", ct) as JsonArray) is { } admin)
                foreach (var o in admin)
                {
                    var code = JsonCatalog.S(o, "fo_id", "id");
                    // Matches a local warehouse by code or by internal id; admin stores the user
                    // cannot see are ignored.
                    var w = list.FirstOrDefault(x => x.Code == code || x.Id == JsonCatalog.S(o, "id"));
                    if (w is null) continue;
                    // Only flags present in the reply override the default true, so a missing
                    // can_sell leaves selling allowed.
                    if (o?["can_sell"] is not null) w.CanSell = JsonCatalog.B(o, "can_sell");
                    if (o?["can_buy"] is not null) w.CanBuy = JsonCatalog.B(o, "can_buy");
                }
        }
        catch { /* mantém o que já temos da lista do utilizador */ }
        // An empty list becomes a failure with instructions, not an empty success.
        if (list.Count == 0)
            return CatalogResult<WarehouseDto>.Failed("O NET-BO não devolveu lojas/armazéns para este utilizador. Peça ao administrador acesso a uma loja, ou indique a loja nas definições do perfil.");
        return CatalogResult<WarehouseDto>.Ok(list, "api");
    }

    /// <summary>
    /// Lists inventory movements that are still open or in draft.
    /// </summary>
    public override async Task<CatalogResult<InventoryDto>> OpenInventoriesAsync(ProfileContext c, CancellationToken ct = default)
    {
        try
        {
            var s = await LoginAsync(c, ct);
            // Abertos/rascunhos = os que continuam no POS. Data de corte = amanhã para apanhar as
            // ocorrências com data atual ou futura sem prender o utilizador ao relógio do PC.
            var df = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
            // Reads the inventories array from the envelope, or from results or data; anything
            // else gives an empty list.
            var arr = Arr(await Get(c, s, "/movements/list", $"type=inventories&show_drafts=1&date_from=2000-01-01&date_to={df}", ct),
                          "inventories") ?? new JsonArray();
            var list = new List<InventoryDto>();
            foreach (var o in arr)
            {
                if (o is null) continue;
                var closed = JsonCatalog.B(o, "closed");
                var draft = JsonCatalog.B(o, "draft");
                // Only closed non-draft inventories are skipped; an entry both closed and draft
                // still shows as a draft.
                if (closed && !draft) continue;
                var store = JsonCatalog.S(o, "store_id");
                var storeName = JsonCatalog.S(o, "store_name");
                list.Add(new InventoryDto
                {
                    Id = JsonCatalog.S(o, "id", "fo_id"), Number = JsonCatalog.S(o, "fo_id", "id"),
                    Name = JsonCatalog.S(o, "description") is { Length: > 0 } dn ? dn : draft ? "Rascunho" : "Inventário aberto",
                    Warehouse = store, Date = JsonCatalog.S(o, "date"),
                    Status = draft ? "rascunho" : "aberto"
                });
                // Only the generic names get a store prefix; for example store "Loja Centro" gives
                // "Loja Centro · Rascunho".
                if (list[^1].Name == "Rascunho" || list[^1].Name == "Inventário aberto")
                    list[^1].Name = (storeName.Length > 0 ? storeName + " · " : "") + list[^1].Name;
            }
            return list.Count > 0 ? CatalogResult<InventoryDto>.Ok(list, "api")
                : CatalogResult<InventoryDto>.Empty("api", "Não há inventários abertos ou em rascunho no NET-BO. Comece um novo no terminal; fica criado em rascunho e pode continuar-se depois no programa.");
        }
        catch (FriendlyException fe) { return CatalogResult<InventoryDto>.Failed(fe.Message + (string.IsNullOrWhiteSpace(fe.Fix) ? "" : " " + fe.Fix)); }
    }

    public override async Task<List<OrderDto>> OrdersAsync(string kind, ProfileContext c, CancellationToken ct = default)
    {
        // PendingOrdersAsync already falls back to files; the folder is read again here when its
        // result has no items.
        var r = await PendingOrdersAsync(kind, c, ct);
        if (r.Items.Count > 0) return r.Items;
        // Sem encomendas na API: ficheiros em pasta; vazio se nada lá estiver.
        var file = FileOrders.Read(c, kind);
        return file.Count > 0 ? file : r.Items;
    }

    /// <summary>Encomendas pendentes no NET-BO: /movements/list com type=orders (clientes) ou
    /// type=receptions (compras) e show_drafts=1. Sem resultados ou em erro, usa os ficheiros de
    /// encomendas da pasta.</summary>
    public override async Task<CatalogResult<OrderDto>> PendingOrdersAsync(string kind, ProfileContext c, CancellationToken ct = default)
    {
        try
        {
            var s = await LoginAsync(c, ct);
            // "purchase" reads receptions and any other kind reads orders.
            var type = kind == "purchase" ? "receptions" : "orders";
            var j = await Get(c, s, "/movements/list", $"type={type}&show_drafts=1", ct);
            // The array is taken from the type-named key, then results, data or a bare array.
            var list = ParseOrders(Arr(j, type) ?? Arr(j, "results") ?? j as JsonArray ?? new JsonArray());
            if (list.Count > 0) return CatalogResult<OrderDto>.Ok(list, "api");
            var file = FileOrders.Read(c, kind);
            if (file.Count > 0) return CatalogResult<OrderDto>.Ok(file, "file");
            var emptyNote = kind == "purchase"
                ? "Não há encomendas a fornecedor pendentes no NET-BO (o endpoint de receções veio vazio). Se tiver uma encomenda no programa, confirme o estado, ou importe um CSV."
                : "Não há encomendas de cliente pendentes no NET-BO. Se existirem no programa e não aparecerem, importe um CSV ou crie a expedição escolhendo o cliente da lista.";
            // The empty message depends on the kind, and no files were found in the folder.
            return CatalogResult<OrderDto>.Empty("api", emptyNote);
        }
        catch (FriendlyException ex)
        {
            // On an API error, folder files still answer the request; only when none exist is the
            // error returned.
            var file = FileOrders.Read(c, kind);
            if (file.Count > 0) return CatalogResult<OrderDto>.Ok(file, "file");
            return CatalogResult<OrderDto>.Failed(ex.Message + (string.IsNullOrWhiteSpace(ex.Fix) ? "" : " " + ex.Fix));
        }
    }

    /// <summary>Parser puro (testável) de orders/receptions: cabeçalho (referência, cliente/fornecedor,
    /// NIF, data) + linhas em items/lines/movement_lines/order_lines.</summary>
    public static List<OrderDto> ParseOrders(JsonArray arr)
    {
        // Pure transformation with no calls, so it can be tested with crafted JSON arrays.
        var list = new List<OrderDto>();
        foreach (var o in arr)
        {
            if (o is null) continue;
            var d = new OrderDto
            {
                Reference = JsonCatalog.S(o, "number", "document_number", "fo_id", "id"),
                PartnerName = JsonCatalog.S(o, "entity_name", "client_name", "supplier_name", "name"),
                PartnerNif = JsonCatalog.S(o, "nif", "ncontrib", "client_nif", "supplier_nif"),
                PartnerCode = JsonCatalog.S(o, "client_fo_id", "supplier_fo_id", "entity_fo_id", "client_id", "supplier_id"),
                Date = JsonCatalog.S(o, "date", "created_at")
            };
            // Lines come from the first of items, lines, movement_lines and order_lines that holds
            // an array.
            var lines = o["items"] as JsonArray ?? o["lines"] as JsonArray ?? o["movement_lines"] as JsonArray ?? o["order_lines"] as JsonArray;
            if (lines is not null)
                foreach (var it in lines)
                    d.Lines.Add(new OrderLineDto
                    {
                        Code = JsonCatalog.S(it, "fo_id", "reference", "article_fo_id", "article_id"),
                        Description = JsonCatalog.S(it, "name", "description"),
                        Qty = JsonCatalog.D(it, "qty", "quantity"), Price = JsonCatalog.D(it, "price"),
                        Ean = JsonCatalog.S(it, "barcode", "ean")
                    });
            // Entries with neither a reference nor lines are dropped.
            if (d.Reference.Length > 0 || d.Lines.Count > 0) list.Add(d);
        }
        return list;
    }

    /// <summary>
    /// Final-consumer status is decided by FileCatalog.IsFinal from the NIF, name and fo_id;
    /// CustomersAsync may set it later as well.
    /// </summary>
    private static PartnerDto Client(JsonNode o) => new PartnerDto
    {
        Code = JsonCatalog.S(o, "fo_id", "id"),
        Name = JsonCatalog.S(o, "name"),
        Nif = JsonCatalog.S(o, "ncontrib", "nif"),
        Kind = "customer",
        Address = JsonCatalog.S(o, "address"),
        Email = JsonCatalog.S(o, "email", "contact_email"),
        IsFinalConsumer = FileCatalog.IsFinal(JsonCatalog.S(o, "ncontrib", "nif"), JsonCatalog.S(o, "name"), JsonCatalog.S(o, "fo_id"))
    };

    // Resposta das listas NET-BO: array direto OU envelope com a chave indicada, "results" ou "data".
    private static JsonArray? Arr(JsonNode? j, string? key)
    {
        // A bare array is returned as it is; an object is searched by the given key, then results,
        // then data; anything else gives null.
        if (j is JsonArray a) return a;
        if (j is JsonObject obj)
        {
            if (key is not null && obj[key] is JsonArray ka) return ka;
            if (obj["results"] is JsonArray r) return r;
            if (obj["data"] is JsonArray d) return d;
        }
        return null;
    }
    /// <summary>
    /// Parsed with the invariant culture, so "12.5" gives 12.5; null or unparsable text gives 0.
    /// </summary>
    private static double Num(JsonNode? n) => n is null ? 0 : double.TryParse(n.ToString(),
        System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

    public override async Task<DeliveryResult> DeliverAsync(Dc2Document d, ProfileContext c, CancellationToken ct = default)
    {
        // Require runs before any routing or network call.
        Require(d, this);
        // POS: guias, faturas, receções e inventários vão para o NET-BO em rascunho.
        // O resto (etiquetas) segue como CSV para carregar no NET-BO.
        if (d.Type is not ("guia" or "expedicao" or "fatura" or "rececao" or "inventario"))
            return await new NetboFile().DeliverAsync(d, new ProfileContext { Config = c.Config, Secrets = c.Secrets, Http = c.Http, Profile = this }, ct);

        var s = await LoginAsync(c, ct);
        // The full product list is loaded once per delivery and every line lookup scans it.
        var prods = await Get(c, s, "/products/list", "", ct) as JsonArray ?? new JsonArray();
        // Finds the internal id by matching the line code to fo_id or id, or the line EAN to
        // barcode when an EAN is given; 0 when nothing matches.
        long Find(Dc2Line l) => (long?)prods.FirstOrDefault(p => p?["fo_id"]?.ToString() == l.Code || p?["id"]?.ToString() == l.Code
                                                                              || (l.Ean != "" && p?["barcode"]?.ToString() == l.Ean))?["id"]?.GetValue<double>() ?? 0;
        // Uses the same positive-quantity filter as AddLines, so every line that will be written
        // has a known article.
        var nok = d.Lines.Where(l => l.Qty > 0 && Find(l) == 0).Select(l => l.Code).ToList();
        if (nok.Count > 0)
            throw new FriendlyException("Artigo(s) não encontrados no NET-BO: " + string.Join(", ", nok.Take(5)),
                "Crie os artigos no NET-BO (ou corrija o código) e use Reenviar.");

        // The terminal's warehouse is tried first; invoices are restricted to stores that allow
        // invoicing when any exist.
        var st = PickStore(c, await Stores(c, s, ct), d.Warehouse, preferBuy: d.Type == "rececao", preferInvoice: d.Type == "fatura");
        // Dry run returns after sign-in, article and store checks but before anything is created.
        if (c.DryRun) return new DeliveryResult { Message = "Modo de prova" };

        if (d.Type == "inventario")
        {
            var name = Label(d, "Inventário");
            // Created open (closed 0) and as a draft, so it can be continued and closed in the
            // ERP.
            var attrs = new JsonObject
            {
                ["date"] = d.Date.ToString("yyyy-MM-dd"), ["hour"] = d.Date.ToString("HH:mm"),
                ["draft"] = 1, ["closed"] = 0, ["store_id"] = st.Id, ["description"] = name
            };
            // Header first, then lines against the returned id, then the number is read back; a
            // failure while adding lines leaves a partial draft behind.
            var id = await CreateMovement(c, s, "inventories", attrs, ct);
            await AddLines(c, s, d, "inventories", id, Find, includePrice: true, ct);
            var num = await MovementNumber(c, s, "inventories", id, ct);
            return new DeliveryResult
            {
                ErpNumber = num.Length > 0 ? $"Inventário rascunho n.º {num} (#{id})" : $"Inventário rascunho #{id}",
                Message = "Inventário criado em rascunho no NET-BO, aberto para continuar depois. O fecho e o acerto de stock fazem-se no NET-BO."
            };
        }
        if (d.Type == "rececao")
        {
            // Tries code, then NIF, then name; 0 means no match, and the reception is refused
            // instead of guessing a supplier.
            var supId = await SupplierId(c, s, d.Partner.Code, d.Partner.Nif, d.Partner.Name, ct);
            if (supId == 0) throw new FriendlyException("A receção não tem um fornecedor do NET-BO.",
                "Escolha o fornecedor da lista no terminal (não inventamos códigos) e volte a enviar.");
            // The document type comes from DocTypeId's reception branch, which has a fixed
            // fallback id when no type matches.
            var dtId = await DocTypeId(c, s, ct, reception: true);
            var attrs = new JsonObject
            {
                ["date"] = d.Date.ToString("yyyy-MM-dd"), ["hour"] = d.Date.ToString("HH:mm"),
                ["draft"] = 1, ["store_id"] = st.Id, ["supplier_id"] = supId, ["document_type_id"] = dtId,
                ["supplier_docref"] = d.Reference.Length > 0 ? d.Reference : Label(d, "Receção"), ["obs"] = Label(d, "Receção")
            };
            var id = await CreateMovement(c, s, "receptions", attrs, ct);
            await AddLines(c, s, d, "receptions", id, Find, includePrice: true, ct);
            var num = await MovementNumber(c, s, "receptions", id, ct);
            return new DeliveryResult
            {
                ErpNumber = num.Length > 0 ? $"Receção rascunho n.º {num} (#{id})" : $"Receção rascunho #{id}",
                Message = "Receção criada em rascunho no NET-BO. Valide-a no programa."
            };
        }
        if (d.Type == "fatura")
        {
            // The terminal's customer wins; the profile default is used only when the document has
            // no partner code.
            var client = d.Partner.Code.Length > 0 ? d.Partner.Code : c.S("client_fo_id");
            if (client == "") throw new FriendlyException("A fatura não tem cliente.",
                "Escolha o cliente da lista no terminal (por exemplo o Consumidor final) e volte a enviar.");
            var documentTypes = await Get(c, s, "/document_types/list", "", ct) as JsonArray;
            // NetboCreditSale.Pick chooses the credit-sale type from this company's list; when it
            // finds none the invoice is refused.
            if (NetboCreditSale.Pick(documentTypes) is not { } creditSale)
                throw new FriendlyException(NetboCreditSale.MissingTypeTitle,
                    NetboCreditSale.MissingTypeFix);
            // Header building is delegated to NetboCreditSale, which receives the signed-in user
            // id.
            var attrs = NetboCreditSale.DraftHeaders(creditSale, d.Date, st.Id, client,
                Label(d, "Fatura"), s.UserId);
            var id = await CreateMovement(c, s, "sales", attrs, ct);
            await AddLines(c, s, d, "sales", id, Find, includePrice: true, ct);
            var num = await MovementNumber(c, s, "sales", id, ct);
            return new DeliveryResult
            {
                ErpNumber = num.Length > 0 ? $"FT rascunho n.º {num} (#{id})" : $"FT rascunho #{id}",
                Message = NetboCreditSale.DraftMessage
            };
        }
        // guia de transporte
        var cli = d.Partner.Code.Length > 0 ? d.Partner.Code : c.S("client_fo_id");
        // The guide needs a customer fo_id from the terminal or the profile default.
        if (cli == "") throw new FriendlyException("A guia não tem cliente.", "Escolha o cliente no terminal ou defina o cliente por omissão no perfil NET-BO.");
        // May be 0 when the company has no guide type; it is sent as it is.
        var gt = await GtType(c, s, ct);
        var hdr = new JsonObject
        {
            ["date"] = d.Date.ToString("yyyy-MM-dd"), ["hour"] = d.Date.ToString("HH:mm"),
            ["draft"] = 1, ["client_fo_id"] = cli, ["origin_store"] = st.Id, ["document_type_id"] = gt,
            ["stock_movement_type"] = "out", ["obs"] = Label(d, "Guia")
        };
        var gid = await CreateMovement(c, s, "transport_documents", hdr, ct);
        // Guide lines carry article and quantity only, without price.
        await AddLines(c, s, d, "transport_documents", gid, Find, includePrice: false, ct);
        var gnum = await MovementNumber(c, s, "transport_documents", gid, ct);
        return new DeliveryResult
        {
            ErpNumber = gnum.Length > 0 ? $"GT rascunho n.º {gnum} (#{gid})" : $"GT rascunho #{gid}",
            Message = "Guia criada em rascunho no NET-BO. Emita e comunique à AT no NET-BO."
        };
    }

    /// <summary>Observações do documento: notas do operador, senão a referência, senão o tipo e o número.</summary>
    private static string Label(Dc2Document d, string kind)
    {
        // Example: empty notes, empty reference and Number "12" give "Guia 12"; with Number also
        // empty, Trim leaves "Guia".
        var text = string.IsNullOrWhiteSpace(d.Notes) ? d.Reference : d.Notes;
        if (string.IsNullOrWhiteSpace(text)) text = (kind + " " + d.Number).Trim();
        return text;
    }

    /// <summary>
    /// Posts the header as a form with type and headers JSON, inside the high-volume traffic gate.
    /// A refused token triggers one renewal and one repeat.
    /// </summary>
    private async Task<long> CreateMovement(ProfileContext c, Session s, string type, JsonObject headers, CancellationToken ct)
    {
        var j = await NetboTraffic.RunAsync(async () =>
        {
            var content = Api.Form(new Dictionary<string, string> { ["type"] = type, ["headers"] = headers.ToJsonString() });
            var req = new HttpRequestMessage(HttpMethod.Post, $"{s.Server}/movements/create?db={Uri.EscapeDataString(s.Db)}")
            { Content = content };
            req.Headers.Authorization = new("Bearer", s.Token);
            try { return await Api.SendAsync(c.Http, req, "NET-BO", ct); }
            catch (FriendlyException e) when (e.Message.Contains("credenciais", StringComparison.OrdinalIgnoreCase))
            {
                // Token recusado: renova a sessão e repete o pedido uma vez.
                ClearSession();
                var fresh = await LoginAsync(c, ct, forceRefresh: true);
                s.Token = fresh.Token; s.Server = fresh.Server; s.Db = fresh.Db; s.UserId = fresh.UserId;
                // A new request object is built because an HttpRequestMessage cannot be sent
                // twice.
                req = new HttpRequestMessage(HttpMethod.Post, $"{s.Server}/movements/create?db={Uri.EscapeDataString(s.Db)}")
                { Content = Api.Form(new Dictionary<string, string> { ["type"] = type, ["headers"] = headers.ToJsonString() }) };
                req.Headers.Authorization = new("Bearer", s.Token);
                return await Api.SendAsync(c.Http, req, "NET-BO", ct);
            }
        }, highVolume: true, ct);
        // Erro sem cabeçalhos = documento recusado. Resposta sem id não se dá por confirmada
        // (um reenvio às cegas criaria duplicado no NET-BO).
        if (j?["error"] is not null && j["headers"] is null)
            throw new FriendlyException(j["message"]?.ToString() is { Length: > 0 } m ? m : "O NET-BO recusou a criação do documento.",
                "Confirme loja, cliente/fornecedor e tipo de documento e tente outra vez.");
        // The id is read from headers.id, then id, then movement.id.
        var id = (long)(j?["headers"]?["id"]?.GetValue<double>() ?? j?["id"]?.GetValue<double>()
                        ?? j?["movement"]?["id"]?.GetValue<double>() ?? 0);
        // With no id the creation cannot be confirmed, so the call fails instead of reporting
        // success.
        if (id == 0) throw new FriendlyException("O NET-BO não devolveu o número do documento criado.",
            "Veja no NET-BO se o rascunho foi criado antes de reenviar.");
        return id;
    }

    /// <summary>
    /// Sends one request per line with positive quantity, numbering those lines from 1 for the
    /// field map.
    /// </summary>
    private async Task AddLines(ProfileContext c, Session s, Dc2Document d, string type, long id, Func<Dc2Line, long> find, bool includePrice, CancellationToken ct)
    {
        var map = c.Map(d.Type);
        var n = 0;
        foreach (var l in d.Lines.Where(x => x.Qty > 0))
        {
            n++;
            // find is the product lookup from DeliverAsync, which has already rejected lines with
            // unknown articles.
            var lo = new JsonObject { ["article_id"] = find(l), ["quantity"] = l.Qty };
            if (includePrice) lo["price"] = l.Price;
            // Extra mapped targets are added, but a map can never override article_id, quantity or
            // price.
            foreach (var fm in map.Where(m => m.Target is not ("article_id" or "quantity" or "price")))
                lo[fm.Target] = Mapper.Text(fm, d, l, n, '.');
            // The line travels as URL-escaped JSON in the query through Get, so token renewal and
            // the high-volume flag for /movements/line both apply.
            await Get(c, s, "/movements/line",
                $"type={type}&id={id}&operation=create&line={Uri.EscapeDataString(lo.ToJsonString())}", ct);
        }
    }

    /// <summary>
    /// Any failure returns "", and callers then show only the internal #id.
    /// </summary>
    private async Task<string> MovementNumber(ProfileContext c, Session s, string type, long id, CancellationToken ct)
    {
        try
        {
            var j = await Get(c, s, "/movements/detailed", $"type={type}&id={id}", ct);
            // Reads the number from the headers object when present, else from the root of the
            // reply.
            return JsonCatalog.S(j?["headers"] ?? j, "fo_id", "fo_doc_number", "id");
        }
        catch { return ""; }
    }

    /// <summary>
    /// Match order: code against fo_id or id ignoring case, then exact NIF, then name ignoring
    /// case; 0 when nothing matches.
    /// </summary>
    private async Task<long> SupplierId(ProfileContext c, Session s, string code, string nif, string name, CancellationToken ct)
    {
        // Like SuppliersAsync, a reply that is neither an array nor an envelope is requested a
        // second time.
        var arr = Arr(await Get(c, s, "/suppliers/list", "", ct), "results") ?? await Get(c, s, "/suppliers/list", "", ct) as JsonArray ?? new JsonArray();
        JsonNode? sup = null;
        if (code.Length > 0)
            sup = arr.FirstOrDefault(o => JsonCatalog.S(o, "fo_id", "id").Equals(code, StringComparison.OrdinalIgnoreCase));
        if (sup is null && nif.Length > 0)
            sup = arr.FirstOrDefault(o => JsonCatalog.S(o, "ncontrib", "nif") == nif);
        if (sup is null && name.Length > 0)
            sup = arr.FirstOrDefault(o => JsonCatalog.S(o, "name").Equals(name, StringComparison.OrdinalIgnoreCase));
        return sup is null ? 0 : (long)(sup["id"]?.GetValue<double>() ?? 0);
    }
    /// <summary>
    /// Picks a reception or sale document type from the company's list, trying specific matches
    /// before general ones.
    /// </summary>
    private async Task<long> DocTypeId(ProfileContext c, Session s, CancellationToken ct, bool reception, bool sale = false)
    {
        var arr = await Get(c, s, "/document_types/list", "", ct) as JsonArray ?? new JsonArray();
        JsonNode? dt;
        if (reception)
            dt = arr.FirstOrDefault(o => (long?)(o?["id"]?.GetValue<double>()) == 48 && JsonCatalog.B(o, "reception_type"))
                 ?? arr.FirstOrDefault(o => JsonCatalog.B(o, "reception_type") && JsonCatalog.S(o, "abbrev") == "FT")
                 ?? arr.FirstOrDefault(o => JsonCatalog.B(o, "reception_type"));
        else
            dt = arr.FirstOrDefault(o => JsonCatalog.S(o, "fo_id") == "AT_FT")
                 ?? arr.FirstOrDefault(o => JsonCatalog.S(o, "fo_id") == "AT_FS")          // senão Fatura Simplificada
                 ?? arr.FirstOrDefault(o => JsonCatalog.B(o, "sale_type") && JsonCatalog.S(o, "abbrev") == "FT");
        // When no type matches, or the match has no id, a fixed id is used per branch.
        return dt is null ? (reception ? 48L : 39) : (long)(dt["id"]?.GetValue<double>() ?? (reception ? 48 : 39));
    }

    /// <summary>
    /// Shares the "netbo" id and the CSV column map, so non-draft documents use the same field
    /// layout as this profile.
    /// </summary>
    private sealed class NetboFile : FileProfile
    {
        public override string Id       => "netbo";
        public override string Name     => "NET-BO";
        public override string Subtitle => "";
        public override string Describe(string t) => "";
        /// <summary>
        /// A new NetboProfile is created only to reuse its map, which holds no session state.
        /// </summary>
        public override List<FieldMap> DefaultMap(string t) => new NetboProfile().DefaultMap(t);
    }
}
