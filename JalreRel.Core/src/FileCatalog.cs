/*
 * Reads catalog lists from CSV files whose paths come from profile settings, mapping columns by
 * header name rather than position. MapRows turns each data row into a lookup from concept name to
 * cell text, using the synonym table against the normalized headers. FromFile checks the setting
 * and the file, reads the text with the detected encoding and hands the row lookups to a per-list
 * parser. The partner, warehouse and inventory parsers keep only rows with a usable key and drop
 * later duplicates of the same code.
 */
using JalreRel.Core.Profiles;

namespace JalreRel.Core;

/// <summary>
/// Lê o catálogo (clientes, fornecedores, artigos, armazéns, inventários abertos,
/// encomendas) de um <b>ficheiro CSV</b> exportado pelo programa de faturação — nos
/// perfis FileBased e Sage, que não expõem isto pela API. Mapeia as colunas por nome de
/// forma tolerante, para não exigir um formato exato. O CSV pode estar em
/// Latin-1 (o <see cref="Csv.DetectEncoding"/> trata disso).
/// </summary>
public static class FileCatalog
{
    /// <summary>Cabeçalhos reconhecidos → conceito canónico do catálogo.</summary>
    static readonly Dictionary<string, string[]> Syn = new()
    {
        ["code"] = ["codigo", "cod", "code", "ref", "referencia", "id", "fo id", "fo_id", "number", "numero", "cliente", "fornecedor", "armazem", "warehouse", "cardcode"],
        ["name"] = ["nome", "name", "descricao", "designacao", "entidade", "cliente", "fornecedor", "razao social", "warehouse", "armazem"],
        ["nif"] = ["nif", "ncontrib", "contribuinte", "vat", "nipc", "taxid", "federaltaxid", "n contrib"],
        ["kind"] = ["tipo", "kind", "type", "entidade tipo"],
        ["address"] = ["morada", "address", "endereco", "morada1"],
        ["email"] = ["email", "e mail", "mail"],
        ["warehouse"] = ["armazem", "warehouse", "loja", "store"],
        ["date"] = ["data", "date"],
        ["status"] = ["estado", "status", "situacao"],
        ["number"] = ["numero", "number", "doc", "documento"],
    };

    /// <summary>
    /// Customers and suppliers share one parser and differ only in the setting name, the default
    /// kind and the label used in messages.
    /// </summary>
    public static CatalogResult<PartnerDto> Customers(ProfileContext ctx, string erp) =>
        Partners(ctx, "customers_file", "customer", erp, "clientes");

    public static CatalogResult<PartnerDto> Suppliers(ProfileContext ctx, string erp) =>
        Partners(ctx, "suppliers_file", "supplier", erp, "fornecedores");

