/*
 * Testes dos perfis que entregam por ficheiro (sage50, sageretail, phccs, primavera, eticadata,
 * generico, xdpos, as400): uma entrega por perfil pelo ConnectorEngine, como o serviço os junta,
 * e as regras de formato em que essas entregas assentam (largura fixa, decimais, codificações,
 * mapeamentos do Avançado, ficheiros de artigos/encomendas, perfis lógicos do XD).
 */
using System.Text;
using JalreRel.Core;
using JalreRel.Core.Profiles;
using Xunit;

namespace JalreRel.Tests;

public sealed class FileProfilesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary folder.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("dc2-fp-").FullName;
    /// <summary>
    /// The previous value is kept so that Dispose can put it back. The variable is process-wide,
    /// and that is why the assembly runs tests one at a time.
    /// </summary>
    private readonly string? oldData = Environment.GetEnvironmentVariable("DC2C_DATA");

    /// <summary>
    /// Points DC2C_DATA at a "dados" folder inside this test's temporary folder.
    /// </summary>
    public FileProfilesTests() => Environment.SetEnvironmentVariable("DC2C_DATA", Path.Combine(dir, "dados"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DC2C_DATA", oldData);
        // A failed delete of the temporary folder is ignored, so it never fails a test that
        // already passed.
        try { Directory.Delete(dir, true); } catch { }
    }

    /// <summary>
    /// Every expected text below comes from this one line: quantity 2.5, price 3.49, lot L1,
    /// warehouse A1, and partner code C1. The id is new on each call, so each document has its own
    /// history entry.
    /// </summary>
    private static Dc2Document Doc(string type, string number) => new()
    {
        Id = Guid.NewGuid().ToString(), Type = type, Number = number, ClosedAt = "2026-01-15T12:00:00Z",
        Warehouse = "A1", Finalized = true,
        Partner = new PartnerInfo { Name = "Cliente", Nif = "501442600", Code = "C1" },
        Lines = [new Dc2Line { Code = "ABC1", Ean = "5601234567890", Qty = 2.5, Price = 3.49, Lot = "L1" }],
    };

    /// <summary>Configuração como a grava o Programa de faturação (POST /admin/config).</summary>
    private static ConnectorEngine Engine(string id, params (string Key, string Value)[] settings)
    {
        // The engine's own Config object is changed and then handed back through SaveConfig.
        var e = new ConnectorEngine(new MemorySecretStore());
        var cfg = e.Config;
        cfg.ProfileId = id;
        foreach (var (k, v) in settings) cfg.Settings[k] = v;
        e.SaveConfig(cfg);
        return e;
    }

    private static ProfileContext Ctx(string id, params (string Key, string Value)[] settings)
    {
        // The config is marked as new, so settings that are not given take the defaults of a new
        // config rather than the legacy ones.
        var cfg = new ConnectorConfig { ConfigOrigin = ConnectorConfig.OriginNew };
        foreach (var (k, v) in settings) cfg.Settings[k] = v;
        return new ProfileContext { Config = cfg, Profile = ProfileCatalog.Get(id)! };
    }

    /// <summary>
    /// Each row gives a profile id, an optional format setting, and for an invoice and an inventory
    /// count the file name pattern and a text the file must contain. The * in each pattern stands
    /// for the part of the name that changes with each delivery.
    /// </summary>
    [Theory]
    [InlineData("sage50", "", "DC2_fatura_FT-1_*.txt", "ABC1;2,5;3,49;;A1;L1;UN\r\n", "DC2_inventario_INV-1_*.txt", "ABC1;2,5;;;A1;L1;UN\r\n")]
    [InlineData("sageretail", "", "Vendas.txt", "5601234567890       A1 00000002.50000000003.490\r\n", "Inventario.txt", "5601234567890       A1 00000002.500\r\n")]
    [InlineData("phccs", "", "DC2_fatura_FT-1_*.txt", "ref;qtt;lote;validade;armazem;local;epv;no;ncont;obs\r\nABC1;2,5;L1;;A1;;3,49;C1;501442600;FT-1\r\n", "DC2_inventario_INV-1_*.txt", "ABC1;2,5;L1;;A1;;;C1;501442600;INV-1\r\n")]
    [InlineData("primavera", "", "DC2_fatura_FT-1_*.csv", "Artigo;Armazem;Localizacao;Lote;Quantidade;Unidade;DataValidade;Entidade;Documento\r\nABC1;A1;;L1;2,5;UN;;C1;FT-1\r\n", "DC2_inventario_INV-1_*.csv", "ABC1;A1;;L1;2,5;UN;;C1;INV-1\r\n")]
    [InlineData("eticadata", "", "DC2_fatura_FT-1_*.csv", "\r\nABC1;5601234567890;A1;;L1;;2,5;3,49;C1;FT-1\r\n", "DC2_inventario_INV-1_*.csv", "ABC1;5601234567890;A1;;L1;;2,5;3,49;C1;INV-1\r\n")]
    [InlineData("generico", "XML", "DC2_fatura_FT-1_*.xml", "<Codigo>ABC1</Codigo>", "DC2_inventario_INV-1_*.xml", "<Quantidade>2.5</Quantidade>")]
    [InlineData("xdpos", "", "DC2_XD_fatura_FT-1_*.txt", "ABC1;2,5;3,49;A1;UN\r\n", "DC2_XD_inventario_INV-1_*.txt", "ABC1;2,5;3,49;A1;UN\r\n")]
    [InlineData("as400", "", "DC2_fatura_FT-1_*.txt", "DCTIPO;DCNUM;DCDATA;DCARM;DCART;DCEAN;DCLOTE;DCLOC;DCQTD;DCENT\r\nFAT;FT-1;20260115;A1;ABC1;5601234567890;L1;;2,500;C1\r\n", "DC2_inventario_INV-1_*.txt", "INV;INV-1;20260115;A1;ABC1;5601234567890;L1;;2,500;C1\r\n")]
    public async Task Delivers_document_and_inventory_count_to_files(string id, string format, string docFile, string docText, string invFile, string invText)
    {
        var output = Path.Combine(dir, "saida");
        using var e = Engine(id, ("export_dir", output), ("format", format));

        var test = await e.TestAsync();
        // The connection test must have a passing step that names the export folder.
        Assert.Contains(test.Steps, s => s.Ok && s.Text.Contains(output));
        Assert.Equal(id != "as400", test.Ok);   // o as400 declara-se sempre «em desenvolvimento»
        var preview = e.Profile!.Preview(Samples.Of("fatura"), e.Context(demo: true));
        // The preview of the sample invoice must match one of the two alternatives in the pattern.
        Assert.Matches("LUS15P6|5601234567890", preview);

        foreach (var (doc, file, text) in new[] { (Doc("fatura", "FT-1"), docFile, docText), (Doc("inventario", "INV-1"), invFile, invText) })
        {
            // Receive must store the document before DeliverOne can find it by id.
            Assert.True(e.Receive(doc, "wifi").saved);
            await e.DeliverOne(doc.Id);
            var h = e.History.Get(doc.Id)!;
            // The history message is the assertion text, so a failed delivery shows its reason.
            Assert.True(h.State == "delivered", h.Message);
            // Exactly one file matches each pattern. Invoice and inventory names differ, so the
            // second delivery does not match the first file.
            var path = Assert.Single(Directory.GetFiles(output, file));
            Assert.Contains(text, File.ReadAllText(path));
            // O XML declara a codificação em que foi gravado: um leitor de XML aceita-o.
            if (format == "XML") new System.Xml.XmlDocument().Load(path);
        }
        // A primeira linha da pré-visualização é o nome que a entrega usa (mesma extensão).
        Assert.EndsWith(Path.GetExtension(docFile), preview.Split(Environment.NewLine)[0]);
    }

    [Fact]
    public async Task Fixed_width_places_fields_appends_and_reports_what_does_not_fit()
    {
        // Uses the phccs profile with its classic fixed-width layout, set to append to one file.
        var c = Ctx("phccs", ("export_dir", dir), ("phc_layout", PhcCsProfile.ClassicFENVETO), ("phc_existing", "Acrescentar ao ficheiro"));
        var p = (PhcCsProfile)c.Profile;
        var d = Doc("inventario", "INV-1");
        d.Lines.Add(new Dc2Line { Code = "NEG", Qty = -1.5 });
        // The extra NEG line has quantity -1.5 and no price. It renders as "-000000015", with the
        // sign in the first column of the field, and its EPV is all zeros.
        await p.DeliverAsync(d, c);
        // Appending a second document adds its single line after the two of INV-1, which makes
        // three lines in phcdata.txt.
        await p.DeliverAsync(Doc("inventario", "INV-2"), c);
        // REF 1/15 · Armazém 16/3 · Qtt 19/10 com 1 decimal · EPV 29/10 com 2 decimais, sem ponto decimal.
        Assert.Equal("ABC1           A1 00000000250000000349\r\nNEG            A1 -0000000150000000000\r\nABC1           A1 00000000250000000349\r\n",
            File.ReadAllText(Path.Combine(dir, "phcdata.txt")));

        // A 22-character code does not fit the 15 columns of REF, so delivery throws a
        // FriendlyException that names REF.
        d.Lines[0].Code = "CODIGO-DEMASIADO-LONGO";
        Assert.Contains("REF", (await Assert.ThrowsAsync<FriendlyException>(() => p.DeliverAsync(d, c))).Message);
        c.Config.Settings["phc_truncate"] = "1";
        // With phc_truncate set to "1" the code is cut to its first 15 characters,
        // "CODIGO-DEMASIAD", and the warehouse "A1 " follows straight after.
        Assert.StartsWith("CODIGO-DEMASIADA1 ", p.Render(d, c));

        // Moving Qtt to start at column 10 with width 10 makes it cover columns 10 to 19, which
        // clash with REF at 1 to 15.
        c.Config.Settings["phc_positions"] = "Qtt=10,10";
        var t = await p.TestAsync(c);
        Assert.Contains(t.Steps, s => !s.Ok && s.Text.Contains("sobrepõem-se"));
        // The test reports a failing step about the overlap, and its fix text asks for the
        // positions to be corrected.
        Assert.StartsWith("Corrija as posições", t.Fix);

        // Sage Retail com «Um ficheiro por documento»: o mesmo layout, com nome por documento e a extensão .txt do perfil.
        var sr = Ctx("sageretail", ("export_dir", dir), ("sr_existing", SageRetailProfile.PerDocument));
        // PerDocument gives each document its own file, named from the type, the number and a
        // date-and-time stamp, with the profile's .txt extension.
        var path = (await sr.Profile.DeliverAsync(Doc("inventario", "INV-3"), sr)).FilePath!;
        Assert.Matches(@"DC2_inventario_INV-3_\d{8}_\d{6}\.txt$", path);
        Assert.Equal("5601234567890       A1 00000002.500\r\n", File.ReadAllText(path));
    }

    [Fact]
    public async Task Decimals_delimiter_and_encoding_follow_the_settings()
    {
        var c = Ctx("sage50", ("export_dir", dir));
        var d = Doc("fatura", "FT-9");
        // The code has accented characters, to check the encoding. The quantity has four decimals,
        // to check the rounding.
        d.Lines[0].Code = "AÇÚCAR";
        d.Lines[0].Qty = 1234.5678;
        // With the default settings, 1234.5678 is written as 1234,568: a comma as decimal mark,
        // rounded to 3 places, with no thousands separator.
        var r = await c.Profile.DeliverAsync(d, c);
        // Por omissão no Sage: Windows-1252 (Ç = 0xC7), vírgula decimal, até 3 casas, sem separador de milhares.
        Assert.Equal(Csv.Latin1Or1252().GetBytes("AÇÚCAR;1234,568;3,49;;A1;L1;UN\r\n"), File.ReadAllBytes(r.FilePath!));

        // Changing the settings on the same context takes effect on the next delivery. The output
        // is expected as UTF-8, with a point as decimal mark and TAB as delimiter.
        c.Config.Settings["encoding"] = "UTF-8";
        c.Config.Settings["decimal"] = ".";
        c.Config.Settings["delimiter"] = "TAB";
        r = await c.Profile.DeliverAsync(d, c);
        Assert.Equal(Encoding.UTF8.GetBytes("AÇÚCAR\t1234.568\t3.49\t\tA1\tL1\tUN\r\n"), File.ReadAllBytes(r.FilePath!));   // sem BOM
    }

    [Fact]
    public void Mapping_overrides_of_the_advanced_page_shape_the_files()
    {
        var prim = Ctx("primavera");
        // The override gives the invoice columns Cod (EAN), Qtd (quantity with format "0.00") and
        // Fixo (the constant X). The header comes from these names.
        prim.Config.MappingOverrides["primavera:fatura"] = [new("Cod", "ean"), new("Qtd", "qty", "0.00"), new("Fixo", "const:X")];
        prim.Config.MappingOverrides["primavera:inventario"] = [];   // lista vazia = mapeamento do perfil
        // The "0.00" format turns 2.5 into 2,50, which still uses the decimal comma.
        Assert.Equal("Cod;Qtd;Fixo\r\n5601234567890;2,50;X\r\n", ((FileProfile)prim.Profile).Render(Doc("fatura", "FT-1"), prim));
        Assert.StartsWith("Artigo;Armazem;", ((FileProfile)prim.Profile).Render(Doc("inventario", "INV-1"), prim));

        var phc = Ctx("phccs", ("phc_layout", PhcCsProfile.ClassicFENVETO));
        phc.Config.MappingOverrides["phccs:fatura"] = [new("REF", "ean")];
        // Only REF is mapped to the EAN. The 13 digits are padded to 15 columns, and the other
        // fields keep their positions in the layout.
        Assert.Equal("5601234567890  A1 00000000250000000349\r\n", ((FileProfile)phc.Profile).Render(Doc("fatura", "FT-1"), phc));

        var xd = Ctx("xdpos");
        xd.Config.MappingOverrides["xdpos:fatura"] = [new("Ref", "ean"), new("Qtd", "qty")];
        // The override list is the whole line, so only EAN and quantity are written, with no
        // header.
        Assert.Equal("5601234567890;2,5\r\n", ((FileProfile)xd.Profile).Render(Doc("fatura", "FT-1"), xd));
    }

    [Fact]
    public async Task Articles_orders_and_customers_come_from_the_files_in_the_settings()
    {
        var art = Path.Combine(dir, "artigos.csv");
        // The articles file is written in Windows-1252 with a header row. Its price 1,25 uses a
        // decimal comma.
        File.WriteAllBytes(art, Csv.Latin1Or1252().GetBytes("Referência;Designação;PVP;Existências\r\nABC1;Açúcar 1 kg;1,25;7\r\n"));
        var orders = Directory.CreateDirectory(Path.Combine(dir, "encomendas")).FullName;
        // The orders folder holds one CSV with LF line endings. Its first column is the order
        // reference, and the quantity 4,5 must read as 4.5.
        File.WriteAllText(Path.Combine(orders, "E1.csv"), "ref;nome;nif;codigo;ean;descricao;qtd;preco\nENC-7;Fornecedor X;501442600;ABC1;560;Açúcar;4,5;1,2\n");
        var customers = Path.Combine(dir, "clientes.csv");
        File.WriteAllText(customers, "Código;Nome;NIF\nC1;Cliente Um;501442600\n");
        using var e = Engine("eticadata", ("articles_file", art), ("orders_purchase_dir", orders), ("customers_file", customers));

        var a = Assert.Single(await e.Profile!.ArticlesAsync(e.Context()));
        // The article row reads back with its accented description intact, a price of 1.25 and a
        // stock of 7.
        Assert.Equal(("ABC1", "Açúcar 1 kg", 1.25, (double?)7), (a.Code, a.Description, a.Price, a.Stock));
        var o = Assert.Single(await e.Profile.OrdersAsync("purchase", e.Context()));
        Assert.Equal(("ENC-7", "Fornecedor X", "ABC1", 4.5), (o.Reference, o.PartnerName, o.Lines[0].Code, o.Lines[0].Qty));
        // Only a purchase orders folder is set, so asking for sale orders gives an empty list.
        Assert.Empty(await e.Profile.OrdersAsync("sale", e.Context()));
        Assert.Equal("Cliente Um", Assert.Single((await e.Profile.CustomersAsync(e.Context())).Items).Name);
    }

    [Fact]
    public async Task Xd_logical_profile_chooses_folder_warehouse_and_name()
    {
        var shop = Path.Combine(dir, "loja2");
        // JsonSerializer.Serialize turns the folder path into a quoted JSON string, with any
        // backslashes escaped. The logical profile L2 applies to invoices from warehouse A1.
        var json = "[{\"id\":\"L2\",\"armazemDc2\":\"A1\",\"tipoDocumento\":\"fatura\",\"armazem\":\"02\",\"pasta\":"
            + System.Text.Json.JsonSerializer.Serialize(shop) + "}]";
        var c = Ctx("xdpos", ("export_dir", dir), ("xd_profiles_json", json));
        var r = await c.Profile.DeliverAsync(Doc("fatura", "FT-1"), c);
        Assert.Equal(shop, Path.GetDirectoryName(r.FilePath));
        Assert.StartsWith("DC2_XD_L2_fatura_FT-1_", r.ErpNumber);
        // The matching profile sends the file to its own folder, puts L2 in the name, and writes
        // its warehouse "02" in place of A1.
        Assert.Equal("ABC1;2,5;3,49;02;UN\r\n", File.ReadAllText(r.FilePath!));
        // Outro tipo não coincide com o perfil: vai para a pasta geral.
        Assert.Equal(dir, Path.GetDirectoryName((await c.Profile.DeliverAsync(Doc("inventario", "INV-1"), c)).FilePath));
    }

    [Fact]
    public async Task As400_odbc_mode_is_refused_outside_windows()
    {
        // On Windows the test returns at once, because the checks only hold elsewhere.
        if (OperatingSystem.IsWindows()) return;
        using var e = Engine("as400", ("mode", "ODBC"), ("dsn", "IBMI"));
        var t = await e.TestAsync();
        Assert.Contains(t.Steps, s => !s.Ok && s.Text == "ODBC só disponível no Windows");
        // The test still returns the INSERT statement as its preview, with one ? for each of the
        // ten columns.
        Assert.Equal("INSERT INTO DC2LIB.DC2MOV (DCTIPO, DCNUM, DCDATA, DCARM, DCART, DCEAN, DCLOTE, DCLOC, DCQTD, DCENT) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", t.Preview);
        var d = Doc("fatura", "FT-1");
        e.Receive(d, "wifi");
        await e.DeliverOne(d.Id);
        var h = e.History.Get(d.Id)!;
        // Delivery ends in error with the same ODBC message, with a full stop added.
        Assert.Equal(("error", "ODBC só disponível no Windows."), (h.State, h.Message));
    }
}
