/*
 * Base for the profiles that deliver each document as a delimited text file in an export folder.
 * Subclasses override the protected virtual properties to seed the setting defaults and supply a
 * column map. At run time the choices are read back from the ProfileContext through Delim, Dec,
 * Enc and the extension setting. A delivery renders the mapped lines with Render, names the file
 * with FileName and writes it to a temporary file that is then moved into place, so the folder
 * only ever holds finished files under their final name. TestAsync checks that the folder can be
 * written and returns a preview rendered from a sample inventory.
 */
using System.Text;
using JalreRel.Core;

namespace JalreRel.Core.Profiles;

/// <summary>
/// Generates an import file (CSV/TXT) per document for the billing program,
/// written into the configured export folder.
/// </summary>
public abstract class FileProfile : ErpProfile {
    public override string Channel => "Ficheiro de importação";

    /// <summary>
    /// Render and DeliverAsync never read these properties directly; they go through Delim, Dec,
    /// Enc and the extension setting, so these properties act only as the defaults listed in
    /// Settings. FilePattern and DefaultFolderName are the exceptions: FileName and the export_dir
    /// default use them directly.
    /// </summary>
    protected virtual char Delimiter => ';';
    protected virtual bool Header => true;
    protected virtual char DecimalSep => ',';
    protected virtual string Extension => "csv";
    protected virtual string EncodingName => "UTF-8";
    protected virtual string FilePattern => "DC2_{type}_{number}_{date}";
    protected virtual string DefaultFolderName => Id;

    /// <summary>
    /// A new list is built on every access, so a subclass can copy and extend it without changing
    /// the base. The delimiter default is written as TAB when Delimiter is a tab character, because
    /// the select offers that word rather than the raw character.
    /// </summary>
    public override IReadOnlyList<SettingDef> Settings {
        get {
            return new List<SettingDef> {
                new("export_dir", "Pasta onde o programa vai buscar os ficheiros", SettingKind.Folder,
                    Path.Combine(Paths.DefaultExportDir, DefaultFolderName),
                    "É criada automaticamente. Pode ser uma pasta partilhada na rede.", Folder: true),
                new("articles_file", "Ficheiro de artigos exportado pelo programa (opcional)", SettingKind.File, "",
                    "CSV com código, EAN, descrição, preço e stock. Os terminais atualizam os artigos a partir daqui."),
                new("customers_file", "Ficheiro de clientes exportado pelo programa (opcional)", SettingKind.File, "",
                    "CSV com código, nome e NIF. No terminal escolhe-se o cliente da lista, sem escrever à mão."),
                new("suppliers_file", "Ficheiro de fornecedores exportado pelo programa (opcional)", SettingKind.File, "",
                    "CSV com código, nome e NIF. Na receção escolhe-se o fornecedor da lista."),
                new("warehouses_file", "Ficheiro de armazéns/lojas exportado pelo programa (opcional)", SettingKind.File, "",
                    "CSV com código e nome. O terminal deixa de usar um armazém inventado (como A1)."),
                new("inventories_file", "Ficheiro de inventários abertos (opcional)", SettingKind.File, "",
                    "Se o programa exportar inventários em curso, indique o CSV (código, nome, armazém)."),
                new("orders_purchase_dir", "Pasta de encomendas a fornecedor (opcional)", SettingKind.Folder, "",
                    "Um CSV por encomenda, para a Receção comparar o encomendado com o recebido."),
                new("orders_sale_dir", "Pasta de encomendas de cliente (opcional)", SettingKind.Folder, "",
                    "Um CSV por encomenda, para o Picking e a Expedição conferirem por leitura."),
                new("delimiter", "Separador", SettingKind.Select, Delimiter == '\t' ? "TAB" : $"{Delimiter}", "", new[] { ";", ",", "TAB", "|" }),
                new("decimal", "Separador decimal", SettingKind.Select, $"{DecimalSep}", "", new[] { ",", "." }),
                new("header", "Primeira linha com nomes das colunas", SettingKind.Check, Header ? "1" : "0"),
                new("encoding", "Codificação", SettingKind.Select, EncodingName, "", new[] { "UTF-8", "Windows-1252" }),
                new("extension", "Extensão", SettingKind.Select, Extension, "", new[] { "csv", "txt" }),
            };
        }
    }

