/*
 * Writes counted or scanned documents as PDT text files for a retail back office to import, in one
 * of two layouts chosen in the profile: a classic fixed-width layout built from ClassicFields and
 * FixedWidth, or a delimited layout rendered by the base FileProfile from DefaultMap. The
 * reference column comes from the code, the EAN or both, as CodeSource decides. Render first
 * checks variant EANs when required. DeliverAsync writes each document to a file named per
 * document, or to a fixed inventory or sales name that is replaced or appended to.
 */
namespace JalreRel.Core.Profiles;

/// <summary>
/// Sage Retail / Gespos por ficheiros PDT: layout clássico X64 de tamanho fixo (Vendas.txt / Inventario.txt)
/// ou PDT com separador (GesREST - Via Ficheiro), com referência, armazém, quantidade e preço.
/// </summary>
public sealed class SageRetailProfile : FileProfile
{
    /// <summary>
    /// These strings are stored as setting values and compared with what ctx.S returns, so changing
    /// any of them stops saved profiles from matching their choice.
    /// </summary>
    public const string Classic = "Gespos clássico X64 (tamanho fixo)";
    public const string Delimited = "PDT com separador (GesREST - Via Ficheiro)";
    public const string CodeEanThenCode = "EAN; se vazio, código do artigo";
    public const string CodeOnly = "Código do artigo";
    public const string EanOnly = "EAN (código de barras)";
    public const string EanVariant = "EAN da variante (Cores e Tamanhos)";
    public const string Append = "Acrescentar ao ficheiro";
    public const string Replace = "Substituir o ficheiro";
    public const string PerDocument = "Um ficheiro por documento";

    public override string Id => "sageretail";
    public override string Name => "Sage Retail (Gespos)";
    public override string Subtitle => "Sage Retail / Gespos · Terminais Portáteis (PDT) por ficheiro";
    public override string Initials => "SR";
    /// <summary>
    /// The classic layout has no header row, and the files are plain .txt in Windows-1252.
    /// </summary>
    protected override bool Header => false;
    protected override string Extension => "txt";
    protected override string EncodingName => "Windows-1252";

    public override Verification Verification => Verification.BestEffort;

    public override string VerificationNote => "Confirmado pela documentação original X64 (pacote X64_InventoryPtGespos e ecrãs do GesPOS 3.8h na página de suporte de retalho), mas ainda sem importação real num Sage Retail atual: a validar com cliente. Layout clássico (tamanho fixo, sem separador de campos): Referência 1/20, Armazém 21/3, Quantidade 24/8 com 3 decimais em 33/3, Preço 36/8 com 3 decimais em 45/3 (só Vendas; o terminal de inventário não tem preço). Ficheiros Vendas.txt e Inventario.txt na pasta de importação do Terminais Portáteis; números com zeros à esquerda e ponto decimal (o Gespos lê os decimais pela posição, por isso o carácter na posição 32/44 não conta). O datacollector X64 regravava o ficheiro a cada leitura do terminal (comando do Gespos, /Save sem «+»); a documentação não diz que o Gespos o esvazie depois de importar, por isso, para não importar duas vezes, «Substituir o ficheiro» é o padrão nas instalações novas (as configurações já gravadas mantêm a escolha que tinham). Cores e Tamanhos: o pacote X64 para esta variante grava o mesmo ficheiro (mesmas posições); a variante é identificada pelo código de barras lido, daí a opção «EAN da variante (Cores e Tamanhos)». Layout alternativo «PDT com separador»: Referência;Quantidade;Preço Unit.;Linha de Preços;Armazém;Propriedade 1;Unidade (KB Sage, GesREST - Via Ficheiro), documentado para o Sage 50; o GesPOS 3.8h tem a opção «Utiliza carácter separador de campos». Por confirmar com um cliente: se a versão atual do Sage Retail ainda aceita este layout, o alinhamento do Armazém (o Connector alinha à esquerda) e se o Gespos esvazia os ficheiros.";

    public override string[] SourcesUrls => new[]
    {
        "https://x64.com/x64WP/suporte/retalho/",
        "https://pt-kb.sage.com/portal/app/portlets/results/viewsolution.jsp?solutionid=231460250001177",
    };

