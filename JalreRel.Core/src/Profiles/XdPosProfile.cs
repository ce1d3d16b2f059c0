/*
 * Describes one ERP export profile that writes a headerless semicolon text file in Windows-1252
 * and hands connection tests and delivery to XdDelivery. Rendering, naming and preview all go
 * through XdPdt. Each of them first loads the logical profiles saved in the connector and matches
 * the document against them with XdProfiles.Match, so a matched profile shapes both the file name
 * and its content. The settings list is the base file settings, reshaped for this import.
 */

namespace JalreRel.Core.Profiles;

/// <summary>
/// XD Software — <c>XD Gestão Comercial</c>: gera o ficheiro PDT no formato do diálogo «Definir Documento PDT» do XD
/// (Referência;Quantidade;Preço Unitário;Armazém;Unidade de venda, separador «;», sem cabeçalho, .txt, Windows-1252).
/// <para>
/// Quando a recolha coincide com um dos perfis do XD guardados no Connector, o nome e o conteúdo do ficheiro seguem esse
/// perfil. A entrega e o teste de ligação ficam a cargo de <c>XdDelivery</c>, que pode usar a API XD Soba
/// (<c>POST /gateway/stock/documents</c>) com fallback automático para o ficheiro PDT.
/// </para>
/// <para>
/// O separador decimal e a codificação estão por confirmar na primeira importação real: o estado é <c>BestEffort</c> até lá.
/// </para>
/// </summary>
public sealed class XdPosProfile : FileProfile
{
    public override string Id => "xdpos";
    public override string Name => "XD Software";
    public override string Subtitle => "XD Gestão Comercial · PDT por ficheiro (ou API XD Soba)";
    public override string Initials => "XD";

    /// <summary>O XD importa o PDT por posição (coluna), sem cabeçalho.</summary>
    protected override bool Header => false;
    protected override string Extension => "txt";
    protected override string EncodingName => "Windows-1252";
    public override Verification Verification => Verification.BestEffort;
    public override string VerificationNote =>
        "Formato do diálogo «Definir Documento PDT» do XD Gestão Comercial: Referência;Quantidade;Preço Unitário;Armazém;Unidade de venda, separador «;», sem cabeçalho, .txt. O XD só admite um perfil PDT: os vários perfis (loja/armazém/tipo de contagem) ficam no Connector e escrevem todos neste formato, com o armazém em cada linha. Opcional: modo API XD Soba (POST /gateway/stock/documents) com fallback automático para o ficheiro PDT. A validar com cliente na primeira importação (separador decimal e codificação).";
    public override string[] SourcesUrls => ["https://docs.xdsoba.com/docs/inventory-api/guides/usage-guide"];
    public override string Describe(string t) =>
        $"Ficheiro PDT ({DocTypes.Label(t)}) no formato «Definir Documento PDT» do XD: Referência;Quantidade;Preço Unitário;Armazém;Unidade de venda.";

    // As definições próprias do XD vêm logo a seguir à pasta de exportação.
    public override IReadOnlyList<SettingDef> Settings
    {
        get
        {
            // O XD importa sem cabeçalho e sempre em .txt: essas duas definições não se mostram.
            var list = base.Settings.Where(s => s.Key is not ("header" or "extension")).ToList();
            // When export_dir is present, its definition is replaced under the same key by one
            // whose default is a DefaultFolderName subfolder of the default export directory.
            var i = list.FindIndex(s => s.Key == "export_dir");
            if (i >= 0)
                list[i] = new SettingDef("export_dir", "Pasta onde o XD vai buscar os ficheiros PDT", SettingKind.Folder,
                    Path.Combine(Paths.DefaultExportDir, DefaultFolderName),
                    "A mesma pasta indicada no XD em «Definir Documento PDT › Localização». Pode ser uma pasta partilhada na rede.", Folder: true);
            // The shared settings are inserted right after the export folder. If export_dir was
            // not found, i is -1 and they go to the head of the list instead.
            list.InsertRange(i + 1, XdSettings.Common);
            return list;
        }
    }

    /// <summary>
    /// Every document type gets the same column map from XdPdt, because t is not used.
    /// </summary>
    public override List<FieldMap> DefaultMap(string t) => XdPdt.PdtMap();

    public override string Render(Dc2Document d, ProfileContext c) => XdPdt.Render(d, c, XdProfiles.Match(SafeLoad(c), d));
    /// <summary>
    /// Any exception while loading the saved profiles is caught and an empty list is used instead,
    /// so a load failure does not stop rendering or naming.
    /// </summary>
    private static List<XdLogicalProfile> SafeLoad(ProfileContext c) { try { return XdProfiles.Load(c); } catch { return []; } }
    public override string FileName(Dc2Document d, ProfileContext c) => XdPdt.BaseFileName(d, c, XdProfiles.Match(SafeLoad(c), d));
    /// <summary>
    /// The file name goes on the first line and the rendered content after it. Each of the two
    /// calls loads and matches the saved profiles again.
    /// </summary>
    public override string Preview(Dc2Document d, ProfileContext c) => FileName(d, c) + Environment.NewLine + Render(d, c);

    public override Task<TestResult> TestAsync(ProfileContext c, CancellationToken ct = default) => XdDelivery.TestAsync(c, ct);

    /// <summary>Entrega o documento através de <c>XdDelivery</c> (API XD Soba com fallback para o ficheiro PDT, ou o PDT na pasta de exportação).</summary>
    public override Task<DeliveryResult> DeliverAsync(Dc2Document d, ProfileContext c, CancellationToken ct = default)
    {
        // ErpProfile.Require runs first with this profile, so its checks apply to every path
        // XdDelivery may then take.
        ErpProfile.Require(d, this);
        return XdDelivery.DeliverAsync(d, c, ct);
    }
}
