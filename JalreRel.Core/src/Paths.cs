/*
 * Resolves every data file path under one data folder and sets Windows file permissions on them.
 * DataDir is recomputed and created on each access, so every path property touches the file system
 * and may fall back to a temp folder. Users to be granted access are kept as SIDs in the
 * TrustedUsers file: RememberCurrentUser and RememberSid add to it, RememberedSids reads it, and
 * GrantDataDirAccess and ProtectAdminToken turn it into access rules. All permission work is
 * Windows-only and best effort: failures are swallowed and leave the earlier ACL in place, and on
 * other systems those calls return at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalreRel.Core;

/// <summary>Localização dos dados do Connector e permissões dos ficheiros.</summary>
public static class Paths
{
    public static string DataDir
    {
        get
        {
            // DC2C_DATA sobrepõe-se; senão ProgramData\FENVETO\DC2 Inventory Connector (Windows)
            // ou a pasta local da aplicação (outros sistemas).
            var over = Environment.GetEnvironmentVariable("DC2C_DATA");
            // An empty DC2C_DATA counts as unset.
            var d = !string.IsNullOrEmpty(over) ? over
                : OperatingSystem.IsWindows()
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FENVETO", "DC2 Inventory Connector")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "jalrerel");
            // This runs on every read, and CreateDirectory on an existing folder does nothing. If
            // the temp fallback also fails, the exception reaches the caller.
            try { Directory.CreateDirectory(d); }
            catch
            {
                // Sem permissão de escrita na pasta de dados: usa uma pasta temporária estável.
                d = Path.Combine(Path.GetTempPath(), "jalrerel");
                // A fixed name under the temp folder, so every fallback call lands in the same
                // place.
                Directory.CreateDirectory(d);
            }
            return d;
        }
    }

    public static string Config => Path.Combine(DataDir, "config.json");
    public static string History => Path.Combine(DataDir, "historico.db");
    public static string Certificate => Path.Combine(DataDir, "certificado.pfx");
    public static string AdminToken => Path.Combine(DataDir, "admin.token");
    public static string Licence => Path.Combine(DataDir, "licenca.json");
    public static string LogFile => Path.Combine(DataDir, "registo.log");
    /// <summary>Pasta de saída por omissão dos CSV.</summary>
    public static string DefaultExportDir => Path.Combine(DataDir, "Saida");
    /// <summary>Pasta de entrada por omissão dos inventários.</summary>
    public static string DefaultInboxDir => Path.Combine(DataDir, "Entrada");
    /// <summary>Subpasta de picking na pasta de saída.</summary>
    public static string PickingDir => Path.Combine(DefaultExportDir, "Picking");
    /// <summary>Registo de arranque do serviço — para diagnóstico pós-instalação.</summary>
    public static string StartupLog => Path.Combine(DataDir, "arranque.log");
    /// <summary>Registo da instalação.</summary>
    public static string InstallLog => Path.Combine(DataDir, "instalacao.log");
    /// <summary>Registo de cliques e erros da janela do Connector.</summary>
    public static string UiLog => Path.Combine(DataDir, "ui.log");
    /// <summary>SIDs dos utilizadores lembrados, a quem é dado acesso à pasta de dados e ao token.</summary>
    public static string TrustedUsers => Path.Combine(DataDir, "utilizadores.sid");
    /// <summary>Estado que o serviço escreve (sucesso/erro); a UI lê-o.</summary>
    public static string ServiceStatusFile => Path.Combine(DataDir, "estado-servico.txt");
    public static string WatchdogState => Path.Combine(DataDir, "vigilancia.json");

    public static IReadOnlyList<string> RememberedSids()
    {
        try
        {
            // Any read or parse error yields an empty list, the same as a missing file, so callers
            // never see an exception.
            return File.Exists(TrustedUsers)
                ? TokenAcl.ParseSidList(File.ReadAllText(TrustedUsers))
                : Array.Empty<string>();
        }
        catch { return Array.Empty<string>(); }
    }

    public static void RememberSid(string? sid)
    {
        // Blank input and SIDs that TokenAcl marks as broad or LocalSystem are never stored.
        if (string.IsNullOrWhiteSpace(sid) || TokenAcl.IsBroad(sid) || TokenAcl.IsLocalSystem(sid)) return;
        try
        {
            var all = RememberedSids().ToList();
            // Matching is case-insensitive after trimming; an entry already present only gets its
            // list ACL reapplied, so no duplicate is written.
            if (all.Any(s => string.Equals(s, sid.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                RestrictSidList(TrustedUsers);
                return;
            }

            all.Add(sid.Trim());
            Directory.CreateDirectory(DataDir);
            // The whole list is rewritten and then restricted.
            File.WriteAllText(TrustedUsers, TokenAcl.FormatSidList(all));
            RestrictSidList(TrustedUsers);
        }
        catch { /* instalação não-admin */ }
    }

    /// <summary>ACL própria da lista de SIDs, sem herança: serviço e administradores alteram,
    /// utilizadores da máquina só lêem.</summary>
    private static void RestrictSidList(string path)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(path)) return;
        try
        {
            if (!File.Exists(path)) return;
            var fi = new FileInfo(path);
            var sec = new System.Security.AccessControl.FileSecurity();
            // Protected with inheritance dropped, so only the rules added below apply and none
            // come from the data folder: the well-known LocalSystem and Administrators SIDs get
            // full control, while Interactive, Remote Interactive Logon and Users only read.
            sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var sid in new[] { TokenAcl.LocalSystem, TokenAcl.BuiltinAdministrators })
                sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(sid),
                    System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            foreach (var sid in new[] { TokenAcl.Interactive, TokenAcl.RemoteInteractive, TokenAcl.BuiltinUsers })
                sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(sid),
                    System.Security.AccessControl.FileSystemRights.ReadAndExecute, System.Security.AccessControl.AccessControlType.Allow));
            // Replaces the file's ACL wholesale; a missing file was already skipped above.
            fi.SetAccessControl(sec);
        }
        catch { /* melhor esforço */ }
    }

    /// <summary>Guarda o SID do utilizador actual (excepto LocalSystem).</summary>
    public static void RememberCurrentUser()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User;
            // The LocalSystem account is skipped, so the service identity is never remembered.
            if (sid is null || sid.IsWellKnown(System.Security.Principal.WellKnownSidType.LocalSystemSid)) return;
            RememberSid(sid.Value);
        }
        catch { /* per-user */ }
    }

    /// <summary>Lê o token de administração e indica se o ficheiro falta, é legível ou foi negado.</summary>
    public static bool TryReadAdminToken(out string token, out TokenAccess access)
    {
        // Outcomes: no file gives Missing and false; a readable file gives Readable, and true only
        // when the trimmed text is not blank; UnauthorizedAccessException gives Denied; any other
        // failure gives Error. token stays empty unless the read succeeded.
        token = "";
        try
        {
            if (!File.Exists(AdminToken)) { access = TokenAccess.Missing; return false; }
            token = File.ReadAllText(AdminToken).Trim();
            access = TokenAccess.Readable;
            return !string.IsNullOrWhiteSpace(token);
        }
        catch (UnauthorizedAccessException)
        {
            access = TokenAccess.Denied;
            return false;
        }
        catch
        {
            access = TokenAccess.Error;
            return false;
        }
    }

    public static void ProtectAdminToken()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // Runs first so the current user is already in RememberedSids when the grant list is
            // built below.
            RememberCurrentUser();
            var tok = AdminToken;
            if (!File.Exists(tok)) return;
            var fi = new FileInfo(tok);
            var sec = fi.GetAccessControl();

            var granted = new List<string>();
            // Only explicit rules are read, inherited ones excluded, and only Allow entries are
            // kept, so deny entries and inherited grants do not carry over to the new ACL.
            foreach (System.Security.AccessControl.FileSystemAccessRule rule in sec.GetAccessRules(true, false, typeof(System.Security.Principal.SecurityIdentifier)))
            {
                if (rule.AccessControlType != System.Security.AccessControl.AccessControlType.Allow) continue;
                granted.Add(((System.Security.Principal.SecurityIdentifier)rule.IdentityReference).Value);
            }

            var owners = new List<string>();
            try
            {
                if (sec.GetOwner(typeof(System.Security.Principal.SecurityIdentifier)) is System.Security.Principal.SecurityIdentifier own)
                    owners.Add(own.Value);
            }
            catch { /* sem owner legível */ }

            // Donos da configuração e da pasta de dados também contam.
            TryAddOwner(Paths.Config, owners);
            // Owners of the token, the config file and the data folder all go into one list; any
            // owner that cannot be read is simply left out.
            TryAddOwner(Paths.DataDir, owners);

            var current = System.Security.Principal.WindowsIdentity.GetCurrent().User;
            var currentSid = current?.Value;
            // isLocalSystem is true only when the process runs as LocalSystem.
            var isLocalSystem = current is not null && current.IsWellKnown(System.Security.Principal.WellKnownSidType.LocalSystemSid);
            // TokenAcl.PrincipalsToGrant picks the final SIDs from explicit grants, remembered
            // users, owners and the current identity; each one gets full control below.
            var keep = TokenAcl.PrincipalsToGrant(
                granted, RememberedSids(), owners, currentSid, isLocalSystem);

            // ACL dedicada ao token, sem herança.
            var clean = new System.Security.AccessControl.FileSecurity();
            clean.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var s in keep)
                clean.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(s),
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.AccessControlType.Allow));
            // The token's ACL is replaced, not merged, so any SID absent from keep loses access.
            fi.SetAccessControl(clean);
        }
        catch { /* melhor esforço */ }
    }

    public static void GrantDataDirAccess()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            RememberCurrentUser();
            var dir = new DirectoryInfo(DataDir);
            if (!dir.Exists) dir.Create();
            // Unlike RestrictSidList and ProtectAdminToken, rules are added to the folder's
            // existing ACL, so earlier grants remain.
            var sec = dir.GetAccessControl();

            void Allow(string sid, System.Security.AccessControl.FileSystemRights rights, bool inherit)
            {
                // Container and object inheritance make new files and subfolders under the data
                // folder pick up these rules.
                var inheritFlags = inherit
                    ? System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit
                    : System.Security.AccessControl.InheritanceFlags.None;
                sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(sid),
                    rights, inheritFlags, System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
            }

            // Serviço e administradores: total.
            Allow(TokenAcl.LocalSystem, System.Security.AccessControl.FileSystemRights.FullControl, inherit: true);
            Allow(TokenAcl.BuiltinAdministrators, System.Security.AccessControl.FileSystemRights.FullControl, inherit: true);

            // Utilizadores interactivos e de sessão remota: modificação.
            Allow(TokenAcl.Interactive, System.Security.AccessControl.FileSystemRights.Modify, inherit: true);
            Allow(TokenAcl.RemoteInteractive, System.Security.AccessControl.FileSystemRights.Modify, inherit: true);

            // Utilizador actual.
            var current = System.Security.Principal.WindowsIdentity.GetCurrent().User;
            // The current user gets Modify unless it is LocalSystem, which already has full
            // control above.
            if (current is not null && !current.IsWellKnown(System.Security.Principal.WellKnownSidType.LocalSystemSid))
                Allow(current.Value, System.Security.AccessControl.FileSystemRights.Modify, inherit: true);

            // Utilizadores lembrados.
            foreach (var sid in RememberedSids())
            {
                // A remembered SID that no longer parses throws in the SecurityIdentifier
                // constructor; it is skipped so the other SIDs are still granted.
                try { Allow(sid, System.Security.AccessControl.FileSystemRights.Modify, inherit: true); }
                catch { /* SID antigo inválido */ }
            }

            dir.SetAccessControl(sec);

            // The SID list keeps its own protected ACL, so it is reasserted after the folder
            // change; log and status files get explicit read access for the machine's users.
            RestrictSidList(TrustedUsers);
            GrantUsersRead(StartupLog);
            GrantUsersRead(InstallLog);
            GrantUsersRead(UiLog);
            GrantUsersRead(LogFile);
            GrantUsersRead(ServiceStatusFile);
        }
        catch { /* melhor esforço */ }
    }

    /// <summary>Leitura partilhada do ficheiro pelos utilizadores da máquina.</summary>
    public static void GrantUsersRead(string path)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(path)) return;
        try
        {
            if (!File.Exists(path)) return;
            var fi = new FileInfo(path);
            var sec = fi.GetAccessControl();
            // Adds read access for Interactive, Remote Interactive Logon and Users to the file's
            // current ACL, and all other rules stay.
            sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(TokenAcl.Interactive),
                System.Security.AccessControl.FileSystemRights.ReadAndExecute, System.Security.AccessControl.AccessControlType.Allow));
            sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(TokenAcl.RemoteInteractive),
                System.Security.AccessControl.FileSystemRights.ReadAndExecute, System.Security.AccessControl.AccessControlType.Allow));
            sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(TokenAcl.BuiltinUsers),
                System.Security.AccessControl.FileSystemRights.ReadAndExecute, System.Security.AccessControl.AccessControlType.Allow));
            fi.SetAccessControl(sec);
        }
        catch { /* melhor esforço */ }
    }

    /// <summary>
    /// Adds Modify for machine users, LocalSystem and Administrators to a file's current ACL; a
    /// missing file or a non-Windows system does nothing.
    /// </summary>
    public static void GrantUsersWrite(string path)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(path)) return;
        try
        {
            if (!File.Exists(path)) return;
            var fi = new FileInfo(path);
            var sec = fi.GetAccessControl();
            // Lista canónica: utilizadores da máquina, serviço e administradores.
            var sids = new[] { TokenAcl.Interactive, TokenAcl.RemoteInteractive, TokenAcl.BuiltinUsers, TokenAcl.LocalSystem, TokenAcl.BuiltinAdministrators };
            foreach (var sid in sids)
                sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(sid),
                    System.Security.AccessControl.FileSystemRights.Modify, System.Security.AccessControl.AccessControlType.Allow));
            fi.SetAccessControl(sec);
        }
        catch { /* melhor esforço */ }
    }

    /// <summary>
    /// Adds the owner SID of a folder or file to owners; folders are checked first, a missing path
    /// adds nothing, and any error is ignored.
    /// </summary>
    private static void TryAddOwner(string path, List<string> owners)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            if (Directory.Exists(path))
            {
                if (new DirectoryInfo(path).GetAccessControl().GetOwner(typeof(System.Security.Principal.SecurityIdentifier))
                    is System.Security.Principal.SecurityIdentifier d)
                    owners.Add(d.Value);
            }
            else if (File.Exists(path))
            {
                if (new FileInfo(path).GetAccessControl().GetOwner(typeof(System.Security.Principal.SecurityIdentifier))
                    is System.Security.Principal.SecurityIdentifier f)
                    owners.Add(f.Value);
            }
        }
        catch { }
    }
}
