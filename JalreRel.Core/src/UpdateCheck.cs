/*
 * Describes an available Connector update and builds the texts shown for it: a title, a banner
 * with at most 420 characters of notes, and a toast of at most 198 characters. It also holds the
 * rule for when to show the notice again.
 */
namespace JalreRel.Core;

/// <summary>
/// Atualização disponível do próprio Connector.
/// </summary>
public sealed record UpdateInfo(string Version, string Url, string Notes, string Sha256,
    bool Mandatory = false, string MinAppVersion = "", bool Fix = false, string Signature = "")
{
    public bool IsNewerThan(string current) => Ver.Cmp(Version, current) > 0;
}

/// <summary>
/// Como se apresenta uma atualização disponível na janela.
/// </summary>
public static class UpdateNotice
{
    /// <summary>Intervalo mínimo entre avisos da mesma versão.</summary>
    public static readonly TimeSpan RemindEvery = TimeSpan.FromHours(24);

    /// <summary>Título do aviso; indica se a atualização é obrigatória e se traz correções.</summary>
    public static string Title(UpdateInfo u)
    {
        // Mandatory takes precedence, and the fix suffix is added to whichever title is chosen.
        return u.Mandatory ? "Atualização obrigatória disponível (versão " + u.Version + ")" + (u.Fix ? " com correções" : "")
            : u.Fix ? "Há uma atualização disponível (versão " + u.Version + ") com correções"
            : "Há uma atualização disponível (versão " + u.Version + ")";
    }

    public static string Banner(UpdateInfo u, string currentVersion)
    {
        var notes = (u.Notes ?? "").Trim();
        // Notes over 420 characters are cut, trailing whitespace is trimmed, and then an ellipsis
        // is added.
        if (notes.Length > 420) notes = notes[..420].TrimEnd() + "…";
        return Title(u) + ". Tem a versão " + currentVersion + "." + ((u.Fix || u.Mandatory) ? " Recomendamos atualizar já." : "") + (notes == "" ? "" : Environment.NewLine + notes);
    }

    public static string ToastText(UpdateInfo u)
    {
        // Only the first sentence or line of the notes is kept, splitting on ". " or a newline.
        var first = ((u.Notes ?? "").Trim()).Split(new[] { ". ", "\n" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "";
        var s = "Carregue aqui e depois em «Atualizar agora»." + (first == "" ? "" : " " + first);
        // Longer texts keep 197 characters plus an ellipsis, so the result never exceeds 198
        // characters.
        return s.Length <= 198 ? s : s[..197] + "…";
    }

    /// <summary>Mostrar o aviso: sempre no 1.º da sessão, depois a cada versão nova ou, para a mesma versão, passado RemindEvery.</summary>
    public static bool ShouldRemind(UpdateInfo? u, string currentVersion, bool firstOfSession,
        string lastVersion, DateTime? lastShownUtc, DateTime nowUtc)
    {
        if (u is null || !u.IsNewerThan(currentVersion)) return false;
        if (firstOfSession) return true;
        if (!string.Equals(lastVersion ?? "", u.Version, StringComparison.OrdinalIgnoreCase)) return true;
        // Reminders for the same version wait a full 24 h: a notice shown at 10:00 is not shown
        // again at 09:59 the next day, but is shown at 10:00.
        return lastShownUtc is null || (nowUtc - lastShownUtc.Value) >= RemindEvery;
    }
}
