/*
 * Connects the collector to a second cloud program, where stock documents and sales documents take
 * separate routes. Counts and receipts are handed entirely to XdDelivery for delivery and testing
 * and to XdPdt for preview and field mapping. Invoices, delivery notes and shipments are built
 * here from the field map and posted with a token from the combined login or from a legacy token
 * setting. All catalogues come from exported files. XdSettings holds the settings entries that
 * other profiles can append, together with the two stock-kind labels.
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

/// <summary>XD Software — XD Soba: API cloud documentada em docs.xdsoba.com
/// com fallback para o ficheiro PDT do XD PDT (definido em «Definir Documento PDT» no XD Soba).</summary>
public sealed class XdSobaProfile : ErpProfile
{
    public override string Id => "xdsoba";
    public override string Name => "XD Soba";
    public override string Subtitle => "XD Software (cloud) · API, com fallback para ficheiro PDT";
    public override string Initials => "XS";
    public override string Channel => "API direta";
    public override Verification Verification => Verification.BestEffort;
    public override string VerificationNote =>
        "docs.xdsoba.com: login combinado POST /gateway/auth/combined-login (JWT, 2 h, renovado automaticamente); stock POST /gateway/stock/documents com Idempotency-Key (contagem/inventário); tipos por GET /gateway/document-type. Se a API falhar no inventário/receção, o Connector grava o ficheiro PDT do XD (Referência;Quantidade;Preço Unitário;Armazém;Unidade de venda) e regista o motivo. Fatura/guia: API de faturação como antes. A validar com conta XD Soba.";
    public override string[] SourcesUrls => new[]
    {
        "https://docs.xdsoba.com/",
        "https://docs.xdsoba.com/docs/inventory-api/guides/usage-guide",
        "https://docs.xdsoba.com/docs/inventory-api/guides/stock-count-guide",
    };

    /// <summary>
    /// A new list is built on each read: the API address and the legacy token come first, then the
    /// shared XdSettings.Common entries, then the export folder and file-format options. The
    /// default folder is a subfolder of Paths.DefaultExportDir.
    /// </summary>
    public override IReadOnlyList<SettingDef> Settings
    {
        get
        {
            var defs = new List<SettingDef>
            {
                new("base", "Endereço da API", SettingKind.Text, "https://api.xdsoba.com", "", null, true),
                new("token", "Token JWT (legado, opcional se usar o login combinado)", SettingKind.Secret, "",
                    "Só para instalações antigas. O login combinado renova o token sozinho; este token expira ao fim de 2 horas."),
            };
            defs.AddRange(XdSettings.Common);
            defs.Add(new SettingDef("export_dir", "Pasta para ficheiros PDT (fallback e modo ficheiro)", SettingKind.Folder,
                System.IO.Path.Combine(Paths.DefaultExportDir, "xdsoba"),
                "A mesma pasta indicada no XD em «Definir Documento PDT › Localização»."));
            // Os catálogos deste perfil vêm dos ficheiros exportados pelo programa.
            defs.Add(new SettingDef("articles_file", "Ficheiro de artigos (CSV, opcional)", SettingKind.File));
            defs.Add(new SettingDef("customers_file", "Ficheiro de clientes (CSV, opcional)", SettingKind.File));
            defs.Add(new SettingDef("suppliers_file", "Ficheiro de fornecedores (CSV, opcional)", SettingKind.File));
            defs.Add(new SettingDef("warehouses_file", "Ficheiro de armazéns (CSV, opcional)", SettingKind.File));
            defs.Add(new SettingDef("inventories_file", "Ficheiro de inventários abertos (CSV, opcional)", SettingKind.File));
            defs.Add(new SettingDef("orders_purchase_dir", "Pasta de encomendas a fornecedor (opcional)", SettingKind.Folder));
            defs.Add(new SettingDef("orders_sale_dir", "Pasta de encomendas de cliente (opcional)", SettingKind.Folder));
            defs.Add(new SettingDef("delimiter", "Separador", SettingKind.Select, ";", "", new[] { ";", ",", "TAB", "|" }));
            defs.Add(new SettingDef("decimal", "Separador decimal", SettingKind.Select, ",", "", new[] { ",", "." }));
            defs.Add(new SettingDef("encoding", "Codificação", SettingKind.Select, "Windows-1252", "", new[] { "UTF-8", "Windows-1252" }));
            return defs;
        }
    }

    /// <summary>
    /// Only inventario and rececao take the stock route; fatura, guia and expedicao are posted as
    /// sales documents.
    /// </summary>
    public override string[] SupportedTypes => new[]
    {
        "fatura", "guia", "expedicao", "inventario", "rececao",
    };

    public override string Describe(string t)
        => t is "inventario" or "rececao"
            ? "Documento de contagem/inventário no XD Soba (API) ou ficheiro PDT do XD."
            : "Cria o documento de venda/guia no XD Soba.";

    /// <summary>
    /// For sales types, DeliverAsync writes the target of each mapped field as a JSON key on every
    /// line.
    /// </summary>
    public override List<FieldMap> DefaultMap(string t)
        => t is "inventario" or "rececao"
            ? XdPdt.PdtMap()
            : new List<FieldMap>
            {
                new("ItemCode", "code"), new("Quantity", "qty"), new("UnitPrice", "price"),
            };

    /// <summary>
    /// For stock types the preview is the file name on the first line, followed by the rendered
    /// content. Sales documents have no preview and get an empty string.
    /// </summary>
    public override string Preview(Dc2Document d, ProfileContext c)
        => d.Type is "inventario" or "rececao"
            ? XdPdt.BaseFileName(d, c) + Environment.NewLine + XdPdt.Render(d, c)
            : "";

    public override Task<TestResult> TestAsync(ProfileContext c, CancellationToken ct = default)
        => XdDelivery.TestAsync(c, ct);

    /// <summary>
    /// When the combined login is configured, the legacy token is never read. Otherwise the legacy
    /// token is returned as stored, with no expiry check, and an empty one throws FriendlyException
    /// pointing to the combined-login fields.
    /// </summary>
    private async Task<string> SalesTokenAsync(ProfileContext c, CancellationToken ct)
    {
        if (XdSobaApi.HasCombinedLogin(c))
            return await XdSobaApi.GetTokenAsync(c, false, ct);
        var token = c.Secret("token");
        if (token.Length == 0)
            throw new FriendlyException("Faltam as credenciais do XD Soba.",
                "Preencha o login combinado (tenant e utilizador) em Programa de faturação.");
        return token;
    }

    public override async Task<DeliveryResult> DeliverAsync(Dc2Document d, ProfileContext c, CancellationToken ct = default)
    {
        Require(d, this);
        // Stock types return here, so the sales body and the token below are never built for them.
        if (d.Type is "inventario" or "rececao")
            return await XdDelivery.DeliverAsync(d, c, ct);

        var lines = new JsonArray();
        // i counts only the kept lines and is passed to Mapper.Json as a 1-based index. For
        // quantities 2, 0, 5, the two lines sent are numbered 1 and 2.
        var i = 0;
        foreach (var l in d.Lines.Where(x => x.Qty > 0))
        {
            i++;
            var o = new JsonObject();
            // Each mapped field writes one property named by its target, so a later field with the
            // same target overwrites an earlier one.
            foreach (var f in c.Map(d.Type))
                o[f.Target] = Api.V(Mapper.Json(f, d, l, i));
            lines.Add(o);
        }
        // Only fatura becomes FT; guia and expedicao both become GT. The customer is identified by
        // tax id and name rather than by code, and the collector's document number goes out as
        // ExternalReference.
        var body = new JsonObject
        {
            ["DocumentType"] = d.Type == "fatura" ? "FT" : "GT",
            ["CustomerTaxId"] = d.Partner.Nif,
            ["CustomerName"] = d.Partner.Name,
            ["ExternalReference"] = d.Number,
            ["Lines"] = lines,
        };
        var token = await SalesTokenAsync(c, ct);
        var req = new HttpRequestMessage(HttpMethod.Post, XdSobaApi.Base(c) + "/gateway/invoice/invoices")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var r = await Api.SendAsync(c.Http, req, "XD Soba", ct);
        // Either casing of the number key is accepted, PascalCase first. If neither key is
        // present, ErpNumber is empty.
        return new DeliveryResult
        {
            ErpNumber = (r?["DocumentNumber"]?.ToString()) ?? (r?["documentNumber"]?.ToString()) ?? "",
            Message = "Documento criado no XD Soba.",
        };
    }

    /// <summary>
    /// No catalogue in this profile calls the API; all four lists come from exported files.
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

/// <summary>
/// Common is shared by reference, so every settings list that appends it holds the same SettingDef
/// instances.
/// </summary>
public static class XdSettings
{
    /// <summary>
    /// Count and Inventory serve as both the default value and the option labels of
    /// soba_stock_kind, so the default always matches one of the options.
    /// </summary>
    public const string Count = "Contagem (não mexe no stock)";

    public const string Inventory = "Inventário (ajusta o saldo)";

    /// <summary>
    /// The tenant key and password and the user key and password are the combined-login
    /// credentials. Both passwords are Secret settings, like the legacy token. xd_mode defaults to
    /// the file option, and soba_document_type may stay empty.
    /// </summary>
    public static readonly SettingDef[] Common =
    {
        new("xd_mode", "Modo de entrega (sem perfis XD)", SettingKind.Select, "Ficheiro PDT",
            "Ficheiro PDT: grava na pasta do XD «Definir Documento PDT». API XD Soba: cria o documento de stock pela API; se a API falhar, grava o ficheiro PDT.",
            new[] { "Ficheiro PDT", "API XD Soba" }),
        new("xd_profiles_file", "Ficheiro de perfis XD (JSON, opcional)", SettingKind.File, "",
            "Vários perfis (loja/armazém/tipo de contagem), cada um em modo ficheiro ou API. Ver o guia de integração XD."),
        new("xd_profiles_json", "Perfis XD (JSON colado, opcional)", SettingKind.Text, "",
            "Alternativa ao ficheiro: cole aqui a lista JSON de perfis XD."),
        new("soba_tenant_key", "XD Soba: chave do tenant", SettingKind.Text, "",
            "A chave da empresa XD Soba (ex.: criada em XD Gestão Comercial › Sistema › Smart Connect)."),
        new("soba_tenant_password", "XD Soba: palavra-passe do tenant", SettingKind.Secret, "", "Guardada no Gestor de Credenciais do Windows."),
        new("soba_user_key", "XD Soba: utilizador", SettingKind.Text, "", "Utilizador do XD Soba (login combinado)."),
        new("soba_user_password", "XD Soba: palavra-passe do utilizador", SettingKind.Secret, "", "Guardada no Gestor de Credenciais do Windows."),
        new("soba_stock_kind", "XD Soba: documento de stock a criar", SettingKind.Select, Count,
            "Contagem regista o observado e não altera o stock; o inventário ajusta o saldo.",
            new[] { Count, Inventory }),
        new("soba_document_type", "XD Soba: tipo de documento (keyId ou descrição, opcional)", SettingKind.Text, "",
            "Vazio = procura pelo stockFlow (Count/Inventory) em GET /gateway/document-type."),
        new("soba_document_type_id", "XD Soba: tipo de documento (id numérico, opcional)", SettingKind.Text, "",
            "Se indicado (sem perfis XD), usa este id sem procurar em GET /gateway/document-type."),
        new("soba_serie_id", "XD Soba: série (serieId)", SettingKind.Text, "", "Número da série de documentos de stock no XD Soba."),
        new("soba_tax_id", "XD Soba: imposto das linhas (taxId)", SettingKind.Text, "", "Número do imposto exigido em cada linha pela API de stock."),
        new("soba_warehouse_id", "XD Soba: armazém (id), se o código não for numérico", SettingKind.Text, "", "Usado quando o armazém do documento não é um número de armazém do XD Soba."),
    };
}
