namespace FennoRio.TcpTweaker;

/// <summary>
/// A single Wi-Fi network and its signal, radio and security details.
/// </summary>
public sealed record WifiNetworkInfo(
    string Ssid,
    string Bssid,
    int SignalPercent,
    string RadioType,
    string Channel,
    string Authentication,
    string Encryption);
