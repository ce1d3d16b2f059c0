/*
 * Turns a scanned document into a JSON request for the business system's Service Layer, and reads
 * partners, warehouses and open stock counts back from it. Every operation first calls Login for a
 * fresh session id and sends it as the B1SESSION cookie on the request that follows, so no session
 * is kept between calls. Body builds the payload and Endpoint picks the resource, and both branch
 * on the document type; DeliverAsync and TestAsync share them. Catalog reads fall back to the
 * synchronized file catalog when the service throws a FriendlyException or returns no usable rows.
 */
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Text.Json.Nodes;

namespace JalreRel.Core.Profiles;

/// <summary>
/// SAP Business One via Service Layer (HANA/SQL). API REST com sessão.
/// POST /b1s/v1/Login {CompanyDB, UserName, Password} → SessionId; depois envia-se
/// InventoryCountings (contagem), PurchaseDeliveryNotes (entrada de mercadoria),
/// DeliveryNotes (guia de remessa) ou Drafts. O cookie B1SESSION autentica os pedidos.
/// </summary>
public sealed class SapB1Profile : ErpProfile
{
    public override string Id => "sapb1";
    public override string Name => "SAP Business One";
    public override string Subtitle => "Service Layer (REST)";
    public override string Initials => "SAP";
    public override string Channel => "API Service Layer";
    public override Verification Verification => Verification.EmDesenvolvimento;
    public override string VerificationNote =>
        "Em desenvolvimento. Service Layer: POST /b1s/v1/Login {CompanyDB, UserName, Password} (sessão B1SESSION); InventoryCountings (contagem), PurchaseDeliveryNotes (entrada de mercadoria/receção de PO), DeliveryNotes (entregas), Drafts (rascunhos de documentos de venda). A integração está a ser finalizada e é ajustada por cliente com a Norvalis.";
    public override string[] SourcesUrls => new[] { "https://help.sap.com/doc/056f69366b5345a386bb8149f1700c19/10.0/en-US/Service%20Layer%20API%20Reference.html" };

    /// <summary>
    /// Settings read through c.S and c.Secret: url and company_db shape and authenticate every
    /// request, user and password feed Login, and a non-empty warehouse overrides the mapped
    /// warehouse on every line in Body.
    /// </summary>
    public override IReadOnlyList<SettingDef> Settings => new List<SettingDef>
    {
        new("url",          "Endereço do Service Layer",   SettingKind.Text,   "https://servidor:50000", ""),
        new("company_db",   "CompanyDB",                   SettingKind.Text,  ""),
        new("user",         "Utilizador SAP",             SettingKind.Text,   ""),
        new("password",     "Palavra-passe",                SettingKind.Secret, "", "Fica no Gestor de Credenciais do Windows."),
        new("warehouse",    "Armazém (WarehouseCode)",        SettingKind.Text,   "01", "",optional:false),
        new("accept_self_signed", "Aceitar certificado próprio do servidor SAP", SettingKind.Check, "1", "",optional:false),
        // Ficheiros exportados: artigos e encomendas para os terminais, e a alternativa quando o Service Layer não lista.
        new("articles_file",    "Ficheiro de artigos (CSV, opcional)",          SettingKind.File),
        new("customers_file",   "Ficheiro de clientes (CSV, opcional)",         SettingKind.File),
        new("suppliers_file",   "Ficheiro de fornecedores (CSV, opcional)",     SettingKind.File),
        new("warehouses_file",  "Ficheiro de armazéns (CSV, opcional)",         SettingKind.File),
        new("inventories_file", "Ficheiro de inventários abertos (CSV, opcional)", SettingKind.File),
        new("orders_purchase_dir", "Pasta de encomendas a fornecedor (opcional)", SettingKind.Folder),
        new("orders_sale_dir",  "Pasta de encomendas de cliente (opcional)",    SettingKind.Folder),
    };

    public override string Describe(string t) => t switch
    {
        "inventario" => "Cria uma contagem de inventário (InventoryCountings).",
        "rececao"    => "Cria a entrada de mercadoria (PurchaseDeliveryNotes).",
        "expedicao" or "guia" => "Cria a entrega (DeliveryNotes).",
        _            => "Cria um rascunho de documento de venda (Drafts).",
    };

