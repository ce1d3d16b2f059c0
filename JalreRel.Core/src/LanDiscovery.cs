/*
 * Answers LAN broadcast queries on a fixed UDP port with a one-line text offer, and lets a client
 * send the same query and collect the offers that come back. The constructor binds the socket and
 * starts Listen on a background task. For each matching datagram, Listen calls the supplied
 * delegate afresh, formats its result with Reply and sends it back to the sender. Query is the
 * client side: it broadcasts QueryText and passes each reply through Parse until its deadline.
 * Dispose cancels the shared token and closes the socket, which ends the listening loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace JalreRel.Core;

/// <summary>
/// Descoberta UDP na LAN. Um cliente manda «DC2C?» por broadcast e
/// o servidor responde com «DC2C!p=&lt;porto&gt;&amp;n=&lt;maquina&gt;&amp;f=&lt;sha256-da-API&gt;&amp;h=&lt;ips&gt;»: em ~1 s o
/// telemóvel fica com o endereço. As respostas enviam-se para o remetente do
/// UDP (o firewall tem de deixar entrar a porta UDP — ver <see cref="LanFirewall"/>).
/// </summary>
public sealed class LanDiscovery : IDisposable
{
    public const int UdpPort = PortPicker.DiscoveryUdp;
    public const string QueryText = "DC2C?";
    public const string Prefix = "DC2C!";

    /// <summary>
    /// Reply and Parse both lower-case Fingerprint. Hosts keeps the order of the h list.
    /// </summary>
    public readonly record struct Offer(int Port, string PcName, string Fingerprint, List<string> Hosts);

    /// <param name="info">O que responder (reavaliado a cada pedido — o endereço pode mudar).</param>
    public LanDiscovery(Func<Offer> info)
    {
        // If binding the port fails, the exception is logged and sock and loop stay null. The
        // object then does nothing, and Dispose still works because it uses sock?.
        try
        {
            sock = new UdpClient(new IPEndPoint(IPAddress.Any, UdpPort)) { EnableBroadcast = true };
            sock.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.IpTimeToLive, true);
            // cts is declared below as a field, but field initializers run before this body, so
            // the token already exists here.
            loop = Task.Run(() => Listen(info, cts.Token));
            Log.Write("info", $"Descoberta UDP a escuta na porta {UdpPort}.");
        }
        catch (Exception ex)
        {
            Log.Write("aviso", $"Descoberta UDP não arrancou (a porta pode estar ocupada): {ex.Message}");
        }
    }

    private readonly UdpClient? sock;
    private readonly CancellationTokenSource cts = new();
    private readonly Task? loop;

    private async Task Listen(Func<Offer> info, CancellationToken ct)
    {
        if (sock == null) return;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var rec = await sock.ReceiveAsync(ct);
                // Only the start is checked, ignoring case, after trimming whitespace and trailing
                // NULs. So "dc2c?\0" and "DC2C?x" both get an answer, and anything else is ignored
                // without a reply.
                if (!Encoding.ASCII.GetString(rec.Buffer).Trim().TrimEnd('\0')
                              .StartsWith(QueryText, StringComparison.OrdinalIgnoreCase)) continue;
                var o = info();
                var text = Reply(o.Port, o.PcName, o.Fingerprint, o.Hosts);
                var bytes = Encoding.ASCII.GetBytes(text);
                // The reply goes to the datagram's source address and port, which is the socket
                // Query opened, not to UdpPort.
                await sock.SendAsync(bytes, bytes.Length, rec.RemoteEndPoint);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                Log.Write("aviso", $"Descoberta UDP: {ex.Message}");
                // The 400 ms pause stops an error that keeps repeating from spinning the loop. If
                // cancellation comes during the pause, the swallowed exception lets the while
                // condition end the loop.
                try { await Task.Delay(400, ct); } catch { }
            }
        }
    }

    public static string Reply(int tcpPort, string pcName, string fingerprint, IEnumerable<string> ips)
        => $"{Prefix}p={tcpPort}&n={Uri.EscapeDataString(pcName ?? "")}&f={(fingerprint ?? "").ToLowerInvariant()}&h={string.Join(",", ips ?? Array.Empty<string>())}";

    /// <summary>Cliente: envia o pedido por broadcast e recolhe respostas durante <paramref name="timeoutMs"/>.</summary>
    public static List<Offer> Query(int timeoutMs = 800, int? localPort = null)
    {
        var found = new List<Offer>();
        try
        {
            using var c = new UdpClient(new IPEndPoint(IPAddress.Any, localPort ?? 0)) { EnableBroadcast = true };
            c.Client.ReceiveTimeout = Math.Max(200, timeoutMs);
            var q = Encoding.ASCII.GetBytes(QueryText);
            c.Send(q, q.Length, new IPEndPoint(IPAddress.Broadcast, UdpPort));
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < until)
            {
                var remain = until - DateTime.UtcNow;
                if (remain <= TimeSpan.Zero) break;
                // Each wait is cut to the time left, but never below 50 ms. With timeoutMs 800 and
                // a reply at 300 ms, the next Receive waits about 500 ms, and the last wait may
                // pass the deadline by up to 50 ms.
                c.Client.ReceiveTimeout = Math.Max(50, (int)remain.TotalMilliseconds);
                try
                {
                    var any = new IPEndPoint(IPAddress.Any, 0);
                    var buf = c.Receive(ref any);
                    // A receive timeout surfaces as SocketException and ends collection. Datagrams
                    // that are not offers just make Parse return null and are skipped.
                    var r = Parse(Encoding.ASCII.GetString(buf));
                    if (r != null) found.Add(r.Value);
                }
                catch (SocketException) { break; }
            }
        }
        catch { }
        // Any other failure, in socket setup or an exception from Parse, lands in the empty catch,
        // so the offers gathered so far are returned, possibly none.
        return found;
    }

    public static Offer? Parse(string raw)
    {
        var text = (raw ?? "").Trim().TrimEnd('\0');
        if (!text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return null;
        // Pairs without '=' are dropped and values are URL-unescaped. A key repeated in any letter
        // case makes ToDictionary throw instead of returning null.
        var kv = text[Prefix.Length..].Split('&')
                 .Select(p => p.Split('=', 2)).Where(a => a.Length == 2)
                 .ToDictionary(a => a[0], a => Uri.UnescapeDataString(a[1]), StringComparer.OrdinalIgnoreCase);
        // A missing, non-numeric or non-positive p rejects the whole offer; n, f and h default to
        // empty. Parsing the Reply example gives port 5000, name "PC Loja", fingerprint "ab12" and
        // two hosts.
        if (!kv.TryGetValue("p", out var ps) || !int.TryParse(ps, out var port) || port < 1) return null;
        var hosts = (kv.GetValueOrDefault("h") ?? "")
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        return new Offer(port, kv.GetValueOrDefault("n") ?? "",
                         (kv.GetValueOrDefault("f") ?? "").ToLowerInvariant(), hosts);
    }

    public void Dispose()
    {
        // Cancelling first makes ReceiveAsync throw OperationCanceledException, so Listen returns.
        // Closing the socket then frees the port for a new instance.
        cts.Cancel();
        try { sock?.Close(); } catch { }
        cts.Dispose();
    }
}