    /// <summary>
    /// Settings specific to this profile, added to the base list by Settings. Their defaults are
    /// Classic, EAN-then-code, Replace, a point as decimal separator, and truncation off.
    /// </summary>
    private static readonly SettingDef[] Extra =
    {
        new("sr_layout", "Layout do ficheiro", SettingKind.Select, Classic,
            "Clássico: posições fixas do pacote X64 para Gespos. Com separador: formato PDT delimitado por «;».", new[] { Classic, Delimited }),
        new("sr_code", "Referência: usar", SettingKind.Select, CodeEanThenCode,
            "O terminal X64 antigo gravava o código de barras lido (CB), que tem de coincidir com a referência do Gespos. «EAN da variante (Cores e Tamanhos)»: para artigos com cores e tamanhos, em que o código de barras identifica a variante; as linhas sem EAN ficam com erro em vez de usarem o código base.", new[] { CodeEanThenCode, CodeOnly, EanOnly, EanVariant }),
        new("sr_file_inventario", "Nome do ficheiro de inventário", SettingKind.Text, "Inventario.txt",
            "Nome configurado no Gespos em Terminais Portáteis › Ficheiro de importação (terminal de inventário).", null),
        new("sr_file_vendas", "Nome do ficheiro de vendas/documentos", SettingKind.Text, "Vendas.txt",
            "Nome configurado no Gespos em Terminais Portáteis › Ficheiro de importação (terminal de vendas). Usado para fatura, guia, receção, expedição e picking.", null),
        new("sr_existing", "Ficheiros com nome fixo", SettingKind.Select, Replace,
            "Substituir (padrão nas instalações novas): o ficheiro fica só com o último documento, como o datacollector X64 antigo, que o regravava a cada leitura do terminal, e evita importar linhas duas vezes se o Gespos não o esvaziar. Acrescentar junta cada documento ao ficheiro. Configurações já gravadas mantêm a escolha que tinham.", new[] { Append, Replace, PerDocument }) { LegacyDefault = Append },
        new("sr_positions", "Posições do layout clássico (opcional)", SettingKind.Text, "",
            "Vazio = posições X64. Formato: Campo=início,comprimento[,inícioDecimais,comprimentoDecimais];…  Ex.: Quantidade=24,8,33,3", null),
        new("sr_decimal_point", "Separador entre inteiros e decimais (layout clássico)", SettingKind.Select, ".",
            "O datacollector X64 escrevia ponto (ex.: 00000024.000). Escolha «nenhum» se o Gespos do cliente não o tiver.", new[] { ".", ",", "nenhum" }),
        new("sr_truncate", "Cortar valores demasiado compridos", SettingKind.Check, "0",
            "Desligado: o documento fica com erro e explica qual o campo que não cabe.", null),
    };

    /// <summary>
    /// Removes the base header and extension settings, since this profile fixes both, and places
    /// its own settings just before the delimiter setting, or at the end when there is none. The
    /// list is rebuilt on every read.
    /// </summary>
    public override IReadOnlyList<SettingDef> Settings
    {
        get
        {
            var list = base.Settings.Where(s => s.Key != "header" && s.Key != "extension").ToList();
            int at = list.FindIndex(s => s.Key == "delimiter");
            list.InsertRange(at < 0 ? list.Count : at, Extra);
            return list;
        }
    }

    /// <summary>
    /// Only the exact Delimited value selects the delimited layout; an empty or unknown value
    /// counts as classic.
    /// </summary>
    public bool IsClassic(ProfileContext c) => c.S("sr_layout") != Delimited;

    public override bool UsesFixedWidth(ProfileContext c) => IsClassic(c);

    /// <summary>
    /// Maps the reference choice to a field source key. The variant option reads the EAN like the
    /// EAN-only option, and RequireVariantEan adds the check for missing EANs. Any other value,
    /// including the default, gives "ean_or_code".
    /// </summary>
    public string CodeSource(ProfileContext c)
    {
        switch (c.S("sr_code"))
        {
            case CodeOnly: return "code";
            case EanOnly:
            case EanVariant: return "ean";
            default: return "ean_or_code";
        }
    }

