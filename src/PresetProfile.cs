/*
 * Pairs a preset's display text with a map of tweak keys to values.
 */
using System.Collections.Generic;

namespace FennoRio.TcpTweaker;

public sealed record PresetProfile(
    string Id,
    string Title,
    string Subtitle,
    string Description,
    Dictionary<string, string> Tweaks
);
