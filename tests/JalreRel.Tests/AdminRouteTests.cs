/*
 * The admin routes the window uses, against the running service.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using JalreRel.Core;

namespace JalreRel.Tests;

public class AdminRouteTests
{
    [Fact]
    public async Task Config_post_keeps_terminals_and_origin()
    {
        await using var s = await TestService.StartAsync();
        await s.PairAsync();
        var cfg = await s.Http.GetFromJsonAsync<JsonObject>(s.Base + "/admin/config");
        Assert.Equal("nova", cfg!["configOrigin"]!.ToString());
        cfg["terminals"] = new JsonArray();
        cfg["configOrigin"] = null;
        cfg["profileId"] = "generico";
        (await s.Http.PostAsJsonAsync(s.Base + "/admin/config", cfg)).EnsureSuccessStatusCode();
        var again = ConnectorConfig.Load(Path.Combine(s.DataDir, "config.json"));
        Assert.Equal(("generico", 1, "nova"), (again.ProfileId, again.Terminals.Count, again.ConfigOrigin));
        // Revogar tira o terminal; o token deixa de servir.
        var id = again.Terminals[0].DeviceId;
        await s.Http.PostAsync(s.Base + $"/admin/terminals/{id}/revoke", null);
        Assert.Empty(s.Engine.Config.Terminals);
    }

    [Fact]
    public async Task Contact_is_validated_and_saved()
    {
        await using var s = await TestService.StartAsync();
        var bad = await s.Http.PostAsJsonAsync(s.Base + "/admin/contact", new { name = "Ana", email = "ana@" });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Equal("O email de contacto não é válido.", (await bad.Content.ReadFromJsonAsync<JsonObject>())!["message"]!.ToString());
        // Um relatório recusado pelo contacto não fica em fila.
        var report = await s.Http.PostAsJsonAsync(s.Base + "/admin/report", new { message = "Teste", contact = "ana@@exemplo" });
        Assert.Equal(HttpStatusCode.BadRequest, report.StatusCode);
        Assert.Equal(0, (await s.Http.GetFromJsonAsync<JsonObject>(s.Base + "/admin/status"))!["reportsQueued"]!.GetValue<int>());
        await s.Http.PostAsJsonAsync(s.Base + "/admin/contact", new { name = "  Ana   Silva ", email = "ana@loja.pt", installedBy = "outro" });
        var c = await s.Http.GetFromJsonAsync<JsonObject>(s.Base + "/admin/contact");
        Assert.Equal(("Ana Silva", "ana@loja.pt", ""), (c!["name"]!.ToString(), c["email"]!.ToString(), c["installedBy"]!.ToString()));
        var status = await s.Http.GetFromJsonAsync<JsonObject>(s.Base + "/admin/status");
        Assert.False(status!["contactMissing"]!.GetValue<bool>());
    }

    [Fact]
    public async Task Secrets_preview_test_diag_and_log_answer()
    {
        await using var s = await TestService.StartAsync(c => c.ProfileId = "generico");
        await s.Http.PostAsJsonAsync(s.Base + "/admin/secret", new { key = "generico.x", value = "v" });
        Assert.True((await s.Http.GetFromJsonAsync<JsonObject>(s.Base + "/admin/secret-set?key=generico.x"))!["set"]!.GetValue<bool>());
        var oldCode = s.Engine.Pairing.CurrentCode;
        var st = await (await s.Http.PostAsync(s.Base + "/admin/newcode", null)).Content.ReadFromJsonAsync<JsonObject>();
        Assert.NotEqual(oldCode, st!["code"]!.ToString());
        var preview = await s.Http.GetStringAsync(s.Base + "/admin/preview?type=inventario");
        Assert.StartsWith("DC2_inventario_", preview);
        var test = await (await s.Http.PostAsync(s.Base + "/admin/test", null)).Content.ReadFromJsonAsync<JsonObject>();
        Assert.True(test!["ok"]!.GetValue<bool>());
        var diag = await s.Http.GetFromJsonAsync<JsonArray>(s.Base + "/admin/diag");
        Assert.Contains(diag!, d => d!["title"]!.ToString() == "Envios" && d["ok"]!.GetValue<bool>());
        var log = await s.Http.GetFromJsonAsync<JsonArray>(s.Base + "/admin/log");
        Assert.Contains(log!, l => l!.ToString().Contains("iniciado"));
    }
}
