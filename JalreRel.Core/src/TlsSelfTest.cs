/*
 * Checks from the same machine that the Connector's own HTTPS port answers. If the port accepts
 * TCP but the TLS handshake fails, it recreates the certificate once and checks again. ProbeAsync
 * sorts a failure into a Tcp or Tls stage, and Chain turns the exception into one bounded line for
 * the detail text. TlsSelfHeal uses the stage to decide whether Pairing.Regenerate is worth
 * calling, and leaves the final text in ConnectorEngine.TlsStatus.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;

namespace JalreRel.Core;

public sealed record TlsProbeResult(ProbeStage Stage, string Detail)
{
    public bool Ok => Stage == ProbeStage.Ok;
}

/// <summary>
/// Autoverificação do canal seguro que o Connector oferece:
///   a) o porto está a aceitar ligações («à escuta»);
///   b) o HTTPS negoceia com o certificado que está lá agora.
/// </summary>
public static class TlsSelfTest
{
    /// <returns>Stage Ok com a versão/cifra, ou Tcp/Tls com o porquê em texto corrido.</returns>
    public static async Task<TlsProbeResult> ProbeAsync(int port, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // The linked source stops on either the caller's token or the timeout. One deadline covers
        // both connect and handshake, so with the 5 s default a 3 s connect leaves 2 s for TLS.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout ?? TimeSpan.FromSeconds(5));

        using var tcp = new TcpClient(AddressFamily.InterNetwork);
        try
        {
            await tcp.ConnectAsync(IPAddress.Loopback, port, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any connect failure, including the deadline running out, is reported as the Tcp
            // stage.
            return new TlsProbeResult(ProbeStage.Tcp, $"nada responde em 127.0.0.1:{port} — {Chain(ex, 700)}");
        }

        try
        {
            using var ssl = new SslStream(tcp.GetStream(), false);
            // EnabledSslProtocols None lets the operating system pick the protocol version, so the
            // probe sees what a default client would negotiate.
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                // O que se prova aqui é só que a negociação TLS fecha com o certificado
                // apresentado pelo próprio Connector, não a cadeia do certificado.
                TargetHost = "localhost",
                RemoteCertificateValidationCallback = (_, _, _, _) => true,
                EnabledSslProtocols = SslProtocols.None,
            }, cts.Token).ConfigureAwait(false);
            return new TlsProbeResult(ProbeStage.Ok, $"TLS ok ({ssl.SslProtocol}, {ssl.NegotiatedCipherSuite})");
        }
        catch (Exception ex)
        {
            // Aceita a ligação mas o TLS não fecha.
            return new TlsProbeResult(ProbeStage.Tls,
                $"o serviço aceita a ligação em 127.0.0.1:{port}, mas a negociação TLS falhou — {Chain(ex, 700)}");
        }
    }

    /// <summary>A cadeia de exceções numa linha, redigida (Redact.Text) e limitada a `max` caracteres.</summary>
    public static string Chain(Exception ex, int max = 700)
    {
        var sb = new System.Text.StringBuilder();
        var d = 0;
        // Walks at most six exceptions down the InnerException chain and joins them with arrows,
        // so a deep chain cannot grow the text without bound.
        for (var e = ex; e != null && d < 6; e = e.InnerException, d++)
        {
            if (d > 0) sb.Append(" ← ");
            sb.Append(e.GetType().Name).Append(": ").Append((e.Message ?? "").Trim());
            var extra = new List<string>();
            // SocketException derives from Win32Exception, so it is tested first; a socket error
            // therefore shows its SocketError name rather than the raw native code.
            if (e is System.Net.Sockets.SocketException se) extra.Add("SocketError " + se.SocketErrorCode);
            else if (e is System.ComponentModel.Win32Exception w) extra.Add($"Win32 0x{w.NativeErrorCode:X8}");
            // The HRESULT is added for every other exception with a non-zero value, so a
            // Win32Exception can carry both codes.
            if (e.HResult != 0 && e is not System.Net.Sockets.SocketException) extra.Add($"HRESULT 0x{e.HResult:X8}");
            if (extra.Count > 0) sb.Append(" (").Append(string.Join(", ", extra)).Append(')');
        }
        var s = Redact.Text(sb.ToString().Replace('\r', ' ').Replace('\n', ' '));
        // Truncation keeps the first max characters and appends an ellipsis, so a 750-character
        // chain with max 700 becomes 701 characters.
        return s.Length <= max ? s : s[..max] + "…";
    }

    /// <summary>Explicação em português sobre o que o teste que falhou quer dizer.</summary>
    public static string Explain(TlsProbeResult r) => r.Stage switch
    {
        ProbeStage.Ok => "O serviço responde por HTTPS.",
        ProbeStage.Tcp => "O serviço não está à escuta na porta configurada.",
        ProbeStage.Tls => "O serviço está à escuta, mas a ligação segura (certificado do Connector) falhou. "
                          + "O Connector volta a criar o certificado sozinho ao arrancar; depois disso os terminais têm de ler o QR de novo.",
        _ => "O serviço respondeu com erro.",
    };
}

/// <summary>
/// Se o canal seguro do próprio Connector não negociar, recriar o certificado uma vez e
/// voltar a provar. O resultado fica exposto em ConnectorEngine.TlsStatus.
/// </summary>
public static class TlsSelfHeal
{
    public static async Task<string> RunAsync(
        ConnectorEngine e,
        Func<int, Task<TlsProbeResult>>? probe = null,
        CancellationToken ct = default)
    {
        probe ??= p => TlsSelfTest.ProbeAsync(p, TimeSpan.FromSeconds(5), ct);
        var port = e.Config.Port;
        var first = await probe(port).ConfigureAwait(false);
        // Only a Tls-stage failure triggers regeneration; an Ok result or a port that is not
        // listening is recorded as it is.
        if (first.Stage != ProbeStage.Tls)
        {
            e.TlsStatus = first.Detail;
            Log.Startup("Autoverificação HTTPS: " + first.Detail);
            return e.TlsStatus;
        }

        Log.Startup("FALHA na autoverificação HTTPS: " + first.Detail);
        Log.Write("erro", "Autoverificação HTTPS falhou: " + first.Detail);
        string regenMsg;
        try
        {
            // Regeneration is tried only once per run, and its returned message is only logged.
            regenMsg = e.Pairing.Regenerate();
        }
        catch (Exception ex)
        {
            e.TlsStatus = first.Detail + " · não foi possível recriar o certificado: " + TlsSelfTest.Chain(ex, 700);
            Log.Startup(e.TlsStatus);
            return e.TlsStatus;
        }

        Log.Startup("Autoverificação HTTPS: " + regenMsg + ". Os terminais têm de ler o QR de novo.");
        // The second probe uses the port read before regeneration, and its result becomes the
        // final status whether it passes or fails.
        var after = await probe(port).ConfigureAwait(false);
        e.TlsStatus = after.Ok
            ? after.Detail + " (depois de recriar o certificado; leia o QR de novo nos terminais)"
            : after.Detail;
        Log.Startup((after.Ok ? "Autoverificação HTTPS: " : "FALHA na autoverificação HTTPS após recriar o certificado: ") + e.TlsStatus);
        if (after.Ok)
            Log.Write("aviso", "Certificado do Connector recriado. Leia o QR de novo em cada terminal.");
        return e.TlsStatus;
    }
}
