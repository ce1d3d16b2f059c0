/*
 * O ajudante do serviço: o mesmo executável, lançado (elevado) com --ensure-service,
 * --repair-service (com --quiet), --watchdog, --send-install-log ou --apply-update=<instalador>.
 * Instala, configura e arranca o serviço pelos passos de ServiceEnsurePlan, através do gestor de
 * serviços (sc.exe) e do Agendador de Tarefas (schtasks.exe), e só dá sucesso (código 0) quando o
 * serviço responde em /admin/status. Também responde à janela: se este processo já é
 * administrador, e porque é que o serviço não responde (texto da faixa do serviço).
 * Sem Windows Forms: compila para net10.0 e net48.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using JalreRel.Core;

namespace JalreRel.App;

static class ServiceEnsure
{
    const string Svc = ServiceRecovery.ServiceName;

    /// <summary>Ponto de entrada das opções do ajudante; 0 = sucesso.</summary>
    public static int Run(string[] args)
    {
        var quiet = args.Contains("--quiet");
        try
        {
            // "--apply-update=<setup>" ou "--apply-update" "<setup>" (UpdateUi).
            var upd = Array.FindIndex(args, a => a.StartsWith("--apply-update", StringComparison.OrdinalIgnoreCase));
            if (upd >= 0)
                return ApplyUpdate(args[upd].Contains("=") ? args[upd].Substring(args[upd].IndexOf('=') + 1)
                    : upd + 1 < args.Length ? args[upd + 1] : "", quiet);
            if (args.Contains(WatchdogTask.Flag)) return Watchdog(quiet);
            if (args.Contains("--send-install-log")) return SendInstallLog(quiet);
            return Ensure(args.Contains("--repair-service"), args.Contains("--from-setup"), quiet);
        }
        catch (Exception ex)
        {
            Say(quiet, "FALHA no ajudante do serviço: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// --ensure-service / --repair-service: corre os passos de <see cref="ServiceEnsurePlan.Steps"/>
    /// pela ordem. Cada passo fica no registo; o resultado é o do último teste de saúde.
    /// </summary>
    static int Ensure(bool repair, bool fromSetup, bool quiet)
    {
        var exe = SelfExe();
        var reuse = false;
        var health = new ServiceHealthResult(false, "não verificado", "", 0);
        foreach (var step in ServiceEnsurePlan.Steps)
        {
            Log.Write("info", "ensure-service: passo " + step);
            switch (step)
            {
                case "remember-user":
                    Paths.RememberCurrentUser();
                    break;
                case "wait-stop":
                    // Só se reutiliza o serviço quando vem do instalador e já corre saudável.
                    var running = ServiceQuery.IsRunning(Sc("query " + Svc).Output);
                    var healthy = running && Wait(StatusProbe, TimeSpan.Zero).Ok;
                    reuse = !repair && !ServiceEnsurePolicy.RestartService(fromSetup, running, healthy);
                    if (!reuse) StopService();
                    break;
                case "replace-files":
                    // Os ficheiros vêm do instalador; aqui só se liberta o que um serviço preso ainda usa.
                    if (!reuse) StopLeftoverProcesses();
                    break;
                case "fix-binpath":
                    // Serviço inexistente: cria-o já com o caminho certo; senão corrige-o.
                    Sc(ServiceQuery.LooksMissing(Sc("query " + Svc).Output)
                        ? ServiceRecovery.CreateArgs(exe) : ServiceRecovery.BinPathArgs(exe));
                    break;
                case "grant-data-acl":
                    Paths.GrantDataDirAccess();
                    // A janela (utilizador) também escreve nestes registos (Log.Ui escreve nos três).
                    foreach (var f in new[] { Paths.UiLog, Paths.StartupLog, Paths.LogFile })
                        Paths.GrantUsersWrite(f);
                    break;
                case "protect-token-keep-users":
                    Paths.ProtectAdminToken();
                    break;
                case "set-recovery":
                    Sc(ServiceRecovery.FailureArgs());
                    Sc(ServiceRecovery.FailureFlagArgs());
                    break;
                case "set-auto-start":
                    Sc(ServiceRecovery.DelayedAutoArgs());
                    Sc(ServiceRecovery.DescriptionArgs());
                    break;
                case "remove-legacy-watchdog":
                    // A tarefa antiga sai e fica a atual (o mesmo nome, com o caminho deste executável).
                    Run("schtasks.exe", WatchdogTask.DeleteArgs());
                    RegisterWatchdog(exe);
                    break;
                case "start-service":
                    if (!reuse) Sc("start " + Svc);
                    break;
                case "wait-health":
                    health = Wait(StatusProbe, ServiceHealth.DefaultTimeout);
                    break;
                case "firewall-actual-port":
                    // A porta lê-se agora: o serviço pode ter mudado para outra livre ao arrancar.
                    LanFirewall.Ensure(ConnectorConfig.Load(Paths.Config).Port);
                    break;
                case "write-install-log":
                    var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {(repair ? "repair-service" : "ensure-service")}: " +
                        (health.Ok ? $"serviço a responder ({health.Detail})." : $"o serviço ainda não está a responder ({health.Detail}).");
                    try { File.AppendAllText(Paths.InstallLog, line + Environment.NewLine); } catch { }
                    break;
            }
        }
        if (!health.Ok) Log.WriteStatus("FALHA · o serviço não respondeu depois de arrancar · " + health.Detail);
        Say(quiet, health.Ok ? "Serviço a funcionar e a responder (" + health.Detail + ")."
            : "FALHA: o serviço não respondeu em " + (int)ServiceHealth.DefaultTimeout.TotalSeconds + " s (" + health.Detail + ").");
        return health.Ok ? 0 : 1;
    }

    /// <summary>
    /// --watchdog (tarefa agendada, a cada minuto): repõe o serviço parado ou que deixou de
    /// responder, guarda o estado em <see cref="Paths.WatchdogState"/> e avisa o suporte quando
    /// as falhas se repetem.
    /// </summary>
    static int Watchdog(bool quiet)
    {
        var st = LoadState();
        var q = Sc("query " + Svc).Output;
        var action = UptimeMs() < 120_000 ? WatchdogAction.WaitBoot
            : ServiceQuery.LooksMissing(q) ? WatchdogAction.Unhealthy
            : !ServiceQuery.IsRunning(q) && !ServiceQuery.IsStartPending(q) ? WatchdogAction.RepairNeeded
            : Wait(StatusProbe, TimeSpan.FromSeconds(30)).Ok ? WatchdogAction.Healthy
            : WatchdogAction.RepairNeeded;
        var reason = action == WatchdogAction.Unhealthy ? "serviço " + ServiceQuery.Describe(q) : "";
        if (action == WatchdogAction.RepairNeeded)
        {
            var why = "serviço " + ServiceQuery.Describe(q);
            StopService();
            Sc("start " + Svc);
            var h = Wait(StatusProbe, ServiceHealth.DefaultTimeout);
            action = h.Ok ? WatchdogAction.Healthy : WatchdogAction.Unhealthy;
            reason = h.Ok ? why + ", reiniciado" : why + ", não respondeu depois de reiniciar: " + h.Detail;
        }
        if (action == WatchdogAction.Healthy)
        {
            st.ConsecutiveFailures = 0;
            st.LastOkUtc = DateTime.UtcNow;
            if (reason != "") st.LastReason = reason;
        }
        else if (action == WatchdogAction.Unhealthy)
        {
            st.ConsecutiveFailures++;
            st.LastReason = reason;
            // Aviso ao suporte à 3.ª falha seguida, no máximo um por dia.
            if (st.ConsecutiveFailures >= 3 && (st.LastAlertUtc is null
                || DateTime.UtcNow - st.LastAlertUtc.Value >= TimeSpan.FromSeconds(ServiceRecovery.ResetSeconds)))
                if (SendReport(new ReportRequest
                    {
                        Message = $"Alerta automático: o serviço do DC2 Inventory Connector falhou {st.ConsecutiveFailures} verificações seguidas ({reason}).",
                        Source = "vigilancia", InstallerName = "Vigilância automática",
                        Diagnostics = string.Join("\n", Log.LocalTail(30)),
                    }, quiet) != null)
                    st.LastAlertUtc = DateTime.UtcNow;
        }
        SaveState(st);
        // Corre a cada minuto: um serviço saudável sem nada feito não enche os registos.
        if (action == WatchdogAction.Healthy && reason == "") { if (!quiet) Console.WriteLine("Vigia: serviço a responder."); }
        else Say(quiet, "Vigia: " + (action == WatchdogAction.WaitBoot ? "o Windows acabou de arrancar; verifica-se no próximo minuto"
            : (action == WatchdogAction.Healthy ? "serviço a responder · " : "FALHA · ") + reason));
        return action == WatchdogAction.Unhealthy ? 1 : 0;
    }

    /// <summary>--send-install-log: o registo da instalação e o do arranque vão num report.</summary>
    static int SendInstallLog(bool quiet)
    {
        var req = InstallLogReport.Build(InstallLogReport.ReadLog(Paths.InstallLog),
            string.Join("\n", Log.StartupTail(40)), ContactInfo.Load(),
            Path.Combine(Path.GetTempPath(), "dc2-registo-instalacao"));
        var r = SendReport(req, quiet);
        return r is { Sent: true } ? 0 : 1;
    }

    /// <summary>
    /// --apply-update: espera que a janela feche, corre o instalador descarregado e regista o
    /// código com que terminou; o instalador volta a chamar --ensure-service --from-setup.
    /// </summary>
    static int ApplyUpdate(string setup, bool quiet)
    {
        if (string.IsNullOrWhiteSpace(setup) || !File.Exists(setup))
        {
            Say(quiet, "FALHA na atualização: instalador não encontrado: " + setup);
            return 2;
        }
        using (var m = new Mutex(false, "Global\\RalnoTorUI"))
            try { if (m.WaitOne(TimeSpan.FromSeconds(60))) m.ReleaseMutex(); }
            catch (AbandonedMutexException) { m.ReleaseMutex(); }
        int code;
        try
        {
            using var p = Process.Start(new ProcessStartInfo(setup) { UseShellExecute = false })!;
            p.WaitForExit();
            code = p.ExitCode;
        }
        catch (Exception ex)
        {
            Say(quiet, "FALHA ao iniciar o instalador: " + ex.Message);
            code = 1;
        }
        try { File.AppendAllText(Paths.InstallLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} apply-update {Path.GetFileName(setup)} codigo={code}{Environment.NewLine}"); } catch { }
        Say(quiet, code == 0 ? "Atualização aplicada." : $"FALHA: o instalador terminou com o código {code}.");
        return code;
    }

    /// <summary>Se este processo já corre como administrador (não precisa do "runas").</summary>
    public static bool IsAdmin()
    {
        try
        {
#if NETFRAMEWORK
            if (!OperatingSystem.IsWindows()) return geteuid() == 0;
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
#else
            return Environment.IsPrivilegedProcess;
#endif
        }
        catch { return false; }
    }

#if NETFRAMEWORK
    [DllImport("libc")] static extern uint geteuid();   // Mono fora do Windows
#endif

    /// <summary>Razão, para a faixa do serviço, de /admin/status não ter respondido.</summary>
    public static string DiagnoseUnreachable(string lastError)
    {
        Paths.TryReadAdminToken(out _, out var token);
        PortListen listen;
        try
        {
            using var c = new TcpClient();
            listen = c.ConnectAsync(IPAddress.Loopback, ConnectorConfig.Load(Paths.Config).Port).Wait(1000) ? PortListen.Open : PortListen.Unknown;
        }
        catch (AggregateException e) when ((e.InnerException as SocketException)?.SocketErrorCode == SocketError.ConnectionRefused)
        {
            listen = PortListen.Closed;
        }
        catch { listen = PortListen.Unknown; }
        return ServiceDiagnosis.DescribeUnreachable(token, listen, string.Join("\n", Log.StartupTail(20)), "", lastError);
    }

    // ---- peças ----

    static void Say(bool quiet, string msg)
    {
        Log.Startup("Ajudante do serviço: " + msg);
        if (!quiet) Console.WriteLine(msg);
    }

    /// <summary>O executável do serviço: este, também quando corre por "dotnet RalnoTor.dll" ou pelo Mono.</summary>
    static string SelfExe()
    {
        var p = Process.GetCurrentProcess().MainModule?.FileName ?? "";
        if (Path.GetFileNameWithoutExtension(p).Equals("RalnoTor", StringComparison.OrdinalIgnoreCase)) return p;
        var asm = typeof(ServiceEnsure).Assembly.Location;
        var host = Path.Combine(Path.GetDirectoryName(asm) ?? "", Path.GetFileNameWithoutExtension(asm));
        return File.Exists(host) ? host : asm;
    }

    static (int Code, string Output) Sc(string args) => Run("sc.exe", args);

    /// <summary>Corre uma ferramenta do sistema e lê as duas saídas com a codificação da consola.</summary>
    static (int Code, string Output) Run(string tool, string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(tool, args)
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
            })!;
            var output = ServiceQuery.ReadConsole(p.StandardOutput.BaseStream, p.StandardError.BaseStream);
            p.WaitForExit(30_000);
            var code = p.HasExited ? p.ExitCode : -1;
            if (code != 0 || !args.StartsWith("query ", StringComparison.Ordinal))
                Log.Write(code == 0 ? "info" : "aviso", $"{tool} {args} → {code} {output.Trim().Replace(Environment.NewLine, " ")}");
            return (code, output);
        }
        catch (Exception ex)
        {
            Log.Write("aviso", $"{tool} {args}: {ex.Message}");
            return (-1, ex.Message);
        }
    }

    static ServiceHealthResult Wait(Func<CancellationToken, Task<(bool ok, string detail)>> probe, TimeSpan timeout) =>
        ServiceHealth.WaitAsync(probe, timeout).GetAwaiter().GetResult();

    /// <summary>A prova de saúde: /admin/status responde na porta da configuração.</summary>
    static async Task<(bool ok, string detail)> StatusProbe(CancellationToken ct)
    {
        var port = ConnectorConfig.Load(Paths.Config).Port;
        if (!Paths.TryReadAdminToken(out var token, out var access)) return (false, $"admin.token: {access}");
        using var http = new HttpClient(new HttpClientHandler {                   // só loopback: o certificado é o do próprio serviço
            ServerCertificateCustomValidationCallback = (req, _, _, _) => req.RequestUri?.IsLoopback == true }) { Timeout = TimeSpan.FromSeconds(10) };
        using var req = new HttpRequestMessage(HttpMethod.Get, $"https://127.0.0.1:{port}/admin/status");
        req.Headers.Add("X-Admin-Token", token);
        using var r = await http.SendAsync(req, ct).ConfigureAwait(false);
        return (r.IsSuccessStatusCode, $"porta {port}, HTTP {(int)r.StatusCode}");
    }

    /// <summary>Pede a paragem e espera que o gestor de serviços o dê por parado.</summary>
    static void StopService()
    {
        if (ServiceQuery.IsStopped(Sc("query " + Svc).Output)) return;
        Sc("stop " + Svc);
        Wait(ct => Task.FromResult<(bool, string)>((ServiceQuery.IsStopped(Sc("query " + Svc).Output), "a parar")),
            TimeSpan.FromSeconds(30));
    }

    /// <summary>Processos do serviço que ficaram presos depois da paragem (ServiceProcessPolicy).</summary>
    static void StopLeftoverProcesses()
    {
        var self = Process.GetCurrentProcess().Id;
        foreach (var p in Process.GetProcessesByName("RalnoTor"))
            try
            {
                var cmdline = File.Exists($"/proc/{p.Id}/cmdline") ? File.ReadAllText($"/proc/{p.Id}/cmdline").Replace('\0', ' ') : "";
                if (p.Id == self || !ServiceProcessPolicy.MayStopProcess(p.SessionId, cmdline)) continue;
                Log.Write("aviso", $"ensure-service: processo do serviço {p.Id} ainda a correr; terminado.");
                p.Kill();
                p.WaitForExit(10_000);
            }
            catch { /* já terminou ou sem acesso */ }
    }

    static void RegisterWatchdog(string exe)
    {
        var xml = Path.Combine(Path.GetTempPath(), "dc2-vigia-" + Guid.NewGuid().ToString("N") + ".xml");
        try
        {
            // O Agendador lê o XML em UTF-16, como a declaração diz.
            File.WriteAllText(xml, "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" + WatchdogTask.Xml(exe), Encoding.Unicode);
            Run("schtasks.exe", WatchdogTask.CreateArgs(xml));
        }
        finally { try { File.Delete(xml); } catch { } }
    }

    static WatchdogState LoadState()
    {
        try { return JsonSerializer.Deserialize<WatchdogState>(File.ReadAllText(Paths.WatchdogState)) ?? new WatchdogState(); }
        catch { return new WatchdogState(); }
    }

    static void SaveState(WatchdogState st)
    {
        try
        {
            File.WriteAllText(Paths.WatchdogState, JsonSerializer.Serialize(st));
            Paths.GrantUsersWrite(Paths.WatchdogState);
        }
        catch { /* melhor esforço */ }
    }

    /// <summary>Envia um report automático (fica na fila local sem ligação).</summary>
    static ReportResult? SendReport(ReportRequest req, bool quiet)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var r = new ReportService(http).SendAsync(req, LicenceService.ComputeMachineId()).GetAwaiter().GetResult();
        Say(quiet, (r.Sent ? "Report enviado " + r.Number : "Report não enviado" + (r.Number != "" ? " (" + r.Number + ")" : "")) + ": " + r.Message);
        return r.Sent || r.Number != "" ? r : null;
    }

    static long UptimeMs() =>
#if NETFRAMEWORK
        (uint)Environment.TickCount;
#else
        Environment.TickCount64;
#endif
}
