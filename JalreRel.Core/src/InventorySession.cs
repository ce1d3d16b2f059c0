/*
 * Collects partial inventory counts on disk, one JSON file per document id in a folder chosen by
 * SessionKey, and merges them into one finalized document. SaveContribution only stores counts;
 * Merge sums quantities per product, location and lot each time it is called, so the counts can be
 * merged again without loss. SaveDone and TryGetDone keep the delivery result in _done.json beside
 * the counts, and LoadContributions skips that file. Every file access in a session folder runs
 * under the single Gate lock.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalreRel.Core;

/// <summary>
/// Sessão de inventário multi-contagens.
///
/// ● MEMORIZA cada contagem recebida, ligada ao número do inventário (ou, na sua
///   falta, ao armazém+data).
/// ● JUNTA tudo por produto+localização+lote (soma de quantidades), para
///   NENHUM envio poder apagar o anterior.
/// ● Regista o resultado da entrega do inventário finalizado.
/// </summary>
public static class InventorySession
{
    private static readonly JsonSerializerOptions J = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    // Acessos concorrentes nao podem cruzar leituras, escritas e apagamento da sessao.
    private static readonly object Gate = new object();

    public record Done(string ErpNumber, string Message, string At);

    /// <summary>
    /// O documento é uma contagem de INVENTÁRIO?
    /// </summary>
    public static bool IsInventory(Dc2Document d) =>
        string.Equals(d.Type, "inventario", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Só é parcial com a bandeira explicitamente a falso. Ausente = final.
    /// </summary>
    public static bool IsFinalized(Dc2Document d) => d.Finalized != false;

    /// <summary>
    /// Chave da sessão: o número do inventário. Na falta dele,
    /// armazém+data.
    /// </summary>
    public static string SessionKey(Dc2Document d)
    {
        // Example: Reference 'INV-12' gives 'inv:inv-12'. A Reference with a space or over 32
        // characters falls back to 'wh:', the lower-cased warehouse ('_' when blank) and the date
        // as yyyy-MM-dd. Lower-casing makes case variants share one session.
        var inv = (d.Reference ?? "").Trim();
        if (inv.Length > 0 && LooksLikeInventoryId(inv))
            return "inv:" + inv.ToLowerInvariant();
        var wh = (d.Warehouse ?? "").Trim();
        if (wh.Length == 0) wh = "_";
        return "wh:" + wh.ToLowerInvariant() + ":" + d.Date.ToString("yyyy-MM-dd");
    }

    private static bool LooksLikeInventoryId(string inv)
    {
        // O «Inventário Nº» que o operador digita: 1..32 caracteres, tudo alfanumérico ou -_.
        if (inv.Length == 0 || inv.Length > 32 || inv.Contains(' ')) return false;
        return inv.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');
    }

    /// <summary>
    /// Safe turns the key into a folder name, so 'inv:inv-12' becomes 'inv_inv-12'.
    /// </summary>
    public static string Dir(string key)
        => Path.Combine(Paths.DataDir, "Inventarios", Safe(key));

    /// <summary>
    /// Memoriza uma contagem. NÃO acumula cá — é no merge que se juntam, para
    /// poder recalcular sem perder 1 contagem.
    /// </summary>
    public static void SaveContribution(Dc2Document d)
    {
        var dir = Dir(SessionKey(d));
        lock (Gate)
        {
            Directory.CreateDirectory(dir);
            // The file is named by the document id, so a count resent with the same id replaces
            // its earlier file instead of being counted twice.
            File.WriteAllText(Path.Combine(dir, Safe(d.Id) + ".json"), d.ToJson());
        }
    }

    public static List<Dc2Document> LoadContributions(string key)
    {
        var dir = Dir(key);
        lock (Gate)
        {
            if (!Directory.Exists(dir)) return new List<Dc2Document>();
            var list = new List<Dc2Document>();
            foreach (var f in Directory.GetFiles(dir, "*.json"))
            {
                // Safe trims underscores, so count files never start with '_' and only the
                // _done.json marker is skipped here.
                if (Path.GetFileName(f).StartsWith("_")) continue; // _done.json
                // A file that fails to parse is left out, and the rest still load.
                try { list.Add(Dc2Document.Parse(File.ReadAllText(f))); } catch { /* ficheiro partido — ignora */ }
            }
            return list;
        }
    }

    public static IEnumerable<string> ContributionIds(string key) =>
        LoadContributions(key).Select(d => d.Id).Where(id => id.Length > 0);

    /// <summary>
    /// Junta contagens parciais: soma as quantidades por
    /// produto+localização+lote. Campos vazios (quantidade esperada, descrição,
    /// código de barras, unidade, validade) são preenchidos pelas contagens seguintes.
    /// </summary>
    public static Dc2Document Merge(IEnumerable<Dc2Document> contributions)
    {
        // Copies that share an Id collapse to the one with the latest Timestamp, so a resent count
        // is added only once.
        var docs = contributions.GroupBy(d => d.Id)
                                .Select(g => g.OrderByDescending(Timestamp).First())
                                .ToList();
        if (docs.Count == 0) throw new System.InvalidOperationException("Não há contagens para juntar.");

        // Keys compare without regard to case, so 'ab1' and 'AB1' at the same location and lot
        // merge.
        var merged = new Dictionary<string, Dc2Line>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var doc in docs)
        foreach (var l in doc.Lines)
        {
            // The newline separator keeps code 'A' at location 'B1' apart from code 'AB' at
            // location '1'.
            var key = l.Code + "\n" + l.Location + "\n" + l.Lot;
            // The first line seen for a key is copied, so the sums below never change the source
            // documents; that line's Price, Lot and Location are the ones kept.
            if (!merged.TryGetValue(key, out var m))
                merged[key] = new Dc2Line
                {
                    Code = l.Code, Ean = l.Ean, Description = l.Description, Unit = l.Unit,
                    Qty = l.Qty, Expected = l.Expected, Lot = l.Lot, Expiry = l.Expiry,
                    Location = l.Location, Price = l.Price
                };
            else
            {
                // Example: counts of 3 and 4 for the same key give Qty 7. The other fields keep
                // the first non-empty value seen.
                m.Qty += l.Qty;
                if (m.Expected is null) m.Expected = l.Expected;
                if (string.IsNullOrEmpty(m.Description)) m.Description = l.Description;
                if (string.IsNullOrEmpty(m.Ean)) m.Ean = l.Ean;
                if (string.IsNullOrEmpty(m.Unit)) m.Unit = l.Unit;
                if (string.IsNullOrEmpty(m.Expiry)) m.Expiry = l.Expiry;
            }
        }

        // Reutiliza "Id", "Number" e "CreatedAt" da contagem finalizada (ou da mais
        // recente) — o inventário acabado é o MESMO documento do cliente.
        var first = docs.OrderByDescending(d => d.Finalized == true).ThenByDescending(Timestamp).First();
        // The header comes from the latest count marked Finalized true, or from the latest count
        // when none is. ClosedAt is set to now when that count has none, and the result is always
        // marked Finalized.
        return new Dc2Document
        {
            Schema = first.Schema,
            Id = first.Id,
            Type = "inventario",
            Number = first.Number,
            CreatedAt = first.CreatedAt,
            ClosedAt = string.IsNullOrEmpty(first.ClosedAt) ? System.DateTimeOffset.Now.ToString("o") : first.ClosedAt,
            Device = first.Device,
            Warehouse = first.Warehouse,
            Location = first.Location,
            Reference = first.Reference,
            Notes = first.Notes,
            Partner = first.Partner,
            Lines = merged.Values.ToList(),
            Finalized = true
        };
    }

    /// <summary>
    /// Texto do ecrã de sucesso, com o número do documento no ERP quando existe.
    /// </summary>
    public static string Notice(string? erpNumber)
    {
        var n = (erpNumber ?? "").Trim();
        return n.Length == 0 ? "Inventário finalizado e enviado" : "Inventário finalizado e enviado: " + n;
    }

    /// <summary>
    /// Overwrites any earlier _done.json, creating the session folder if needed.
    /// </summary>
    public static void SaveDone(string key, string erpNumber, string message)
    {
        var dir = Dir(key);
        lock (Gate)
        {
            Directory.CreateDirectory(dir);
            var d = new Done(erpNumber, message, System.DateTimeOffset.Now.ToString("o"));
            File.WriteAllText(Path.Combine(dir, "_done.json"), JsonSerializer.Serialize(d, J));
        }
    }

    public static Done? TryGetDone(string key)
    {
        var p = Path.Combine(Dir(key), "_done.json");
        lock (Gate)
        {
            if (!File.Exists(p)) return null;
            try { return JsonSerializer.Deserialize<Done>(File.ReadAllText(p), J); } catch { return null; }
        }
    }

    /// <summary>
    /// ClosedAt is preferred over CreatedAt; text that doesn't parse gives MinValue, so such counts
    /// sort as the oldest.
    /// </summary>
    private static System.DateTimeOffset Timestamp(Dc2Document d)
        => System.DateTimeOffset.TryParse(string.IsNullOrEmpty(d.ClosedAt) ? d.CreatedAt : d.ClosedAt, out var t)
            ? t
            : System.DateTimeOffset.MinValue;

    private static string Safe(string s)
    {
        // Each run of characters other than word characters, '-' and '.' becomes one '_', so 'a/b
        // c' gives 'a_b_c'. An empty result becomes 'x', and longer ones are cut to 80 characters.
        var r = Regex.Replace(s ?? "", @"[^\w\-.]+", "_").Trim('_');
        return r.Length == 0 ? "x" : r.Length > 80 ? r.Substring(0, 80) : r;
    }
}
