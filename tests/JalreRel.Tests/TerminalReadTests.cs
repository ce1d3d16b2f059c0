/*
 * What a terminal reads from the PC: articles (searched), orders and the catalog, from the files
 * the generic profile's settings name; update routes when nothing is known.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using JalreRel.Core;

namespace JalreRel.Tests;

public class TerminalReadTests
{
    [Fact]
    public async Task Without_a_profile_articles_answer_503()
    {
        // Each test starts its own service with a fresh data folder and port, so no pairing or
        // profile carries over from another test.
        await using var s = await TestService.StartAsync();
        var pda = await s.PairAsync();
        // With no profile, articles answer 503, the app update route 204 and the APK route 404.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await pda.GetAsync("/api/v1/articles")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await pda.GetAsync("/api/v1/updates/app")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await pda.GetAsync("/api/v1/updates/apk")).StatusCode);
    }

    [Fact]
    public async Task Articles_orders_and_catalog_come_from_the_profile_files()
    {
        // A temporary folder with an 8-character suffix from a new Guid keeps runs from sharing
        // files.
        var dir = Path.Combine(Path.GetTempPath(), "dc2c-files-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(Path.Combine(dir, "compras"));
        // The files are semicolon-separated with decimal commas. A1 and B2 are the two articles
        // the catalog later counts.
        File.WriteAllText(Path.Combine(dir, "artigos.csv"), "Codigo;EAN;Descricao;Preco;Stock\nA1;5601;Parafuso 6mm;0,10;40\nB2;5602;Porca 6mm;0,05;12\n");
        File.WriteAllText(Path.Combine(dir, "clientes.csv"), "Cliente;Nome;NIF\nC1;Loja Central;501442600\n");
        File.WriteAllText(Path.Combine(dir, "compras", "EF-1.csv"), "ref;nome;nif;codigo;ean;descricao;qtd\nEF-1;Fornecedor X;500000000;A1;5601;Parafuso 6mm;10\n");
        await using var s = await TestService.StartAsync(c =>
        {
            c.Settings["articles_file"] = Path.Combine(dir, "artigos.csv");
            c.Settings["orders_purchase_dir"] = Path.Combine(dir, "compras");
            c.Settings["customers_file"] = Path.Combine(dir, "clientes.csv");
        });
        var pda = await s.PairAsync();
        // Com a cache do serviço (10 min), o catálogo sem programa não fica depois de o escolher.
        CatalogService.MinRefreshInterval = TimeSpan.FromMinutes(10);
        // A sync before any profile is chosen reports an empty profileId.
        var none = await (await pda.PostAsync("/api/v1/catalog/sync", null)).Content.ReadFromJsonAsync<JsonObject>();
        Assert.Equal("", none!["profileId"]!.ToString());
        var cfg = await s.Http.GetFromJsonAsync<JsonObject>(s.Base + "/admin/config");
        // The profile is chosen by reading the admin config, changing profileId and posting the
        // whole object back.
        cfg!["profileId"] = "generico";
        (await s.Http.PostAsJsonAsync(s.Base + "/admin/config", cfg)).EnsureSuccessStatusCode();
        // "porca" matches only B2's description, "Porca 6mm".
        var found = await pda.GetFromJsonAsync<JsonObject>("/api/v1/articles?q=porca");
        Assert.Equal("B2", found!["articles"]!.AsArray().Single()!["code"]!.ToString());
        var orders = await pda.GetFromJsonAsync<JsonObject>("/api/v1/orders?kind=purchase");
        // The first order may carry either a number or a reference field, so the test accepts
        // either one.
        Assert.Equal("EF-1", orders!["orders"]![0]!["number"]?.ToString() ?? orders["orders"]![0]!["reference"]!.ToString());
        var sync = await (await pda.PostAsync("/api/v1/catalog/sync", null)).Content.ReadFromJsonAsync<JsonObject>();
        Assert.Equal("generico", sync!["profileId"]!.ToString());
        var cat = await pda.GetFromJsonAsync<JsonObject>("/api/v1/catalog");
        var rev = cat!["revision"]!.ToString();
        Assert.Equal(2, cat["articles"]!.AsArray().Count);
        Assert.Equal(("C1", "Loja Central"), (cat["customers"]![0]!["code"]!.ToString(), cat["customers"]![0]!["name"]!.ToString()));
        // Sending the current revision as since yields unchanged=true. The revision is escaped
        // because it goes into the query string.
        var same = await pda.GetFromJsonAsync<JsonObject>("/api/v1/catalog?since=" + Uri.EscapeDataString(rev));
        Assert.True(same!["unchanged"]!.GetValue<bool>());
        var status = await pda.GetFromJsonAsync<JsonObject>("/api/v1/catalog/status");
        Assert.Equal(rev, status!["revision"]!.ToString());
    }
}
