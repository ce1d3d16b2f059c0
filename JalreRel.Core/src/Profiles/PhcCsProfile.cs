/*
 * Profile for a program whose terminal module imports text files in one of two layouts, chosen by
 * phc_layout. The typical layout is the inherited delimited file with ten mapped columns. The
 * classic layout writes fixed-width records built by FixedWidth from ClassicFields and, unless one
 * file per document is chosen, puts every document into one fixed-name file through FixedNameFile.
 * IsClassic is checked in DefaultMap, Render, FileName, DeliverAsync and TestAsync, so the name,
 * the content and the write mode all follow the same setting. FixedNameFile keeps the
 * write-through-a-temporary-file rule for that shared file.
 */
using System.Text;

namespace JalreRel.Core.Profiles;

/// <summary>
/// Cegid PHC CS (desktop client/server) through the "Ligação a Terminais
/// Portáteis" (PDT link) module and the "Inventário Físico" inventory support.
///
/// The PHC module imports .TXT files whose exact layout is defined by each
/// installation in the "Configuração de Ficheiros Externos" screen. The
/// layout below — REF;Qtt;Lote;Validade;Armazem;Local;EPV;NºEnt;NºFisc;Obs —
/// is the conventional delimited layout, but every installation MAY differ:
/// the column order and delimiter are configurable in Advanced.
///
/// Choosing the «Layout FENVETO clássico (ficheiro)» option switches to the
/// fixed-width layout of the FENVETO_InventoryPHC (2010) package (REF 1/15,
/// Armazém 16/3, Qtt 19/10 with 1 decimal, EPV 29/10 with 2 decimals), one
/// record per line with CRLF, written to phcdata.txt by default. The
/// start/length of each field can be adjusted, and «Cortar valores» cuts
/// over-long values instead of failing the document.
/// </summary>
public sealed class PhcCsProfile : FileProfile {
    /// <summary>
    /// These strings are compared exactly with the stored setting value, so a reworded constant
    /// would no longer match a value saved with the old wording.
    /// </summary>
    public const string Typical = "Layout típico (delimitado por ;)";
    public const string ClassicFENVETO = "Layout FENVETO clássico (ficheiro)";

    /// <summary>
    /// One static array is shared by every profile instance. Settings inserts it just before the
    /// delimiter select, so the layout choices appear next to the file-format options.
    /// </summary>
    private static readonly SettingDef[] Extra = {
        new("phc_layout", "Layout do ficheiro", SettingKind.Select, Typical,
            "Típico: colunas separadas por «;» (ajustável no Avançado). Clássico FENVETO: tamanho fixo REF · Armazém · Qtt · EPV, como no pacote FENVETO_InventoryPHC.",
            new[] { Typical, ClassicFENVETO }),
        new("phc_file", "Nome do ficheiro (layout clássico)", SettingKind.Text, "phcdata.txt",
            "Nome configurado no PHC em Configuração de Ficheiros Externos › Nome do ficheiro de Origem/Destino dos Dados."),
        new("phc_existing", "Ficheiro com nome fixo (layout clássico)", SettingKind.Select, "Substituir o ficheiro",
            "Substituir (padrão nas instalações novas): o phcdata.txt fica só com o último documento, como o datacollector FENVETO antigo, que o regravava a cada leitura do terminal, e evita importar linhas duas vezes se o PHC não o esvaziar. Acrescentar junta cada documento ao ficheiro. Configurações já gravadas mantêm a escolha que tinham.",
            new[] { "Acrescentar ao ficheiro", "Substituir o ficheiro", "Um ficheiro por documento" }) {
            LegacyDefault = "Acrescentar ao ficheiro"
        },
        new("phc_positions", "Posições do layout clássico (opcional)", SettingKind.Text, "",
            "Vazio = posições FENVETO. Formato: Campo=início,comprimento;…  Ex.: Qtt=19,10"),
        new("phc_truncate", "Cortar valores demasiado compridos (layout clássico)", SettingKind.Check, "0",
            "Desligado: o documento fica com erro e explica qual o campo que não cabe."),
    };

