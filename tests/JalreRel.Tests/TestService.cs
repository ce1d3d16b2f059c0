/*
 * Test helper: a connector service as Program.RunService joins it (ConnectorEngine, EnsureBindPort,
 * ConnectorServer.Build, engine.Start), on a free loopback port with its own DC2C_DATA folder,
 * plus an HTTPS client for the terminal and admin APIs.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using JalreRel.Core;
using Microsoft.AspNetCore.Builder;

namespace JalreRel.Tests;

public sealed class TestService : IAsyncDisposable
{
    public string DataDir { get; }
    public ConnectorEngine Engine { get; }
    public HttpClient Http { get; }
    public string Base { get; }
    private readonly WebApplication app;

    private TestService(string dataDir, ConnectorEngine engine, WebApplication app)
    {
        DataDir = dataDir; Engine = engine; this.app = app;
        Base = $"https://127.0.0.1:{engine.Config.Port}";
        Http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        Http.DefaultRequestHeaders.Add("X-Admin-Token", engine.AdminToken);
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    /// <summary>Novo DC2C_DATA com config.json; configure muda a config antes de o motor arrancar.</summary>
    public static string NewDataDir(Action<ConnectorConfig>? configure = null)
    {
        var dir = Path.Combine(Path.GetTempPath(), "dc2c-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("DC2C_DATA", dir);
        var cfg = ConnectorConfig.Load(Path.Combine(dir, "config.json"));
        cfg.Port = FreePort();
        configure?.Invoke(cfg);
        cfg.Save(Path.Combine(dir, "config.json"));
        return dir;
    }

    public static async Task<TestService> StartAsync(Action<ConnectorConfig>? configure = null, HttpClient? engineHttp = null)
    {
        var dir = NewDataDir(configure);
        CatalogService.ResetForTests(); // o catálogo em memória é do processo, não do motor
        var e = new ConnectorEngine(http: engineHttp);
        e.EnsureBindPort();
        var app = ConnectorServer.Build(e);
        e.Start();
        await app.StartAsync();
        return new TestService(dir, e, app);
    }

    /// <summary>Emparelha um terminal com o código do estado e devolve um cliente com o token.</summary>
    public async Task<HttpClient> PairAsync(string deviceId = "pda1")
    {
        var status = await Http.GetFromJsonAsync<JsonObject>(Base + "/admin/status");
        var r = await Http.PostAsJsonAsync(Base + "/api/v1/pair", new { code = status!["code"]!.ToString(), deviceId, deviceName = "PDA " + deviceId, appVersion = "2.0" });
        r.EnsureSuccessStatusCode();
        var token = (await r.Content.ReadFromJsonAsync<JsonObject>())!["token"]!.ToString();
        var t = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true }) { BaseAddress = new Uri(Base) };
        t.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return t;
    }

    /// <summary>Espera até a condição valer (o trabalhador de entregas corre noutro fio).</summary>
    public static async Task Until(Func<bool> cond, int seconds = 20)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!cond() && DateTime.Now < end) await Task.Delay(100);
        Assert.True(cond(), "condição não chegou a valer");
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
        Engine.Dispose();
        Http.Dispose();
    }
}
