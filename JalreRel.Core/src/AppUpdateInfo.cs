/*
 * Describes a new terminal app version and whether it is newer than the installed one.
 */
namespace JalreRel.Core;

/// <summary>
/// Versão nova da aplicação dos terminais.
/// </summary>
public sealed record AppUpdateInfo(int VersionCode, string VersionName,
    string Url, string Notes, string Sha256, bool Mandatory = false,
    int MinVersionCode = 0, string MinAppVersion = "")
{
    /// <summary>
    /// A zero VersionCode falls back to comparing version names.
    /// </summary>
    public bool IsNewerThan(int currentCode, string currentName = "")
        => VersionCode > currentCode
           || (VersionCode == 0 && !string.IsNullOrWhiteSpace(VersionName) && Ver.Cmp(VersionName, currentName) > 0);
}
