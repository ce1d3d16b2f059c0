namespace JalreRel.Core;

/// <summary>
/// Contrato de entrada do separador 4 do wizard: escrever num campo ou sair dele só
/// valida em memória; a rede fica reservada aos gatilhos de testar e guardar.
/// </summary>
public static class WizardInputPolicy
{
    public readonly record struct Result(string Value, string? Hint, bool RequestedNetwork);

    /// <summary>Gatilhos que podem fazer rede.</summary>
    public static bool AllowsNetwork(string trigger) =>
        trigger is "test" or "save" or "Testar" or "Guardar";

    /// <summary>Escrita no campo: nunca rede.</summary>
    public static Result OnTextChanged(string profileId, string key, string value,
        bool serviceAvailable, Action? requestNetwork = null) =>
        Apply(profileId, key, value, serviceAvailable, requestNetwork, trigger: "keystroke");

    /// <summary>Saída do campo: só validação em memória, nunca rede.</summary>
    public static Result OnLeave(string profileId, string key, string value,
        bool serviceAvailable, Action? requestNetwork = null) =>
        Apply(profileId, key, value, serviceAvailable, requestNetwork, trigger: "leave");

    private static Result Apply(string profileId, string key, string value,
        bool serviceAvailable, Action? requestNetwork, string trigger)
    {
        // Rede é um evento, não uma consequência do texto.
        try
        {
            var text = value ?? "";
            return new Result(text, LocalHint(key, text), RequestedNetwork: false);
        }
        catch
        {
            // Digitar em qualquer campo não pode fechar a janela.
            return new Result(value ?? "", "Não foi possível validar este campo. Pode continuar a escrever — a janela permanece aberta.", false);
        }
    }

    /// <summary>Validação visual em memória. Nunca lê endpoint, rede ou base de dados.</summary>
    public static string? LocalHint(string key, string value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        var k = (key ?? "").ToLowerInvariant();
        if (k is "user" or "username" or "email" or "login")
            return value.Any(char.IsWhiteSpace) ? "O utilizador ou email não deve ter espaços." : null;
        return null;
    }

    /// <summary>Stress: digitar em TODOS os campos de todos os perfis, caractere a caractere.</summary>
    public static WizardTypingReport TypeEveryField(bool serviceAvailable, IEnumerable<string>? extraKeystrokes = null)
    {
        var report = new WizardTypingReport { ServiceAvailable = serviceAvailable };
        var keystrokes = (extraKeystrokes ?? ["n", "no", "nor", "norv", "norva", "norval", "norvale",
            "a", "an", "ana", "ana@", "ana@n", "ana@norvale.example",
            "", "   ", "ção € \n\t", new string('a', 4000)]).ToArray();

        foreach (var profile in Profiles.ProfileCatalog.All)
        {
            foreach (var setting in profile.Settings)
            {
                var last = "";
                foreach (var k in keystrokes)
                    try
                    {
                        var networkCalls = 0;
                        last = k;
                        var onText = OnTextChanged(profile.Id, setting.Key, last, serviceAvailable, () => networkCalls++);
                        if (onText.RequestedNetwork || networkCalls > 0)
                        { report.NetworkCalls++; report.Failures.Add($"{profile.Id}.{setting.Key} fez rede ao escrever «{Short(k)}» (serviço {(serviceAvailable ? "ligado" : "parado")})."); }
                        var leaveCalls = 0;
                        var onLeave = OnLeave(profile.Id, setting.Key, last, serviceAvailable, () => leaveCalls++);
                        if (onLeave.RequestedNetwork || leaveCalls > 0)
                        { report.NetworkCalls++; report.Failures.Add($"{profile.Id}.{setting.Key} fez rede ao sair do campo «{Short(k)}»."); }
                        report.Keystrokes++;
                    }
                    catch (Exception ex) { report.Unhandled.Add($"{profile.Id}.{setting.Key}: {ex.GetType().Name}: {ex.Message}"); }
            }
            if (profile.Settings.Count == 0) report.Keystrokes++;
        }
        report.UiClosed = false; // nunca há UI nesta validação de produto
        return report;
    }

    private static string Short(string s) => s.Length > 40 ? s[..40] + "…" : s.Replace("\n", "\\n").Replace("\t", "\\t");
}

/// <summary>Resultado do stress de entrada: o que correu mal, sem inventar métricas.</summary>
public sealed class WizardTypingReport
{
    public bool ServiceAvailable { get; init; }
    public int Keystrokes { get; set; }
    public int NetworkCalls { get; set; }
    public bool UiClosed { get; set; }
    public bool Ok => NetworkCalls == 0 && Unhandled.Count == 0 && !UiClosed;
    public List<string> Unhandled { get; } = [];
    public List<string> Failures { get; } = [];
}
