/*
 * Profile for programs that have no dedicated layout. It ships every standard column and adds a
 * format setting that picks CSV, TXT, XML or JSON. CSV and TXT reuse the delimited rendering of
 * FileProfile, while XML and JSON are built here and written with the file extension swapped for
 * the format name.
 */
using System.Text;
using System.Xml;

namespace JalreRel.Core.Profiles;

public sealed class GenericFileProfile : FileProfile {
    public override string Id => "generico";
    public override string Name => "CSV · XML · TXT";
    public override string Subtitle => "Qualquer outro programa";
    public override string Initials => "</>";
    public override string Channel => "Ficheiro configurável";
    public override string VerificationNote => "Formato próprio do DC2 Inventory (documentado no guia). Não depende de terceiros.";

    /// <summary>
    /// The format select is appended after all the base settings, so it is shown last.
    /// </summary>
    public override IReadOnlyList<SettingDef> Settings => base.Settings.Concat(new[] {
        new SettingDef("format", "Formato", SettingKind.Select, "CSV", "", new[] { "CSV", "TXT", "XML", "JSON" })
    }).ToList();

    public override string Describe(string t) => "Cria um ficheiro " + DocTypes.Label(t) + " por documento, com todas as colunas (código, EAN, lote, validade, localização, quantidade, esperado, diferença…).";

    /// <summary>
    /// For a type t, entry 1 becomes const:t, so every row carries the document type.
    /// </summary>
    public override List<FieldMap> DefaultMap(string t) {
        var m = Std.Full();
        m[1] = new FieldMap("Tipo", "const:" + t);
        return m;
    }

    public override string Render(Dc2Document d, ProfileContext c) {
        var fmt = c.S("format");
        // JSON ignores the column map and the separator, decimal and header settings, and returns
        // the output of ToJson.
        if (fmt == "JSON") return d.ToJson();
        if (fmt == "XML") {
            // A declaração XML nomeia a codificação em que o ficheiro é gravado (Enc).
            var sb = new EncodedStringWriter(Enc(c));
            // The using block disposes the writer before sb.ToString runs, which flushes the
            // closing tags into the builder. Reading the builder inside the block could return
            // truncated XML.
            using (var w = XmlWriter.Create(sb, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = false })) {
                w.WriteStartElement("DC2Documento");
                // The "s" format writes a sortable date such as yyyy-MM-ddTHH:mm:ss.
                w.WriteAttributeString("tipo", d.Type); w.WriteAttributeString("numero", d.Number); w.WriteAttributeString("data", d.Date.ToString("s"));
                w.WriteElementString("Armazem", d.Warehouse); w.WriteElementString("Referencia", d.Reference);
                w.WriteStartElement("Entidade"); w.WriteAttributeString("nif", d.Partner.Nif); w.WriteString(d.Partner.Name); w.WriteEndElement();
                w.WriteStartElement("Linhas");
                int n = 0;
                foreach (var l in d.Lines) {
                    n++;
                    w.WriteStartElement("Linha");
                    // Column names become element names through XmlConvert.EncodeLocalName, so the
                    // target Data Validade becomes Data_x0020_Validade. Values always use a dot as
                    // the decimal separator, whatever the decimal setting says, and every line of
                    // the document is written, zero quantities included.
                    foreach (var f in c.Map(d.Type)) w.WriteElementString(XmlConvert.EncodeLocalName(f.Target), Mapper.Text(f, d, l, n, '.'));
                    w.WriteEndElement();
                }
                w.WriteEndElement(); w.WriteEndElement();
            }
            return sb.ToString();
        }
        return base.Render(d, c);
    }

    /// <summary>StringWriter que anuncia a codificação do ficheiro ao XmlWriter.</summary>
    private sealed class EncodedStringWriter(Encoding encoding) : StringWriter {
        public override Encoding Encoding => encoding;
    }

    protected override string Extension => "csv";

    /// <summary>Em XML, JSON e TXT a extensão é a do formato, na entrega e na pré-visualização.</summary>
    public override string FileName(Dc2Document d, ProfileContext c)
        => c.S("format") is "XML" or "JSON" or "TXT" ? Path.ChangeExtension(base.FileName(d, c), c.S("format").ToLowerInvariant()) : base.FileName(d, c);

    public override async Task<DeliveryResult> DeliverAsync(Dc2Document d, ProfileContext c, CancellationToken ct = default) {
        var fmt = c.S("format");
        // CSV isn't in this list, so it goes through the base delivery with its error messages and
        // the extension setting. The other three formats replace the extension with the format
        // name, so TXT output ends in .txt even when the extension setting says csv.
        if (fmt == "XML" || fmt == "JSON" || fmt == "TXT") {
            var ext = fmt.ToLowerInvariant();
            var dir = c.S("export_dir");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, Path.ChangeExtension(FileName(d, c), ext));
            var tmp = path + ".tmp";
            await File.WriteAllTextAsync(tmp, Render(d, c), Enc(c), ct);
            File.Move(tmp, path, overwrite: true);
            return new DeliveryResult { ErpNumber = Path.GetFileName(path), FilePath = path, Message = "Ficheiro criado: " + path };
        }
        return await base.DeliverAsync(d, c, ct);
    }
}
