/*
 * Picks one of four run modes from the command-line flags: hosting the connector as a Windows
 * service, passing service-maintenance and update flags to ServiceEnsure, adding the firewall rule
 * for the configured port, or opening the desktop window. The window path installs exception
 * handlers first, then takes a global named mutex so only one window runs. A second launch brings
 * the open window forward and exits. The service path prepares the engine and its port, starts the
 * web host, runs the TLS self-heal, then waits for shutdown before disposing the engine. The two
 * small classes below forward the firewall rule and restore another process's window.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using JalreRel.Core;
#if !NETFRAMEWORK
using Microsoft.Extensions.Hosting;
#endif

namespace JalreRel.App;

static class Program
{
    public const string ServiceName = ServiceRecovery.ServiceName;

    [STAThread]
    static int Main(string[] args)
    {
        // Flags must match exactly and are case-sensitive. The service flags are tested first, so
        // they win over any maintenance flag given with them.
        if (args.Contains("--service") || args.Contains("--console"))
#if NETFRAMEWORK
            { Console.Error.WriteLine("O serviço corre na compilação net10.0 do RalnoTor."); return 2; }
#else
            return RunService(args).GetAwaiter().GetResult();
#endif

        // Only the update flag is matched by prefix and ignoring case, so a value can follow it,
        // as in "--apply-update=…".
        if (args.Contains("--ensure-service") || args.Contains("--repair-service") ||
            args.Contains("--watchdog") || args.Contains("--send-install-log") ||
            args.Any(a => a.StartsWith("--apply-update", StringComparison.OrdinalIgnoreCase)))
            return ServiceEnsure.Run(args);

        if (args.Contains("--fix-firewall"))
        {
            // The config is loaded here only to read the port that the rule must open.
            var cfg = ConnectorConfig.Load(Paths.Config);
            Firewall.Fix(cfg.Port);
            return 0;
        }

#if !NETFRAMEWORK
        Console.Error.WriteLine("A janela corre na compilação net48 do RalnoTor (Mono). Aqui: --console, --service ou as opções do ajudante.");
        return 2;
#else
        // The guards are attached before any window setup, so failures during initialisation are
        // logged too.
        AttachUiGuards();
        ApplicationConfiguration.Initialize();
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        // Erro inesperado dentro de um controlo NÃO pode fechar a interface.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // Because of CatchException, UI-thread exceptions end up here instead of closing the
        // window, so they are always logged as non-terminating.
        Application.ThreadException += (_, e) => HandleUiException("ThreadException", e.Exception, terminating: false);
        Application.ApplicationExit += (_, _) => Log.Ui("ApplicationExit. " +
            (string.IsNullOrWhiteSpace(UiLifetime.LastReason) ? "sem motivo registado" : UiLifetime.LastReason));

        // The "Global\\" prefix makes the mutex visible to every session on the machine. When
        // created is false, another process already owns it.
        var mutex = new Mutex(true, "Global\\RalnoTorUI", out var created);
        // Sob Mono o mutex com nome não passa entre processos: um bloqueio (fcntl) no ficheiro
        // ui.lock da pasta de dados faz o mesmo papel.
        FileStream? uiLock = null;
        if (created && Type.GetType("Mono.Runtime") != null)
            try { uiLock = new FileStream(Path.Combine(Paths.DataDir, "ui.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite); uiLock.Lock(0, 1); }
            catch (IOException) { created = false; }
        try
        {
            if (!created)
            {
                // RDP / atalho duplicado: traz a janela existente em vez de falhar em silêncio.
                Log.Ui("Já havia uma janela aberta: trago-a para a frente e esta instância sai (mutex).");
                NativeShow.BringExisting();
                return 0;
            }

            // Lembra o utilizador da sessão e concede acesso à pasta de dados. Best-effort.
            try { Paths.RememberCurrentUser(); Paths.GrantDataDirAccess(); } catch { }

            Log.Ui("Interface iniciada · versão " + ConnectorEngine.Version);
            // The form receives the --wizard switch and the full argument list. The mutex stays
            // held until Run returns.
            Application.Run(new MainForm(args.Contains("--wizard"), args));
            // Por que terminou (normal ou não) fica registado.
            Log.Ui("Application.Run terminou. " + (string.IsNullOrWhiteSpace(UiLifetime.LastReason)
                ? "Motivo não pedido explicitamente."
                : UiLifetime.LastReason));
            return 0;
        }
        finally
        {
            mutex.Dispose();
            uiLock?.Dispose();
        }
#endif
    }

    /// <summary>
    /// Reduz a superfície de saída em silêncio da interface. NÃO suprime exceções: regista-as (com a
    /// cadeia completa) e mantém a aplicação aberta quando o CLR ainda permite.
    /// </summary>
    internal static void AttachUiGuards()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject need not be an Exception, so other objects are wrapped in one and
            // the handler always gets an exception with text.
            var ex = e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString() ?? "excepção desconhecida");
            HandleUiException("UnhandledException", ex, terminating: e.IsTerminating);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            HandleUiException("UnobservedTaskException", e.Exception, terminating: false);
            // The exception is marked as observed only after it has been logged.
            e.SetObserved();
        };
    }

    internal static void HandleUiException(string source, Exception ex, bool terminating)
    {
        // Any failure while logging is swallowed, so a handler can never throw from inside an
        // exception event.
        try { Log.Ui($"{source}{(terminating ? " (o processo pode terminar)" : " — a interface permanece aberta")}: {ex}"); }
        catch { /* o registo nunca pode ser o motivo da queda */ }
    }

