/*
 * Looks for running third-party security products by process name and turns any hits into a
 * warning sentence for the panel. Detect reads every process name once into a case-insensitive
 * set, then walks the fixed table in order, so the names come out in table order with no repeats.
 * Advice calls Detect and returns null when nothing is found, which lets the panel skip the
 * warning entirely.
 */
using System.Diagnostics;
using System.Runtime.Versioning;

namespace JalreRel.Core;

/// <summary>
/// Deteta antivírus/firewall <b>de terceiros</b> no Windows e devolve o nome comercial.
///
/// O utilizador já tinha dito que tinha antivírus, mas o painel limitava-se a avisar que
/// o antivírus pode bloquear conforme o serviço instalado — genérico e difícil de seguir
/// quando o produto é específico. Este detector só lista os que <i>sabemos</i> ser firewall
/// com intercetação de ligações (entradas/saídas), logo os que de facto podem travar o
/// handshake do DC2 — o Windows Defender não conta, não tem firewall própria para o que
/// está aqui em causa. Corre por nome de processo; não requer privilégios.
/// </summary>
public static class Antivirus
{
    // processo → produto. Só produtos de segurança com firewall/controlo de ligações.
    private static readonly (string Needle, string Label)[] Known =
    [
        ("avp", "Kaspersky"), ("kavpf", "Kaspersky"),
        ("bdagent", "Bitdefender"), ("bdservicehost", "Bitdefender"), ("vsserv", "Bitdefender"),
        ("mcshield", "McAfee"), ("mfeesp", "McAfee"), ("masvc", "McAfee"),
        ("ns", "Norton"), ("nortonsecurity", "Norton"), ("navapsvc", "Norton"),
        ("avastsvc", "Avast"), ("aswengsrv", "Avast"),
        ("avg", "AVG"), ("avgsvc", "AVG"),
        ("ekrn", "ESET"), ("egui", "ESET"),
        ("mbam", "Malwarebytes"), ("mbcloud", "Malwarebytes"),
        ("sophoshealth", "Sophos"), ("savservice", "Sophos"),
        ("tmbmsrv", "Trend Micro"), ("pccntmon", "Trend Micro"),
        ("fshoster64", "F-Secure"), ("fsma", "F-Secure"),
        ("csfalconservice", "CrowdStrike"), ("wrsa", "Webroot"), ("cis", "Comodo"),
    ];

    /// Produtos de segurança de terceiros <b>a executar agora</b> (nomes únicos, ordem de
    /// deteção). Lista vazia se não houver nenhum ou se não conseguir inspecionar.
    [SupportedOSPlatform("windows")]
    public static List<string> Detect()
    {
        // The platform attribute only informs the analyzer; this runtime check is what makes
        // non-Windows callers get an empty list before any process API runs.
        if (!OperatingSystem.IsWindows()) return [];
        try
        {
            // Só o que conta para avisar: o NOME do processo. Pedir MainModule ao
            // pormenor aqui (nomes de sessão, memória…) faz o .NET carregar a tabela
            // completa dos módulos internos do kernel a cada clique de aba — um
            // custo de segundos em hardware da loja.
            var names = Process.GetProcesses()
                .Select(p => { try { return p.ProcessName; } catch { return ""; } })
                .Where(n => n.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var found = new List<string>();
            // Output order follows the table, not the process list, so the same machine always
            // yields the names in the same order.
            foreach (var (needle, label) in Known)
            {
                // A process counts when its name equals the needle or starts with it, ignoring
                // case.
                if (!names.Any(n => n.Equals(needle, StringComparison.OrdinalIgnoreCase)
                                 || n.StartsWith(needle, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // Several table rows share one label, so two matching processes of the same
                // product still produce the name once.
                if (!found.Contains(label)) found.Add(label);
            }
            return found;
        }
        catch { return []; }
    }

    /// <summary>Frase pronta a mostrar no painel a sugerir autorizar o DC2 e as portas.</summary>
    public static string? Advice()
    {
        var names = Detect();
        // Null rather than an empty string tells the caller there is nothing to show.
        if (names.Count == 0) return null;
        var list = string.Join(", ", names);
        return $"Detetei o antivírus/firewall {list}. Mesmo com a regra do Windows, este programa pode estar a bloquear a porta 8765. " +
               "Autorize o «DC2 Inventory Connector» e as portas TCP e UDP 8765 (e a porta TCP actual, se for outra), " +
               "ou desative temporariamente essa firewall só para testar a ligação.";
    }
}