    /// <summary>
    /// Any value other than TAB, comma or pipe, including an empty or unknown one, falls back to
    /// the semicolon. For Dec, only an exact dot selects the dot and everything else gives the
    /// comma.
    /// </summary>
    protected char Delim(ProfileContext c) => c.S("delimiter") switch { "TAB" => '\t', "," => ',', "|" => '|', _ => ';' };
    protected char Dec(ProfileContext c) => c.S("decimal") == "." ? '.' : ',';
    /// <summary>
    /// UTF8Encoding(false) writes no byte-order mark, so the file starts directly with the first
    /// column name or value.
    /// </summary>
    protected Encoding Enc(ProfileContext c) => c.S("encoding") == "Windows-1252" ? Csv.Latin1Or1252() : new UTF8Encoding(false);
    /// <summary>
    /// PhcCsProfile returns true here when its classic fixed-width layout is chosen.
    /// </summary>
    public virtual bool UsesFixedWidth(ProfileContext c) => false;

    /// <summary>Lines to write. By default only those that were actually scanned
    /// (quantity other than zero) — except in physical inventory, where a
    /// zero (a line zeroed by the operator) must also be written.</summary>
    protected virtual IEnumerable<Dc2Line> LinesFor(Dc2Document d)
        => d.Lines.Where(l => l.Qty != 0 || d.Type == DocTypes.Inventario);

    public virtual string Render(Dc2Document d, ProfileContext c) {
        var map = c.Map(d.Type);
        var delim = Delim(c);
        var dec = Dec(c);
        var sb = new StringBuilder();
        // The header row is controlled by the saved setting, and it is left out for any value
        // other than 1. Sem a definição no perfil (FileShim, Sage Retail), vale a propriedade Header.
        if ((c.S("header") is { Length: > 0 } h ? h : Header ? "1" : "0") == "1") {
            // Column names go through the same escaping as the values, so both rows split into the
            // same columns. Every row ends in CRLF on any host platform.
            sb.Append(string.Join(delim, map.Select(m => Csv.Escape(m.Target, delim)))).Append("\r\n");
        }
        // The counter counts only the lines that pass LinesFor. For example, a receipt with
        // quantities 3, 0 and 2 writes two rows numbered 1 and 2, not 1 and 3.
        int n = 0;
        foreach (var l in LinesFor(d)) {
            n++;
            sb.Append(string.Join(delim, map.Select(m => Csv.Escape(Mapper.Text(m, d, l, n, dec), delim)))).Append("\r\n");
        }
        return sb.ToString();
    }

    public virtual string FileName(Dc2Document d, ProfileContext c) {
        // Any character in the number that isn't a letter, digit or hyphen becomes an underscore,
        // so the number A/7 gives A_7 and cannot add a folder to the path. The type is inserted
        // unchanged.
        var safe = new string(d.Number.Select(ch => char.IsLetterOrDigit(ch) || ch == '-' ? ch : '_').ToArray());
        // The date part uses yyyyMMdd_HHmmss and the extension comes from the extension setting
        // (sem ela no perfil, como no FileShim e no Sage Retail, vale a propriedade Extension).
        // The same document always gets the same name, so a second delivery overwrites the first.
        return FilePattern.Replace("{type}", d.Type)
                 .Replace("{number}", safe)
                 .Replace("{date}", d.Date.ToString("yyyyMMdd_HHmmss"))
               + "." + (c.S("extension") is { Length: > 0 } x ? x : Extension);
    }

    /// <summary>
    /// The first line is the file name that a delivery would use, followed by the exact content
    /// Render produces.
    /// </summary>
    public override string Preview(Dc2Document d, ProfileContext c) => FileName(d, c) + Environment.NewLine + Render(d, c);

