/*
 * The connector's settings file (config.json in the data folder) and the paired terminals it
 * holds. Load gives defaults on a first run with no file, so the engine can always start; a new
 * file is marked with ConfigOrigin, while an older file without the mark keeps the legacy
 * defaults of the profile settings (SettingDef.LegacyDefault). Save writes the whole object.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using JalreRel.Core.Profiles;

namespace JalreRel.Core;

public sealed class ConnectorConfig
{
    /// <summary>Marca das configurações criadas por esta versão (instalações novas).</summary>
    public const string OriginNew = "nova";

    public int Port { get; set; } = PortPicker.Default;
    public string PcName { get; set; } = Environment.MachineName;
    /// <summary>Programa de faturação escolhido; "" enquanto não há escolha.</summary>
    public string ProfileId { get; set; } = "";
    public bool WizardDone { get; set; }
    public bool WatchInbox { get; set; }
    /// <summary>"" = a pasta por omissão (Paths.DefaultInboxDir).</summary>
    public string InboxDir { get; set; } = "";
    public bool AutoDeliver { get; set; } = true;
    public bool CheckUpdates { get; set; } = true;
    public bool ShowTheoreticalDefault { get; set; }
    public bool PdfIncludeDiff { get; set; }
    /// <summary>"" = a pasta por omissão (Paths.DefaultExportDir).</summary>
    public string StandaloneExportDir { get; set; } = "";
    /// <summary>null = config.json antigo, sem marca de origem.</summary>
    public string? ConfigOrigin { get; set; }
    public List<TerminalInfo> Terminals { get; set; } = new();
    /// <summary>Valores das definições do perfil, por chave.</summary>
    public Dictionary<string, string> Settings { get; set; } = new();
    /// <summary>Mapeamentos do utilizador, por "perfil:tipoDeDocumento".</summary>
    public Dictionary<string, List<FieldMap>> MappingOverrides { get; set; } = new();
    public List<XdLogicalProfile>? XdProfiles { get; set; }

    [JsonIgnore]
    public string EffectiveInbox => string.IsNullOrWhiteSpace(InboxDir) ? Paths.DefaultInboxDir : InboxDir;

    public string Setting(string key, string fallback) => Settings.TryGetValue(key, out var v) ? v : fallback;

    public static ConnectorConfig Load(string path)
    {
        if (!File.Exists(path)) return new ConnectorConfig { ConfigOrigin = OriginNew };
        try { return JsonSerializer.Deserialize<ConnectorConfig>(File.ReadAllText(path), Dc2Document.Json) ?? new ConnectorConfig(); }
        catch (JsonException ex)
        {
            Log.Write("erro", "config.json ilegível, a usar valores por omissão: " + ex.Message);
            return new ConnectorConfig();
        }
    }

    /// <summary>Grava num ficheiro temporário e troca-o, para não deixar um config.json a meio.</summary>
    public void Save(string path)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions(Dc2Document.Json) { WriteIndented = true }));
        File.Move(tmp, path, overwrite: true);
    }
}

/// <summary>Terminal emparelhado: só o hash do token fica guardado.</summary>
public sealed class TerminalInfo
{
    public string DeviceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string TokenHash { get; set; } = "";
    public DateTime PairedAt { get; set; }
    public DateTime LastSeen { get; set; }
    public string AppVersion { get; set; } = "";
    public bool Enabled { get; set; } = true;
}
