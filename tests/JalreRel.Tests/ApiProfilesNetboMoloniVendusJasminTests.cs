/*
 * Perfis de API NET-BO, Moloni, Vendus e Jasmin contra os stand-ins (stubs/), pelo motor como o
 * serviço os junta: por perfil, o catálogo sincronizado e um documento entregue (o stand-in guarda-o
 * com as linhas e o histórico fica com o número que ele deu); e os caminhos de erro de que as
 * entregas dependem, uma vez só: credenciais recusadas, 429 com nova tentativa e documento recusado.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using JalreRel.Core;
using JalreRel.Core.Profiles;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace JalreRel.Tests;

public sealed class ApiProfilesNetboMoloniVendusJasminTests : IAsyncLifetime
{
    static readonly int Port = FreePort();
    static readonly string Base = $"https://127.0.0.1:{Port}";

    // Os perfis de ProfileCatalog leem os endereços ao serem criados: apontam-se ao stand-in antes
    // de qualquer teste.
    [ModuleInitializer]
    internal static void PointAtStandIns()
    {
        Environment.SetEnvironmentVariable("DC2C_NETBO_BASE", Base + "/netbo");
        Environment.SetEnvironmentVariable("DC2C_MOLONI_BASE", Base + "/moloni/v1");
        Environment.SetEnvironmentVariable("DC2C_VENDUS_BASE", Base + "/vendus/ws/v1.1");
        Environment.SetEnvironmentVariable("DC2C_JASMIN_IDENTITY_BASE", Base + "/jasmin/identity");
        Environment.SetEnvironmentVariable("DC2C_JASMIN_API_BASE", Base + "/jasmin/api");
    }

    readonly string dir = Path.Combine(Path.GetTempPath(), "jr-api-" + Guid.NewGuid().ToString("N"));
    WebApplication host = null!;
    HttpClient http = null!;

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("DC2C_DATA", dir);
        Api.ResetTestHooks();
        CatalogService.ResetForTests();
        host = Stubs.Host.Build(Port, Path.Combine(dir, "stubs"));
        await host.StartAsync();
        // Só o teste confia no certificado do stand-in (o produto usa SSL_CERT_FILE).
        var cert = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(dir, "stubs", "stubs-cert.pem")));
        http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, c, _, _) => c?.Thumbprint == cert.Thumbprint });
    }

    public async Task DisposeAsync()
    {
        Api.ResetTestHooks();
        http.Dispose();
        await host.StopAsync();
        await host.DisposeAsync();
        Environment.SetEnvironmentVariable("DC2C_DATA", null);
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    [Fact]
    public async Task Netbo_sincroniza_catalogo_e_cria_guia_em_rascunho()
    {
        using var e = Engine("netbo", new() { ["db"] = "demo", ["user"] = "admin", ["password"] = "admin" });
        var snap = await CatalogService.RefreshAsync(e, force: true);
        Assert.Contains(snap.Customers, c => c.Code == "CF" && c.IsFinalConsumer);
        Assert.Equal(30, snap.Articles.Single(a => a.Code == "LUS15P6").Stock);
        Assert.False(snap.Warehouses.Single(w => w.Code == "5").CanSell);
        Assert.Equal("CMP1L", snap.SaleOrders.Single().Lines.Single().Code);

        var d = Samples.Of("guia");
        d.Partner.Code = "C001";
        var h = await Deliver(e, d);
        Assert.Equal(("delivered", "GT rascunho n.º 1 (#2)"), (h.State, h.ErpNumber));
        var gt = (await State("netbo"))["movements"]!.AsArray().Single(m => m!["type"]!.ToString() == "transport_documents")!;
        Assert.Equal(["LUS15P6", "CMP1L", "GAL750"], gt["lines"]!.AsArray().Select(l => l!["fo_id"]!.ToString()));

        // Nesta empresa o tipo 48 não é de receção: a receção usa o tipo de receção que existe.
        await Seed("netbo", """{"document_types":[{"id":48,"fo_id":"NC","abbrev":"NC","name":"Nota de crédito","sale_type":1,"deleted":0},{"id":60,"fo_id":"FTC","abbrev":"FT","name":"Fatura de fornecedor","reception_type":1,"deleted":0}]}""");
        var rec = Samples.Of("rececao");
        (rec.Id, rec.Partner) = ("REC-1", new PartnerInfo { Code = "F001" });
        Assert.Equal("delivered", (await Deliver(e, rec)).State);
        var re = (await State("netbo"))["movements"]!.AsArray().Single(m => m!["type"]!.ToString() == "receptions")!;
        Assert.Equal(60, (int)re["document_type_id"]!);
    }

    [Fact]
    public async Task Moloni_sincroniza_catalogo_e_cria_fatura_em_rascunho()
    {
        using var e = Engine("moloni", new() { ["client_id"] = "dc2", ["client_secret"] = "segredo", ["username"] = "demo@exemplo.pt", ["password"] = "demo" });
        var snap = await CatalogService.RefreshAsync(e, force: true);
        Assert.Equal(["CF", "C001"], snap.Customers.Select(c => c.Code));
        Assert.Equal(12, snap.Articles.Single(a => a.Code == "GAL750").Stock);
        Assert.Equal("A1", snap.Warehouses.Single().Code);
        Assert.Equal("EC A/1", snap.SaleOrders.Single().Reference);

        var h = await Deliver(e, Samples.Of("fatura"));
        Assert.Equal(("delivered", "Fatura rascunho #2"), (h.State, h.ErpNumber));
        var doc = (await State("moloni"))["documents"]!.AsArray().Single()!;
        Assert.Equal(("202", "0"), (doc["customer_id"]!.ToString(), doc["status"]!.ToString()));
        Assert.Equal([24.0, 48, 14], doc["products"]!.AsArray().Select(p => (double)p!["qty"]!));

        // O mesmo artigo em dois lotes: o stock fica na soma das contagens (20 + 6).
        var inv = Samples.Inventory();
        inv.Id = "INV-1";
        inv.Lines = [inv.Lines[0], new Dc2Line { Code = "LUS15P6", Qty = 6, Lot = "L2612-01" }];
        inv.Lines[0].Qty = 20;
        Assert.Equal("delivered", (await Deliver(e, inv)).State);
        Assert.Equal(26, (double)(await State("moloni"))["products"]!.AsArray().Single(p => p!["reference"]!.ToString() == "LUS15P6")!["stock"]!);
    }

    [Fact]
    public async Task Vendus_sincroniza_catalogo_e_emite_fatura()
    {
        using var e = Engine("vendus", new() { ["api_key"] = "chave-demo" });
        var snap = await CatalogService.RefreshAsync(e, force: true);
        Assert.Contains(snap.Customers, c => c.Nif == "501442600");
        Assert.Equal(48, snap.Articles.Single(a => a.Code == "CMP1L").Stock);
        Assert.Equal("1", snap.Warehouses.Single().Code);
        Assert.Equal("EC 2026/1", snap.SaleOrders.Single().Reference);

        var h = await Deliver(e, Samples.Of("fatura"));
        Assert.Equal(("delivered", $"FT {DateTime.Now.Year}/1"), (h.State, h.ErpNumber));
        var st = await State("vendus");
        var ft = st["documents"]!.AsArray().Single(x => x!["type"]!.ToString() == "FT")!;
        Assert.Equal(["LUS15P6", "CMP1L", "GAL750"], ft["items"]!.AsArray().Select(i => i!["reference"]!.ToString()));
        Assert.Equal(0, (double)st["products"]![1]!["stock"]!);

        // Uma caixa que não é número é um passo falhado do teste, e não uma exceção.
        e.Config.Settings["register_id"] = "caixa 1";
        Assert.Contains((await e.TestAsync()).Steps, s => !s.Ok && s.Text == "A caixa (register_id) do Vendus tem de ser um número.");
    }

    [Fact]
    public async Task Jasmin_sincroniza_catalogo_e_cria_fatura()
    {
        using var e = Engine("jasmin", JasminSettings);
        var snap = await CatalogService.RefreshAsync(e, force: true);
        Assert.Contains(snap.Customers, c => c.Code == "0001" && c.IsFinalConsumer);
        Assert.Equal("F0001", snap.Suppliers.Single().Code);
        Assert.Equal(["01", "02"], snap.Warehouses.Select(w => w.Code));

        var d = Samples.Of("fatura");
        d.Partner.Code = "C0001";
        var h = await Deliver(e, d);
        Assert.Equal(("delivered", "FA.2026.1"), (h.State, h.ErpNumber));
        var fa = (await State("jasmin"))["invoices"]!.AsArray().Single()!;
        Assert.Equal([24.0, 48, 14], fa["documentLines"]!.AsArray().Select(l => (double)l!["quantity"]!));
    }

    [Fact]
    public async Task Credenciais_recusadas_dao_erro_sem_nova_tentativa()
    {
        using var e = Engine("moloni", new() { ["client_id"] = "dc2", ["client_secret"] = "outro", ["username"] = "demo@exemplo.pt", ["password"] = "demo" });
        var h = await Deliver(e, Samples.Of("fatura"));
        Assert.Equal(("error", 1, "O Moloni recusou os dados de acesso."), (h.State, h.Attempts, h.Message));
    }

    [Fact]
    public async Task Limite_de_pedidos_fica_em_fila_e_segue_depois()
    {
        await Seed("jasmin", """{"rateLimit":{"max":1,"seconds":600}}""");
        var waits = new List<TimeSpan>();
        Api.Sleep = (t, _) => { waits.Add(t); return Task.CompletedTask; };
        using var e = Engine("jasmin", JasminSettings);
        var d = Samples.Of("fatura");
        d.Partner.Code = "C0001";

        // O token passa, a fatura recebe 429: três esperas crescentes e o documento volta à fila.
        var h = await Deliver(e, d);
        Assert.Equal([5.0, 10, 20], waits.Select(w => w.TotalSeconds));
        Assert.Equal(("queued", 1), (h.State, h.Attempts));
        Assert.StartsWith(DeliveryRetry.RateLimitMessage("Jasmin"), h.Message);

        await Seed("jasmin", """{"rateLimit":{}}""");
        await e.DeliverOne(d.Id);
        Assert.Equal(("delivered", "FA.2026.1"), (e.History.Get(d.Id)!.State, e.History.Get(d.Id)!.ErpNumber));
    }

    [Fact]
    public async Task Documento_recusado_fica_em_erro_com_a_mensagem_do_programa()
    {
        using var e = Engine("vendus", new() { ["api_key"] = "chave-demo" });
        var d = Samples.Of("fatura");
        d.Lines[1].Code = "NAOEXISTE";
        var h = await Deliver(e, d);
        Assert.Equal(("error", "Artigo com a referência NAOEXISTE não existe no Vendus."), (h.State, h.Message));
        Assert.DoesNotContain((await State("vendus"))["documents"]!.AsArray(), x => x!["type"]!.ToString() == "FT");
    }

    static Dictionary<string, string> JasminSettings => new() { ["tenant"] = "demo", ["org"] = "demo-org", ["client_id"] = "dc2-app", ["client_secret"] = "segredo" };

    /// <summary>Motor com o perfil escolhido e as definições preenchidas (as secretas no cofre).</summary>
    ConnectorEngine Engine(string profileId, Dictionary<string, string> values)
    {
        var secrets = new MemorySecretStore();
        var e = new ConnectorEngine(secrets, Path.Combine(dir, "config.json"), http);
        e.Config.ProfileId = profileId;
        var defs = ProfileCatalog.Get(profileId)!.Settings;
        foreach (var (k, v) in values)
            if (defs.Single(s => s.Key == k).Kind == SettingKind.Secret) secrets.Set(profileId + "." + k, v);
            else e.Config.Settings[k] = v;
        return e;
    }

    static async Task<Delivery> Deliver(ConnectorEngine e, Dc2Document d)
    {
        e.Receive(d, "wifi");
        await e.DeliverOne(d.Id);
        return e.History.Get(d.Id)!;
    }

    async Task<JsonObject> State(string name) => JsonNode.Parse(await http.GetStringAsync($"{Base}/{name}/_state"))!.AsObject();

    async Task Seed(string name, string json) =>
        (await http.PostAsync($"{Base}/{name}/_seed", new StringContent(json, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

    static int FreePort()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }
}
