/*
 * Builds a one-line explanation of why the API did not answer, checking causes in a fixed
 * priority. The order is: admin file access, then the listening port, then the live check error
 * with the startup log, then the event hint. The first cause that applies is returned, so an
 * earlier cause hides any later one.
 */
namespace JalreRel.Core;

/// <summary>
/// Por que razão a API não respondeu, em texto para a faixa.
/// A cadeia para no primeiro elo quebrado e diz o que falta.
/// </summary>
public static class ServiceDiagnosis
{
    /// <summary>
    /// A linha mais útil do fim do registo de arranque: a última que fala de
    /// falha, erro ou exceção; senão, a última linha. Cortada a 220 caracteres.
    /// </summary>
    private static string? LastUseful(string tail)
    {
        // A null or blank tail means there is no log line to show.
        if (string.IsNullOrWhiteSpace(tail))
            return null;
        var lines = tail.Split('\n');
        // The scan runs from the end, so the most recent line mentioning FALHA, erro or exception
        // wins. Matching ignores case, so "Erro" or "EXCEPTION" also count.
        for (var i = lines.Length - 1; i >= 0; i--) {
            var t = lines[i].Trim();
            if (t.Length == 0)
                continue;
            if (t.Contains("FALHA", StringComparison.OrdinalIgnoreCase)
                || t.Contains("erro", StringComparison.OrdinalIgnoreCase)
                || t.Contains("exception", StringComparison.OrdinalIgnoreCase))
                return t.Length > 220 ? t[..220] : t;
        }
        // This is the fallback when no line matches: the last line of the trimmed tail, cut to 220
        // characters like a match.
        var last = tail.Trim().Split('\n').LastOrDefault()?.Trim();
        if (!string.IsNullOrWhiteSpace(last))
            return last.Length > 220 ? last[..220] : last;
        return null;
    }

    /// <summary>
    /// O que faz a interface não chegar à API, dito com a causa em vez de a
    /// etapa que falhou.
    /// </summary>
    public static string DescribeUnreachable(
        TokenAccess token, PortListen listen, string startupTail, string eventHint, string lastError)
    {
        // Denied and Missing return at once, before the port, the logs or the live error are
        // consulted.
        if (token == TokenAccess.Denied)
            return "A interface não tem permissão para o ficheiro de administração (comum depois de uma atualização).";
        if (token == TokenAccess.Missing)
            return "O ficheiro de administração ainda não existe. O serviço pode não ter chegado a arrancar.";
        if (listen == PortListen.Closed)
            return "O serviço não está à escuta na porta configurada.";

        // Example: lastError "timeout" and a log line "FALHA porta" give "Verificação agora:
        // timeout · Último registo de arranque: FALHA porta".
        var cause = LastUseful(startupTail);
        if (!string.IsNullOrWhiteSpace(lastError))
            return $"Verificação agora: {lastError.Trim()}"
                + (string.IsNullOrWhiteSpace(cause) ? "" : $" · Último registo de arranque: {cause}");
        if (!string.IsNullOrWhiteSpace(cause))
            return $"Último registo de arranque: {cause}";
        if (!string.IsNullOrWhiteSpace(eventHint))
            return eventHint.Trim();
        // TokenAccess.Error is reported only when no log line, live error or event hint was found,
        // unlike Denied and Missing.
        if (token == TokenAccess.Error)
            return "Não foi possível ler o ficheiro de administração.";
        return "O serviço não respondeu ao pedido de estado.";
    }
}
