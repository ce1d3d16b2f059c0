/*
 * The rule for discarding a document (taking it out of the queue without sending it to the billing
 * program) and the texts that go with it: the refusal reason, the log lines, the message to the
 * terminal and the confirmation dialog. Only a document in error that never got an ERP number can
 * be discarded; HistoryStore.Discard repeats that guard in its SQL.
 */
namespace JalreRel.Core;

/// <summary>Resultado de um descarte: Reason é "" quando correu bem.</summary>
public sealed record DiscardOutcome(bool Ok, string Id, string Reason);

/// <summary>Estados de Delivery.State: queued|accepted|delivering|delivered|error|discarded.</summary>
public static class DeliveryState
{
    public const string Error = "error";
    public const string Discarded = "discarded";
}

public static class DiscardPolicy
{
    public static bool AlreadyDiscarded(Delivery d) => d.State == DeliveryState.Discarded;

    public static bool CanDiscard(Delivery d) => RefusalReason(d) is null;

    /// <summary>null = pode descartar; senão o motivo para o utilizador.</summary>
    public static string? RefusalReason(Delivery d)
    {
        if (!string.IsNullOrEmpty(d.ErpNumber))
            return $"O documento {d.Number} já foi criado no programa ({d.ErpNumber}); não pode ser descartado.";
        if (d.State != DeliveryState.Error)
            return $"Só se podem descartar documentos com erro; {d.Number} está «{d.StateLabel}».";
        return null;
    }

    public static string LogLine(Delivery d) =>
        $"Descartado {d.Number} ({d.Type}, {d.Lines} linhas, de {d.Device}): não foi enviado ao programa. Último erro: {d.Message}";

    public static string LogResendIgnored(Delivery d) =>
        $"O terminal {d.Device} voltou a enviar {d.Number}, que foi descartado: ignorado.";

    public static string PdaResendMessage(Delivery d) =>
        $"O documento {d.Number} foi descartado no PC: NADA entrou no programa de faturação. Se for preciso, crie um documento novo.";

    public static string ConfirmTitle(int count) =>
        count == 1 ? "Descartar 1 documento?" : $"Descartar {count} documentos?";

    public static string ConfirmBody(IReadOnlyList<Delivery> items)
    {
        var b = new System.Text.StringBuilder();
        b.AppendLine(items.Count == 1
            ? "Este documento sai da fila e NÃO será enviado ao programa de faturação:"
            : "Estes documentos saem da fila e NÃO serão enviados ao programa de faturação:");
        b.AppendLine();
        foreach (var d in items)
            b.AppendLine($"• {d.Number} · {d.Type} · {d.Lines} linhas · {d.Device} · {d.ReceivedAt:dd/MM HH:mm}");
        b.AppendLine();
        b.AppendLine("As quantidades lidas nestes documentos perdem-se para o programa: terá de as introduzir de novo se forem precisas. Se o terminal os voltar a enviar, continuam descartados.");
        return b.ToString();
    }
}
