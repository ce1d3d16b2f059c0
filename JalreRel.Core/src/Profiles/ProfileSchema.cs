/*
 * Defines the settings enumerations: the kind of each editable panel field, a Text or Number kind
 * for another field type, and a verification level.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalreRel.Core.Profiles;

/// <summary>Tipo de um campo editável no painel.</summary>
public enum SettingKind
{
    Text,
    Secret,
    Folder,
    File,
    Number,
    Select,
    Check,
}

public enum FwKind
{
    Text,
    Number,
}

public enum Verification
{
    Verificado,
    BestEffort,
    EmDesenvolvimento,
}
