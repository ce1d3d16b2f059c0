/*
 * Builds one delimited PDT text file per stock document and drops it into a folder for the XD
 * importer. WriteFileAsync chains the steps: ExportDir picks the folder, BaseFileName builds the
 * name, Render produces the body, and WriteUniqueAsync stores it in the encoding from Enc. Render
 * takes its columns from Map and its delimiter and decimal mark from the context settings. When a
 * logical profile is given, its warehouse, folder and id override the screen settings; otherwise
 * only the settings read through the context apply.
 */
using System.Text;

namespace JalreRel.Core.Profiles;

public static class XdPdt
{
    public const string ModeFile = "Ficheiro PDT";
    public const string ModeApi = "API XD Soba";

    public static bool IsXd(ErpProfile p) => p.Id is "xdpos" or "xdsoba";

    /// <summary>
    /// These are the default columns, used when no usable override exists. By .NET format rules,
    /// "0.###" keeps up to three quantity decimals and "0.00" always writes two price decimals.
    /// </summary>
    public static List<FieldMap> PdtMap() => new()
    {
        new FieldMap("Referência", "code", ""),
        new FieldMap("Quantidade", "qty", "0.###"),
        new FieldMap("Preço Unitário", "price", "0.00"),
        new FieldMap("Armazém", "warehouse", ""),
        new FieldMap("Unidade de venda", "unit", ""),
    };

    public static List<FieldMap> Map(ProfileContext c, string docType)
    {
        var over = c.Config.MappingOverrides;
        // Overrides are keyed as profile id, a colon, then the document type, for example
        // "xdpos:venda". An empty override list counts as absent, so the defaults are used.
        return over.TryGetValue(c.Profile.Id + ":" + docType, out var map) && map.Count > 0
            ? map : PdtMap();
    }

    /// <summary>
    /// Any value other than TAB, comma or pipe falls back to a semicolon, and so does a missing
    /// setting.
    /// </summary>
    public static char Delim(ProfileContext c) => c.S("delimiter") switch
    {
        "TAB" => '\t',
        "," => ',',
        "|" => '|',
        _ => ';',
    };

    /// <summary>
    /// Only an exact "." selects a dot; any other value gives a comma.
    /// </summary>
    public static char Dec(ProfileContext c) => c.S("decimal") == "." ? '.' : ',';

    /// <summary>
    /// UTF8Encoding(false) writes no byte order mark.
    /// </summary>
    public static Encoding Enc(ProfileContext c) => c.S("encoding") == "UTF-8"
        ? new UTF8Encoding(false) : Csv.Latin1Or1252();

    private static bool Header(ProfileContext c) => c.S("xd_header") == "1";

    /// <summary>
    /// Linhas que o XD aceita (Quantidade ≠ 0); no inventário entram também
    /// as linhas com quantidade 0.
    /// </summary>
    private static IEnumerable<Dc2Line> LinesFor(Dc2Document d)
    {
        // The type check is exact and case-sensitive, unlike the case-insensitive comparison in
        // XdProfiles.Match.
        return d.Lines.Where(l => l.Qty != 0 || d.Type == "inventario");
    }

    /// <summary>
    /// Ficheiro PDT por documento: cabeçalho opcional e uma linha por artigo,
    /// com as colunas do mapeamento.
    /// </summary>
    public static string Render(Dc2Document d, ProfileContext c, XdLogicalProfile? lp = null)
    {
        var map = Map(c, d.Type);
        var del = Delim(c);
        var dec = Dec(c);
        var wh = WarehouseFor(d, lp);
        var sb = new StringBuilder();
        // The header row uses each map's Target, escaped against the same delimiter as the data
        // rows. Every row ends in CRLF whatever the platform.
        if (Header(c))
        {
            sb.Append(string.Join(del, map.Select(m => Csv.Escape(m.Target, del)))).Append("\r\n");
        }
        int line = 0;
        foreach (var l in LinesFor(d))
        {
            // The line counter starts at 1 and counts only the lines LinesFor keeps, so skipped
            // zero-quantity lines leave no gaps in the numbering.
            line++;
            sb.Append(string.Join(del, map.Select(m => Csv.Escape(Mapper.Text(m, d, l, line, dec, wh), del))))
              .Append("\r\n");
        }
        return sb.ToString();
    }

    public static string WarehouseFor(Dc2Document d, XdLogicalProfile? lp)
    {
        // A non-blank profile warehouse wins. Otherwise the document's own warehouse is used, and
        // null becomes an empty string.
        if (lp is not null && !string.IsNullOrWhiteSpace(lp.Armazem))
            return lp.Armazem.Trim();
        return (d.Warehouse ?? "").Trim();
    }