    public override async Task<TestResult> TestAsync(ProfileContext c, CancellationToken ct = default) {
        var r = new TestResult();
        var dir = c.S("export_dir");
        try {
            // CreateDirectory does nothing when the folder already exists, so repeated tests are
            // harmless.
            Directory.CreateDirectory(dir);
            r.Step(true, "Pasta de importação: " + dir);
            // teste de escrita
            var probe = Path.Combine(dir, ".dc2_teste_" + Guid.NewGuid().ToString("N")[..6]);
            await File.WriteAllTextAsync(probe, "teste", ct);
            File.Delete(probe);
            r.Step(true, "O Connector consegue escrever na pasta");
        } catch (Exception ex) {
            r.Step(false, "Não consigo escrever em " + dir);
            r.Fix = "Escolha uma pasta com permissão de escrita (ou dê permissão à conta do serviço). " + ex.Message;
            return r;
        }
        var artFile = c.S("articles_file");
        // An empty articles path is skipped. Otherwise the step fails when the file is missing;
        // when the file is present, it is read with the detected encoding and the step reports how
        // many articles were parsed.
        if (artFile.Length > 0) {
            r.Step(File.Exists(artFile),
                   File.Exists(artFile) ? $"Ficheiro de artigos encontrado ({FileArticles.Parse(File.ReadAllText(artFile, Csv.DetectEncoding(artFile))).Count} artigos)"
                                        : "Ficheiro de artigos não encontrado: " + artFile);
        }
        // The preview always uses a sample inventory, so it works before any real document exists.
        // Um layout inválido (posições sobrepostas, campo que não cabe) fica como passo falhado.
        try {
            r.Preview = Preview(Samples.Inventory(), c);
            r.Step(true, "Formato do ficheiro válido (modo de prova: nada foi gravado no programa)");
        } catch (FriendlyException ex) { r.Step(false, ex.Message); r.Fix = ex.Fix; }
        // The fix text is filled only when the result isn't Ok and no fix was set yet. In this
        // method, the articles step is the only one left after the write probe that can report
        // false.
        if (!r.Ok && r.Fix == "") r.Fix = "Exporte os artigos do programa para o caminho indicado, ou deixe o campo vazio.";
        return r;
    }

    public override async Task<DeliveryResult> DeliverAsync(Dc2Document d, ProfileContext c, CancellationToken ct = default) {
        Require(d, this);
        var dir = c.S("export_dir");
        // A failure to create the folder becomes a FriendlyException that carries a message and a
        // hint for the user.
        try { Directory.CreateDirectory(dir); }
        catch (Exception ex) { throw new FriendlyException($"Não consigo criar a pasta {dir}.", "Confirme o caminho em Programa de faturação (se for de rede, que o PC lhe tem acesso).", true, ex); }
        var name = FileName(d, c);
        var path = Path.Combine(dir, name);
        // Writing to name.tmp and then moving it over the final name means a watcher never sees a
        // half-written file under the final name. The overwrite flag lets a redelivery replace the
        // earlier file.
        var tmp = path + ".tmp";
        try {
            await File.WriteAllTextAsync(tmp, Render(d, c), Enc(c), ct);
            File.Move(tmp, path, overwrite: true);               // escrita atómica
        } catch (IOException ex) {
            throw new FriendlyException($"Não consegui gravar {name}.", "A pasta pode estar cheia ou sem permissões. O Connector volta a tentar sozinho.", true, ex);
        }
        // ErpNumber carries the file name, which is the only identifier this delivery produces.
        return new DeliveryResult { ErpNumber = name, FilePath = path,
            Message = "Ficheiro pronto para importar no " + Name + ": " + path };
    }
}

/// <summary>
/// Full returns a new list on every call, so GenericFileProfile.DefaultMap can replace an entry
/// without affecting any other caller. Entry 1 is the Tipo column with an empty constant, which
/// GenericFileProfile fills with the document type.
/// </summary>
public static class Std {
    /// <summary>Columns that every generic profile ships with.</summary>
    public static List<FieldMap> Full()
        => new() {
            new("Documento", "number"), new("Tipo", "const:"), new("Data", "date", "yyyy-MM-dd"),
            new("Armazem", "warehouse"), new("Codigo", "code"), new("EAN", "ean"), new("Descricao", "description"),
            new("Unidade", "unit"), new("Lote", "lot"), new("Validade", "expiry"), new("Localizacao", "location"),
            new("Quantidade", "qty"), new("Esperado", "expected"), new("Diferenca", "diff"),
            new("Preco", "price"), new("Entidade", "partner_name"), new("NIF", "partner_nif"),
            new("Referencia", "reference"), new("Terminal", "device"),
        };
}
