/*
 * Builds the argument strings for the service control tool and the task scheduler. They create the
 * service, set its command line, restart policy, start type and description, and register a
 * scheduled task that reruns the executable in watchdog mode. Nothing here starts a process;
 * callers pass these strings on. WatchdogState holds what a watchdog run keeps between runs to
 * count failures and time its alerts.
 */
namespace JalreRel.Core;

using System.Xml.Linq;

/// <summary>
/// Recuperação do serviço gerido pelo SCM (failure actions + tarefa vigia).
///
/// A recuperação do serviço é a camada primária e o vigia é a rede de segurança
/// para o que o SCM não recupera (serviço parado: os terminais deixam de enviar).
/// Estes métodos devolvem os argumentos para o <c>sc.exe</c>.
/// </summary>
public static class ServiceRecovery
{
    /// <summary>Janela em que o contador de falhas zera.</summary>
    public const int ResetSeconds = 86400;

    /// <summary>1.ª falha → restart em 5 s; 2.ª → restart em 15 s; 3.ª+ → restart em 60 s.</summary>
    public const string Actions = "restart/5000/restart/15000/restart/60000";

    /// <summary>Arranque automático.</summary>
    public const string StartType = "auto";

    /// <summary>
    /// Nome do serviço do DC2 Inventory Connector; alvo do vigia.
    /// </summary>
    public const string ServiceName = "DC2InventoryConnector";

    /// <summary>Nome apresentado do serviço gerido pelo SCM.</summary>
    public const string DisplayName = "DC2 Inventory Connector";

    /// <summary>
    /// Example: "failure DC2InventoryConnector reset= 86400 actions=
    /// restart/5000/restart/15000/restart/60000". The space after each "=" is part of the tool's
    /// syntax, and the last action repeats for every later failure within the reset window.
    /// </summary>
    public static string FailureArgs(string serviceName = ServiceName) =>
        $"failure {serviceName} reset= {ResetSeconds} actions= {Actions}";

    /// <summary>
    /// A flag of 1 makes the failure actions also apply when the service stops itself with an error
    /// exit code, not only when its process ends unexpectedly.
    /// </summary>
    public static string FailureFlagArgs(string serviceName = ServiceName) =>
        $"failureflag {serviceName} 1";

    /// <summary>Arranque automático (atrasado).</summary>
    public static string DelayedAutoArgs(string serviceName = ServiceName) =>
        $"config {serviceName} start= delayed-auto";

    /// <summary>Descrição apresentada em services.msc.</summary>
    public static string DescriptionArgs(string serviceName = ServiceName) =>
        $"description {serviceName} \"Recebe os documentos dos terminais DC2 Inventory e entrega-os ao programa de faturação. Fornecedor · suporte@vendor.example\"";

    /// <summary>
    /// Escaped inner quotes keep a path with spaces as one token in the stored command line, and
    /// --service sits outside them. Any quotes already on the input are trimmed first, so the path
    /// is never double-quoted.
    /// </summary>
    public static string BinPathArgs(string exe, string serviceName = ServiceName)
    {
        // Aspas internas escapadas ao redor do caminho, dentro das aspas externas.
        var trimmed = exe.Trim().Trim('"');
        return $"config {serviceName} binPath= \"\\\"{trimmed}\\\" --service\"";
    }

    /// <summary>Criação com arranque automático.</summary>
    public static string CreateArgs(string exe, string serviceName = ServiceName)
    {
        // Uses the same quoting as BinPathArgs, so creating the service and later fixing its path
        // register the same command line.
        var trimmed = exe.Trim().Trim('"');
        return $"create {serviceName} binPath= \"\\\"{trimmed}\\\" --service\" start= {StartType} DisplayName= \"{DisplayName}\"";
    }
}

/// <summary>
/// Tarefa agendada leve que repõe o serviço se parar.
/// </summary>
public static class WatchdogTask
{
    /// <summary>Nome da tarefa.</summary>
    public const string TaskName = "DC2 Inventory Connector Watchdog";

    /// <summary>
    /// This is the default Arguments value for the task, and the same flag that
    /// ServiceProcessPolicy.IsHelperArgs recognizes as a helper mode.
    /// </summary>
    public const string Flag = "--watchdog";

