/*
 * The service as the program starts it: terminal pairing, ping, documents and the admin guard.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using JalreRel.Core;

namespace JalreRel.Tests;

public class ServiceApiTests
{
    [Fact]
    public async Task Pair_with_status_code_then_ping_with_token()
    {
        await using var s = await TestService.StartAsync();
        var status = await s.Http.GetFromJsonAsync<JsonObject>(s.Base + "/admin/status");
        // The status route reports the engine's Version, and it shows a trial licence on a fresh
        // data folder.
        Assert.Equal(ConnectorEngine.Version, status!["version"]!.ToString());
        Assert.True(status["licence"]!["trial"]!.GetValue<bool>());
        var pda = await s.PairAsync();
        var ping = await pda.GetFromJsonAsync<JsonObject>("/api/v1/ping");
        // The paired client reaches ping with its token, and the reply carries the configured PC
        // name. Exactly one terminal is registered.
        Assert.Equal(s.Engine.Config.PcName, ping!["pcName"]!.ToString());
        Assert.Single(s.Engine.Config.Terminals);
        // Sem token o terminal não passa.
        Assert.Equal(HttpStatusCode.Unauthorized, (await s.Http.GetAsync(s.Base + "/api/v1/ping")).StatusCode);
    }

    [Fact]
    public async Task Wrong_codes_give_410_then_429_with_retry_after()
    {
        await using var s = await TestService.StartAsync();
        // Five wrong codes each get 410 Gone.
        for (int i = 0; i < 5; i++)
        {
            var r = await s.Http.PostAsJsonAsync(s.Base + "/api/v1/pair", new { code = "00000" + i, deviceId = "x" });
            Assert.Equal(HttpStatusCode.Gone, r.StatusCode);
        }
        // After those five failures even the current, valid code is refused with 429 and a
        // positive Retry-After, and no terminal is added.
        var locked = await s.Http.PostAsJsonAsync(s.Base + "/api/v1/pair", new { code = s.Engine.Pairing.CurrentCode, deviceId = "x" });
        Assert.Equal((HttpStatusCode)429, locked.StatusCode);
        Assert.True(int.Parse(locked.Headers.GetValues("Retry-After").First()) > 0);
        Assert.Empty(s.Engine.Config.Terminals);
    }

    [Fact]
    public async Task Admin_routes_refuse_a_call_without_the_token()
    {
        await using var s = await TestService.StartAsync();
        // This client accepts any server certificate and sends no credentials, so the only thing
        // missing is the admin token, and the answer is 403.
        using var anon = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        Assert.Equal(HttpStatusCode.Forbidden, (await anon.GetAsync(s.Base + "/admin/status")).StatusCode);
    }

    [Fact]
    public async Task Document_is_received_once_and_its_state_read_back()
    {
        await using var s = await TestService.StartAsync();
        var pda = await s.PairAsync();
        var doc = new { id = "d-1", type = "rececao", number = "GR-1", lines = new[] { new { code = "A1", qty = 2 } } };
        // The first post of id d-1 is accepted with 202. Posting the same id again returns 200
        // instead of storing it a second time.
        Assert.Equal(HttpStatusCode.Accepted, (await pda.PostAsJsonAsync("/api/v1/documents", doc)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await pda.PostAsJsonAsync("/api/v1/documents", doc)).StatusCode);
        // Sem programa escolhido o documento fica à espera, sem gastar tentativas.
        await TestService.Until(() => s.Engine.History.Get("d-1")?.State == "error");
        var st = await pda.GetFromJsonAsync<JsonObject>("/api/v1/documents/d-1");
        Assert.Contains("escolha o programa", st!["message"]!.ToString());
        // With no profile chosen the document turns to error, but its attempt count stays at 0.
        Assert.Equal(0, s.Engine.History.Get("d-1")!.Attempts);
        // A body that is not valid JSON is refused with 400.
        var bad = await pda.PostAsync("/api/v1/documents", new StringContent("{nope", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }
}
