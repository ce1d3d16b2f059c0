/*
 * Manages inbound Windows firewall rules by running netsh and reading its console text, and
 * reports what is listening on a TCP port. Ensure deletes both rules, re-adds the TCP rule for the
 * given port and the UDP rule for the discovery port across all three profiles, then judges the
 * result with Inspect. Inspect reads netsh's show-rule output, in English or Portuguese wording,
 * with help from DetectProfiles. Every netsh call goes through Run, which returns the output, or
 * an exception message, as text instead of throwing. Listen stands apart and reads the active TCP
 * listener table.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;

namespace JalreRel.Core;

/// <summary>
/// Cria e verifica, via netsh, as regras de entrada do firewall do Windows para a porta TCP da app e
/// para a porta UDP da descoberta, em todos os perfis: em Wi-Fi doméstico o Windows marca muitas vezes
/// a rede como «Pública».
/// </summary>
public static class LanFirewall
{
    /// <summary>
    /// Delete and show find rules by this name. The UDP rule uses this name followed by " UDP".
    /// </summary>
    public const string RuleName = "DC2 Inventory Connector";
    public const string Profiles = "private,public,domain";

    /// <summary>Argumentos do netsh que adicionam a regra (também servem para correr à mão como administrador).</summary>
    public static string AddCommand(int port, string proto = "TCP")
        => $"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow protocol={proto} localport={port} profile={Profiles} enable=yes description=\"Terminais DC2 Inventory\"";

    public sealed record Status(bool Present, bool Ok, string ProfilesText, string Detail);

    public static Status Ensure(int port)
    {
        if (!OperatingSystem.IsWindows()) return new Status(false, false, "", "Só no Windows.");
        // Deleting first keeps repeated calls from piling up duplicate rules and drops any old
        // port or profile settings. What netsh answers to these deletes, even when no rule exists,
        // is ignored.
        try
        {
            // Apagar as duas variantes (refazer com perfis certos)
            Run("netsh", $"advfirewall firewall delete rule name=\"{RuleName}\"");
            Run("netsh", $"advfirewall firewall delete rule name=\"{RuleName} UDP\"");

            var tcp = Run("netsh", AddCommand(port, "TCP"));
            // UDP: descoberta LAN
            var udp = Run("netsh", $"advfirewall firewall add rule name=\"{RuleName} UDP\" dir=in action=allow protocol=UDP localport={LanDiscovery.UdpPort} profile={Profiles} enable=yes description=\"Descoberta de terminais DC2 Inventory\"");

            // The returned status comes from reading back the rule named RuleName. The UDP add's
            // output only shows up in the log line when that check fails.
            var s = Inspect(port);
            Log.Write("info", s.Ok
                ? $"Firewall: regra «{RuleName}» activa (TCP {port} + UDP {LanDiscovery.UdpPort}, Privada+Pública+Domínio)."
                : $"Firewall: não consegui activar a regra (TCP {port}). {s.Detail} {tcp.Trim()} {udp.Trim()}");
            // When the rule is absent, netsh's output from the TCP add, such as a refusal for lack
            // of administrator rights, is appended to Detail.
            return s.Present ? s : s with { Detail = (s.Detail + " " + tcp.Trim()).Trim() };
        }
        catch (Exception ex)
        {
            Log.Write("aviso", $"Firewall: {ex.Message}");
            return new Status(false, false, "", ex.Message);
        }
    }

    public static Status Inspect(int port)
    {
        if (!OperatingSystem.IsWindows()) return new Status(false, false, "", "Só no Windows.");
        var txt = Run("netsh", $"advfirewall firewall show rule name=\"{RuleName}\"");
        // Absence is detected from empty output, from netsh's English or Portuguese no-rule
        // messages, or from text that lacks the rule name. The last case also covers Run returning
        // an exception message.
        if (string.IsNullOrWhiteSpace(txt) || txt.Contains("No rules", StringComparison.OrdinalIgnoreCase) ||
            txt.Contains("Nenhuma regra", StringComparison.OrdinalIgnoreCase) || txt.Contains("Nenhuma regras", StringComparison.OrdinalIgnoreCase))
            return new Status(false, false, "", "Regra não encontrada.");
        if (!txt.Contains(RuleName, StringComparison.OrdinalIgnoreCase))
            return new Status(false, false, "", "Regra não encontrada.");

        // The port is searched for as a substring anywhere in the whole output, not in a
        // particular field.
        bool right = txt.Contains(port.ToString(), StringComparison.OrdinalIgnoreCase); // a porta de hoje
        var prof = DetectProfiles(txt);
        bool covPublic = prof.Contains("public") || prof.Contains("all");
        bool covPrivate = prof.Contains("private") || prof.Contains("all");
        // Example: output with the port and "Profiles: Private,Public" gives Ok. Output with the
        // port and "Profiles: Domain" gives Present with Ok false and the Public-network warning.
        bool ok = right && covPublic && covPrivate; // cobrir as duas é o que resolve em Wi-Fi/cabo doméstica
        var profText = prof.Count == 0 ? "(perfil ilegível)" : string.Join(", ", prof);
        var detail = ok ? $"Regra de entrada activa (TCP {port}, perfis: {profText})."
            : right ? $"A regra existe para TCP {port}, mas não cobre a rede Pública (perfis: {profText}). Em Wi-Fi doméstico o Windows marca muitas vezes a rede como Pública, e o telemóvel fica bloqueado."
            : $"A regra existe, mas não indica a porta {port}.";
        // From here on Present is always true, even when Ok is false.
        return new Status(true, ok, profText, detail);
    }

    public sealed record ListenInfo(bool OnAny, bool OnLoopbackOnly, string Addresses);
    public static ListenInfo Listen(int port)
    {
        try
        {
            var eps = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
                      .Where(e => e.Port == port).ToList();
            if (eps.Count == 0) return new ListenInfo(false, false, "nada a escuta");
            bool any = eps.Any(e => e.Address.Equals(IPAddress.Any) || e.Address.Equals(IPAddress.IPv6Any));
            var addrs = eps.Where(e => !e.Address.Equals(IPAddress.Any) && !e.Address.Equals(IPAddress.IPv6Any))
                           .Select(e => e.Address.ToString()).ToList();
            bool loopOnly = !any && addrs.All(a => a == "127.0.0.1" || a == "::1");
            var txt = any ? $"0.0.0.0:{port}" + (addrs.Count > 0 ? " e " + string.Join(", ", addrs.Select(a => $"{a}:{port}")) : "")
                         : string.Join(", ", addrs.Select(a => $"{a}:{port}"));
            return new ListenInfo(any, loopOnly, txt);
        }
        catch (Exception ex) { return new ListenInfo(false, false, ex.Message); }
    }

    /// <summary>
    /// Reads the profile line of the netsh output (Profiles/Perfis), or the whole text when there
    /// is none, so "Action: Allow" or "IP local: Qualquer" on other lines do not count. Any
    /// all-profiles word returns just "all", which Inspect counts as covering both Public and
    /// Private. Example: "Profiles: Domain,Private,Public" gives private, public, domain.
    /// </summary>
    public static List<string> DetectProfiles(string raw)
    {
        var low = (raw.Split('\n').FirstOrDefault(l => l.Contains("profile", StringComparison.OrdinalIgnoreCase) || l.Contains("perfi", StringComparison.OrdinalIgnoreCase)) ?? raw).ToLowerInvariant();
        // perfis todos
        if (low.Contains("all") || low.Contains("todos") || low.Contains("qualquer")) return new() { "all" };
        var list = new List<string>();
        if (low.Contains("private") || low.Contains("privado") || low.Contains("privada")) list.Add("private");
        if (low.Contains("public") || low.Contains("público") || low.Contains("publica") || low.Contains("pública")) list.Add("public");
        if (low.Contains("domain") || low.Contains("domínio") || low.Contains("dominio")) list.Add("domain");
        return list;
    }

    public static string Run(string exe, string args)
    {
        // Start failures, such as a missing executable, come back as the exception message, so
        // callers always get a string.
        try
        {
            // Both streams are redirected and read to their end before waiting, so the result is
            // stdout followed by stderr.
            var psi = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi)!;
            var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            // The 8000 ms wait only limits the wait for exit after both streams have closed; the
            // exit code is never checked.
            p.WaitForExit(8000);
            return output;
        }
        catch (Exception ex) { return ex.Message; }
    }
}