    /// <summary>XML da tarefa agendada; Arguments acrescenta o modo (watchdog ou install-log).</summary>
    public static string Xml(string exePath, string arguments = Flag)
    {
        // Command holds the bare path. The working directory is that path's folder, or empty when
        // the path has no directory part.
        var cmd = exePath.Trim().Trim('"');
        var dir = Path.GetDirectoryName(cmd) ?? "";
        // Every element is created in the Task Scheduler namespace, as the task XML format
        // requires.
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        // Both triggers repeat every minute for 3650 days. One starts 30 s after boot; the other
        // has a past start boundary, so its repetition is already under way when the task is
        // registered. The task runs as LocalSystem (S-1-5-18), hidden, for at most five minutes
        // per run, and IgnoreNew skips a run while the previous one is still going.
        var doc = new XDocument(
            new XDeclaration("1.0", "UTF-16", null),
            new XElement(ns + "Task",
                new XAttribute("version", "1.2"),
                new XElement(ns + "RegistrationInfo",
                    new XElement(ns + "Description", "Vigia o serviço do DC2 Inventory Connector e repara-o se deixar de responder.")),
                new XElement(ns + "Triggers",
                    // atraso depois do arranque do Windows + repetição a cada minuto
                    new XElement(ns + "BootTrigger",
                        new XElement(ns + "Repetition",
                            new XElement(ns + "Interval", "PT1M"),
                            new XElement(ns + "Duration", "P3650D"),
                            new XElement(ns + "StopAtDurationEnd", "false")),
                        new XElement(ns + "Enabled", "true"),
                        new XElement(ns + "Delay", "PT30S")),
                    new XElement(ns + "TimeTrigger",
                        new XElement(ns + "Repetition",
                            new XElement(ns + "Interval", "PT1M"),
                            new XElement(ns + "Duration", "P3650D"),
                            new XElement(ns + "StopAtDurationEnd", "false")),
                        new XElement(ns + "StartBoundary", "2020-01-01T00:00:00"),
                        new XElement(ns + "Enabled", "true"))),
                new XElement(ns + "Principals",
                    new XElement(ns + "Principal",
                        new XAttribute("id", "Author"),
                        new XElement(ns + "UserId", TokenAcl.LocalSystem),
                        new XElement(ns + "RunLevel", "HighestAvailable"))),
                new XElement(ns + "Settings",
                    new XElement(ns + "MultipleInstancesPolicy", "IgnoreNew"),
                    new XElement(ns + "DisallowStartIfOnBatteries", "false"),
                    new XElement(ns + "StopIfGoingOnBatteries", "false"),
                    new XElement(ns + "AllowHardTerminate", "true"),
                    new XElement(ns + "StartWhenAvailable", "true"),
                    new XElement(ns + "RunOnlyIfNetworkAvailable", "false"),
                    new XElement(ns + "IdleSettings",
                        new XElement(ns + "StopOnIdleEnd", "false"),
                        new XElement(ns + "RestartOnIdle", "false")),
                    new XElement(ns + "AllowStartOnDemand", "true"),
                    new XElement(ns + "Enabled", "true"),
                    new XElement(ns + "Hidden", "true"),
                    new XElement(ns + "RunOnlyIfIdle", "false"),
                    new XElement(ns + "WakeToRun", "false"),
                    new XElement(ns + "ExecutionTimeLimit", "PT5M"),
                    new XElement(ns + "Priority", "7")),
                new XElement(ns + "Actions",
                    new XAttribute("Context", "Author"),
                    new XElement(ns + "Exec",
                        new XElement(ns + "Command", cmd),
                        new XElement(ns + "Arguments", arguments),
                        new XElement(ns + "WorkingDirectory", dir)))));
        return doc.ToString();
    }

    /// <summary>
    /// /F overwrites a task of the same name, so registering again replaces the definition instead
    /// of failing.
    /// </summary>
    public static string CreateArgs(string xmlPath) =>
        $"/Create /TN \"{TaskName}\" /XML \"{xmlPath}\" /F";

    /// <summary>
    /// /F deletes without asking for confirmation.
    /// </summary>
    public static string DeleteArgs() =>
        $"/Delete /TN \"{TaskName}\" /F";
}

/// <summary>
/// Estado persistido do vigia entre execuções, usado para decidir quando avisar.
/// </summary>
public sealed class WatchdogState
{
    public int ConsecutiveFailures { get; set; }
    /// <summary>
    /// The nullable times stay null until the first alert or the first success is recorded, and
    /// LastReason starts empty rather than null.
    /// </summary>
    public DateTime? LastAlertUtc { get; set; }
    public DateTime? LastOkUtc { get; set; }
    public string LastReason { get; set; } = "";
}
