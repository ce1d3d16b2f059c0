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
                Q = new ECPoint { X = raw.Take(32).ToArray(), Y = raw.Skip(32).ToArray() }
            });
#if NETFRAMEWORK
            // .NET Framework só verifica o formato IEEE P1363 (r‖s): o DER é convertido antes.
            var p1363 = DerToP1363(Convert.FromBase64String(u.Signature.Trim()));
            return p1363 != null && ec.VerifyData(Encoding.UTF8.GetBytes(Canonical(u)), p1363, HashAlgorithmName.SHA256);
#else
            return ec.VerifyData(Encoding.UTF8.GetBytes(Canonical(u)), Convert.FromBase64String(u.Signature.Trim()),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
#endif
        }
        catch { return false; }
    }

#if NETFRAMEWORK
    /// <summary>SEQUENCE { INTEGER r, INTEGER s } em DER estrito → r‖s com 32 bytes cada; null se
    /// o DER não for exatamente isso.</summary>
    private static byte[]? DerToP1363(byte[] der)
    {
        if (der.Length < 8 || der[0] != 0x30 || der[1] != der.Length - 2) return null;
        var res = new byte[64];
        int pos = 2;
        for (int k = 0; k < 2; k++)
        {
            if (pos + 2 > der.Length || der[pos] != 0x02) return null;
            int len = der[pos + 1], start = pos + 2;
            if (len == 0 || len > 33 || start + len > der.Length) return null;
            // Positivo e mínimo: sem bit de sinal; um 0x00 à frente só antes de um byte ≥ 0x80.
            if ((der[start] & 0x80) != 0 || (der[start] == 0 && (len == 1 || (der[start + 1] & 0x80) == 0))) return null;
            int skip = der[start] == 0 ? 1 : 0;
            if (len - skip > 32) return null;
            Array.Copy(der, start + skip, res, k * 32 + 32 - (len - skip), len - skip);
            pos = start + len;
        }
        return pos == der.Length ? res : null;
    }
#endif
}