    public override string Id => "phccs";
    public override string Name => "PHC CS";
    public override string Subtitle => "Cegid PHC CS (desktop) · módulo Terminais Portáteis";
    public override string Initials => "PH";
    protected override string Extension => "txt";
    protected override string EncodingName => "Windows-1252";
    public override Verification Verification => Verification.BestEffort;
    public override string VerificationNote =>
        "O PHC CS importa ficheiros .TXT do módulo 'Ligação a Terminais Portáteis' e o " +
        "Inventário Físico; o layout exato é definido em 'Configuração de Ficheiros Externos' " +
        "de cada instalação. Perfil com layout típico, ajustável no Avançado. Opção " +
        "«Layout FENVETO clássico (ficheiro)»: ficheiro ASCII de tamanho fixo «Importacao FENVETO» do " +
        "pacote FENVETO_InventoryPHC (2010), com REF 1/15, Armazém 16/3, Qtt 19/10 (1 decimal, sem " +
        "ponto decimal) e EPV 29/10 (2 decimais, sem ponto decimal), gravado como phcdata.txt. " +
        "Confirmado pelo atalho original do pacote (InsertphcInventario.bat / InsertphcVendas.bat): " +
        "BodyConf [CodArtigo] 15, [Armazem] 3, [Qt] 10 com 1 decimal e [Preco] 10 com 2 decimais, " +
        "sem ponto decimal, gravado em c:\\phcdata.txt e regravado a cada leitura; ainda por testar num PHC real.";
    public override string[] SourcesUrls => new[] {
        "https://www.phc.pt/produtos/terminaisportateis.htm",
        "https://retail-support.example/suporte/retalho/",
    };

    public override IReadOnlyList<SettingDef> Settings {
        get {
            // This works on a copy of the base list, so the insertion leaves the base unchanged.
            // When there is no delimiter key, FindIndex returns -1 and the extra settings are
            // appended at the end.
            var list = base.Settings.ToList();
            int at = list.FindIndex(s => s.Key == "delimiter");
            list.InsertRange(at < 0 ? list.Count : at, Extra);
            return list;
        }
    }

    /// <summary>True when the "Layout FENVETO clássico (ficheiro)" option is chosen.</summary>
    public bool IsClassic(ProfileContext c) => c.S("phc_layout") == ClassicFENVETO;
    public override bool UsesFixedWidth(ProfileContext c) => IsClassic(c);

    /// <summary>The classic FENVETO inventory layout: one fixed-width record per line,
    /// with the positions optionally adjusted by the "phc_positions" setting.</summary>
    public List<FwField> ClassicFields(ProfileContext c, string docType = DocTypes.Inventario) => FixedWidth.ApplyOverrides(FixedWidth.ApplySpec(
        new List<FwField> {
            new("REF", "code", FwKind.Text, 1, 15),
            new("Armazem", "warehouse", FwKind.Text, 16, 3),
            new("Qtt", "qty", FwKind.Number, 19, 10, Decimals: 1),
            new("EPV", "price", FwKind.Number, 29, 10, Decimals: 2),
        }, c.S("phc_positions")), c, Id, docType);

    /// <summary>
    /// In the classic layout the map comes from ClassicFields for the given type, so names and
    /// sources follow the positions setting. The base fields REF 1/15, Armazem 16/3, Qtt 19/10 and
    /// EPV 29/10 end at columns 15, 18, 28 and 38, giving 38-character records when no override
    /// applies. Otherwise the ten-column typical map is used.
    /// </summary>
    public override List<FieldMap> DefaultMap(string t, ProfileContext c)
        => IsClassic(c) ? ClassicFields(c, t).Select(f => new FieldMap(f.Name, f.Source)).ToList() : DefaultMap(t);

    public override string Describe(string t)
        => "Ficheiro TXT (" + DocTypes.Label(t) + ") com referência, quantidade, lote e armazém para o módulo Terminais Portáteis / Inventário Físico. "
        + "Opção «Layout FENVETO clássico (ficheiro)»: REF, Armazém, Qtt e EPV em tamanho fixo.";

    /// <summary>
    /// epv carries a price only for invoices and uses the empty source for every other type.
    /// validade is formatted dd/MM/yyyy, and obs carries the document number on every line.
    /// </summary>
    public override List<FieldMap> DefaultMap(string t) => new() {
        new("ref", "code"),
        new("qtt", "qty", "0.###"),
        new("lote", "lot"),
        new("validade", "expiry", "dd/MM/yyyy"),
        new("armazem", "warehouse"),
        new("local", "location"),
        new("epv", t == DocTypes.Fatura ? "price" : "empty", "0.00"),
        new("no", "partner_code"),
        new("ncont", "partner_nif"),
        new("obs", "number"),
    };

    /// <summary>
    /// The classic branch uses LinesFor, so zero quantities are skipped except in an inventory. It
    /// also uses a fixed dot as the decimal separator and a truncate flag that is on only for the
    /// value 1; the delimiter, decimal and header settings play no part in it.
    /// </summary>
    public override string Render(Dc2Document d, ProfileContext c)
        => IsClassic(c)
            ? FixedWidth.Render(d, LinesFor(d), ClassicFields(c, d.Type), '.', c.S("phc_truncate") == "1")
            : base.Render(d, c);

    /// <summary>The configured file name, stripped of any folder; phcdata.txt when
    /// none is set.</summary>
    public string BaseFileName(ProfileContext c) => FixedNameFile.SafeName(c.S("phc_file"))
        is { Length: > 0 } n ? n : "phcdata.txt";

