using System.Collections.Generic;

namespace FennoRio.TcpTweaker;

/// <summary>
/// Represents a single individual advanced setting/parameter.
/// </summary>
public sealed record AdvancedGroupItem(
    string Key,
    string LabelText,
    bool IsEditable,
    string[] AllowedValues,
    string DefaultValue,
    string OptimalValue,
    string Description,
    string RegistryOrSource,
    string? FriendlyName = null,
    string? Subtitle = null)
{
    /// <summary>
    /// Falls back to LabelText when FriendlyName is null, empty or whitespace, trimming trailing
    /// spaces and colons, so "Window Size: " becomes "Window Size".
    /// </summary>
    public string FormattedDisplayName => string.IsNullOrWhiteSpace(FriendlyName) ? LabelText.TrimEnd(' ', ':') : FriendlyName;
}

/// <summary>
/// Represents a logical grouping of settings for a visual tab in the UI.
/// </summary>
public sealed record AdvancedGroupDefinition(
    string GroupTitle,
    List<AdvancedGroupItem> Items,
    string Icon = "⚙\uFE0F",
    System.Drawing.Color? AccentColor = null);
