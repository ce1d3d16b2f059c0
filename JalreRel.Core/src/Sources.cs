/*
 * Lists the source keys a field mapping can choose from and gives each one a readable label. A
 * FieldMap ties one target field to one of these keys plus an optional format, and Mapper resolves
 * the key into a value.
 */
namespace JalreRel.Core;

/// <summary>
/// Fontes de campo disponíveis no construtor de mapeamentos.
/// </summary>
public static class Sources
{
    /// <summary>
    /// Keys here must match the cases in Mapper.Raw; a key listed here but not handled there yields
    /// empty text.
    /// </summary>
    public static readonly (string Key, string Label)[] All =
    {
        ("code", "Código do artigo"),
        ("ean", "EAN"),
        ("description", "Descrição"),
        ("qty", "Quantidade"),
        ("expected", "Quantidade esperada"),
        ("diff", "Diferença (lido − esperado)"),
        ("unit", "Unidade"),
        ("price", "Preço"),
        ("lot", "Lote"),
        ("expiry", "Validade"),
        ("location", "Localização"),
        ("lot_location", "Lote + Localização"),
        ("warehouse", "Armazém"),
        ("date", "Data do documento"),
        ("datetime", "Data e hora"),
        ("number", "N.º do documento DC2"),
        ("reference", "Referência / encomenda"),
        ("partner_name", "Nome do cliente/fornecedor"),
        ("partner_nif", "NIF"),
        ("partner_code", "Código do cliente/fornecedor"),
        ("device", "Terminal"),
        ("line_no", "N.º da linha"),
        ("ean_or_code", "EAN; se vazio, código do artigo"),
        ("empty", "(vazio)"),
    };

    /// <summary>Etiqueta legível da fonte — "const:X" é um valor fixo.</summary>
    public static string Label(string key)
    {
        // Example: "const:ABC" gives "Valor fixo: ABC".
        if (key.StartsWith("const:")) return "Valor fixo: " + key[6..];
        // For an unknown key, FirstOrDefault returns the default tuple, whose Label is null, so
        // the key itself is shown.
        return All.FirstOrDefault(s => s.Key == key).Label ?? key;
    }
}

public sealed class FieldMap
{
    /// <summary>Nome do campo no ficheiro de destino (ou propriedade no JSON).</summary>
    public string Target { get; set; } = "";
    /// <summary>Chave da fonte (ver <see cref="Sources"/>).</summary>
    public string Source { get; set; } = "";
    /// <summary>Formatação opcional; vazio = formato por omissão da fonte/tipo do campo.</summary>
    public string Format { get; set; } = "";

    public FieldMap() { }

    public FieldMap(string target, string source, string format = "")
    {
        Target = target;
        Source = source;
        Format = format;
    }

    /// <summary>
    /// Copies the three strings, so editing the clone leaves the original mapping unchanged.
    /// </summary>
    public FieldMap Clone() => new(Target, Source, Format);
}