    /// <summary>
    /// The quantity target depends on the type: CountedQuantity for inventario, Quantity for every
    /// other type. The BatchNumber entry never becomes a plain field, because Body turns it into a
    /// BatchNumbers array.
    /// </summary>
    public override List<FieldMap> DefaultMap(string t) => new()
    {
        new("ItemCode",   "code", ""),
        new(t == "inventario" ? "CountedQuantity" : "Quantity", "qty", ""),
        new("WarehouseCode", "warehouse", ""),
        new("BatchNumber", "lot", ""),
    };

    /// <summary>
    /// Inventories get a counting header with InventoryCountingLines. fatura gets a draft header
    /// marked oInvoices. Every other type gets a partner document with NumAtCard taken from the
    /// reference.
    /// </summary>
    public JsonObject Body(Dc2Document d, ProfileContext c)
    {
        // The line selector captures n and counts only the lines that pass the filter. ToArray
        // forces the enumeration and Lines runs once per call, so numbering starts at 1. For a
        // receipt with quantities 5, 0 and 3, two lines are sent, numbered 1 and 2, while an
        // inventory keeps all three.
        int n = 0;
        JsonArray Lines() => new(d.Lines.Where(l => l.Qty > 0 || d.Type == "inventario")
            .Select(l =>
            {
                n++;
                var o = new JsonObject();
                foreach (var m in c.Map(d.Type))
                {
                    if (m.Target == "BatchNumber")
                    {
                        // Only a non-empty lot produces BatchNumbers, holding one batch with the
                        // whole line quantity. Without a lot the line carries no batch data.
                        if (l.Lot != "") o["BatchNumbers"] = new JsonArray(new JsonObject { ["BatchNumber"] = l.Lot, ["Quantity"] = l.Qty });
                        continue;
                    }
                    // For a warehouse source, a non-empty warehouse setting wins over what the map
                    // would take from the document. All other targets go through Mapper.Json with
                    // the running line number.
                    o[m.Target] = Api.V(m.Source == "warehouse" && c.S("warehouse") != "" ? c.S("warehouse") : Mapper.Json(m, d, l, n));
                }
                // Marks each inventory line as counted, including zero-quantity lines, which the
                // filter above keeps for this type.
                if (d.Type == "inventario") o["Counted"] = "tYES";
                return (JsonNode)o;
            }).ToArray());

        return d.Type switch
        {
            "inventario" => new JsonObject
            {
                ["CountDate"] = d.Date.ToString("yyyy-MM-dd"),
                ["Remarks"] = "DC2 " + d.Number,
                ["InventoryCountingLines"] = Lines(),
            },
            "fatura" => new JsonObject                   // Draft de documento de venda (Invoice)
            {
                ["DocObjectCode"] = "oInvoices",
                ["CardCode"] = d.Partner.Code,
                ["DocDate"] = d.Date.ToString("yyyy-MM-dd"),
                ["Comments"] = "DC2 " + d.Number,
                ["DocumentLines"] = Lines(),
            },
            _ => new JsonObject
            {
                ["CardCode"] = d.Partner.Code,
                ["DocDate"] = d.Date.ToString("yyyy-MM-dd"),
                ["NumAtCard"] = d.Reference,
                ["Comments"] = "DC2 " + d.Number,
                ["DocumentLines"] = Lines(),
            },
        };
    }

    /// <summary>
    /// Gives the resource path under /b1s/v1/ for a document type; any type not listed, such as
    /// expedicao or guia, goes to DeliveryNotes. fatura posts to Drafts, matching the DocObjectCode
    /// that Body sets.
    /// </summary>
    public static string Endpoint(string type) => type switch
    {
        "inventario" => "InventoryCountings",
        "rececao"    => "PurchaseDeliveryNotes",
        "fatura"     => "Drafts",                     // documento de venda (DocObjectCode = oInvoices)
        _            => "DeliveryNotes",
    };

    /// <summary>
    /// Com «Aceitar certificado próprio» ligado, os pedidos usam um cliente que aceita o
    /// certificado autoassinado do servidor SAP (só esse erro de cadeia; o nome tem de bater certo).
    /// </summary>
    private static readonly HttpClient SelfSigned = new(new SocketsHttpHandler
    {
        UseCookies = false, // a sessão vai no cabeçalho Cookie de cada pedido
        SslOptions = { RemoteCertificateValidationCallback = (_, cert, _, errors) => errors == SslPolicyErrors.None
            || (errors == SslPolicyErrors.RemoteCertificateChainErrors && cert != null && cert.Subject == cert.Issuer) },
    }) { Timeout = TimeSpan.FromSeconds(45) };

