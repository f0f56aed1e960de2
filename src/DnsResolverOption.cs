namespace FennoRio.TcpTweaker;

/// <summary>
/// Represents a known public DNS resolver with primary and secondary IPv4 addresses and a DoH template.
/// </summary>
public sealed record DnsResolverOption(
    string Id,
    string Name,
    string PrimaryIpv4,
    string SecondaryIpv4,
    string DohTemplate,
    string Description);
