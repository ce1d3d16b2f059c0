namespace JalreRel.Core;

/// <summary>
/// Decide se <c>ensure-service</c> reinicia o servico. So se reutiliza o servico
/// quando a chamada vem do setup e o servico ja esta a correr e saudavel; em
/// qualquer outro caso reinicia-se.
/// </summary>
public static class ServiceEnsurePolicy
{
    /// <summary>True → reiniciar o servico; false → reutilizar o que ja esta a correr.</summary>
    public static bool RestartService(bool fromSetup, bool alreadyRunning, bool alreadyHealthy)
        => !(fromSetup && alreadyRunning && alreadyHealthy);
}
