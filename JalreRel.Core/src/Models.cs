/*
 * Defines the data exchanged with the terminals and read from the ERP. A received document carries
 * its device, partner, optional transport and lines, and a CatalogSnapshot gathers the catalogue
 * lists with one status per list. Dc2Document owns the JSON options used to parse and write
 * documents, and its Date and TypeLabel are computed on each read. CatalogResult reports how one
 * list read went, and DocTypes holds the accepted type strings. FriendlyException carries a
 * message meant for the end user together with a remedy.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalreRel.Core;

/// <summary>
/// Modelo canónico de um documento recebido do terminal.
/// </summary>
public sealed class Dc2Document
{
    /// <summary>
    /// Every new document carries this schema tag. A parsed one keeps the value from its JSON, or
    /// this default if the field is absent.
    /// </summary>
    public string Schema { get; set; } = "dc2.document/1";
    public string Id { get; set; } = "";
    public string Type { get; set; } = DocTypes.Inventario;
    public string Number { get; set; } = "";
    /// <summary>
    /// Timestamps are kept as the text received and are parsed only when Date is read; ClosedAt
    /// takes priority over CreatedAt.
    /// </summary>
    public string CreatedAt { get; set; } = "";
    public string ClosedAt { get; set; } = "";
    public DeviceInfo Device { get; set; } = new();
    public string Warehouse { get; set; } = "";
    public string Location { get; set; } = "";
    public string Reference { get; set; } = "";
    public string Notes { get; set; } = "";
    public PartnerInfo Partner { get; set; } = new();
    public List<Dc2Line> Lines { get; set; } = new();

    /// <summary>
    /// Web defaults mean camelCase names, case-insensitive reading and numbers accepted from JSON
    /// strings. Never writes null members such as a missing Transport or Expected instead of
    /// leaving them out.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        WriteIndented = false
    };

    /// <summary>
    /// A JSON null gives a FormatException; malformed JSON throws from the serializer itself.
    /// </summary>
    public static Dc2Document Parse(string json)
        => JsonSerializer.Deserialize<Dc2Document>(json, Json) ?? throw new FormatException("Documento vazio");

    /// <summary>
    /// Public read-only properties are written too, so the output holds Date and TypeLabel but not
    /// Diff. Date falls back to the current local time when neither timestamp parses, so that value
    /// changes from call to call. Parse ignores these read-only values.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Data do documento (fecho, com fallback para a criação).</summary>
    public DateTime Date
        => DateTimeOffset.TryParse(ClosedAt.Length > 0 ? ClosedAt : CreatedAt, out var dto)
            ? dto.LocalDateTime : DateTime.Now;

    /// <summary>Etiqueta legível do tipo de documento.</summary>
    public string TypeLabel => DocTypes.Label(Type);

    /// <summary>
    /// Null when the JSON has no transport object.
    /// </summary>
    public TransportInfo? Transport { get; set; }

    /// <summary>
    /// Documento terminado no terminal. null = não indicado.
    /// </summary>
    public bool? Finalized { get; set; }
}

/// <summary>
/// Name feeds the device mapping source.
/// </summary>
public sealed class DeviceInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string App { get; set; } = "";
    public string Version { get; set; } = "";
}

/// <summary>
/// Read by the partner_name, partner_nif and partner_code mapping sources.
/// </summary>
public sealed class PartnerInfo
{
    public string Name { get; set; } = "";
    public string Nif { get; set; } = "";
    public string Code { get; set; } = "";
}

public sealed class TransportInfo
{
    public string LoadPlace { get; set; } = "";
    public string UnloadPlace { get; set; } = "";
    public string Vehicle { get; set; } = "";
}

/// <summary>
/// One scanned line that Mapper reads field by field. Diff example: Qty 8 with Expected 10 gives
/// -2, and with no Expected it gives 8.
/// </summary>
public sealed class Dc2Line
{
    public string Code { get; set; } = "";
    public string Ean { get; set; } = "";
    public string Description { get; set; } = "";
    public double Qty { get; set; }
    /// <summary>
    /// Defaults to UN when the JSON leaves the unit out.
    /// </summary>
    public string Unit { get; set; } = "UN";
    public string Lot { get; set; } = "";
    /// <summary>
    /// Expiry is free text; a mapping format containing yy or dd parses it again as a date.
    /// </summary>
    public string Expiry { get; set; } = "";
    public string Location { get; set; } = "";

    /// <summary>Quantidade esperada (inventário). null em documentos que não são de inventário.</summary>
    public double? Expected { get; set; }

    /// <summary>Diferença = Qty - Expected (Qty se não houver quantidade esperada).</summary>
    [JsonIgnore]
    public double Diff => Expected is double e ? Qty - e : Qty;

    /// <summary>
    /// Price is 0 when absent.
    /// </summary>
    public double Price { get; set; }
}

/// <summary>Stock de um artigo num armazém concreto.</summary>
public sealed class WarehouseStock
{
    public string Warehouse { get; set; } = "";
    public double Qty { get; set; }
}

/// <summary>Artigo do catálogo do ERP.</summary>
public sealed class ArticleDto
{
    public string Code { get; set; } = "";
    public string Ean { get; set; } = "";
    public string Description { get; set; } = "";
    public string Unit { get; set; } = "UN";
    /// <summary>
    /// Price is 0 when none is given, while Stock stays null so that an unknown stock is told apart
    /// from zero.
    /// </summary>
    public double Price { get; set; }
    /// <summary>Stock total. null se não for conhecido.</summary>
    public double? Stock { get; set; }
    /// <summary>Stock por armazém.</summary>
    public List<WarehouseStock> Stocks { get; set; } = new();
    public string Location { get; set; } = "";
    public string Family { get; set; } = "";
}

/// <summary>Parceiro do catálogo (cliente ou fornecedor).</summary>
public sealed class PartnerDto
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Nif { get; set; } = "";
    public string Kind { get; set; } = "customer"; // customer | supplier | both
    public string Address { get; set; } = "";
    public string Email { get; set; } = "";
    /// <summary>Consumidor final.</summary>
    public bool IsFinalConsumer { get; set; }
}

/// <summary>
/// Armazém do catálogo. CanSell/CanBuy indicam se aceita movimentos de venda/compra
/// (por omissão, sim).
/// </summary>
public sealed class WarehouseDto
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Id { get; set; } = "";
    /// <summary>
    /// Both flags default to true, so a warehouse read without them accepts both kinds of movement.
    /// </summary>
    public bool CanSell { get; set; } = true;
    public bool CanBuy { get; set; } = true;
}

/// <summary>Inventário em aberto no ERP.</summary>
public sealed class InventoryDto
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public string Warehouse { get; set; } = "";
    /// <summary>
    /// Date and Status keep the ERP's text and are not parsed here.
    /// </summary>
    public string Date { get; set; } = "";
    public string Status { get; set; } = "";
}

/// <summary>
/// Resultado da leitura de um catálogo: suportado ou não pelo perfil, vazio, ou falhado
/// (com a mensagem do que falhou).
/// </summary>
public sealed class CatalogResult<T>
{
    /// <summary>
    /// Defaults to true; only Unsupported sets it to false.
    /// </summary>
    public bool Supported { get; set; } = true;
    public string Source { get; set; } = "";
    /// <summary>Detalhe para o registo e para o diagnóstico (o que se tentou ler e falhou).</summary>
    public string Message { get; set; } = "";
    public List<T> Items { get; set; } = new();

    /// <summary>
    /// A null list is replaced by an empty one, so Items is never null after Ok.
    /// </summary>
    public static CatalogResult<T> Ok(List<T> items, string source)
        => new() { Supported = true, Source = source, Items = items ?? new() };

    /// <summary>
    /// Empty and Failed differ only in Source: Empty keeps the source that was read, and Failed
    /// reports none. Both stay Supported with no items.
    /// </summary>
    public static CatalogResult<T> Empty(string source, string message = "")
        => new() { Supported = true, Source = source, Message = message, Items = new() };

    /// <summary>
    /// Items keeps its initial empty list.
    /// </summary>
    public static CatalogResult<T> Unsupported(string message)
        => new() { Supported = false, Source = "none", Message = message };

    public static CatalogResult<T> Failed(string message)
        => new() { Supported = true, Source = "none", Message = message, Items = new() };
}

/// <summary>Estado da leitura de uma lista do catálogo.</summary>
public sealed class CatalogListStatus
{
    /// <summary>
    /// Holds the same Supported, Source and Message fields as CatalogResult, with a Count in place
    /// of the items.
    /// </summary>
    public bool Supported { get; set; }
    public int Count { get; set; }
    public string Source { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>
/// Instantâneo do catálogo do ERP, guardado para o terminal ir buscar. A revisão
/// identifica o conteúdo.
/// </summary>
public sealed class CatalogSnapshot
{
    public string ProfileId { get; set; } = "";
    public string ProfileName { get; set; } = "";
    public DateTimeOffset SyncedAt { get; set; }
    public string Revision { get; set; } = "";

    /// <summary>
    /// Every list starts empty, so a snapshot with nothing read still serializes empty arrays
    /// rather than nulls.
    /// </summary>
    public List<PartnerDto> Customers { get; set; } = new();
    public List<PartnerDto> Suppliers { get; set; } = new();
    public List<ArticleDto> Articles { get; set; } = new();
    public List<WarehouseDto> Warehouses { get; set; } = new();
    public List<InventoryDto> OpenInventories { get; set; } = new();

    /// <summary>Encomendas de compra.</summary>
    public List<OrderDto> PurchaseOrders { get; set; } = new();
    /// <summary>Encomendas de venda.</summary>
    public List<OrderDto> SaleOrders { get; set; } = new();

    /// <summary>
    /// O perfil ativo permite criar cliente/fornecedor a partir do terminal?
    /// </summary>
    public bool AllowsNewCustomer { get; set; }
    public bool AllowsNewSupplier { get; set; }

    /// <summary>
    /// Estado de cada lista do catálogo.
    /// </summary>
    public CatalogListStatus CustomersStatus { get; set; } = new();
    /// <summary>
    /// One status for each list above, in the same order.
    /// </summary>
    public CatalogListStatus SuppliersStatus { get; set; } = new();
    public CatalogListStatus ArticlesStatus { get; set; } = new();
    public CatalogListStatus WarehousesStatus { get; set; } = new();
    public CatalogListStatus InventoriesStatus { get; set; } = new();
    public CatalogListStatus PurchaseOrdersStatus { get; set; } = new();
    public CatalogListStatus SaleOrdersStatus { get; set; } = new();

    /// <summary>
    /// Articles, customers and suppliers always appear, even at zero, while warehouses are left out
    /// when there are none. Example: 1 article, 0 customers, 3 suppliers and no warehouses give "1
    /// artigo · 0 clientes · 3 fornecedores".
    /// </summary>
    public string CountsLabel
    {
        get
        {
            // Only exactly 1 takes the singular; 0 takes the plural.
            string N(int n, string one, string many) => n == 1 ? "1 " + one : $"{n} {many}";
            var parts = new List<string>
            {
                N(Articles.Count, "artigo", "artigos"),
                N(Customers.Count, "cliente", "clientes"),
                N(Suppliers.Count, "fornecedor", "fornecedores"),
            };
            if (Warehouses.Count > 0) parts.Add(N(Warehouses.Count, "armazém", "armazéns"));
            return string.Join(" · ", parts);
        }
    }
}

/// <summary>Encomenda do ERP com as respetivas linhas.</summary>
public sealed class OrderDto
{
    public string Reference { get; set; } = "";
    public string PartnerName { get; set; } = "";
    public string PartnerNif { get; set; } = "";
    public string PartnerCode { get; set; } = "";
    /// <summary>
    /// Date keeps the ERP's text.
    /// </summary>
    public string Date { get; set; } = "";
    public List<OrderLineDto> Lines { get; set; } = new();
}

/// <summary>
/// Has the same shape as Dc2Line without Expiry or Expected.
/// </summary>
public sealed class OrderLineDto
{
    public string Code { get; set; } = "";
    public string Ean { get; set; } = "";
    public string Description { get; set; } = "";
    public double Qty { get; set; }
    public string Unit { get; set; } = "UN";
    public double Price { get; set; }
    public string Lot { get; set; } = "";
    public string Location { get; set; } = "";
}

public static class DocTypes
{
    public const string Inventario = "inventario";
    public const string Rececao = "rececao";
    public const string Expedicao = "expedicao";
    public const string Fatura = "fatura";
    public const string Guia = "guia";
    public const string Picking = "picking";

    /// <summary>
    /// An unknown type is shown as its raw string.
    /// </summary>
    public static string Label(string t) => t switch
    {
        Inventario => "Inventário",
        Rececao => "Receção",
        Expedicao => "Expedição",
        Fatura => "Fatura",
        Guia => "Guia de transporte",
        Picking => "Picking",
        _ => t
    };

    /// <summary>
    /// Gathers every type above in one array; a new type must be added here and in Label.
    /// </summary>
    public static readonly string[] All = { Inventario, Rececao, Expedicao, Fatura, Guia, Picking };
}

/// <summary>
/// Erro já formulado para o utilizador final, com o que fazer.
/// </summary>
public class FriendlyException : Exception
{
    /// <summary>O que fazer para resolver.</summary>
    public string Fix { get; }
    /// <summary>
    /// Falha passageira (rede, arranque, bloqueio transitório).
    /// </summary>
    public bool Transient { get; }

    /// <summary>
    /// Fix and Transient default to empty and false; inner becomes the InnerException.
    /// </summary>
    public FriendlyException(string message, string fix = "", bool transient = false, Exception? inner = null)
        : base(message, inner)
    {
        Fix = fix;
        Transient = transient;
    }
}
