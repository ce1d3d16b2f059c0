// Compatibilidade net48: o que o .NET Framework 4.8 (e o Mono) não tem e o código partilhado usa.
// Só é compilado para net48 (ver JalreRel.Core.csproj); no net10.0 valem as APIs do próprio .NET.
using System.Net;
using System.Net.Security;

namespace System.Net.Security
{
    /// <summary>Só o que o SocketsHttpHandler abaixo lê: a validação do certificado do servidor.</summary>
    public sealed class SslClientAuthenticationOptions
    {
        public RemoteCertificateValidationCallback? RemoteCertificateValidationCallback { get; set; }
    }
}

namespace System.Net.Http
{
    /// <summary>HttpClientHandler com os nomes do SocketsHttpHandler. Os tempos ficam guardados mas o
    /// .NET Framework não os aplica por pedido; a validação em SslOptions é aplicada.</summary>
    public class SocketsHttpHandler : HttpClientHandler
    {
        public TimeSpan Expect100ContinueTimeout { get; set; }
        public TimeSpan ConnectTimeout { get; set; }
        public TimeSpan PooledConnectionIdleTimeout { get; set; }
        public SslClientAuthenticationOptions SslOptions { get; set; } = new();

        public SocketsHttpHandler() =>
            ServerCertificateCustomValidationCallback = (req, cert, chain, errors) =>
                SslOptions.RemoteCertificateValidationCallback is { } cb ? cb(req, cert, chain, errors) : errors == SslPolicyErrors.None;
    }
}

namespace JalreRel.Core
{
    internal static class Net48Compat
    {
        extension(StringSplitOptions)
        {
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }

        extension(HttpStatusCode)
        {
            public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
        }

        /// <summary>Split com TrimEntries (o .NET Framework só conhece RemoveEmptyEntries).</summary>
        public static string[] Split(this string s, char separator, StringSplitOptions options)
        {
            var parts = s.Split(separator).AsEnumerable();
            if (((int)options & 2) != 0) parts = parts.Select(p => p.Trim());
            if ((options & StringSplitOptions.RemoveEmptyEntries) != 0) parts = parts.Where(p => p.Length > 0);
            return parts.ToArray();
        }
    }
}
