/*
 * Turns facts gathered by the diagnostics route into checks: a third-party antivirus or firewall
 * that may block the port, and the state of sending (errors and pending documents in one place).
 */
namespace JalreRel.Core;

public static class DiagnosticPolicy
{
    /// <summary>
    /// null when no product was detected. With a terminal seen in the last 24 hours while the port
    /// listens, the product is not blocking and the check passes; otherwise it is a warning.
    /// </summary>
    public static DiagCheck? Antivirus(List<string> detected, DateTime now, IEnumerable<DateTime> terminalsLastSeen, bool listening)
    {
        if (detected.Count == 0) return null;
        var list = string.Join(", ", detected);
        var recent = listening && terminalsLastSeen.Any(t => now - t < TimeSpan.FromHours(24));
        return new DiagCheck("Antivírus / firewall de terceiros",
            recent ? $"{list} detetado; os terminais ligaram nas últimas 24 horas." : $"{list} detetado; pode estar a bloquear a porta do Connector.",
            recent ? true : null,
            "Autorize o «DC2 Inventory Connector» e as portas TCP e UDP 8765 (e a porta TCP actual, se for outra) nesse antivírus, ou desative-o temporariamente só para testar a ligação.");
    }

    /// <summary>Erros falham; pendentes há mais de 30 minutos são aviso; o resto passa.</summary>
    public static DiagCheck Envios(List<Delivery> errors, List<Delivery> pending, DateTime now)
    {
        var old = pending.Count(d => now - d.UpdatedAt > TimeSpan.FromMinutes(30));
        var detail = errors.Count == 0 && pending.Count == 0 ? "Sem erros nem documentos pendentes"
            : $"{errors.Count} com erro · {pending.Count} pendentes" + (old > 0 ? $" ({old} há mais de 30 min)" : "");
        bool? ok = errors.Count > 0 ? false : old > 0 ? null : true;
        return new DiagCheck("Envios", detail, ok,
            errors.Count > 0 ? "No Histórico veja a mensagem de cada erro, corrija e use «Reenviar» (ou descarte o que não deve seguir)."
            : old > 0 ? "Confirme que o programa de faturação está acessível (Diagnóstico › Programa de faturação)." : "");
    }
}
