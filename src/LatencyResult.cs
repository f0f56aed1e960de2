namespace FennoRio.TcpTweaker;

/// <summary>
/// Immutable result of a ping test against a single target.
/// </summary>
public sealed record LatencyResult(
    string Target,
    string HostName,
    long MinMs,
    long AvgMs,
    long MaxMs,
    int PacketLossPercent,
    string Status);
