/*
 * Profile that writes a general article, barcode, warehouse, lot and quantity CSV. It relies
 * wholly on FileProfile for the separator, header, decimal, encoding and extension defaults, for
 * the export subfolder named after Id, and for rendering, naming and atomic delivery.
 */
namespace JalreRel.Core.Profiles;

/// <summary>
/// Cegid eticadata ERP: pre-configured import file.
///
/// The public eticadata v22 technical document only confirms file-based
/// integration (integrator) and a local .NET API (Eticadata.ERP DLLs); no
/// public REST API or published import layout was found. The profile ships
/// with a typical CSV (article, warehouse, lot, quantity) that is adjusted
/// for each customer; it is still in development.
/// </summary>
public sealed class EticadataProfile : FileProfile {
    public override string Id => "eticadata";
    public override string Name => "Eticadata ERP";
    public override string Subtitle => "Cegid eticadata · ficheiro pré-configurado";
    public override string Initials => "ET";
    public override Verification Verification => Verification.EmDesenvolvimento;
    public override string VerificationNote =>
        "Em desenvolvimento: a documentação pública do eticadata ERP (v22) só confirma " +
        "integração por ficheiros (integrador) e por API .NET local (DLLs Eticadata.ERP), " +
        "sem API REST pública nem layout de importação publicado. O perfil vem pré-configurado " +
        "com um ficheiro CSV típico (artigo, armazém, lote, quantidade) que é ajustado a cada " +
        "cliente com a FENVETO.";
    public override string[] SourcesUrls => new[] { "https://static.eticadata.pt/uploads/applications/ERPeticadataInfoTecnicaV22.pdf" };

    public override string Describe(string t) => "Ficheiro CSV (" + DocTypes.Label(t) + ") com artigo, armazém, lote e quantidade para importar no eticadata.";

    /// <summary>
    /// Unlike the price column of the other profiles, PrecoUnit is mapped for every document type.
    /// As a .NET custom format, 0.00 always shows two decimals, so 3.5 gives 3.50. The map carries
    /// both the article code and the barcode, so either can be matched on import.
    /// </summary>
    public override List<FieldMap> DefaultMap(string t) => new() {
        new("CodArtigo", "code"),
        new("CodBarras", "ean"),
        new("Armazem", "warehouse"),
        new("Localizacao", "location"),
        new("Lote", "lot"),
        new("Validade", "expiry", "dd/MM/yyyy"),
        new("Quantidade", "qty", "0.###"),
        new("PrecoUnit", "price", "0.00"),
        new("Entidade", "partner_code"),
        new("Documento", "number"),
    };
}
