/*
 * Fetches JSON manifests from an update server, turns them into update records and downloads the
 * files they point to only after checks pass. For the connector installer, CheckAsync returns a
 * manifest only if it parses, reports a newer version and passes ManifestSignature.Verify.
 * DownloadAsync then checks the https scheme and the signature again, and finally the SHA-256 of
 * the saved file. For the APK, AppUpdateCache keeps Current and ApkPath as shared static state.
 * ApkPath is set only while a file on disk matches the hash in Current; LoadFromDisk rebuilds this
 * state from the data folder and RefreshAsync replaces it from the server.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace JalreRel.Core;

public static class Ver
{
    // "0.3.3" vs "0.3.1" -> 1 (mais recente). Versões mal formadas → comparação textual.
    public static int Cmp(string a, string b)
    {
        // Norm shapes both inputs so Version.TryParse sees 2 to 4 parts. If either still fails, as
        // "1.0-rc" does, the ordinal case-insensitive text compare decides, and Cmp("1.0-rc",
        // "1.0") is then positive because the shorter string sorts first.
        if (Version.TryParse(Norm(a), out var va) && Version.TryParse(Norm(b), out var vb))
            return va.CompareTo(vb);
        return string.Compare(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
    }

    private static string Norm(string s)
    {
        // Empty segments are dropped, so "1..2" becomes "1.2". Null or blank gives "0.0", a bare
        // "3" gives "3.0", and only the first four parts are kept.
        var p = (s ?? "").Trim().Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (p.Length == 0) return "0.0";
        if (p.Length == 1) return p[0] + ".0";
        return string.Join('.', p.Take(4));
    }
}

public static class UpdateChecker
{
    /// <summary>
    /// Pasta do servidor de atualizações. Uma variável de ambiente DC2C_UPDATE_BASE não vazia
    /// (terminada em "/", p.ex. https://127.0.0.1:9443/norvale/apk/) substitui a fixa.
    /// </summary>
    public static string Base => Environment.GetEnvironmentVariable("DC2C_UPDATE_BASE") is { Length: > 0 } ovr
        ? ovr : "https://norvale.example/apk/";
    /// <summary>
    /// Both URLs are rebuilt on every read, so a changed environment override applies to the next
    /// request. Because they are joined by plain concatenation, the base must end in "/".
    /// </summary>
    public static string ManifestUrl => Base + "norvale-jalrerel.json";
    public static string AppManifestUrl => Base + "norvale-dc2inventory.json";

    public static readonly TimeSpan Interval = TimeSpan.FromDays(1);

    public static UpdateInfo Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        // A field may be a JSON string or a number, so "version": 1.2 is read as "1.2". A missing
        // field, null or any other kind gives "".
        static string S(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : (e.TryGetProperty(k, out var n) && n.ValueKind == JsonValueKind.Number ? n.ToString() : "");
        static bool B(JsonElement e, string k) => e.TryGetProperty(k, out var v) && (v.ValueKind == JsonValueKind.True ||
            (v.ValueKind == JsonValueKind.String && (v.GetString() is "true" or "1" or "yes")));
        var sev = S(r, "severity").Trim().ToLowerInvariant();
        // Severity is trimmed and lower-cased first, so " Crítica" matches. Either boolean field,
        // or any of the listed words, marks the update as a fix.
        var fixFlag = B(r, "fix") || B(r, "important") ||
                      sev is "correcao" or "correção" or "critical" or "importante" or "fix" or "critica" or "crítica";
        // Parse does no validation, so any field can come back empty. The signature is only read
        // here and is checked later by the callers.
        return new(S(r, "version"), S(r, "url"), S(r, "notes"),
                   S(r, "sha256"), B(r, "mandatory"), S(r, "minAppVersion"), fixFlag, S(r, "signature"));
    }

    public static AppUpdateInfo ParseApp(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        static string S(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        static int I(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.TryGetInt32(out var n) ? n : 0;
        static bool B(JsonElement e, string k) => e.TryGetProperty(k, out var v) &&
            (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.String && (v.GetString() is "true" or "1" or "yes")));
        return new(I(r, "versionCode"), S(r, "versionName"), S(r, "url"), S(r, "notes"),
                   S(r, "sha256"), B(r, "mandatory"), I(r, "minVersionCode"), S(r, "minAppVersion"));
    }

    public static async Task<UpdateInfo?> CheckAsync(HttpClient http, string current, CancellationToken ct = default, string? url = null)
    {
        // Every failure returns null: HTTP error, bad JSON, a version that is not newer, a bad
        // signature, and cancellation as well. Only a signature rejection leaves a trace, in
        // LastRejected.
        try
        {
            using var resp = await http.GetAsync(url ?? ManifestUrl, ct);
            if (!resp.IsSuccessStatusCode) return null;
            var info = Parse(await resp.Content.ReadAsStringAsync(ct));
            // The version test comes before the signature test, so a rejection is recorded only
            // for manifests that would otherwise have been offered.
            if (!info.IsNewerThan(current)) return null;
            if (!ManifestSignature.Verify(info))
            {
                LastRejected = $"{DateTime.Now:yyyy-MM-dd HH:mm} — versão {info.Version} recusada: o manifesto não tem uma assinatura Norvale válida.";
                Log.Write("aviso", $"Atualização {info.Version} recusada: o manifesto não tem uma assinatura Norvale válida.");
                return null;
            }
            return info;
        }
        catch { return null; }
    }

    /// <summary>
    /// Static, so it lives across calls. This code only sets it and never clears it.
    /// </summary>
    public static string? LastRejected { get; private set; }

    /// <summary>Descarrega e confirma o hash. Devolve o caminho do instalador.</summary>
    public static async Task<string> DownloadAsync(HttpClient http, UpdateInfo u, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(u.Url) || !u.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            throw new FriendlyException("Ligação da atualização inválida.", "Tente mais tarde ou descarregue em norvale.example/app.");
        // The signature is checked again here because u may not have come through CheckAsync.
        // Canonical covers the sha256 field, so the expected hash is itself signed.
        if (!ManifestSignature.Verify(u))
            throw new FriendlyException("A atualização não tem uma assinatura Norvale válida e não vai ser instalada.", "Contacte a Norvale.");
        // The temp path depends only on Version, so a later download of the same version
        // overwrites the earlier file.
        var dest = Path.Combine(Path.GetTempPath(), "DC2InventoryConnector_Setup_" + u.Version + ".exe");
        var bytes = await http.GetByteArrayAsync(u.Url, ct);
        await File.WriteAllBytesAsync(dest, bytes, ct);
        // A file whose hash does not match is deleted before the exception is thrown, so no bad
        // installer path is left behind.
        if (!VerifySha256(dest, u.Sha256)) { File.Delete(dest); throw new FriendlyException("O ficheiro descarregado não está correto.", "Tente de novo mais tarde."); }
        return dest;
    }

    public static bool VerifySha256(string file, string expected)
    {
        var exp = (expected ?? "").Trim().ToLowerInvariant();
        // Sem hash válido não se confia no ficheiro descarregado.
        if (exp.Length != 64 || !exp.All(Uri.IsHexDigit)) return false;
        // Both sides are lowercase ASCII hex of equal length, which FixedTimeEquals requires to
        // return true.
        var h = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant();
        return CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.ASCII.GetBytes(h), System.Text.Encoding.ASCII.GetBytes(exp));
    }
}

// ───────────────────────── Atualização do APK (separada da do conector Windows) ─────────────────────────
public static class AppUpdateCache
{
    public static AppUpdateInfo? Current { get; private set; }
    public static string? ApkPath { get; private set; }
    public static string Dir => Path.Combine(Paths.DataDir, "Atualizacoes");
    public static string ManifestPath => Path.Combine(Dir, "norvale-dc2inventory.json");

    /// <summary>Reads the cache of the current data folder; what another folder left in memory goes.</summary>
    public static void LoadFromDisk()
    {
        // Clearing both first means a missing or unreadable cache leaves null rather than state
        // from a previous data folder.
        Current = null;
        ApkPath = null;
        try
        {
            if (File.Exists(ManifestPath)) Current = UpdateChecker.ParseApp(File.ReadAllText(ManifestPath));
            // Só se considera disponível se o ficheiro corresponde exatamente ao manifesto
            // guardado — evita abrir um APK antigo/incompleto deixado em cache.
            if (Current is not null)
            {
                // The APK name comes from VersionName. A leftover file is exposed only if its hash
                // matches the stored manifest.
                var apk = Path.Combine(Dir, "dc2-inventory-" + Current.VersionName + ".apk");
                if (File.Exists(apk) && UpdateChecker.VerifySha256(apk, Current.Sha256)) ApkPath = apk;
            }
        }
        catch { }
    }

    /// <summary>Lê o manifesto do APK, descarrega o APK novo em segundo plano e valida o hash. Nunca lança.</summary>
    public static async Task RefreshAsync(HttpClient http, CancellationToken ct = default)
    {
        try
        {
            using var resp = await http.GetAsync(UpdateChecker.AppManifestUrl, ct);
            if (!resp.IsSuccessStatusCode) return;
            var body = await resp.Content.ReadAsStringAsync(ct);
            var info = UpdateChecker.ParseApp(body);
            // A manifest with neither a positive versionCode nor a versionName counts as empty,
            // and the existing cache is left unchanged.
            if (info.VersionCode <= 0 && string.IsNullOrWhiteSpace(info.VersionName)) return;
            Directory.CreateDirectory(Dir);
            // The raw body is saved before the download. A later LoadFromDisk therefore knows the
            // new version even if the download fails.
            await File.WriteAllTextAsync(ManifestPath, body, ct);
            Current = info;
            // O APK anterior deixa de corresponder ao manifesto novo.
            ApkPath = null;
            // A missing or non-https URL leaves Current updated but ApkPath null.
            if (string.IsNullOrWhiteSpace(info.Url) || !info.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
            var dest = Path.Combine(Dir, "dc2-inventory-" + info.VersionName + ".apk");
            // An already downloaded file that passes the hash is reused without a new download.
            if (File.Exists(dest) && UpdateChecker.VerifySha256(dest, info.Sha256)) { ApkPath = dest; return; }
            var bytes = await http.GetByteArrayAsync(info.Url, ct);
            await File.WriteAllBytesAsync(dest, bytes, ct);
            // A failed or cancelled download leaves ApkPath null. LoadFromDisk accepts a file only
            // if its hash matches.
            if (!UpdateChecker.VerifySha256(dest, info.Sha256)) { File.Delete(dest); return; }
            ApkPath = dest;
        }
        catch { }
    }
}
