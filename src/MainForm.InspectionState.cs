/*
 * Holds one inspection's results for the form in a single record, and defines the adapter record
 * whose ToString builds a display label from its name, description and active flag.
 */
using System.Net.NetworkInformation;

namespace FennoRio.TcpTweaker;

public sealed partial class MainForm : Form
{
    private sealed record InspectionState(List<NetworkAdapterInfo> Adapters, NetworkAdapterInfo? Selected, Dictionary<string, string>? Tcp, Dictionary<string, string>? Adapter, string DriverPath, Dictionary<string, DriverPropertyState>? Driver, bool? Wifi, string Hosts, List<string>? Qos, List<(string Path, BackupSnapshot Snapshot)> Backups, string Logs, List<string> Notices);
}
public sealed record NetworkAdapterInfo(string Id, string Name, string Description, string MacAddress, string IpAddress, string SubnetMask, string Gateway, string DnsServers, string Status, long SpeedMbps, int CurrentMtu, bool IsActive)
{
    /// <summary>
    /// For example, Name "Eth0", Description "NIC" and IsActive false give "Eth0 — NIC (Inactive)".
    /// </summary>
    public override string ToString() => $"{Name} — {Description} ({(IsActive ? "Active" : "Inactive")})";
}
