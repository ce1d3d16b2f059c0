/*
 * Holds a process-wide exit flag and reason. It decides from them and the close reason whether the
 * UI window may close or the close is cancelled.
 */
using System;

namespace JalreRel.Core;

/// <summary>
/// Política do ciclo de vida da interface: fecha quando foi pedido fim explícito, ou quando o
/// Windows está a encerrar ou o gestor de tarefas fecha a aplicação; fora disso a saída é cancelada.
/// </summary>
public static class UiLifetime
{
    /// <summary>True quando já foi pedido fim explícito.</summary>
    public static bool ExitRequested { get; private set; }

    /// <summary>Última razão conhecida (para log).</summary>
    public static string LastReason { get; private set; } = "";

    public static void RequestExit(string reason)
    {
        // Later calls overwrite the reason, and the flag stays set until Reset.
        ExitRequested = true;
        LastReason = string.IsNullOrWhiteSpace(reason) ? "pedido explícito" : reason.Trim();
    }

    /// <summary>
    /// Clears both values, so code that reads ExitRequested afterwards gets false again.
    /// </summary>
    public static void Reset()
    {
        ExitRequested = false;
        LastReason = "";
    }

    /// <param name="closeReason">Razão do fecho, em texto</param>
    /// <param name="exitRequested">Valor de <see cref="ExitRequested"/> no instante do evento</param>
    public static bool ShouldClose(string closeReason, bool exitRequested)
    {
        // Pedido explícito: fecha.
        if (exitRequested) return true;
        // Windows a encerrar ou gestor de tarefas: fecha também.
        if (closeReason == "WindowsShutDown" || closeReason == "TaskManagerClosing") return true;
        // Every other close reason, compared case-sensitively, keeps the window open.
        return false;
    }

    /// <summary>Mensagem humana da decisão acima.</summary>
    public static string Describe(string closeReason, bool exitRequested, bool cancelled)
    {
        var verb = cancelled ? "saída cancelada (a janela permanece; ficou no tabuleiro se estiver escondida)" : "a interface vai fechar";
        // When an explicit exit was requested, the stored LastReason is reported instead of the
        // event's close reason.
        var reason = exitRequested ? LastReason : closeReason;
        return verb + ". Motivo: " + reason + ".";
    }
}
