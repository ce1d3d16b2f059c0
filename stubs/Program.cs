/*
 * Stand-in (not the real servers): one local HTTPS host, on loopback only, that replaces the
 * vendor's servers (licence, reports, payment, updates) and the billing programs' web APIs that
 * the connector calls. Every class in namespace Stubs with a public static Map(WebApplication)
 * adds its own routes under its own path prefix. The TLS certificate is made at start and its PEM
 * is written to the data folder, so a run can trust it through SSL_CERT_FILE.
 * Settings: STUBS_PORT (default 9443), STUBS_DATA (default ./stubs-data).
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Stubs;

public static class Host
{
    public static string DataDir { get; private set; } = "";

    public static void Main(string[] args)
    {
        var port = int.TryParse(Environment.GetEnvironmentVariable("STUBS_PORT"), out var p) ? p : 9443;
        var app = Build(port, Environment.GetEnvironmentVariable("STUBS_DATA") is { Length: > 0 } d ? d : "stubs-data");
        Console.WriteLine($"Stand-ins em https://127.0.0.1:{port} · dados em {DataDir}");
        app.Run();
    }

    /// <summary>Builds the host with every stand-in's routes; tests start it on their own port.</summary>
    public static WebApplication Build(int port, string dataDir)
    {
        DataDir = Path.GetFullPath(dataDir);
        Directory.CreateDirectory(DataDir);
        var cert = Certificate(Path.Combine(DataDir, "stubs-cert.pem"));
        var b = WebApplication.CreateSlimBuilder();
        b.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Loopback, port, l => l.UseHttps(cert)));
        var app = b.Build();
        foreach (var t in typeof(Host).Assembly.GetTypes().Where(t => t.Namespace == "Stubs"))
            t.GetMethod("Map", BindingFlags.Public | BindingFlags.Static, [typeof(WebApplication)])?.Invoke(null, [app]);
        return app;
    }

    /// <summary>Self-signed certificate for 127.0.0.1 and localhost, kept in the data folder so a
    /// restart serves the same one; its PEM goes to pemPath.</summary>
    static X509Certificate2 Certificate(string pemPath)
    {
        var pfx = Path.ChangeExtension(pemPath, ".pfx");
        if (File.Exists(pfx) && File.Exists(pemPath)) return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(System.Net.IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var c = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(2));
        File.WriteAllBytes(pfx, c.Export(X509ContentType.Pfx));
        File.WriteAllText(pemPath, c.ExportCertificatePem());
        return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
    }
}
