/*
 * Decides which network adapters and addresses count as usable on the LAN. Adapters are checked by
 * keywords in their name and description, and IPv4 and IPv6 addresses by family and special
 * ranges.
 */
using System.Net;
using System.Net.Sockets;

namespace JalreRel.Core;

/// <summary>
/// Critérios partilhados por tudo o que anuncia/exibe/guarda/liga endereços: ignora adaptadores
/// virtuais, VPN e túneis (ex.: «Hyper-V Virtual Ethernet Adapter»), cujo endereço não serve a um
/// telemóvel na mesma Wi-Fi.
/// </summary>
public static class LanAddresses
{
    /// <summary>Adaptador a ignorar (virtual, VPN, túnel, Bluetooth, loopback…), pelo nome ou pela descrição.</summary>
    public static bool IsIgnoredAdapter(string name, string description)
    {
        // A case-insensitive substring test on the name and description joined by a space. So
        // "vEthernet (WSL)" matches, and any adapter whose text contains a listed word such as
        // "cisco" is dropped as well.
        var s = (name + " " + description).ToLowerInvariant();
        return new[] { "virtual", "vmware", "hyper-v", "hyperv", "vethernet", "virtualbox", "vbox",
            "docker", "vpn", "wsl", "tun ", "tunnel", "tap-", "tap0", "wireguard", "tailscale",
            "zerotier", "hamachi", "radmin", "nordlynx", "nordvpn", "anyconnect", "cisco", "isatap",
            "teredo", "bluetooth", "pseudo-interface", "hosted network", "wi-fi direct",
            "microsoft wi-fi", "loopback" }.Any(s.Contains);
    }

    /// <summary>IPv4 útil: nem loopback nem link-local (169.254.x.x).</summary>
    public static bool IsLanIPv4(IPAddress a)
        => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)
           && !a.ToString().StartsWith("169.254.");

    /// <summary>IPv6 útil para o link manual: sem loopback, link-local (fe80::), multicast nem Teredo.</summary>
    public static bool IsLanIPv6(IPAddress a)
        => a.AddressFamily == AddressFamily.InterNetworkV6 && !IPAddress.IsLoopback(a)
           && !a.IsIPv6LinkLocal && !a.IsIPv6Multicast && !a.IsIPv6Teredo;
}