#if !NETFRAMEWORK
    static async Task<int> RunService(string[] args)
    {
        // O arranque é registado: um serviço que morre sem deixar uma linha no log é difícil de diagnosticar.
        try
        {
            Log.Startup("Serviço a arrancar · versão " + ConnectorEngine.Version);
            Paths.RememberCurrentUser();
            var engine = new ConnectorEngine();
            // The port is settled before the host is built and before it is written to the log
            // lines below.
            engine.EnsureBindPort();
            var app = ConnectorServer.Build(engine, builder => builder.Host.UseWindowsService(o => o.ServiceName = ServiceName));
            engine.Start();
            Log.Write("info", $"Serviço iniciado · versão {ConnectorEngine.Version} · porta {engine.Config.Port}");
            await app.StartAsync();
            Log.Startup($"Serviço iniciado · versão {ConnectorEngine.Version} · porta {engine.Config.Port} · HTTPS");
            // Autocura do certificado TLS num processo NÃO interativo também (depois de o HTTPS subir),
            // sem depender da interface gráfica.
            try { await TlsSelfHeal.RunAsync(engine); }
            catch (Exception ex) { Log.Startup("Autoverificação HTTPS: " + TlsSelfTest.Chain(ex)); }
            // This runs after the TLS self-heal, so the saved status reflects its outcome.
            ServiceRuntime.Write(engine.Config.Port, engine.TlsStatus);
            // Returns when the host is stopped. The engine is disposed only after the web endpoint
            // has shut down.
            await app.WaitForShutdownAsync();
            engine.Dispose();
            return 0;
        }
        catch (Exception ex)
        {
            Log.Startup("FALHA no arranque do serviço: " + ex);
            throw; // o SCM regista a falha e a política de recuperação do serviço actua
        }
    }
#endif
}

static class Firewall
{
    /// <summary>Garante a regra de firewall — delega no serviço partilhado.</summary>
    public static void Fix(int port) => LanFirewall.Ensure(port);
}

static class NativeShow
{
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int c);

    /// <summary>Traz a janela já aberta por cima quando segunda execução tenta arrancar.</summary>
    public static void BringExisting()
    {
        try
        {
            // Processes are matched by name. The current process and processes with no main window
            // are skipped.
            foreach (var proc in Process.GetProcessesByName("RalnoTor"))
            {
                if (proc.Id == Environment.ProcessId) continue;
                if (proc.MainWindowHandle == IntPtr.Zero) continue;
                // The window is restored first, so a minimised window becomes visible before it is
                // brought to the front.
                ShowWindow(proc.MainWindowHandle, 9 /* SW_RESTORE */);
                SetForegroundWindow(proc.MainWindowHandle);
            }
        }
        catch { /* best-effort */ }
    }
}
