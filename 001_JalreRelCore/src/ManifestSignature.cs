using System.Security.Cryptography;
using System.Text;

namespace JalreRel.Core;

/// <summary>O instalador só aceita um manifesto assinado pela chave privada do fornecedor.
/// A chave pública é embebida abaixo.</summary>
public static class ManifestSignature
{
    /// <summary>Chave pública P-256, uncompressed sem prefixo 0x04 — base64 (64 bytes).</summary>
    public const string PublicKey = "nO+alzFCCtr31t2UQqk/GeciC7D6hFOP0UK5iyA6D5uIJwo5Lv1Ty0ahAwxesxjW6IVuyWvMxeSzjB1F3ka34w==";

    /// <summary>O que realmente é assinado: versão, URL, SHA-256, notas, fix, mandatory e minAppVersion,
    /// cada um precedido do seu tamanho em bytes. Qualquer byte alterado no manifesto invalida a assinatura.</summary>
    public static string Canonical(UpdateInfo u)
    {
        var sb = new StringBuilder("JALREREL-MANIFEST-1\n");
        void F(string k, string v) => sb.Append(k).Append('=').Append(Encoding.UTF8.GetByteCount(v)).Append(':').Append(v).Append('\n');
        F("version", u.Version ?? "");
        F("url", u.Url ?? "");
        F("sha256", (u.Sha256 ?? "").Trim().ToLowerInvariant());
        F("notes", u.Notes ?? "");
        F("fix", u.Fix ? "true" : "false");
        F("mandatory", u.Mandatory ? "true" : "false");
        F("minAppVersion", u.MinAppVersion ?? "");
        return sb.ToString();
    }

    /// <summary>Verdadeiro só se a assinatura (Base64 de DER) corresponder ao canónico.</summary>
    public static bool Verify(UpdateInfo u, string publicKey = PublicKey)
    {
        try
        {
            var raw = Convert.FromBase64String(publicKey);
            if (raw.Length != 64 || string.IsNullOrWhiteSpace(u.Signature)) return false;
            using var ec = ECDsa.Create(new ECParameters
            {
                Curve = System.Security.Cryptography.ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = raw[..32], Y = raw[32..] }
            });
            return ec.VerifyData(Encoding.UTF8.GetBytes(Canonical(u)), Convert.FromBase64String(u.Signature.Trim()),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch { return false; }
    }
}
