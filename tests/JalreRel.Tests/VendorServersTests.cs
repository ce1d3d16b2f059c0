/*
 * The vendor's four servers (licence, reports, payment, updates) against the stand-ins in stubs/,
 * through the connector's own classes and the settings a run uses: DC2C_LICENCE_BASE,
 * DC2C_PAY_BASE's base and DC2C_UPDATE_BASE. The stand-ins serve HTTPS with their own certificate:
 * a run of the product trusts it through SSL_CERT_FILE; here only the test's client trusts it (by
 * thumbprint), and the product's code is handed that client.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using JalreRel.Core;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace JalreRel.Tests;

public sealed class VendorServersTests : IDisposable
{
    readonly string data = Path.Combine(Path.GetTempPath(), "jalrerel-vendor-" + Guid.NewGuid().ToString("N")[..8]);
    string stubsData => Path.Combine(data, "stubs");
    readonly int port = FreePort();
    readonly Dictionary<string, string?> saved = new();
    WebApplication? stubs;

    public VendorServersTests()
    {
        Directory.CreateDirectory(data);
        Set("DC2C_DATA", data);
        Set("DC2C_LICENCE_BASE", $"https://127.0.0.1:{port}/licencas/api/");
        Set("DC2C_UPDATE_BASE", $"https://127.0.0.1:{port}/norvale/apk/");
    }

    string PayBase => $"https://127.0.0.1:{port}/licencas/api/licence/payments/";

    void Set(string k, string v)
    {
        if (!saved.ContainsKey(k)) saved[k] = Environment.GetEnvironmentVariable(k);
        Environment.SetEnvironmentVariable(k, v);
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    async Task StartStubs()
    {
        stubs = Stubs.Host.Build(port, stubsData);
        await stubs.StartAsync();
    }

    /// <summary>A client that trusts the stand-ins' certificate only (the same one across restarts).</summary>
    HttpClient Http()
    {
        var cert = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(stubsData, "stubs-cert.pem")));
        return new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, c, _, _) => c?.Thumbprint == cert.Thumbprint });
    }

    async Task StopStubs()
    {
        if (stubs == null) return;
        await stubs.StopAsync();
        await stubs.DisposeAsync();
        stubs = null;
    }

    public void Dispose()
    {
        StopStubs().GetAwaiter().GetResult();
        foreach (var (k, v) in saved) Environment.SetEnvironmentVariable(k, v);
        try { Directory.Delete(data, true); } catch { }
        AppUpdateCache.LoadFromDisk(); // the process-wide cache follows DC2C_DATA again
    }

    [Fact]
    public async Task Licence_stand_in_refuses_and_the_computed_trial_stays()
    {
        await StartStubs();
        // Built as the engine builds it when no endpoint is given: the address comes from the setting.
        var lic = new LicenceService(Http());
        var st = await lic.CheckAsync(Brand.Version);
        Assert.Equal("teste", st.State);
        Assert.True(st.Trial);
        Assert.True(st.AllowsUse);
        Assert.Equal(LicenceService.TrialDays, st.TrialDaysLeft);
        // The reply reached the state file: not valid, and a status that is neither suspended nor blocked.
        using (var j = JsonDocument.Parse(File.ReadAllText(Paths.Licence)))
        {
            Assert.False(j.RootElement.GetProperty("LastValid").GetBoolean());
            Assert.Equal("sem_licenca", j.RootElement.GetProperty("ServerStatus").GetString());
        }
        // When the trial has run out the state is blocked, and a blocked state refuses use.
        var later = lic.Evaluate(DateTimeOffset.UtcNow.AddDays(LicenceService.TrialDays + 1).ToUnixTimeMilliseconds());
        Assert.Equal("bloqueada", later.State);
        Assert.False(later.AllowsUse);
        Assert.Contains(lic.MachineId, later.Message);
    }

    [Fact]
    public async Task Report_lands_with_its_attachment_and_is_queued_while_the_stand_in_is_down()
    {
        var shot = Path.Combine(data, "ecra.png");
        var bytes = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
        File.WriteAllBytes(shot, bytes);
        var machine = "PC-0123456789ABCDEF";

        // Up: sent at once, kept by the stand-in with a number.
        await StartStubs();
        var svc = new ReportService(Http());
        var r1 = new ReportRequest { Type = "Erro", Message = "O terminal não envia a contagem.", Attachments = [shot] };
        var res1 = await svc.SendAsync(r1, machine);
        Assert.True(res1.Sent, res1.Message);
        Assert.StartsWith("R-", res1.Number);
        AssertKept(res1.Number, r1.LocalId, bytes);

        // Down: queued locally ("Q-…"), counted, and the mailto fallback is there.
        await StopStubs();
        svc = new ReportService(Http());
        var r2 = new ReportRequest { Type = "Erro", Message = "Sem ligação ao servidor de reports.", Attachments = [shot] };
        var res2 = await svc.SendAsync(r2, machine);
        Assert.False(res2.Sent);
        Assert.Equal("Q-" + r2.LocalId.ToUpperInvariant(), res2.Number);
        Assert.Equal(1, svc.QueuedCount);
        Assert.StartsWith("mailto:", ReportService.MailtoUri(r2));

        // Up again: the next flush sends it and empties the queue.
        await StartStubs();
        svc = new ReportService(Http());
        Assert.Equal(1, await svc.FlushAsync(default, machine));
        Assert.Equal(0, svc.QueuedCount);
        var folder = Directory.GetDirectories(Path.Combine(stubsData, "vendor-reports"))
            .Single(f => JsonDocument.Parse(File.ReadAllText(Path.Combine(f, "report.json")))
                .RootElement.GetProperty("fields").GetProperty("client_ref").GetString() == r2.LocalId);
        AssertKept(Path.GetFileName(folder), r2.LocalId, bytes);
    }

    void AssertKept(string number, string localId, byte[] attachment)
    {
        var dir = Path.Combine(stubsData, "vendor-reports", number);
        using var j = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "report.json")));
        var f = j.RootElement.GetProperty("fields");
        Assert.Equal("jalrerel", f.GetProperty("program").GetString());
        Assert.Equal(localId, f.GetProperty("client_ref").GetString());
        Assert.Equal(Brand.Version, f.GetProperty("app_version").GetString());
        Assert.Equal("image/png", j.RootElement.GetProperty("attachments")[0].GetProperty("contentType").GetString());
        Assert.Equal(attachment, File.ReadAllBytes(Path.Combine(dir, "ecra.png")));
    }

    [Fact]
    public async Task Payment_stand_in_answers_unpaid()
    {
        await StartStubs();
        var pay = new LicencePaymentClient(Http(), "jalrerel", "PC-0123456789ABCDEF", PayBase);

        var o = await pay.OptionsAsync();
        Assert.True(o.Enabled);
        Assert.Equal(["anual", "mensal"], o.Plans.Select(p => p.Id));          // "oferta…" is not for sale
        Assert.Equal(["mbway", "multibanco", "ccard"], o.Methods.Select(m => m.Id)); // allowed ones, in order
        Assert.True(o.Methods.Single(m => m.Id == "mbway").NeedsPhone);
        Assert.Equal("34,50 €", PayText.VatOf(o.Plans[0]));

        var mb = await pay.StartAsync("anual", "multibanco", "123456789", "Loja Teste", "loja@example.com");
        Assert.True(mb.Ok, mb.Message);
        Assert.Equal("pending", mb.Status);
        Assert.Equal("184.50", mb.Amount);
        Assert.Equal("11249", mb.Entity);
        Assert.Matches("^[0-9]{9}$", mb.Reference);
        Assert.Equal(DateTime.Today.AddDays(3).ToString("yyyy-MM-dd"), mb.MbExpiry);

        var way = await pay.StartAsync("mensal", "mbway", "123456789", "Loja Teste", "loja@example.com", "912345678");
        Assert.True(way.Ok, way.Message);
        Assert.Equal(("pending", "mbway"), (way.Status, way.Method));

        var card = await pay.StartAsync("anual", "ccard", "123456789", "Loja Teste", "loja@example.com");
        Assert.Equal("pending", card.Status);
        Assert.StartsWith($"https://127.0.0.1:{port}/", card.PaymentUrl);
        using (var h = Http())
            Assert.Contains(card.OrderId, await h.GetStringAsync(card.PaymentUrl));

        // The status stays pending, so the order is kept to be restored later.
        var st = await pay.StatusAsync(mb.OrderId);
        Assert.Equal((true, "pending", mb.OrderId, mb.Reference), (st.Ok, st.Status, st.OrderId, st.Reference));
        PendingPaymentStore.Save(st);
        Assert.Equal(mb.OrderId, PendingPaymentStore.Load()?.OrderId);

        var unknown = await pay.StatusAsync("D64000000000000");
        Assert.False(unknown.Ok);
        Assert.NotEqual("", unknown.Message);
    }

    [Fact]
    public async Task Update_stand_in_manifest_is_refused_and_the_apk_is_cached()
    {
        await StartStubs();
        using var http = Http();

        // The connector manifest cannot carry the vendor's signature: no update, and the refusal is recorded.
        Assert.Null(await UpdateChecker.CheckAsync(http, Brand.Version));
        Assert.Contains(Stubs.VendorUpdates.ConnectorVersion, UpdateChecker.LastRejected);

        // The terminal app: manifest and APK (sha256-checked) land in the cache that /api/v1/updates serves.
        await AppUpdateCache.RefreshAsync(http);
        Assert.Equal(Stubs.VendorUpdates.ApkVersionCode, AppUpdateCache.Current?.VersionCode);
        Assert.True(AppUpdateCache.Current!.IsNewerThan(100));
        Assert.NotNull(AppUpdateCache.ApkPath);
        Assert.Equal(AppUpdateCache.Dir, Path.GetDirectoryName(AppUpdateCache.ApkPath));
        Assert.Equal(File.ReadAllBytes(Stubs.VendorUpdates.ApkPath), File.ReadAllBytes(AppUpdateCache.ApkPath!));
        Assert.True(UpdateChecker.VerifySha256(AppUpdateCache.ApkPath!, AppUpdateCache.Current.Sha256));
    }
}
