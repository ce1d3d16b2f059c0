/*
 * Keeps one TLS certificate for the connector and runs the pairing handshake. The constructor
 * loads the PFX at the given path, decrypting it with the password stored in the ISecretStore
 * under "certificate.password". It creates a new certificate when the file is missing, unreadable,
 * keyless or near expiry; CreateAndSave writes the file first and then the password, so the next
 * start finds both. Pairing state (code, expiry, distinct wrong codes, lockout end) is shared
 * under one lock and timed only through Clock. QrText combines the ranked local addresses, port,
 * current code and certificate fingerprint into one link, while token creation and hashing are
 * stateless helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace JalreRel.Core;

/// <summary>Guarda o certificado próprio do Connector (a palavra-passe do PFX fica no cofre de
/// segredos), troca o código de 6 dígitos no emparelhamento, gera tokens de dispositivo e o
/// texto do QR que a app lê (com a impressão digital do certificado).</summary>
public sealed class PairingService
{
    public X509Certificate2 Certificate => certificate;
    /// <summary>
    /// Lowercase hex SHA-256 of the DER certificate bytes, 64 characters; it is recomputed on each
    /// read, so it follows any swap made by Regenerate.
    /// </summary>
    public string Fingerprint => Convert.ToHexString(SHA256.HashData(Certificate.RawData)).ToLowerInvariant();
    public const int MaxFailures = 5;
    public static readonly TimeSpan LockTime = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Every expiry and lockout check reads this delegate, so replacing it moves the whole pairing
    /// timeline without touching the system clock.
    /// </summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    private volatile X509Certificate2 certificate;
    private readonly object l = new();
    private string code = "";
    private DateTime expires = DateTime.MinValue;
    /// <summary>
    /// Distinct wrong codes tried against the current code; the set is ordinal, so repeating the
    /// same wrong guess counts once.
    /// </summary>
    private readonly HashSet<string> wrongCodes = new(StringComparer.Ordinal);
    private DateTime lockedUntil = DateTime.MinValue;
    private readonly ISecretStore secrets;
    private readonly string pfxFile;

    public PairingService(ISecretStore secrets, string? pfxPath = null)
    {
        pfxPath ??= Paths.Certificate;
        this.secrets = secrets;
        pfxFile = pfxPath;
        var pass = secrets.Get("certificate.password");
        // A missing file or a missing stored password skips loading and goes straight to creating
        // a new certificate.
        if (File.Exists(pfxPath) && pass is not null)
        {
            try
            {
                certificate = LoadPfx(pfxPath, pass);
                // Mantém-se o certificado existente enquanto tiver chave privada e mais de 30 dias de validade.
                if (certificate.NotAfter > DateTime.Now.AddDays(30) && certificate.HasPrivateKey)
                    return;
            }
            catch { /* inválido/ilegível → recria abaixo */ }
        }
        // Reached on a missing file or password, on a load failure, or when the loaded certificate
        // fails the 30-day or private-key test; ECDSA is tried first.
        certificate = CreateAndSave(rsa: false);
    }

    /// <summary>Cria novo PFX e guarda a palavra-passe no cofre de segredos.</summary>
    private X509Certificate2 CreateAndSave(bool rsa)
    {
        // 24 random bytes give a 32-character Base64 password.
        var pass = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        byte[] pfx;
        if (rsa) pfx = Create(rsa: true).Export(X509ContentType.Pfx, pass);
        else
        {
            // If exporting the ECDSA certificate throws a CryptographicException, an RSA
            // certificate is built and exported instead.
            try { pfx = Create(rsa: false).Export(X509ContentType.Pfx, pass); }
            catch (CryptographicException) { pfx = Create(rsa: true).Export(X509ContentType.Pfx, pass); }
        }
        File.WriteAllBytes(pfxFile, pfx);
        secrets.Set("certificate.password", pass);
        // Reloads from disk rather than returning the in-memory object, so the key is imported
        // with PfxStorageFlags exactly as on a later start.
        return LoadPfx(pfxFile, pass);
    }

    /// <summary>Força a substituição do certificado por um RSA novo.
    /// Devolve mensagem para log. Afeta apps e scripts que fixam a impressão digital antiga.</summary>
    public string Regenerate()
    {
        var before = Fingerprint;
        certificate = CreateAndSave(rsa: true);
        // Both fingerprints are shown by their first 12 hex characters only.
        return $"certificado do Connector recriado (RSA 2048); impressão digital {before[..12]}… → {Fingerprint[..12]}…";
    }

    /// <summary>Flags para importar o PFX do Connector.
    /// Windows: <b>UserKeySet + Exportable + PersistKeySet</b>; noutros sistemas: Exportable + EphemeralKeySet.</summary>
    public static X509KeyStorageFlags PfxStorageFlags()
    {
        if (OperatingSystem.IsWindows())
            return X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet;
        return X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet;
    }

    private static X509Certificate2 LoadPfx(string path, string pass) =>
        new(File.ReadAllBytes(path), pass, PfxStorageFlags());

    /// <summary>Certificado autoassinado de servidor (ECDSA P-256 ou RSA 2048), válido por 10 anos.</summary>
    public static X509Certificate2 Create(bool rsa = false)
    {
        using AsymmetricAlgorithm key = rsa
            ? RSA.Create(2048)
            : ECDsa.Create(ECCurve.NamedCurves.nistP256);

        // CN estável por equipamento. O QR transporta o fingerprint, portanto a identidade permanece verificada.
        var dn = "CN=DC2 Inventory Connector " + Environment.MachineName + ", O=FENVETO";
        var req = rsa
            ? new CertificateRequest(dn, (RSA)key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            : new CertificateRequest(dn, (ECDsa)key, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            rsa ? X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment : X509KeyUsageFlags.DigitalSignature,
            false));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddDnsName(Environment.MachineName);
        san.AddIpAddress(IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        return req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10));
    }

    /// <summary>Código de 6 dígitos para o QR. Troca no primeiro pedido; a partir daí vale o token.</summary>
    public string NewCode(TimeSpan? ttl = null)
    {
        lock (l)
        {
            // Gives 0 to 999999, zero-padded to six digits, e.g. 4217 becomes "004217".
            code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            expires = Clock() + (ttl ?? TimeSpan.FromMinutes(10));
            // Clearing the set makes the failure count per code; lockedUntil is left as it is.
            wrongCodes.Clear();
            return code;
        }
    }

    /// <summary>Código actual — o mesmo que está no QR do painel. Renova-se sozinho ao expirar,
    /// para o QR ser sempre válido.</summary>
    public string CurrentCode
    {
        get
        {
            lock (l)
            {
                // Also renews on the very first read, since expires starts at MinValue; the lock
                // is reentrant, so NewCode can take it again here.
                if (Clock() > expires) NewCode();
                return code;
            }
        }
    }

    public DateTime ExpiresUtc { get { lock (l) { return expires; } } }

    public TimeSpan LockedFor
    {
        get
        {
            lock (l)
            {
                var timeout = lockedUntil - Clock();
                // E.g. lockedUntil at 12:00:30 and Clock at 12:00:10 gives 20 s; once the end has
                // passed the result is zero, never negative.
                return timeout > TimeSpan.Zero ? timeout : TimeSpan.Zero;
            }
        }
    }

    public bool Consume(string? c)
    {
        lock (l)
        {
            var current = Clock();
            // During a lockout every attempt fails, even the right code, and is not recorded as a
            // wrong guess.
            if (current < lockedUntil) return false;

            // An expired code never matches; FixedTimeEquals also returns false when lengths
            // differ, so null or a five-digit input fails.
            if (!string.IsNullOrEmpty(code) && current <= expires
                && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(c ?? ""), Encoding.ASCII.GetBytes(code)))
            {
                // A correct code is single-use: it is replaced at once.
                NewCode();
                return true;
            }

            wrongCodes.Add(c ?? "");
            // E.g. guesses A, B, A, C, D, E: the repeated A adds nothing, E is the fifth distinct
            // one and triggers the lock; NewCode then clears the set.
            if (wrongCodes.Count >= MaxFailures)
            {
                // Cinco tentativas erradas diferentes para o mesmo código: bloqueio temporário e código novo.
                lockedUntil = current + LockTime;
                NewCode();
            }
            return false;
        }
    }

    /// <summary>Endereços de rede local (IPv4 primeiro, depois IPv6): interfaces com default gateway
    /// à frente; descarta loopback, túneis e adaptadores ignorados (Name e Description).</summary>
    public static List<string> LocalAddresses()
    {
        var ranked = new List<(string ip, int score)>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            if (LanAddresses.IsIgnoredAdapter(ni.Name, ni.Description)) continue;

            var hasGateway = ni.GetIPProperties().GatewayAddresses
                .Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));

            foreach (var u in ni.GetIPProperties().UnicastAddresses)
            {
                var score = (hasGateway ? 10 : 0)
                    + (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 1 : 2);

                if (LanAddresses.IsLanIPv4(u.Address))
                    ranked.Add((u.Address.ToString(), score + 100)); // prioriza IPv4 alcançável pela app
                else if (LanAddresses.IsLanIPv6(u.Address))
                    ranked.Add((u.Address.ToString(), score));
            }
        }
        // Distinct runs after sorting, so an address seen twice keeps its highest-ranked place; at
        // most eight are returned.
        return ranked
            .OrderByDescending(x => x.score)
            .Select(x => x.ip)
            .Distinct()
            .Take(8)
            .ToList();
    }

    /// <summary>O texto que o QR codifica.</summary>
    public string QrText(ConnectorConfig cfg, string profileName) =>
        "dc2c://pair?h=" + string.Join(",", LocalAddresses()) +
        "&p=" + cfg.Port +
        "&n=" + Uri.EscapeDataString(cfg.PcName) +
        "&c=" + CurrentCode +
        "&f=" + Fingerprint +
        "&e=" + Uri.EscapeDataString(profileName);

    /// <summary>Token do dispositivo: segredo de longa duração (base64url, 32 bytes).</summary>
    public static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Uppercase hex of SHA-256 over the UTF-8 token, 64 characters, unlike the lowercase
    /// Fingerprint.
    /// </summary>
    public static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}
