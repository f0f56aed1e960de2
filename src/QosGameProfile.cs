namespace FennoRio.TcpTweaker;

/// <summary>
/// Represents a known game, its executable pattern and the DSCP value used to prioritize its traffic.
/// </summary>
public sealed record QosGameProfile(
    string Id,
    string GameName,
    string ExecutablePattern,
    int DscpValue,
    string PriorityLabel,
    string Description);