    /// <summary>
    /// Classic field positions are 1-based start and length: reference in columns 1–20 and
    /// warehouse in 21–23. Quantity runs from 24 to 31 with decimals at 33–35, and price from 36 to
    /// 43 with decimals at 45–47. Column 32 or 44 is left for the decimal point. The optional
    /// positions spec is applied first, then overrides stored for this profile and document type.
    /// </summary>
    public List<FwField> ClassicFields(string docType, ProfileContext c)
    {
        string code = CodeSource(c);
        bool point = c.S("sr_decimal_point") != "nenhum";
        var fields = new List<FwField>
        {
            new("Referência", code, FwKind.Text, 1, 20, 0, 0, 0, false),
            new("Armazém", "warehouse", FwKind.Text, 21, 3, 0, 0, 0, false),
            new("Quantidade", "qty", FwKind.Number, 24, 8, 33, 3, 3, point),
        };
        // Inventory files carry no price field, so the sales layout has one field more.
        if (docType != "inventario") { fields.Add(new FwField("Preço", "price", FwKind.Number, 36, 8, 45, 3, 3, point)); }
        fields = FixedWidth.ApplySpec(fields, c.S("sr_positions"));
        return FixedWidth.ApplyOverrides(fields, c, Id, docType);
    }

    /// <summary>
    /// In the classic layout the map lists the fixed fields in their order, with no format. In the
    /// delimited layout it is the column list below with the first entry's source replaced, so
    /// Referência must stay at index 0 of that list.
    /// </summary>
    public override List<FieldMap> DefaultMap(string t, ProfileContext c)
    {
        if (IsClassic(c)) { return ClassicFields(t, c).Select(f => new FieldMap(f.Name, f.Source, "")).ToList(); }
        var m = DefaultMap(t);
        m[0] = new FieldMap("Referência", CodeSource(c), "");
        return m;
    }

    /// <summary>
    /// Column order of the delimited layout. Inventory writes an empty price, and the price-line
    /// column is always empty.
    /// </summary>
    public override List<FieldMap> DefaultMap(string t) => new()
    {
        new("Referência", "ean_or_code", ""),
        new("Quantidade", "qty", "0.###"),
        new("Preço Unit.", t == "inventario" ? "empty" : "price", ""),
        new("Linha de Preços", "empty", ""),
        new("Armazém", "warehouse", ""),
        new("Propriedade 1", "lot", ""),
        new("Unidade", "unit", ""),
    };

    public override string Describe(string t) => LabelFor(t);

    private static string LabelFor(string t) => t == "inventario"
        ? "Ficheiro PDT de inventário (Inventario.txt) com referência, armazém e quantidade contada, para importar no Sage Retail / Gespos."
        : "Ficheiro PDT (" + DocTypes.Label(t) + ") com referência, armazém, quantidade e preço, para importar nas linhas do documento no Sage Retail / Gespos (Importar PDT).";

    public bool RequiresVariantEan(ProfileContext c) => c.S("sr_code") == EanVariant;

    /// <summary>
    /// Runs only with the variant option. It collects the distinct codes of lines with a blank EAN
    /// (blank codes shown as "(sem código)") and names up to five. Example: seven such codes list
    /// five plus " e mais 2". It throws before anything is rendered or written.
    /// </summary>
    private void RequireVariantEan(Dc2Document d, ProfileContext c)
    {
        if (!RequiresVariantEan(c)) { return; }
        var missing = LinesFor(d).Where(l => string.IsNullOrWhiteSpace(l.Ean))
            .Select(l => string.IsNullOrWhiteSpace(l.Code) ? "(sem código)" : l.Code.Trim()).Distinct().ToList();
        if (missing.Count == 0) { return; }
        string sample = string.Join(", ", missing.Take(5)) + (missing.Count > 5 ? $" e mais {missing.Count - 5}" : "");
        throw new FriendlyException($"Sem código de barras (EAN) da variante em {missing.Count} linha(s): {sample}.",
            "Com «EAN da variante (Cores e Tamanhos)» cada linha precisa do código de barras da cor/tamanho lido no terminal. Leia o artigo de novo no terminal, ou mude «Referência: usar» nas definições do perfil.");
    }

    public override string Render(Dc2Document d, ProfileContext c)
    {
        RequireVariantEan(d, c);
        if (!IsClassic(c)) { return base.Render(d, c); }
        // The decimal character is "," only when that option is chosen; with "nenhum" the fields
        // were built without a point, so the character passed here goes unused.
        char point = c.S("sr_decimal_point") == "," ? ',' : '.';
        // Overlong values are cut only when sr_truncate is "1"; otherwise rendering is left to
        // FixedWidth with truncation off.
        return FixedWidth.Render(d, LinesFor(d), ClassicFields(d.Type, c), point, c.S("sr_truncate") == "1");
    }

