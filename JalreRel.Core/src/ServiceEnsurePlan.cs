namespace JalreRel.Core;

/// <summary>
/// Contrato de ordem do <c>--ensure-service</c>: os passos, pela ordem em que
/// correm, para os testes os poderem verificar.
/// </summary>
public static class ServiceEnsurePlan
{
    /// <summary>Um nome por passo, pela ordem de execução.</summary>
    public static readonly string[] Steps =
    {
        "remember-user",
        "wait-stop",
        "replace-files",
        "fix-binpath",
        "grant-data-acl",
        "protect-token-keep-users",
        "set-recovery",
        "set-auto-start",
        "remove-legacy-watchdog",
        "start-service",
        "wait-health",
        "firewall-actual-port",
        "write-install-log",
    };
}