    /// <summary>Classic layout writes the one fixed file; the
    /// «Um ficheiro por documento» option goes back to one file per document.</summary>
    public override string FileName(Dc2Document d, ProfileContext c)
        => IsClassic(c) && c.S("phc_existing") != "Um ficheiro por documento"
            ? BaseFileName(c)
            : base.FileName(d, c);

    public override async Task<DeliveryResult> DeliverAsync(Dc2Document d, ProfileContext c, CancellationToken ct = default) {
        // The typical layout, and the one-file-per-document option, go through the inherited
        // per-document delivery unchanged.
        if (!IsClassic(c) || c.S("phc_existing") == "Um ficheiro por documento") return await base.DeliverAsync(d, c, ct);
        Require(d, this);
        var dir = c.S("export_dir");
        try { Directory.CreateDirectory(dir); }
        catch (Exception ex) { throw new FriendlyException($"Não consigo criar a pasta {dir}.", "Confirme o caminho em Programa de faturação (se for de rede, que o PC lhe tem acesso).", true, ex); }
        // Here FileName returns the bare configured name without the extension setting. For
        // example, a phc_file of C:\dados\phcdata.txt is reduced by SafeName to phcdata.txt and
        // written inside export_dir.
        var name = FileName(d, c);
        var path = Path.Combine(dir, name);
        // Only the exact value Substituir o ficheiro replaces the file; Acrescentar and any
        // unrecognised value append this document's records after the existing ones.
        try { await FixedNameFile.WriteAsync(path, Render(d, c), Enc(c), append: c.S("phc_existing") != "Substituir o ficheiro", ct); }
        catch (IOException ex) { throw new FriendlyException($"Não consegui gravar {name}.", "O ficheiro pode estar aberto no PHC, a pasta cheia ou sem permissões. O Connector volta a tentar sozinho.", true, ex); }
        return new DeliveryResult { ErpNumber = name, FilePath = path,
            Message = "Ficheiro pronto para importar no " + Name + " (Importação FENVETO): " + path };
    }

    public override async Task<TestResult> TestAsync(ProfileContext c, CancellationToken ct = default) {
        // The base folder and articles checks run first, and their preview already uses the chosen
        // layout, because Preview calls the overridden Render.
        var r = await base.TestAsync(c, ct);
        if (IsClassic(c)) {
            // ClassicFields may throw FriendlyException; when it does, the exception becomes a
            // failed step with its fix text instead of ending the test.
            try { r.Step(true, $"Layout FENVETO clássico (ficheiro): {FixedWidth.Describe(ClassicFields(c))} → {BaseFileName(c)}"); }
            catch (FriendlyException ex) { r.Step(false, ex.Message); r.Fix = ex.Fix; }
        }
        return r;
    }
}

/// <summary>Helpers for files with a fixed name that several documents share.</summary>
public static class FixedNameFile {
    /// <summary>
    /// Null becomes empty and the spaces around the name are removed, then everything up to the
    /// last slash or backslash is dropped. So "sub/ phcdata.txt " gives phcdata.txt, and a name
    /// ending in a slash gives an empty string, for which BaseFileName falls back to phcdata.txt.
    /// </summary>
    public static string SafeName(string name) {   // drop any accidental folder part of the field
        name = (name ?? "").Trim();
        int i = name.LastIndexOfAny(new[] { '\\', '/' });
        return i < 0 ? name : name[(i + 1)..].Trim();
    }

    /// <summary>Writes <paramref name="content"/> through a temporary file + move
    /// (same write-atomicity as the per-document FileProfile deliver). With
    /// <paramref name="append"/> the content is added to what is already in the
    /// file; otherwise the new content replaces it (the FENVETO datacollector
    /// convention: a new scan rewrites the fixed-name file).</summary>
    public static async Task WriteAsync(string path, string content, Encoding enc, bool append, CancellationToken ct = default) {
        var tmp = path + ".tmp";
        // Appending reads the whole existing file with the same encoding and writes old and new
        // text together, so the final file still appears through a single move. When the file
        // doesn't exist yet, appending behaves like replacing.
        if (append && File.Exists(path)) {
            var old = await File.ReadAllTextAsync(path, enc, ct);
            // CRLF is added when the old text doesn't end in a newline, so old A and new B become
            // two lines instead of one merged record. An empty file gets nothing added.
            if (old.Length > 0 && !old.EndsWith("\n")) old += "\r\n";
            content = old + content;
        }
        await File.WriteAllTextAsync(tmp, content, enc, ct);
        // The overwrite flag lets the move replace the previous file in one step, in both the
        // replace and the append case.
        File.Move(tmp, path, overwrite: true);
    }
}
