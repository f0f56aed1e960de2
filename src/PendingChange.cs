namespace FennoRio.TcpTweaker;

/// <summary>
/// Represents a scheduled modification pending on-device application alongside previous active states.
/// </summary>
public sealed record PendingChange(
    string Key,
    string Category,
    string DisplayName,
    string Target,
    string CurrentValue,
    string NewValue
)
{
    /// <summary>
    /// Defaults to an empty array, so readers can enumerate it without a null check.
    /// </summary>
    public string[] AdapterIds { get; init; } = [];
    public bool AdapterScopeCaptured { get; init; }

    /// <summary>
    /// Used as the display text when the change is listed, showing the value before and after the
    /// arrow.
    /// </summary>
    public override string ToString() => $"{DisplayName} [{Target}]: {CurrentValue} ➔ {NewValue}";
}
