/*
 * Profile for a program that imports terminal files of semicolon-separated records with no header,
 * written as .txt in Windows-1252 by default. Only the defaults, the descriptions and the
 * seven-column map differ from FileProfile; rendering, naming and delivery are inherited.
 */
namespace JalreRel.Core.Profiles;

public sealed class Sage50Profile : FileProfile {
    /// <summary>Official format (KB Sage 231460250001177): plain semicolons, no
    /// header, in the order Referência · Quantidade · Preço Unit. · Linha de Preços · Armazém · Propriedade 1 · Unidade.</summary>
    public override string Id => "sage50";
    public override string Name => "Sage";
    public override string Subtitle => "Sage 50 / Sage for Accountants";
    protected override bool Header => false;
    protected override string Extension => "txt";
    protected override string EncodingName => "Windows-1252";

    public override string VerificationNote => "Formato oficial PDT (KB Sage 231460250001177): "
        + "'Referência;Quantidade;Preço Unit.;Linha de Preços;Armazém;Propriedade 1;Unidade', sem cabeçalho. "
        + "No Sage: Hardware › Terminais PDT › GesREST - Via Ficheiro.";
    public override string[] SourcesUrls => new[] { "https://pt-kb.sage.com/portal/app/portlets/results/viewsolution.jsp?solutionid=231460250001177" };

    public override string Describe(string t) => t switch {
        DocTypes.Inventario => "Ficheiro PDT com referência e quantidade contada, para importar como contagem de inventário no Sage.",
        DocTypes.Fatura or DocTypes.Guia or DocTypes.Expedicao => "Ficheiro PDT com referência, quantidade e preço; o Sage cria o documento (fatura/guia) e certifica.",
        _ => "Ficheiro PDT com referência, quantidade e armazém, para importar na entrada de stock / documento de compra.",
    };

    /// <summary>
    /// Without a header, only the column order identifies each field, so the names matter only if
    /// the header setting is switched on. Price is filled only for invoices; for every other type,
    /// and always for the price-line column, the empty source is used, which keeps seven columns.
    /// As a .NET custom format, 0.### keeps up to three decimals and drops trailing zeros, so 2.50
    /// gives 2.5.
    /// </summary>
    public override List<FieldMap> DefaultMap(string t) => new() {
        new("Referência", "code"),
        new("Quantidade", "qty", "0.###"),
        new("Preço Unit.", t == DocTypes.Fatura ? "price" : "empty"),
        new("Linha de Preços", "empty"),
        new("Armazém", "warehouse"),
        new("Propriedade 1", "lot"),
        new("Unidade", "unit"),
    };
}