    /// <summary>Pasta do PERFIL XD; sem perfil, o «Pasta PDT» único do ecrã.</summary>
    public static string ExportDir(ProfileContext c, XdLogicalProfile? lp = null)
    {
        // The fallback order is the profile folder (trimmed), then the export_dir setting
        // (returned untrimmed), then a subfolder named after the profile id under the default
        // export folder.
        if (lp is not null && !string.IsNullOrWhiteSpace(lp.Pasta))
            return lp.Pasta.Trim();
        var d = c.S("export_dir");
        return string.IsNullOrWhiteSpace(d) ? Path.Combine(Paths.DefaultExportDir, c.Profile.Id) : d;
    }

    /// <summary>
    /// Letters, digits and hyphens are kept and every other character becomes '_'. Edge underscores
    /// are then trimmed, the result is cut to max characters, and an empty result becomes "doc".
    /// For example, "A/1 " becomes "A_1_" and then "A_1".
    /// </summary>
    public static string Safe(string? s, int max = 40)
    {
        var sb = new StringBuilder();
        foreach (var ch in s ?? "")
            sb.Append(char.IsLetterOrDigit(ch) || ch == '-' ? ch : '_');
        var st = sb.ToString().Trim('_');
        if (st.Length > max) st = st[..max];
        return st.Length == 0 ? "doc" : st;
    }

    public static string BaseFileName(Dc2Document d, ProfileContext c, XdLogicalProfile? lp = null)
    {
        var ext = c.S("extension") == "csv" ? "csv" : "txt";
        // The profile id prefix is cut to 24 characters and the type to 12. The document number
        // keeps up to 40 and the id up to 8. A blank document id is replaced by six random hex
        // characters, so such names still differ.
        var who = lp is not null && !string.IsNullOrWhiteSpace(lp.Id) ? Safe(lp.Id, 24) + "_" : "";
        var idpart = Safe(string.IsNullOrWhiteSpace(d.Id) ? Guid.NewGuid().ToString("N")[..6] : d.Id, 8);
        return $"DC2_XD_{who}{Safe(d.Type, 12)}_{Safe(d.Number)}_{d.Date:yyyyMMdd_HHmmss}_{idpart}.{ext}";
    }

    /// <summary>Escreve sem sobrepor um ficheiro já lá existente.</summary>
    public static async Task<string> WriteUniqueAsync(string dir, string baseName, string content, Encoding enc, CancellationToken ct = default)
    {
        try
        {
            Directory.CreateDirectory(dir);
        }
        catch (Exception ex)
        {
            throw new FriendlyException("Não consigo criar a pasta " + dir + ".",
                "Confirme o caminho em Programa de faturação (se for de rede, que o PC lhe tem acesso).", true, ex);
        }
        var stem = Path.GetFileNameWithoutExtension(baseName);
        var ext = Path.GetExtension(baseName);
        // Names are tried in this order: baseName, then stem_2 up to stem_1000, and existing names
        // are skipped. Content first goes to a dot-prefixed temp file in the same folder. The
        // final name only appears once the file is complete, because File.Move with overwrite
        // false is a rename inside that folder.
        for (int i = 0; i < 1000; i++)
        {
            var name = i == 0 ? baseName : $"{stem}_{i + 1}{ext}";
            var path = Path.Combine(dir, name);
            if (File.Exists(path)) continue;
            var tmp = Path.Combine(dir, "." + name + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
            try
            {
                await File.WriteAllTextAsync(tmp, content, enc, ct);
                File.Move(tmp, path, false); // false: nunca substitui se entretanto surgiu
                return path;
            }
            catch (IOException) when (File.Exists(path))
            {
                try { File.Delete(tmp); } catch { }
                continue;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                try { File.Delete(tmp); } catch { }
                throw new FriendlyException($"Não consegui gravar {name} em {dir}.",
                    "A pasta pode estar cheia ou sem permissões. O Connector volta a tentar sozinho.", true, ex);
            }
        }
        // This is reached only after all 1000 candidate names were already taken.
        throw new FriendlyException("Não consegui criar um nome de ficheiro livre em " + dir + ".",
            "Limpe a pasta de importação do XD.");
    }

    public static async Task<DeliveryResult> WriteFileAsync(Dc2Document d, ProfileContext c, XdLogicalProfile? lp, CancellationToken ct = default)
    {
        var dir = ExportDir(c, lp);
        // ErpNumber is only the file name, while FilePath holds the full path.
        var path = await WriteUniqueAsync(dir, BaseFileName(d, c, lp), Render(d, c, lp), Enc(c), ct);
        var quem = lp is not null ? " (perfil «" + lp.DisplayName + "»)" : "";
        return new DeliveryResult
        {
            FilePath = path,
            ErpNumber = Path.GetFileName(path),
            Message = "Ficheiro PDT pronto para importar no XD" + quem + ": " + path,
        };
    }
}
