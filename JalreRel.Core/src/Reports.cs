/*
 * Holds the data of a support report that can wait in an offline queue. ReportQueuePolicy then
 * decides, from the report's fields alone, whether an automatic report should be dropped instead
 * of sent. Manual reports are never dropped; automatic ones are dropped when their version is
 * missing or differs from the current one, or when they are too old.
 */
namespace JalreRel.Core;

/// <summary>Pedido de report enviado ao canal de suporte.</summary>
public sealed class ReportRequest
{
    public const string TypeInstallLog = "Registo";

    /// <summary>Rótulo técnico enviado ao servidor.</summary>
    public static string InstalledByLabel(string k) => k switch
    {
        "cliente" => "Cliente",
        "parceiro" => "Parceiro/revendedor",
        "agente" => "Agente Lumetra",
        _ => ""
    };

    public string Type { get; set; } = "Erro";          // Erro | Ideia
    public string Message { get; set; } = "";
    public string InstalledBy { get; set; } = "";       // cliente | parceiro | agente (rótulo do servidor)
    public string InstallerName { get; set; } = "";
    public string Contact { get; set; } = "";
    public string Diagnostics { get; set; } = "";
    public List<string> Attachments { get; set; } = new();

    // Fila offline
    public string LocalId { get; set; } = Guid.NewGuid().ToString("N")[..10];
    /// <summary>
    /// Local time, so the now passed to DiscardReason must also be local time.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>Origem do report ("instalador" | "vigilancia"); vazio nos reports manuais.</summary>
    public string Source { get; set; } = "";

    /// <summary>Nome que vai no POST multipart (campo "name").</summary>
    public string ContactName { get; set; } = "";

    /// <summary>Versão do Connector (p.ex. "1.1.16") do PC de origem.</summary>
    public string AppVersion { get; set; } = "";
}

/// <summary>Pura: decide se um report automático em fila deve ser descartado — quando vem de outra
/// versão do Connector ou está em fila há mais de <see cref="AutomaticMaxAge"/>.</summary>
public static class ReportQueuePolicy
{
    /// <summary>Limite de idade de um report automático; superior a isto é rejeitado na fila local.</summary>
    public static readonly TimeSpan AutomaticMaxAge = TimeSpan.FromHours(48);

    /// <summary>
    /// A report with any other non-empty Source counts as manual, even if its name or message looks
    /// automatic.
    /// </summary>
    public static bool IsAutomatic(ReportRequest r) =>
        // Reports com Source explícito (instalador/vigilancia), ou sem Source mas com InstallerName
        // ou Message do caminho automático.
        r.Source is "instalador" or "vigilancia"
        || (string.IsNullOrEmpty(r.Source)
            && (string.Equals(r.InstallerName, "Vigilância automática", StringComparison.Ordinal)
                || string.Equals(r.InstallerName, "Instalador", StringComparison.Ordinal)
                || r.Message.StartsWith("Alerta automático", StringComparison.Ordinal)
                || r.Message.StartsWith("Registo de instalação do DC2 Inventory Connector", StringComparison.Ordinal)));

    public static string? DiscardReason(ReportRequest r, DateTime now, string currentVersion)
    {
        // The checks run in order: manual reports are kept, then the version is checked, then the
        // age. Age only matters for reports of the current version.
        if (!IsAutomatic(r)) return null;
        // Um report automático gerado por outra versão do Connector já não descreve o estado atual.
        if (string.IsNullOrWhiteSpace(r.AppVersion)) return "report automático em fila de uma versão anterior à 1.1.16 (estado já desatualizado)";
        // The stored version is trimmed and compared case-insensitively, but currentVersion is
        // used as given. The age limit is strict: a report exactly 48 hours old is kept, and one
        // 49 hours old is dropped.
        if (!string.Equals(r.AppVersion.Trim(), currentVersion, StringComparison.OrdinalIgnoreCase))
            return $"report automático em fila da versão {r.AppVersion}, o Connector já está na {currentVersion}";
        // Da mesma versão: descartado só se estiver em fila há demasiado tempo.
        if (now - r.CreatedAt > AutomaticMaxAge) return $"report automático em fila há mais de {AutomaticMaxAge.TotalHours:0} horas";
        return null;
    }
}

/// <summary>
/// Outcome of sending a report: whether it went out, a number and a message.
/// </summary>
public sealed record ReportResult(bool Sent, string Number, string Message);
