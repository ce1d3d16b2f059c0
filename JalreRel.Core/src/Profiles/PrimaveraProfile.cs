/*
 * Profile for a program that imports inventory counts through a configurable inventory format. All
 * output settings come from the FileProfile defaults: semicolon separator, header row, comma
 * decimals, UTF-8, the .csv extension and an export subfolder named after Id. Only the identity,
 * the descriptions and the nine-column map are defined here; rendering, file naming and delivery
 * are inherited unchanged.
 */
namespace JalreRel.Core.Profiles;

/// <summary>
/// Cegid Primavera ERP (v10): inventory files imported through the
/// "Formatos de Inventariação" of the Inventário Físico module
/// (InvBEFormatoInventariacao: FormatoImportacao / Configuracao), configured
/// by the partner in the Primavera installation.
///
/// Default columns: Artigo, Armazem, Localizacao, Lote, Quantidade, Unidade,
/// DataValidade, Entidade, Documento. The separator/header are configurable.
/// UNVERIFIED against a production installation: must be validated with the
/// format configured in the real machine.
/// </summary>
public sealed class PrimaveraProfile : FileProfile {
    public override string Id => "primavera";
    public override string Name => "Cegid Primavera";
    public override string Subtitle => "Primavera ERP v10 · importação de inventário";
    public override string Initials => "CE";
    public override Verification Verification => Verification.BestEffort;
    public override string VerificationNote =>
        "O Primavera v10 importa contagens por 'Formatos de Inventariação' (InvBEFormatoInventariacao: " +
        "FormatoImportacao/Configuracao) configurados pelo parceiro. Layout típico pré-definido; " +
        "validar com o formato configurado no cliente.";
    public override string[] SourcesUrls => new[] {
        "https://v10api.primaverabss.com/html/api/inventario/InvBE100.InvBEFormatoInventariacao.html",
    };

    public override string Describe(string t) => "Ficheiro " + DocTypes.Label(t) + " com artigo, armazém, localização, lote e quantidade, no formato de inventariação do Primavera.";

    /// <summary>
    /// The expiry column uses dd-MM-yyyy with hyphens, unlike the slash form in the other profiles.
    /// The entity column carries the partner code rather than the tax number, and the document
    /// number is repeated on every row. Quantity keeps up to three decimals.
    /// </summary>
    public override List<FieldMap> DefaultMap(string t) => new() {
        new("Artigo", "code"),
        new("Armazem", "warehouse"),
        new("Localizacao", "location"),
        new("Lote", "lot"),
        new("Quantidade", "qty", "0.###"),
        new("Unidade", "unit"),
        new("DataValidade", "expiry", "dd-MM-yyyy"),
        new("Entidade", "partner_code"),
        new("Documento", "number"),
    };
}
