using System.Net.NetworkInformation;

namespace FennoRio.TcpTweaker;

public sealed partial class MainForm : Form
{
    private sealed record InspectionState(List<NetworkAdapterInfo> Adapters, NetworkAdapterInfo? Selected, Dictionary<string, string>? Tcp, Dictionary<string, string>? Adapter, string DriverPath, Dictionary<string, DriverPropertyState>? Driver, bool? Wifi, string Hosts, List<string>? Qos, List<(string Owner, BackupSnapshot Snapshot)> Backups, string Logs, List<string> Notices);
    InspectionState Inspect()
    {
        var notices = new List<string>();
        T S<T>(Func<T> read, T fallback, string feature)
        { var value = CommandRunner.InspectionCancellation.Value; value.ThrowIfCancellationRequested(); try { return read(); } catch (Exception exception) when (exception is not OperationCanceledException) { notices.Add($"{feature}: {exception.Message}"); return fallback; } }
        var adapters = S(NetworkAdapterService.GetInternetAdapters, [], "Network adapters");
        var selected = adapters.FirstOrDefault(a => a.IsActive) ?? adapters.FirstOrDefault();
        string path = DriverPath;
        return new(adapters, selected,
            selected is null ? null : S(selected.GetTcpGlobalParameters, TcpOptimizationService.ReadTcpParameters(null), "TCP read"),
            selected is null ? null : S(selected.GetAdapterRegistry, AdapterDiagnosticService.ReadParameters(null), "Adapter read"),
            path, S(() => DriverInspection.Read(path), NetworkOptimizationMethodCatalog.Definitions.ToDictionary(d => d.Id, d => new DriverPropertyState(d.Id, d.DriverName, "Unavailable")), "Drivers"),
            selected is null ? null : NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Id == selected.Id && n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) ? S(() => (bool?)VerifiedOperations.ReadWifi(selected.Id), (bool?)null, "Wi-Fi") : null,
            S(HostsFileService.GetPath, Environment.SystemDirectory, "Hosts path"),
            S(QosPolicyService.SavedNames, [], "QoS policies"),
            S(BackupManager.GetStoredBackups, [], "Backups"),
            $"{BackupManager.HistoryPath}\n{BackupManager.CrashLogPath}", notices);
    }
}
public sealed record NetworkAdapterInfo(string Id, string Name, string Description, string MacAddress, string IpAddress, string SubnetMask, string Gateway, string DnsServers, string Status, long SpeedMbps, int CurrentMtu, bool IsActive)
{
    public override string ToString() => $"{Name} — {Description} ({(IsActive ? "Active" : "Inactive")})";
}
