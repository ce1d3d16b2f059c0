/*
 * Chooses the local TCP port for the HTTP listener. The preferred port is tried first, then the
 * ports after it, and each candidate is confirmed free both from the system's listener table and
 * by a trial bind.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace JalreRel.Core;

public static class PortPicker
{
    public const int Default = 8765;

    /// <summary>Porta UDP fixa do discovery LAN, independente da porta HTTP escolhida por
    /// <see cref="Pick"/>.</summary>
    public const int DiscoveryUdp = 8765;

    /// <summary>Devolve <paramref name="preferred"/> se estiver livre; caso contrário a primeira porta
    /// livre no intervalo de <paramref name="span"/> portas seguintes (com circulação).</summary>
    public static int Pick(int preferred, int span = 20)
    {
        // Ports below 1024 or above 65535 fall back to Default.
        if (preferred is < 1024 or > 65535) preferred = Default;
        for (int i = 0; i < span; i++)
        {
            int port = preferred + i;
            // Wraps past the top of the range onto Default. For example, preferred 65530 reaches
            // 65536 at i = 6 and tries 8765 instead.
            if (port > 65535) port = Default + (port - 65536);
            if (IsFree(port)) return port;
        }
        // When no candidate is free, or span is 0, the preferred port is returned unchecked, so
        // the caller's own bind can still fail.
        return preferred;
    }

    public static bool IsFree(int port)
    {
        try
        {
            // A failure to read the listener table is ignored, and the trial bind below decides
            // alone.
            if (IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port))
                return false;
        }
        catch
        {
        }

        try
        {
            // Binding on all interfaces catches ports held on any address; the listener is closed
            // again at once.
            var l = new TcpListener(IPAddress.Any, port);
            l.Start();
            l.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
