/*
 * Keeps passwords by key outside the settings file. On Windows they go to Credential Manager as
 * generic local-machine credentials whose target name is a fixed prefix plus the key; elsewhere
 * they go to a dictionary that lives only as long as the store instance. SecretStores.Default
 * picks the store by OS. Values are stored as UTF-16 bytes; Get returns null for an absent key and
 * "" for an empty value.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace JalreRel.Core;

/// <summary>
/// Palavras-passe fora do ficheiro de definições: Windows Credential Manager (DPAPI por baixo).
/// Nunca aparecem em JSON/exports. Em não-Windows ficam só em memória.
/// </summary>
public interface ISecretStore
{
    string? Get(string key);
    void Set(string key, string value);
    void Delete(string key);
}

public sealed class WindowsCredentialStore : ISecretStore
{
    private const string Prefix = "DC2InventoryConnector:";

    /// <summary>
    /// Field order must match the native credential structure, because the struct is marshalled
    /// sequentially in both directions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags, Type;
        public string? TargetName, Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist, AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias, UserName;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWriteW(ref CREDENTIAL c, int flags);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredReadW(string target, int type, int flags, out IntPtr cred);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDeleteW(string target, int type, int flags);
    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr p);

    private const int CRED_TYPE_GENERIC = 1, CRED_PERSIST_LOCAL_MACHINE = 2;

    public string? Get(string key)
    {
        // Any read failure, including a key that was never set, yields null.
        if (!CredReadW(Prefix + key, CRED_TYPE_GENERIC, 0, out var ptr)) return null;
        try
        {
            var c = Marshal.PtrToStructure<CREDENTIAL>(ptr);
            if (c.CredentialBlobSize == 0) return "";
            var bytes = new byte[c.CredentialBlobSize];
            Marshal.Copy(c.CredentialBlob, bytes, 0, bytes.Length);
            return Encoding.Unicode.GetString(bytes);
        }
        finally { CredFree(ptr); }
    }

    public void Set(string key, string value)
    {
        // UTF-16 gives two bytes per character, so "abc" becomes a 6-byte blob.
        var bytes = Encoding.Unicode.GetBytes(value);
        // The struct carries only a pointer, so the bytes are copied to unmanaged memory, which is
        // released once CredWriteW returns, whether it succeeds or not.
        var blob = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var c = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = Prefix + key,
                CredentialBlobSize = bytes.Length,
                CredentialBlob = blob,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
                UserName = "DC2InventoryConnector",
                Comment = "DC2 Inventory Connector (FENVETO)"
            };
            if (!CredWriteW(ref c, 0))
                throw new FriendlyException(
                    "Não foi possível guardar a palavra-passe no Gestor de Credenciais do Windows.",
                    "Execute o Connector com uma conta de administrador e tente novamente.");
        }
        finally { Marshal.FreeHGlobal(blob); }
    }

    /// <summary>
    /// The result is ignored, so deleting an absent key has no visible effect.
    /// </summary>
    public void Delete(string key) => CredDeleteW(Prefix + key, CRED_TYPE_GENERIC, 0);
}

public sealed class MemorySecretStore : ISecretStore
{
    /// <summary>
    /// Each instance has its own dictionary, so values set in one MemorySecretStore are not visible
    /// in another.
    /// </summary>
    private readonly Dictionary<string, string> d = new();
    public string? Get(string key) => d.TryGetValue(key, out var v) ? v : null;
    public void Set(string key, string value) => d[key] = value;
    public void Delete(string key) => d.Remove(key);
}

public static class SecretStores
{
    public static ISecretStore Default() => OperatingSystem.IsWindows()
        ? new WindowsCredentialStore()
        : new MemorySecretStore();
}
