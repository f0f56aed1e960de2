namespace FennoRio.TcpTweaker;

/// <summary>
/// Represents a standardized configurable network parameter having clear semantic descriptions and valid state arrays.
/// </summary>
public sealed record SettingDefinition(
    string Key,
    string Category,
    string DisplayName,
    string Description,
    string RegistryPath,
    string ValueName,
    string DefaultValue,
    string GamingValue,
    string StreamingValue,
    string[] AllowedValues,
    bool RequiresAdmin = true,
    bool RequiresRestart = false
);
