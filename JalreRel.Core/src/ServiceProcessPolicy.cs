/*
 * Decides the arguments the helper process is launched with, how helper command lines are
 * recognized, and which running processes may be stopped. A process qualifies for stopping only if
 * it runs in session 0 and its command line is empty or contains the exact --service token.
 */
namespace JalreRel.Core;

/// <summary>
/// Regras para o processo ajudante do serviço: argumentos com que é lançado
/// e que processos se podem parar.
/// </summary>
public static class ServiceProcessPolicy
{
    public static string HelperArguments(bool repair) =>
        repair ? "--repair-service --quiet" : "--ensure-service --quiet";

    /// <summary>
    /// True when any argument is a helper mode. --apply-update matches by prefix, so a form with an
    /// attached value also counts.
    /// </summary>
    public static bool IsHelperArgs(IEnumerable<string> args) =>
        args.Any(a => a is "--ensure-service" or "--repair-service" or "--watchdog" or "--send-install-log" or "--from-setup")
        || args.Any(a => a.StartsWith("--apply-update", StringComparison.OrdinalIgnoreCase));

    public static bool MayStopProcess(int sessionId, string commandLine)
    {
        if (sessionId != 0)
            return false;
        // In session 0, an empty command line is allowed to be stopped.
        if (string.IsNullOrWhiteSpace(commandLine))
            return true;
        // The command line is split on whitespace and quotes are stripped, so a quoted "--service"
        // matches, but "--service-x" does not.
        return HasToken(commandLine, "--service");
    }

    /// <summary>
    /// Igualdade exata de token, para que um auxiliar sem --service nunca passe
    /// por parte do serviço.
    /// </summary>
    public static bool HasToken(string commandLine, string token) =>
        commandLine.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Any(p => string.Equals(p.Trim('"'), token, StringComparison.OrdinalIgnoreCase));
}
