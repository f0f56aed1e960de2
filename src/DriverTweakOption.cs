namespace FennoRio.TcpTweaker;

/// <summary>
/// Describes a single network adapter driver registry keyword, with its default value,
/// a suggested optimized value and the allowed options.
/// </summary>
public sealed record DriverTweakOption(
    string Keyword,
    string DisplayName,
    string Description,
    string DefaultValue,
    string OptimizedValue,
    string[] Options);
