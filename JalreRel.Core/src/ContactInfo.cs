/*
 * The contact for the vendor's notices (name, email, who installed), kept in contacto.json in the
 * data folder so the service and the window share it. Load never returns null; a missing or
 * unreadable file gives empty fields. Save may throw; its callers catch.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace JalreRel.Core;

public sealed class ContactInfo
{
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    /// <summary>"" ou cliente|parceiro|agente.</summary>
    public string InstalledBy { get; set; } = "";

    [JsonIgnore] public bool HasEmail => IsValidEmail(Email);
    private string path = "";

    private static string DefaultPath => Path.Combine(Paths.DataDir, "contacto.json");

    public static ContactInfo Load(string? path = null)
    {
        path ??= DefaultPath;
        ContactInfo? c = null;
        try { if (File.Exists(path)) c = JsonSerializer.Deserialize<ContactInfo>(File.ReadAllText(path), Dc2Document.Json); }
        catch { /* ficheiro ilegível = sem contacto */ }
        c ??= new ContactInfo();
        c.path = path;
        return c;
    }

    public void Save()
    {
        var p = path.Length > 0 ? path : DefaultPath;
        File.WriteAllText(p, JsonSerializer.Serialize(this, Dc2Document.Json));
    }

    /// <summary>Nome sem espaços a mais, no máximo 80 caracteres (como na interface).</summary>
    public static string CleanName(string? name)
    {
        var n = Regex.Replace(name ?? "", @"\s+", " ").Trim();
        return n.Length > 80 ? n.Substring(0, 80).TrimEnd() : n;
    }

    public static string CleanInstalledBy(string? v) => v is "cliente" or "parceiro" or "agente" ? v : "";

    /// <summary>null quando nome e email servem; senão a mensagem para o utilizador.</summary>
    public static string? Validate(string? name, string email)
    {
        if (CleanName(name) == "") return "Indique o nome do contacto.";
        if (string.IsNullOrWhiteSpace(email)) return "Indique o email do contacto.";
        return IsValidEmail(email) ? null : "O email de contacto não é válido.";
    }

    public static bool IsValidEmail(string email) =>
        Regex.IsMatch((email ?? "").Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
}
