/*
 * Bundles a WLAN scan's networks, warnings and interface count.
 */
namespace FennoRio.TcpTweaker;

public sealed record WifiScanResult(List<WifiNetworkInfo> Networks, List<string> Warnings, int InterfaceCount);