    private static HttpClient Http(ProfileContext c) => c.S("accept_self_signed") is "1" or "true" ? SelfSigned : c.Http;

    /// <summary>
    /// Posts the company database, the user and the secret password to Login and returns the
    /// SessionId. A trailing slash on url is trimmed so the path is not doubled. A response without
    /// a SessionId raises a FriendlyException that tells the user to check the credentials.
    /// </summary>
    private async Task<string> Login(ProfileContext c, CancellationToken ct)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, c.S("url").TrimEnd('/') + "/b1s/v1/Login")
        {
            Content = new StringContent(new JsonObject
            {
                ["CompanyDB"] = c.S("company_db"),
                ["UserName"] = c.S("user"),
                ["Password"] = c.Secret("password"),
            }.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        var r = await Api.SendAsync(Http(c), req, "SAP Business One", ct);
        return r?["SessionId"]?.ToString() ?? throw new FriendlyException("O SAP não devolveu sessão.", "Confirme CompanyDB, utilizador e palavra-passe.");
    }

    /// <summary>
    /// The preview is always the inventory payload built from sample data, so it appears even when
    /// login fails. The fallback hint fills Fix only when Login did not supply its own.
    /// </summary>
    public override async Task<TestResult> TestAsync(ProfileContext c, CancellationToken ct = default)
    {
        var r = new TestResult().Step(false, "Integração em desenvolvimento: a ativar com a Norvalis para este cliente.");
        try { await Login(c, ct); r.Step(true, "Login no Service Layer OK"); }
        catch (FriendlyException ex) { r.Step(false, ex.Message); r.Fix = ex.Fix; }
        r.Preview = "POST /b1s/v1/" + Endpoint("inventario") + "\n" + Body(Samples.Inventory(), c).ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        if (r.Fix == "") r.Fix = "Contacte a Norvalis (suporte@norvalis.example) para concluir a integração SAP Business One para este cliente.";
        return r;
    }

    public override async Task<DeliveryResult> DeliverAsync(Dc2Document d, ProfileContext c, CancellationToken ct = default)
    {
        Require(d, this);
        // Each delivery logs in anew, and the session id lives only for this one request.
        var session = await Login(c, ct);
        var req = new HttpRequestMessage(HttpMethod.Post, c.S("url").TrimEnd('/') + "/b1s/v1/" + Endpoint(d.Type))
        {
            Content = new StringContent(Body(d, c).ToJsonString(), Encoding.UTF8, "application/json"),
        };
        req.Headers.Add("Cookie", "B1SESSION=" + session);
        var j = await Api.SendAsync(Http(c), req, "SAP Business One", ct);
        // The document number comes from DocNum, else from DocumentEntry, else stays empty, so a
        // post that returns neither still reports success.
        return new DeliveryResult { ErpNumber = j?["DocNum"]?.ToString() ?? j?["DocumentEntry"]?.ToString() ?? "", Message = "Criado no SAP Business One." };
    }

    // ---------- Catálogo: tenta o Service Layer; se não der, lê o ficheiro sincronizado ----------

    public override async Task<CatalogResult<PartnerDto>> CustomersAsync(ProfileContext c, CancellationToken ct = default)
        => await Partners(c, "cCustomer", "customer", ct);

    public override async Task<CatalogResult<PartnerDto>> SuppliersAsync(ProfileContext c, CancellationToken ct = default)
        => await Partners(c, "cSupplier", "supplier", ct);

    /// <summary>
    /// Serves both the customer and the supplier lists. cardType filters BusinessPartners on the
    /// server, and kind is stamped on each row and picks the file fallback. At most 500 partners
    /// are requested.
    /// </summary>
    private async Task<CatalogResult<PartnerDto>> Partners(ProfileContext c, string cardType, string kind, CancellationToken ct)
    {
        try
        {
            var session = await Login(c, ct);
            var req = new HttpRequestMessage(HttpMethod.Get, c.S("url").TrimEnd('/') + "/b1s/v1/BusinessPartners?$select=CardCode,CardName,FederalTaxID,CardType,Address&$filter=CardType eq '" + cardType + "'&$top=500");
            req.Headers.TryAddWithoutValidation("Cookie", "B1SESSION=" + session);
            var page = await Api.SendAsync(Http(c), req, Name, ct);
            // The response is read either as an object carrying a value array or as a bare array;
            // any other shape counts as empty.
            var arr = page is JsonObject o ? o["value"] as JsonArray : page as JsonArray;
            var list = (arr ?? new JsonArray()).Select(p => new PartnerDto
            {
                Code = JsonCatalog.S(p, "CardCode"), Name = JsonCatalog.S(p, "CardName"), Nif = JsonCatalog.S(p, "FederalTaxID"),
                Kind = kind, Address = JsonCatalog.S(p, "Address"),
                IsFinalConsumer = FileCatalog.IsFinal(JsonCatalog.S(p, "FederalTaxID"), JsonCatalog.S(p, "CardName"), JsonCatalog.S(p, "CardCode")),
            }).Where(x => x.Code.Length > 0).ToList();
            // Rows without a CardCode are dropped. If none remain, control falls through to the
            // file catalog, just as after a FriendlyException; exceptions of other types are not
            // caught here.
            if (list.Count > 0) return CatalogResult<PartnerDto>.Ok(list, "api");
        }
        catch (FriendlyException) { }
        return kind == "customer" ? FileCatalog.Customers(c, Name) : FileCatalog.Suppliers(c, Name);
    }

    public override async Task<CatalogResult<WarehouseDto>> WarehousesAsync(ProfileContext c, CancellationToken ct = default)
    {
        try
        {
            var session = await Login(c, ct);
            // Requests up to 200 warehouses, and the code doubles as the Id.
            var req = new HttpRequestMessage(HttpMethod.Get, c.S("url").TrimEnd('/') + "/b1s/v1/Warehouses?$select=WarehouseCode,WarehouseName&$top=200");
            req.Headers.TryAddWithoutValidation("Cookie", "B1SESSION=" + session);
            var page = await Api.SendAsync(Http(c), req, Name, ct);
            var arr = page is JsonObject o ? o["value"] as JsonArray : page as JsonArray;
            var list = (arr ?? new JsonArray()).Select(p => new WarehouseDto
            {
                Code = JsonCatalog.S(p, "WarehouseCode"), Name = JsonCatalog.S(p, "WarehouseName"), Id = JsonCatalog.S(p, "WarehouseCode"),
            }).Where(w => w.Code.Length > 0).ToList();
            if (list.Count > 0) return CatalogResult<WarehouseDto>.Ok(list, "api");
        }
        catch (FriendlyException) { }
        return FileCatalog.Warehouses(c, Name);
    }

    public override async Task<CatalogResult<InventoryDto>> OpenInventoriesAsync(ProfileContext c, CancellationToken ct = default)
    {
        try
        {
            var session = await Login(c, ct);
            // Asks only for counts with DocumentStatus O, at most 50. Each is tagged aberto, and a
            // row is kept if it has either an entry id or a number.
            var req = new HttpRequestMessage(HttpMethod.Get, c.S("url").TrimEnd('/') + "/b1s/v1/InventoryCountings?$filter=DocumentStatus eq 'O'&$top=50");
            req.Headers.TryAddWithoutValidation("Cookie", "B1SESSION=" + session);
            var page = await Api.SendAsync(Http(c), req, Name, ct);
            var arr = page is JsonObject o ? o["value"] as JsonArray : page as JsonArray;
            var list = (arr ?? new JsonArray()).Select(p => new InventoryDto
            {
                Id = JsonCatalog.S(p, "DocumentEntry"), Number = JsonCatalog.S(p, "DocumentNumber", "DocNum"),
                Name = JsonCatalog.S(p, "Remarks"), Warehouse = JsonCatalog.S((p?["InventoryCountingLines"] as JsonArray)?.FirstOrDefault(), "WarehouseCode"),
                Date = JsonCatalog.S(p, "CountDate"), Status = "aberto",
            }).Where(i => i.Id.Length > 0 || i.Number.Length > 0).ToList();
            if (list.Count > 0) return CatalogResult<InventoryDto>.Ok(list, "api");
        }
        catch (FriendlyException) { }
        return FileCatalog.Inventories(c, Name);
    }
}
