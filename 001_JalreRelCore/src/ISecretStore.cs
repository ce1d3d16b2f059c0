/*
 * Defines the key-value store that holds passwords and keys, with operations to read, write and
 * delete by key.
 */
using System.Security.Cryptography;

namespace JalreRel.Core;

/// <summary>
/// Armazenamento das passwords e chaves.
/// </summary>
public interface ISecretStore
{
    string? Get(string key);
    void Set(string key, string value);
    void Delete(string key);
}