    /// <summary>
    /// Name falls back to the code, rows without a code are dropped, and only the first row of each
    /// code is kept, ignoring case.
    /// </summary>
    public static CatalogResult<WarehouseDto> Warehouses(ProfileContext ctx, string erp) =>
        FromFile<WarehouseDto>(ctx, "warehouses_file", erp, "armazéns", rows =>
            rows.Select(r => new WarehouseDto { Code = r("code"), Name = r("name").Length > 0 ? r("name") : r("code"), Id = r("code") })
                .Where(w => w.Code.Length > 0).GroupBy(w => w.Code, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList());

    /// <summary>
    /// With no inventories_file configured the result is Unsupported, not Failed, and the message
    /// tells the user to start a new inventory on the terminal.
    /// </summary>
    public static CatalogResult<InventoryDto> Inventories(ProfileContext ctx, string erp)
    {
        // Não há comando comum para inventários abertos — só vêm de um ficheiro configurado.
        if (string.IsNullOrWhiteSpace(ctx.S("inventories_file")))
            return CatalogResult<InventoryDto>.Unsupported($"O {erp} não envia inventários abertos automaticamente. Comece um inventário novo no terminal e escolha o armazém. Se o programa exportar inventários em CSV, indique o ficheiro no Connector.");
        // Number falls back to the code, and a row is kept when either the id or the number is
        // present.
        return FromFile<InventoryDto>(ctx, "inventories_file", erp, "inventários abertos", rows =>
            rows.Select(r => new InventoryDto
            {
                Id = r("code"),
                Number = r("number").Length > 0 ? r("number") : r("code"),
                Name = r("name"),
                Warehouse = r("warehouse"),
                Date = r("date"),
                Status = r("status"),
            }).Where(i => i.Id.Length > 0 || i.Number.Length > 0).ToList());
    }

    /// <summary>
    /// Each row starts with the kind passed by the caller, and only a supplier hint in the row's
    /// own kind column can change it.
    /// </summary>
    static CatalogResult<PartnerDto> Partners(ProfileContext ctx, string setting, string kind, string erp, string label) =>
        FromFile<PartnerDto>(ctx, setting, erp, label, rows =>
        {
            var list = new List<PartnerDto>();
            foreach (var r in rows)
            {
                var name = r("name"); var code = r("code"); var nif = r("nif");
                // Fully blank rows are skipped, and so are rows that have a name or tax number but
                // no code.
                if (code.Length == 0 && name.Length == 0 && nif.Length == 0) continue;
                if (code.Length == 0) continue; // sem código não é referência utilizável
                // The kind column is lowered first, so "Fornecedor", "S" or "Supplier" all switch
                // the row to supplier.
                var rowKind = r("kind").ToLowerInvariant();
                var k = kind;
                if (rowKind.Contains("forn") || rowKind == "s" || rowKind == "supplier") k = "supplier";
                list.Add(new PartnerDto
                {
                    Code = code,
                    Name = name.Length > 0 ? name : code,
                    Nif = nif,
                    Kind = k,
                    IsFinalConsumer = IsFinal(nif, name, code),
                    Address = r("address"),
                    Email = r("email"),
                });
            }
            // Duplicate codes, ignoring case, keep the first row in file order.
            return list.GroupBy(x => x.Code, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        });

    /// <summary>Um cliente é consumidor final: NIF 999999990/999999999, nome «consumidor final», ou código 999999/cf.</summary>
    public static bool IsFinal(string nif, string name, string code)
    {
        // Spaces are removed from the tax number before it is compared with the two fixed values,
        // while name and code are compared after FileArticles.Norm.
        var n = (nif ?? "").Replace(" ", "");
        var nm = FileArticles.Norm(name ?? "");
        var c = FileArticles.Norm(code ?? "");
        return n == "999999990" || n == "999999999" || nm.Contains("consumidor final") || c == "999999" || c == "cf" || c == "consumidor final";
    }

    /// <summary>
    /// Every problem becomes a result with a message instead of an exception, except a
    /// FriendlyException, which is rethrown to the caller.
    /// </summary>
    static CatalogResult<T> FromFile<T>(ProfileContext ctx, string setting, string erp, string label, Func<List<Func<string, string>>, List<T>> parse)
    {
        var path = ctx.S(setting);
        // An empty setting means the list was never configured and is reported as Unsupported.
        if (string.IsNullOrWhiteSpace(path))
            return CatalogResult<T>.Unsupported($"Ainda não há {label} do {erp}. No Connector, em Programa de faturação, indique o ficheiro de {label} exportado pelo programa e toque em Sincronizar no terminal.");
        // A configured path that doesn't exist is reported as Failed, with the path in the
        // message.
        if (!File.Exists(path))
            return CatalogResult<T>.Failed($"Não encontro o ficheiro de {label}: {path}. Exporte-o no {erp} para esse caminho, ou corrija o caminho no Connector.");
        try
        {
            // The encoding is chosen per file by Csv.DetectEncoding before the whole text is
            // parsed.
            var rows = MapRows(File.ReadAllText(path, Csv.DetectEncoding(path)));
            return CatalogResult<T>.Ok(parse(rows), "file");
        }
        catch (Exception ex) when (ex is not FriendlyException)
        {
            return CatalogResult<T>.Failed("Não consegui ler o ficheiro de " + label + ". Confirme que é um CSV com colunas de código e nome. " + ex.Message);
        }
    }

    /// <summary>Converte o CSV em linhas pesquisáveis por conceito (com tolerância ao cabeçalho).</summary>
    static List<Func<string, string>> MapRows(string text)
    {
        // Fewer than two parsed rows, either no data or only a header, gives an empty list.
        var all = Csv.Parse(text);
        if (all.Count < 2) return new();
        var head = all[0].Select(FileArticles.Norm).ToList();
        // Each concept takes the first header column that equals or contains one of its synonyms;
        // because some synonyms belong to several concepts, one column can feed code, name and
        // warehouse at the same time (the name moves to a later name column when there is one).
        bool Names(string k, string h) => Syn[k].Any(s => s == h || h.Contains(s));
        var idx = Syn.Keys.ToDictionary(k => k, k => head.FindIndex(h => Names(k, h)));

        // Se não reconhecer o código, assume a 1.ª coluna.
        if (idx["code"] < 0) idx["code"] = 0;
        // Se o nome caiu na coluna do código (cabeçalho «cliente;nome»), usa a coluna de nome seguinte.
        if (idx["name"] == idx["code"] && head.FindIndex(idx["code"] + 1, h => Names("name", h)) is var other and >= 0) idx["name"] = other;
        // Each row lookup returns the trimmed cell, or an empty string when the concept has no
        // column or the row is shorter; for headers "codigo","nome" a row "A1","Loja" gives code
        // "A1", name "Loja" and nif "".
        return all.Skip(1).Select(r => new Func<string, string>(k => idx[k] < 0 || idx[k] >= r.Count ? "" : r[idx[k]].Trim())).ToList();
    }
}
