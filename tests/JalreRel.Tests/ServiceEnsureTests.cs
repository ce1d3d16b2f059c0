/*
 * Testes do ajudante do serviço (ServiceEnsure) como o correm o instalador, a janela e a tarefa
 * vigia: o RalnoTor net10.0 já compilado, lançado com cada opção, com os stand-ins do gestor de
 * serviços e do Agendador (stubs/bin/sc.exe, schtasks.exe) no PATH e dados numa pasta temporária.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using JalreRel.Core;
using Xunit;

namespace JalreRel.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so every fact gets its own temporary folder, data
/// folder and port from the constructor. Dispose then stops whatever service the sc stub started
/// and deletes the folder.
/// </summary>
public sealed class ServiceEnsureTests : IDisposable
{
    /// <summary>
    /// The repository root is resolved once for the whole test class by walking up from the test
    /// binary's folder.
    /// </summary>
    static readonly string Repo = FindRepo();
    static readonly string Sc = Path.Combine(Repo, "stubs", "bin", "sc.exe");
    readonly string dir = Directory.CreateTempSubdirectory("dc2-se-").FullName;
    /// <summary>
    /// data is handed to every child process as DC2C_DATA. hosts is handed over as
    /// STUBS_HOSTS_DATA; the tests read the stubs' recorded services and tasks from there, under
    /// hosts/sc/&lt;name&gt; and hosts/schtasks.
    /// </summary>
    readonly string data, hosts;
    readonly int port;

    public ServiceEnsureTests()
    {
        data = Path.Combine(dir, "dados");
        hosts = Path.Combine(dir, "hosts");
        Directory.CreateDirectory(data);
        // Binding to port 0 makes the OS pick a free loopback port. The listener is stopped at
        // once so that the service can bind that port later.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        // The braces are doubled only to escape them in the interpolated string. For example, port
        // 51234 writes {"port": 51234}, the port that AdminStatus later calls.
        File.WriteAllText(Path.Combine(data, "config.json"), $"{{\"port\": {port}}}");
    }

    /// <summary>
    /// The wait loop only runs when sc stop returns 0. It polls the query up to 100 times, 100 ms
    /// apart, which is about 10 s. A service that was never installed, as in the not-installed
    /// test, skips the wait.
    /// </summary>
    public void Dispose()
    {
        // O serviço arrancado pelo stand-in do sc pára como no Windows: sc stop.
        if (Run(Sc, "stop " + ServiceRecovery.ServiceName).Code == 0)
            for (var i = 0; i < 100 && !ServiceQuery.IsStopped(Run(Sc, "query " + ServiceRecovery.ServiceName).Output); i++)
                Thread.Sleep(100);
        // An IOException from files still held open leaves the folder in place instead of failing
        // the test.
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    static string FindRepo()
    {
        // Starts at the test binary's folder and climbs through its parents. If it passes the root
        // without finding stubs/bin/sc.exe, d becomes null and the method throws.
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d != null && !File.Exists(Path.Combine(d.FullName, "stubs", "bin", "sc.exe"))) d = d.Parent;
        return d?.FullName ?? throw new InvalidOperationException("stubs/bin/sc.exe não encontrado");
    }

    (int Code, string Output) Run(string exe, string args, params (string Key, string Value)[] env)
    {
        var si = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        // stubs/bin is put first on PATH, so the helper's calls to sc.exe and schtasks.exe reach
        // the stubs before any real tool.
        si.Environment["PATH"] = Path.Combine(Repo, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        si.Environment["DC2C_DATA"] = data;
        si.Environment["STUBS_HOSTS_DATA"] = hosts;
        // The extra pairs are applied after the defaults, so a test can override any of the
        // variables above.
        foreach (var (k, v) in env) si.Environment[k] = v;
        using var p = Process.Start(si)!;
        // Standard output is read asynchronously while standard error is read to the end. Draining
        // both at once keeps either pipe from filling up and blocking the child.
        var output = p.StandardOutput.ReadToEndAsync();
        var err = p.StandardError.ReadToEnd();
        // The helper gets 180 s. The result joins stdout and then stderr, so a test that expects
        // "" requires both streams to be empty.
        Assert.True(p.WaitForExit(180_000), "o ajudante não terminou");
        return (p.ExitCode, output.Result + err);
    }

    (int Code, string Output) App(string args, params (string Key, string Value)[] env)
    {
        var exe = Path.Combine(Repo, "JalreRel.App", "bin", "Debug", "net10.0", "RalnoTor");
        Assert.True(File.Exists(exe), "Compile antes o RalnoTor: dotnet build JalreRel.App -f net10.0");
        return Run(exe, args, env);
    }

    /// <summary>
    /// Describe turns the raw sc query output into the text the tests compare with, such as
    /// "parado" or "a funcionar".
    /// </summary>
    string Query() => ServiceQuery.Describe(Run(Sc, "query " + ServiceRecovery.ServiceName).Output);

    void StopService()
    {
        Run(Sc, "stop " + ServiceRecovery.ServiceName);
        for (var i = 0; i < 100 && Query() != "parado"; i++) Thread.Sleep(100);
        Assert.Equal("parado", Query());
    }

    // O vigia não mexe no serviço nos primeiros 120 s depois do arranque da máquina (WaitBoot):
    // numa máquina acabada de ligar, o teste espera que esse tempo passe.
    static void AfterBootGrace()
    {
        // TickCount64 is the milliseconds since the system started. For example, an uptime of
        // 100,000 ms gives a 25,000 ms sleep. The 125 s target leaves 5 s beyond the 120 s grace,
        // and wait never exceeds 125,000, so the int cast holds.
        var wait = 125_000 - Environment.TickCount64;
        if (wait > 0) Thread.Sleep((int)wait);
    }

    async Task<JsonNode?> AdminStatus()
    {
        // Só no teste: confia no certificado do próprio serviço em loopback.
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        // The service writes the token into admin.token in the data folder. Trim drops any
        // trailing newline before it is sent as a header.
        http.DefaultRequestHeaders.Add("X-Admin-Token", File.ReadAllText(Path.Combine(data, "admin.token")).Trim());
        return JsonNode.Parse(await http.GetStringAsync($"https://127.0.0.1:{port}/admin/status"));
    }

    [Fact]
    public async Task EnsureService_RunsThePlanInstallsAndStartsThenReusesFromSetup()
    {
        Assert.Equal(0, App("--ensure-service").Code);

        // Keeps the text after "passo " (6 characters) on each matching log line. For example,
        // "... ensure-service: passo instalar" yields "instalar". The sequence must match
        // ServiceEnsurePlan.Steps in the same order.
        var steps = File.ReadAllLines(Path.Combine(data, "registo.log"))
            .Where(l => l.Contains("ensure-service: passo ")).Select(l => l[(l.IndexOf("passo ") + 6)..]);
        Assert.Equal(ServiceEnsurePlan.Steps, steps);
        var svc = Path.Combine(hosts, "sc", ServiceRecovery.ServiceName);
        // The recorded binpath must end with the quoted executable path followed by --service.
        Assert.EndsWith("RalnoTor\" --service", File.ReadAllText(Path.Combine(svc, "binpath")));
        Assert.Equal(ServiceRecovery.Actions, File.ReadAllText(Path.Combine(svc, "actions")));
        Assert.True(File.Exists(Path.Combine(hosts, "schtasks", WatchdogTask.TaskName + ".xml")));
        // Checks that the installed service really answers on the port from config.json.
        Assert.Equal(port, (int)(await AdminStatus())!["port"]!);

        // Vindo do instalador com o serviço saudável, reutiliza-o (o mesmo processo).
        var pid = File.ReadAllText(Path.Combine(svc, "pid"));
        Assert.Equal(0, App("--ensure-service --from-setup").Code);
        // An unchanged pid shows the second run reused the running process instead of restarting
        // it.
        Assert.Equal(pid, File.ReadAllText(Path.Combine(svc, "pid")));
        Assert.Contains("ensure-service: serviço a responder", File.ReadAllText(Path.Combine(data, "instalacao.log")));
    }

    [Fact]
    public async Task RepairService_Quiet_BringsAStoppedServiceBack()
    {
        Assert.Equal(0, App("--ensure-service --quiet").Code);
        StopService();

        var r = App(ServiceProcessPolicy.HelperArguments(repair: true));

        // Comparing against (0, "") demands exit code 0 and no output at all on either stream.
        Assert.Equal((0, ""), r);
        Assert.Equal("a funcionar", Query());
        Assert.NotNull(await AdminStatus());
    }

    [Fact]
    public void Watchdog_RestartsAStoppedServiceAndRecordsItsState()
    {
        Assert.Equal(0, App("--ensure-service").Code);
        StopService();
        AfterBootGrace();

        Assert.Equal(0, App(WatchdogTask.Flag).Code);

        Assert.Equal("a funcionar", Query());
        var st = System.Text.Json.JsonSerializer.Deserialize<WatchdogState>(File.ReadAllText(Path.Combine(data, "vigilancia.json")))!;
        Assert.Equal(0, st.ConsecutiveFailures);
        Assert.NotNull(st.LastOkUtc);
        Assert.Equal("serviço parado, reiniciado", st.LastReason);
    }

    [Fact]
    public void Watchdog_CountsAFailureWhenTheServiceIsNotInstalled()
    {
        AfterBootGrace();
        // Nothing is installed in this test's fresh hosts folder, so the watchdog exits with 1.
        // Dispose's sc stop then fails and skips its wait.
        Assert.Equal(1, App(WatchdogTask.Flag).Code);

        var st = System.Text.Json.JsonSerializer.Deserialize<WatchdogState>(File.ReadAllText(Path.Combine(data, "vigilancia.json")))!;
        Assert.Equal(1, st.ConsecutiveFailures);
        Assert.Equal("serviço não instalado", st.LastReason);
    }

    [Fact]
    public async Task SendInstallLog_SendsTheInstallLogAsAReport()
    {
        File.WriteAllText(Path.Combine(data, "instalacao.log"), "ensure-service codigo=0\nSERVICEOK=1\n");
        // No service is started in this test, so the stubs host can listen on the port written to
        // config.json.
        var stubs = Stubs.Host.Build(port, Path.Combine(dir, "stubs"));
        await stubs.StartAsync();
        try
        {
            // The licence base points the report upload at the stubs. SSL_CERT_FILE lets the child
            // process trust the stubs' certificate.
            var r = App("--send-install-log",
                ("DC2C_LICENCE_BASE", $"https://127.0.0.1:{port}/licencas/api/"),
                ("SSL_CERT_FILE", Path.Combine(dir, "stubs", "stubs-cert.pem")));
            Assert.Equal(0, r.Code);
            // Single() asserts that exactly one report.json was stored anywhere under
            // vendor-reports.
            var kept = JsonNode.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "stubs", "vendor-reports"), "report.json", SearchOption.AllDirectories).Single()))!;
            Assert.Equal(ReportRequest.TypeInstallLog, (string)kept["fields"]!["type"]!);
            Assert.Contains("instalacao.log", kept["attachments"]!.ToJsonString());
        }
        finally { await stubs.StopAsync(); }
    }

    [Fact]
    public void ApplyUpdate_RunsTheSetupAndLogsItsExitCode()
    {
        var setup = Path.Combine(dir, "setup.sh");
        // The script writes a file named corri next to itself, in dir, and exits with 0. The test
        // then checks both the file and the logged exit code.
        File.WriteAllText(setup, "#!/bin/sh\necho corri > \"$(dirname \"$0\")/corri\"\nexit 0\n");
        // Sets the owner execute bit so the helper can run the script directly. SetUnixFileMode
        // works on Unix only.
        File.SetUnixFileMode(setup, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        Assert.Equal(0, App($"--apply-update \"{setup}\"").Code);

        Assert.True(File.Exists(Path.Combine(dir, "corri")));
        Assert.Contains("apply-update setup.sh codigo=0", File.ReadAllText(Path.Combine(data, "instalacao.log")));
    }

    [Fact]
    public void FixFirewall_ReturnsZeroWhereNetshIsAbsent() =>
        Assert.Equal(0, App("--fix-firewall").Code);
}