    /// <summary>
    /// Uses the inventory name for inventory documents and the sales name for every other type,
    /// after passing it through FixedNameFile.SafeName. When that leaves nothing, the default name
    /// is used.
    /// </summary>
    public string BaseFileName(Dc2Document d, ProfileContext c)
    {
        string name = d.Type == "inventario" ? c.S("sr_file_inventario") : c.S("sr_file_vendas");
        name = FixedNameFile.SafeName(name);
        if (name.Length != 0) { return name; }
        return d.Type == "inventario" ? "Inventario.txt" : "Vendas.txt";
    }

    /// <summary>
    /// Only the per-document option uses the base naming; Append, Replace and any other value write
    /// to the fixed name.
    /// </summary>
    public override string FileName(Dc2Document d, ProfileContext c)
        => c.S("sr_existing") == PerDocument ? base.FileName(d, c) : BaseFileName(d, c);

    public override async Task<DeliveryResult> DeliverAsync(Dc2Document d, ProfileContext c, CancellationToken ct = default)
    {
        // Per-document delivery is left entirely to the base class, so the fixed-name logic below
        // runs only for Append and Replace.
        if (c.S("sr_existing") == PerDocument) { return await base.DeliverAsync(d, c, ct); }
        // ErpProfile.Require is called before the folder is created or the body rendered.
        ErpProfile.Require(d, this);
        string folder = c.S("export_dir");
        // Failures to create the folder or write the file are raised as transient
        // FriendlyException with the original error kept as inner.
        try { Directory.CreateDirectory(folder); }
        catch (Exception ex) { throw new FriendlyException($"Não consigo criar a pasta {folder}.", "Confirme o caminho em Programa de faturação (se for de rede, que o PC lhe tem acesso).", transient: true, inner: ex); }
        string name = FileName(d, c);
        string path = Path.Combine(folder, name);
        // Rendering happens before writing, so a validation error leaves the existing file
        // untouched.
        string body = Render(d, c);
        // The last argument is true for every value except Replace, so Append and any unknown
        // value add to the file instead of overwriting it.
        try { await FixedNameFile.WriteAsync(path, body, Enc(c), c.S("sr_existing") != Replace, ct); }
        catch (IOException ex) { throw new FriendlyException($"Não consegui gravar {name}.", "O ficheiro pode estar aberto no Sage Retail, a pasta cheia ou sem permissões. O Connector volta a tentar sozinho.", transient: true, inner: ex); }
        // The fixed file name is reported as the document's number in the back office.
        return new DeliveryResult { FilePath = path, ErpNumber = name, Message = "Ficheiro pronto para importar no " + Name + " (Importar PDT): " + path };
    }

    /// <summary>
    /// Extends the base test with a description of the active layout, the fixed file names and the
    /// write mode, plus a preview rendered from a sample inventory document.
    /// </summary>
    public override async Task<TestResult> TestAsync(ProfileContext c, CancellationToken ct = default)
    {
        var result = await base.TestAsync(c, ct);
        if (IsClassic(c))
        {
            try
            {
                // Building both field lists applies the positions spec and overrides. A
                // FriendlyException raised while doing so becomes a failed step carrying its fix
                // instead of aborting the test.
                var inventory = ClassicFields("inventario", c);
                var sales = ClassicFields("fatura", c);
                result.Step(true, "Layout clássico X64 · inventário: " + FixedWidth.Describe(inventory));
                result.Step(true, "Layout clássico X64 · vendas/documentos: " + FixedWidth.Describe(sales));
            }
            catch (FriendlyException ex)
            {
                result.Step(false, ex.Message);
                result.Fix = ex.Fix;
            }
        }
        else
        {
            result.Step(true, $"Layout PDT com separador «{Delim(c)}» (GesREST - Via Ficheiro)");
        }
        // Sample documents are used only to pick the file names; "fatura" stands for every
        // non-inventory type here.
        result.Step(true, $"Ficheiros: inventário → {BaseFileName(Samples.Inventory(), c)}; vendas/documentos → {BaseFileName(Samples.Of("fatura"), c)} ({c.S("sr_existing").ToLowerInvariant()})");
        result.Preview = Preview(Samples.Inventory(), c);
        return result;
    }
}
