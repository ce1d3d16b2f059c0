/*
 * Documents from a paired terminal to the billing program through the running service: delivery
 * by the generic file profile, inventory sessions, picking, the inbox folder, discard and export.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using JalreRel.Core;

namespace JalreRel.Tests;

public class DocumentFlowTests
{
    /// <summary>
    /// Builds the JSON payload a terminal posts. It has one line for article A1 in warehouse A1,
    /// and expected is fixed at 5.0, so a count differs from what was expected.
    /// </summary>
    static object Doc(string id, string type, string number, double qty, bool? finalized = null, string reference = "") => new
    {
        id, type, number, warehouse = "A1", reference, finalized,
        lines = new[] { new { code = "A1", qty, expected = 5.0 } }
    };

    /// <summary>
    /// The "generico" profile is set first and the caller's tweak runs after it, so a test can
    /// still change any setting, including the profile.
    /// </summary>
    static Task<TestService> Generic(Action<ConnectorConfig>? more = null) =>
        TestService.StartAsync(c => { c.ProfileId = "generico"; more?.Invoke(c); });

    [Fact]
    public async Task Generic_profile_writes_the_delivered_document_in_the_export_folder()
    {
        await using var s = await Generic();
        var pda = await s.PairAsync();
        await pda.PostAsJsonAsync("/api/v1/documents", Doc("g1", "rececao", "GR/9", 3));
        await TestService.Until(() => s.Engine.History.Get("g1")?.State == "delivered");
        // Exactly one file must appear in Saida/generico. Its file name is what the history
        // records as the document's ERP number.
        var file = Directory.GetFiles(Path.Combine(s.DataDir, "Saida", "generico")).Single();
        Assert.Equal(Path.GetFileName(file), s.Engine.History.Get("g1")!.ErpNumber);
        Assert.Contains("GR/9;rececao;", File.ReadAllText(file));
    }

    [Fact]
    public async Task Inventory_contributions_wait_and_the_finalized_count_is_created_once()
    {
        await using var s = await Generic();
        var a = await s.PairAsync("a");
        var b = await s.PairAsync("b");
        // Two terminals each send an unfinalized contribution to the same reference INV-1: 2 units
        // from a and 4 from b.
        await a.PostAsJsonAsync("/api/v1/documents", Doc("c1", "inventario", "INV-1", 2, false, "INV-1"));
        await b.PostAsJsonAsync("/api/v1/documents", Doc("c2", "inventario", "INV-1", 4, false, "INV-1"));
        await TestService.Until(() => s.Engine.History.Get("c2")?.State == "accepted" && s.Engine.History.Get("c1")?.State == "accepted");
        // While no contribution is finalized, nothing is delivered, and the export folder is not
        // even created.
        Assert.False(Directory.Exists(Path.Combine(s.DataDir, "Saida", "generico")));
        // O terminal a finaliza a sua contagem (o mesmo id): entra a soma das duas.
        await a.PostAsJsonAsync("/api/v1/documents", Doc("c1", "inventario", "INV-1", 2, true, "INV-1"));
        await TestService.Until(() => s.Engine.History.Get("c2")?.State == "delivered");
        Assert.Equal(s.Engine.History.Get("c1")!.ErpNumber, s.Engine.History.Get("c2")!.ErpNumber);
        var file = Directory.GetFiles(Path.Combine(s.DataDir, "Saida", "generico")).Single();
        // One file holds the merged count, with quantity 2 + 4 = 6 on article A1. Both documents
        // share its ERP number.
        Assert.Contains(";A1;;;UN;;;;6;", File.ReadAllText(file));
    }

    [Fact]
    public async Task Picking_goes_to_the_picking_folder()
    {
        await using var s = await Generic();
        var pda = await s.PairAsync();
        await pda.PostAsJsonAsync("/api/v1/documents", Doc("p1", "picking", "PK-1", 1));
        await TestService.Until(() => s.Engine.History.Get("p1")?.State == "delivered");
        // Picking documents land in Saida/Picking, not in the profile's own Saida/generico folder.
        Assert.Single(Directory.GetFiles(Path.Combine(s.DataDir, "Saida", "Picking")));
    }

    [Fact]
    public async Task Inbox_files_are_received_or_moved_to_errors()
    {
        // Automatic delivery is off, so the checks below only see documents being received from
        // the inbox.
        await using var s = await Generic(c => c.AutoDeliver = false);
        var cfg = s.Engine.Config;
        Directory.CreateDirectory(cfg.EffectiveInbox);
        foreach (var (name, text) in new[] { ("ok.json", "{\"id\":\"in1\",\"type\":\"rececao\",\"number\":\"X\",\"lines\":[]}"), ("bad.json", "not json") })
        {
            var f = Path.Combine(cfg.EffectiveInbox, name);
            File.WriteAllText(f, text);
            File.SetLastWriteTime(f, DateTime.Now.AddMinutes(-1)); // ficheiros com menos de 2 s ainda se estão a escrever
        }
        cfg.WatchInbox = true; // sem vigia: só a rota conta o que recebe
        var r = await s.Http.PostAsync(s.Base + "/admin/scan-inbox", null);
        // The scan reports n = 1: the valid JSON is received, and the bad file is not counted.
        Assert.Equal(1, (await r.Content.ReadFromJsonAsync<JsonObject>())!["n"]!.GetValue<int>());
        // A received file moves to the Processados subfolder, a file that cannot be parsed moves
        // to Erros, and the history marks the document's source as "pasta".
        Assert.True(File.Exists(Path.Combine(cfg.EffectiveInbox, "Processados", "ok.json")));
        Assert.True(File.Exists(Path.Combine(cfg.EffectiveInbox, "Erros", "bad.json")));
        Assert.Equal("pasta", s.Engine.History.Get("in1")!.Source);
        // Com a vigia ligada, um ficheiro largado na pasta entra sozinho.
        s.Engine.SaveConfig(cfg);
        // The file is written elsewhere, backdated, and then moved in whole, so the watcher only
        // ever sees a complete and old enough file.
        var tmp = Path.GetTempFileName();
        File.WriteAllText(tmp, "{\"id\":\"in2\",\"type\":\"rececao\",\"number\":\"Y\",\"lines\":[]}");
        File.SetLastWriteTime(tmp, DateTime.Now.AddMinutes(-1));
        File.Move(tmp, Path.Combine(cfg.EffectiveInbox, "w.json"));
        await TestService.Until(() => s.Engine.History.Get("in2") != null);
    }

    [Fact]
    public async Task Transient_failures_back_off_then_error_at_attempt_20_and_discard_sticks()
    {
        var blocker = Path.GetTempFileName(); // uma pasta de saída que é um ficheiro: falha passageira
        // export_dir points at an existing file, so writing the export fails on every attempt.
        // With automatic delivery off, the test drives each attempt through DeliverOne.
        await using var s = await Generic(c => { c.Settings["export_dir"] = blocker; c.AutoDeliver = false; });
        var pda = await s.PairAsync();
        await pda.PostAsJsonAsync("/api/v1/documents", Doc("e1", "rececao", "GR-2", 1));
        await s.Engine.DeliverOne("e1");
        var d = s.Engine.History.Get("e1")!;
        // One failed transient attempt leaves the document queued with Attempts = 1, and the
        // message carries the time of the next try.
        Assert.Equal(("queued", 1), (d.State, d.Attempts));
        Assert.Contains("Nova tentativa às", d.Message);
        // Um documento em fila não se pode descartar: 409 com o motivo.
        var refused = await s.Http.PostAsync(s.Base + "/admin/discard/e1", null);
        Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
        // Eighteen counted updates take Attempts from 1 to 19, so the next DeliverOne is attempt
        // 20, which turns the document to error.
        for (int i = 0; i < 18; i++) s.Engine.History.Update("e1", "queued", countAsAttempt: true);
        await s.Engine.DeliverOne("e1");
        Assert.Equal(("error", 20), (s.Engine.History.Get("e1")!.State, s.Engine.History.Get("e1")!.Attempts));
        // Once the document is in error, discarding it through the list form of the route
        // succeeds.
        var ok = await s.Http.PostAsJsonAsync(s.Base + "/admin/discard", new { ids = new[] { "e1" } });
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        // Reenviar não o traz de volta, e o terminal é avisado de que nada entrou.
        var resend = await s.Http.PostAsync(s.Base + "/admin/resend/e1", null);
        // Resending a discarded document reports ok = false.
        Assert.False((await resend.Content.ReadFromJsonAsync<JsonObject>())!["ok"]!.GetValue<bool>());
        var again = await pda.PostAsJsonAsync("/api/v1/documents", Doc("e1", "rececao", "GR-2", 1));
        // A terminal that posts the same id again is told that nothing went in, and the state
        // stays "discarded".
        Assert.Contains("NADA entrou", (await again.Content.ReadFromJsonAsync<JsonObject>())!["message"]!.ToString());
        Assert.Equal("discarded", s.Engine.History.Get("e1")!.State);
    }

    [Fact]
    public async Task Export_gives_csv_txt_and_pdf_with_optional_difference()
    {
        // Sem programa escolhido: a exportação usa o perfil genérico.
        await using var s = await TestService.StartAsync(c => c.AutoDeliver = false);
        var pda = await s.PairAsync();
        await pda.PostAsJsonAsync("/api/v1/documents", Doc("x1", "inventario", "INV-7", 3));
        var csv = await s.Http.GetAsync(s.Base + "/admin/export/x1?format=csv");
        // The download is named type_number.csv, so INV-7 of type inventario becomes
        // inventario_INV-7.csv.
        Assert.Equal("inventario_INV-7.csv", csv.Content.Headers.ContentDisposition!.FileName);
        Assert.Contains("INV-7;inventario;", Encoding.UTF8.GetString(await csv.Content.ReadAsByteArrayAsync()));
        var txt = Encoding.UTF8.GetString(await s.Http.GetByteArrayAsync(s.Base + "/admin/export/x1?format=txt"));
        // The CSV export separates fields with semicolons, and the txt export uses tabs for the
        // same fields.
        Assert.Contains("INV-7\tinventario\t", txt);
        var plain = await s.Http.GetByteArrayAsync(s.Base + "/admin/export/x1?format=pdf&diff=false");
        var diff = await s.Http.GetByteArrayAsync(s.Base + "/admin/export/x1?format=pdf&diff=true");
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(diff, 0, 4));
        // With diff=true the PDF carries the difference between counted (3) and expected (5), so
        // it must be larger than the plain one.
        Assert.True(diff.Length > plain.Length);
    }

    [Fact]
    public async Task Lan_discovery_answers_with_port_and_name()
    {
        await using var s = await Generic();
        // Port 0 takes any free local port. The 3 s receive timeout makes the test fail instead of
        // hanging if no reply comes.
        using var udp = new UdpClient(0);
        udp.Client.ReceiveTimeout = 3000;
        var q = Encoding.ASCII.GetBytes(LanDiscovery.QueryText);
        udp.Send(q, q.Length, "127.0.0.1", LanDiscovery.UdpPort);
        var from = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
        var reply = Encoding.UTF8.GetString(udp.Receive(ref from));
        // The reply must start with the fixed prefix and the configured port, and it must include
        // the configured PC name.
        Assert.StartsWith("DC2C!p=" + s.Engine.Config.Port, reply);
        Assert.Contains("n=" + s.Engine.Config.PcName, reply);
    }
}
