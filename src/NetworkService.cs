/*
 * Gathers Windows network state for display and applies network changes for the rest of the
 * program. It enumerates adapters, reads TCP/IP, DNS, QoS and driver settings into string
 * dictionaries, and probes latency and path MTU with ICMP. Changes go through RecoveryService and
 * VerifiedOperations. Several public mutators wrap them in Attempt, which opens a BackupService
 * journal before the action and writes an audit line on success or failure. The registry readers
 * swallow errors and return fallback text such as "Unavailable", while writes surface failures as
 * exceptions or as a false result from Attempt. Driver-level edits first locate the adapter's
 * driver key with FindDriverSubKey, then check each value against what the driver advertises.
 */
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;

namespace FennoRio.TcpTweaker;

/// <summary>
/// Holds no fields of its own apart from the hosts path, so each call reads fresh system state and
/// results can differ between calls.
/// </summary>
public static class NetworkService
{
    /// <summary>
    /// Checks the current process identity for the built-in Administrators role; any failure while
    /// obtaining the identity counts as not elevated rather than being thrown.
    /// </summary>
    public static bool IsAdministrator()
    {
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds one NetworkAdapterInfo per interface other than loopback and tunnel, filling missing
    /// fields with display text rather than null, then orders the list so that active, faster
    /// adapters come first.
    /// </summary>
    public static List<NetworkAdapterInfo> GetNetworkAdapters()
    {
        List<NetworkAdapterInfo> adapters = [];

        // A failure during enumeration keeps whatever adapters were already added and returns
        // them, rather than throwing.
        try
        {
            foreach (NetworkInterface interfaceInfo in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (interfaceInfo.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    continue;

                IPInterfaceProperties ipProperties = interfaceInfo.GetIPProperties();
                // Only the first IPv4 unicast address is used; an adapter with only IPv6 addresses
                // shows "Not assigned", which also marks it inactive below.
                string ipv4Address = ipProperties.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString() ?? "Not assigned";
                // Takes the mask of that same first IPv4 address; this is "N/A" when there is no
                // IPv4 address or no mask.
                string ipv4Mask = ipProperties.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.IPv4Mask?.ToString() ?? "N/A";
                // Takes the first gateway in whatever address family the system lists first, so it
                // may be an IPv6 address.
                string gatewayAddress = ipProperties.GatewayAddresses.FirstOrDefault()?.Address.ToString() ?? "N/A";
                // Only IPv4 DNS servers are joined with commas; when none are listed the text
                // becomes "Default / DHCP".
                string dnsAddresses = string.Join(", ", ipProperties.DnsAddresses
                    .Where(d => d.AddressFamily == AddressFamily.InterNetwork).Select(d => d.ToString()));
                if (string.IsNullOrWhiteSpace(dnsAddresses)) dnsAddresses = "Default / DHCP";

                string mac = interfaceInfo.GetPhysicalAddress().ToString();
                // PhysicalAddress.ToString gives bare hex digits, so 001A2B3C4D5E becomes
                // 00-1A-2B-3C-4D-5E; results of any other length are left unchanged.
                if (mac.Length == 12) mac = string.Join("-", Enumerable.Range(0, 6).Select(i => mac.Substring(i * 2, 2)));

                // Read on-demand MTU for this specific adapter
                int adapterMtu = 1500;
                // The MTU starts at 1500 and is replaced only by a positive IPv4 MTU.
                // GetIPv4Properties can fail on adapters without IPv4, and the empty catch absorbs
                // that so the adapter is still listed.
                try
                {
                    IPv4InterfaceProperties? ipv4Props = ipProperties.GetIPv4Properties();
                    if (ipv4Props != null && ipv4Props.Mtu > 0) adapterMtu = ipv4Props.Mtu;
                }
                catch { }

                // Speed is reported in bits per second, so 1,000,000,000 becomes 1000 Mbps; a
                // speed of zero or below is shown as 0.
                long speedMbps = interfaceInfo.Speed > 0 ? interfaceInfo.Speed / 1_000_000 : 0;
                // Active means the interface is up and holds an IPv4 address; the test relies on
                // the sentinel text set above.
                bool isActive = interfaceInfo.OperationalStatus == OperationalStatus.Up && ipv4Address != "Not assigned";

                adapters.Add(new NetworkAdapterInfo(
                    interfaceInfo.Id,
                    interfaceInfo.Name,
                    interfaceInfo.Description,
                    mac,
                    ipv4Address,
                    ipv4Mask,
                    gatewayAddress,
                    dnsAddresses,
                    interfaceInfo.OperationalStatus.ToString(),
                    speedMbps,
                    adapterMtu,
                    isActive));
            }
        }
        catch { /* fallback default */ }

        // Sort adapters: active and faster ones first
        return [.. adapters.OrderByDescending(a => a.IsActive).ThenByDescending(a => a.SpeedMbps)];
    }

    // --- TCP GLOBAL SETTINGS READERS ---

    public static Dictionary<string, string> ReadCurrentTcpGlobalSettings()
    {
        // Keys are case-insensitive. A few entries are stored under two names (HostsPriority and
        // HostPriority, LanmanServerSize and Size), so a lookup by either name finds the same
        // text.
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        var netsh = TcpInspection.Read();
        // Values from TcpInspection come first: each mapping in TcpInspection.Keys stores the
        // inspected value for its key under the mapping's own name.
        foreach (var key in TcpInspection.Keys) values[key.Key] = netsh[key.Value];
        // -1, or any text containing "Disabled" or "ffffffff", collapses to a single disabled
        // label; every other value passes through.
        string FormatThrottlingIndex(string current)
            => current == "-1" || current.Contains("Disabled", StringComparison.OrdinalIgnoreCase) || current.Contains("ffffffff", StringComparison.OrdinalIgnoreCase) ? "disabled: ffffffff" : current;
        // ReadDwordHex already maps an all-ones DWORD (read back as int -1) to the disabled label.
        // The fallback "10" is shown when the value is absent.
        string netThrottleRaw = ReadDwordHex(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex", "10");
        values["NetworkThrottlingIndex"] = FormatThrottlingIndex(netThrottleRaw);
        // Maps the three known SystemResponsiveness values to labels; 0 is labelled as effectively
        // 20, and anything else passes through unchanged.
        string FormatSystemResponsiveness(string current)
            => current switch { "10" => "optimal: 10", "0" => "legacy: 0 (effective 20)", "20" => "default: 20", _ => current };
        string systemResponsiveness = ReadDword(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness", "20");
        values["SystemResponsiveness"] = FormatSystemResponsiveness(systemResponsiveness);
        values["DefaultTTL"] = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DefaultTTL", "64");
        values["EnableICMPRedirect"] = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnableICMPRedirect", "1");
        values["SynAttackProtect"] = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "SynAttackProtect", "1");
        // Fallbacks for absent values here are display text such as "Default (5000)", so consumers
        // cannot assume every entry parses as a number.
        values["MaxUserPort"] = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "MaxUserPort", "Default (5000)");
        values["TcpTimedWaitDelay"] = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpTimedWaitDelay", "Default (120)");
        values["TcpWindowSize"] = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize", "Default (Auto)");
        values["GlobalMaxTcpWindowSize"] = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "GlobalMaxTcpWindowSize", "Default (Auto)");

        string largeSystemCache = ReadDword(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "LargeSystemCache", "0");
        // Only an exact "1" counts as enabled; any other value, including "Unavailable" from a
        // failed read, shows as the default.
        values["LargeSystemCache"] = largeSystemCache == "1" ? "enabled: 1" : "default: 0";
        string size = ReadDword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "Size", "1");
        // Sizes 3 and 2 get labels, and every other value, including a read failure, falls back to
        // the default label.
        values["LanmanServerSize"] = size switch { "3" => "optimized: 3", "2" => "balanced: 2", _ => "default: 1" };
        values["Size"] = values["LanmanServerSize"];
        values["NegativeCacheTime"] = ReadDword(@"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters", "NegativeCacheTime", "5");
        values["MaxNegativeCacheTtl"] = ReadDword(@"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters", "MaxNegativeCacheTtl", "5");
        values["DnsPriority"] = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "DnsPriority", "2000");
        values["HostsPriority"] = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "HostsPriority", "500");
        values["HostPriority"] = values["HostsPriority"];
        values["LocalPriority"] = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "LocalPriority", "499");
        values["NetbtPriority"] = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "NetbtPriority", "2001");
        string nonBest = ReadDword(@"SOFTWARE\Policies\Microsoft\Windows\Psched", "NonBestEffortLimit", "Default (20%)");
        // Both "0" and "0%" normalize to "0"; an absent value shows the default text.
        values["NonBestEffortLimit"] = nonBest == "0" || nonBest == "0%" ? "0" : nonBest;
        // The registry value name contains spaces, unlike the dictionary key it is stored under.
        string doNotUseNla = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\QoS", "Do not use NLA", "Default (0)");
        values["DoNotUseNLA"] = doNotUseNla == "1" ? "optimal: 1" : "default: 0";
        // Reads the per-process feature-control value for explorer.exe, and only from HKLM.
        values["MaxConnectionsPerServer"] = ReadDword(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPERSERVER", "explorer.exe", "Default (6)");
        values["MaxConnectionsPer1_0Server"] = ReadDword(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPER1_0SERVER", "explorer.exe", "Default (4)");
        // Each binary flag below maps its raw value to one of two labels by testing a single
        // value, so the other label also covers absent data and "Unavailable". For example,
        // EnableDCA shows enabled for anything but "0".
        string chimney = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnableTCPChimney", "0");
        values["Chimney"] = chimney == "1" ? "enabled" : "disabled";
        string dca = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnableDCA", "1");
        values["EnableDCA"] = dca == "0" ? "disabled" : "enabled";
        string taskOffload = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DisableTaskOffload", "0");
        values["DisableTaskOffload"] = taskOffload == "1" ? "1 (Disabled)" : "0 (Enabled)";
        string pmtu = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnablePMTUDiscovery", "1");
        values["EnablePMTUDiscovery"] = pmtu == "0" ? "0 (Disabled)" : "1 (Enabled)";
        string pmtubh = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnablePMTUBHDetect", "0");
        values["EnablePMTUBHDetect"] = pmtubh == "1" ? "1 (Enabled)" : "0 (Disabled)";
        string tos = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DisableUserTOSSetting", "0");
        values["DisableUserTOSSetting"] = tos == "1" ? "1 (Blocked)" : "0 (Allowed)";
        values["DefaultTOSValue"] = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DefaultTOSValue", "0");
        // Offload state depends on the adapter driver, so the global view always reports it as
        // unavailable; ReadAdapterSettings reads the real values.
        values["LargeSendOffload"] = "Unavailable";
        values["ChecksumOffload"] = "Unavailable";
        return values;
    }

    /// <summary>
    /// Reads per-interface TCP parameters from the Interfaces subkey named by the adapter id, then
    /// summarizes the driver's offload properties.
    /// </summary>
    public static Dictionary<string, string> ReadAdapterSettings(string adapterId)
    {
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        string iface = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + adapterId;
        values["TcpAckFrequency"] = ReadDword(iface, "TcpAckFrequency", "default: n/a");
        values["TCPNoDelay"] = ReadDword(iface, "TCPNoDelay", "default: n/a");
        values["TcpDelAckTicks"] = ReadDword(iface, "TcpDelAckTicks", "default: n/a");
        values["MTU"] = ReadDword(iface, "MTU", "Default (1500)");
        values["TcpWindowSize"] = ReadDword(iface, "TcpWindowSize", "default: n/a");

        string? driver = FindDriverSubKey(adapterId);
        // The loop runs twice: first for keywords starting with *Lso, summarized as
        // LargeSendOffload, then for the remaining offload keywords, summarized as
        // ChecksumOffload.
        foreach (bool lso in new[] { true, false })
        {
            // With no driver key the array is empty; properties that are absent, and properties
            // whose read throws, are both dropped by the "Unavailable" filter.
            string[] offloadValues = driver is null ? [] : RecoveryService.OffloadKeywords.Where(k => k.StartsWith("*Lso", StringComparison.Ordinal) == lso)
                .Select(k => ReadDriverProperty(driver, k, "Unavailable")).Where(v => v != "Unavailable").ToArray();
            // All zeros means disabled. Enabled needs every value at 1 for LSO or 3 for checksum
            // offload, the same values SetOffload writes. Anything else, such as LSO values 1 and
            // 0, is Mixed.
            values[lso ? "LargeSendOffload" : "ChecksumOffload"] = offloadValues.Length == 0 ? "Unavailable" : offloadValues.All(v => v == "0") ? "disabled" : offloadValues.All(v => v == (lso ? "1" : "3")) ? "enabled" : "Mixed";
        }
        return values;
    }

    private static string ReadDword(string subKey, string valueName, string fallback)
    {
        // Returns the value's string form whatever its registry type. The fallback covers a
        // missing key or value, while an exception, such as denied access, yields "Unavailable"
        // instead.
        try { using RegistryKey? key = Registry.LocalMachine.OpenSubKey(subKey); return key?.GetValue(valueName)?.ToString() ?? fallback; }
        catch { return "Unavailable"; }
    }

    /// <summary>
    /// A DWORD arrives as int and a QWORD as long, and the all-ones pattern of either becomes the
    /// disabled label. For example, a QWORD of 4294967295 is shown as "disabled: ffffffff". Other
    /// types pass through ToString.
    /// </summary>
    private static string ReadDwordHex(string subKey, string valueName, string fallback)
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(subKey);
            object? obj = key?.GetValue(valueName);
            if (obj is int iv) return iv == -1 ? "disabled: ffffffff" : iv.ToString();
            if (obj is long lv) return lv == 4294967295 || lv == -1 ? "disabled: ffffffff" : lv.ToString();
            return obj?.ToString() ?? fallback;
        }
        catch { return "Unavailable"; }
    }

    // --- NETSH SETTING APPLICATORS ---

    public static (bool ok, string message) ApplyGlobalNetsh(string parameter, string value)
    {
        // Nothing here catches exceptions from RecoveryService.SetTcp, so a failure reaches the
        // caller; the tuple is (true, ...) whenever the call returns.
        RecoveryService.SetTcp(parameter, value);
        return (true, $"Verified {parameter} = {value}.");
    }

    public static (bool ok, string message) ApplyCongestionProvider(string provider)
    {
        // Same contract as ApplyGlobalNetsh, with the parameter name fixed to congestionprovider.
        RecoveryService.SetTcp("congestionprovider", provider);
        return (true, "Verified congestion provider = " + provider + ".");
    }

    // --- REGISTRY APPLICATORS ---

    public static (bool ok, string message) WriteRegistryDword(string subKey, string valueName, int value)
    {
        // Opens no journal of its own and catches nothing, so an exception from
        // RecoveryService.WriteRegistry goes to the caller.
        RecoveryService.WriteRegistry(subKey, valueName, value, RegistryValueKind.DWord);
        return (true, $"Verified {valueName} = {value}.");
    }

    public static (bool ok, string message) DeleteRegistryValue(string subKey, string valueName)
    {
        // Asks for removal by passing a null value to RecoveryService.WriteRegistry; as with the
        // write above, errors reach the caller.
        RecoveryService.WriteRegistry(subKey, valueName, null, RegistryValueKind.DWord);
        return (true, "Verified removal of " + valueName + ".");
    }

    // --- ADAPTER MTU STANDALONE ---

    public static (bool ok, string message) SetAdapterMtu(string adapterName, string adapterId, int mtu)
    {
        // Exceptions from VerifiedOperations.Mtu reach the caller, and this method opens no
        // journal; adapterName is used only in the message.
        VerifiedOperations.Mtu(adapterId, mtu);
        return (true, $"Verified persistent and active IPv4 MTU {mtu} for {adapterName}. IPv6 is configured separately.");
    }

    /// <summary>
    /// The probe setting: when FENNORIO_PROBE_HOST is set, every ping and TCP probe is sent to
    /// that host instead of the one named; labels and shown targets stay as they are.
    /// </summary>
    public static string ProbeTarget(string host) =>
        Environment.GetEnvironmentVariable("FENNORIO_PROBE_HOST") is { Length: > 0 } probe ? probe : host;

    /// <summary>
    /// Runs an ICMP Don't-Fragment probe on the system route to <paramref name="targetHost"/>
    /// and reports the largest payload size that succeeds. The recommended MTU is that payload
    /// plus 28 bytes of IPv4+ICMP headers.
    /// </summary>
    public static async Task<int> DetectOptimalMtuAsync(string targetHost = "1.1.1.1",
        IProgress<string>? progress = null)
    {
        // Gives ProbeMtuAsync a probe that sends one Don't-Fragment echo of the requested payload
        // size, with TTL 64 and a 1500 ms timeout, after reporting the on-wire size (payload + 28)
        // to progress.
        return await ProbeMtuAsync(async payload =>
        {
            // One Ping per probe: Mono's Ping may still count the previous send as in progress
            // when the await returns.
            using Ping ping = new();
            progress?.Report($"Testing {payload + 28} bytes on the system route to {targetHost}...");
            // The echo goes to the host chosen by ProbeTarget, while the progress text keeps
            // naming targetHost.
            var reply = await ping.SendPingAsync(ProbeTarget(targetHost), 1500,
                new byte[payload], new PingOptions(64, dontFragment: true));
            return reply.Status;
        });
    }

    /// <summary>Binary-searches ICMP payload sizes; any status other than success or packet-too-big is an immediate error.</summary>
    public static async Task<int> ProbeMtuAsync(Func<int, Task<IPStatus>> probe)
    {
        // The payload range 548 to 1472 matches packet sizes 576 to 1500 once 28 is added. The
        // first probe uses the low end to confirm the route passes at all, and only after a
        // success does the search bisect.
        int low = 548, high = 1472, best = -1;
        while (low <= high)
        {
            // Example: 548 succeeds, so low becomes 549 and the next payload is (549+1472)/2 =
            // 1010. If 1010 is too big, high becomes 1009 and the next payload is 779.
            int payload = best < 0 ? low : (low + high) / 2;
            IPStatus status = await probe(payload);
            if (status == IPStatus.Success) { best = payload; low = payload + 1; continue; }
            // Timeouts and other failures end the search instead of being read as too big, so a
            // lossy route gives an exception rather than a low MTU.
            if (status != IPStatus.PacketTooBig)
                throw new InvalidOperationException($"MTU probe inconclusive ({status}); no MTU recommendation was made.");
            // If the first probe at 548 is too big, high drops to 547, the loop ends with no
            // success, and the throw below fires.
            high = payload - 1;
        }
        if (best < 0) throw new InvalidOperationException("No successful MTU probe; no recommendation was made.");
        // Converts the best payload back to a packet size; a best payload of 1472 gives 1500.
        return best + 28;
    }

    // --- LATENCY TESTING ---

    public static async Task<LatencyResult> MeasureLatencyAsync(string host, string label)
    {
        // The synchronous Ping.Send loop runs on a thread-pool thread. Four pings with a 1500 ms
        // timeout each can take about six seconds against a silent host.
        return await Task.Run(() =>
        {
            using Ping ping = new();
            List<long> rtts = [];
            int failures = 0;
            int attempts = 4;

            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    // An exception from Send counts as a failure, just like a non-success reply.
                    PingReply reply = ping.Send(ProbeTarget(host), 1500);
                    if (reply.Status == IPStatus.Success) rtts.Add(reply.RoundtripTime);
                    else failures++;
                }
                catch { failures++; }
            }

            // This is an integer percentage of four attempts, so loss is always 0, 25, 50, 75 or
            // 100.
            int loss = (failures * 100) / attempts;
            // With no successful replies, the result has zeroed times, full loss and the
            // "Unreachable" label.
            if (rtts.Count == 0)
                return new LatencyResult(host, label, 0, 0, 0, 100, "Unreachable");

            long min = rtts.Min(), max = rtts.Max();
            // The average is truncated, so replies of 10, 11 and 12 ms plus one timeout give avg
            // 11 and loss 25.
            long avg = (long)rtts.Average();
            // Thresholds are strict: an average of exactly 25 ms is Good and exactly 100 ms is
            // High Latency.
            string quality = avg < 25 ? "Excellent" : avg < 60 ? "Good" : avg < 100 ? "Fair" : "High Latency";
            return new LatencyResult(host, label, min, avg, max, loss, quality);
        });
    }

    // --- NETWORK CLEANUP ACTIONS ---

    public static string FlushDnsCache() => RunCommand("ipconfig", "/flushdns");

    public static string ResetTcpStack()
    {
        // A restore point must be created and verified first, and if that fails nothing is reset.
        // Winsock is reset before the IP stack; an exception from the first command keeps the
        // second from running.
        var checkpoint = CreateRestorePoint();
        if (!checkpoint.ok) throw new InvalidOperationException("Reset aborted: " + checkpoint.message);
        string winsockOutput = RunCommand("netsh", "winsock reset");
        string ipResetOutput = RunCommand("netsh", "int ip reset");
        return "Reset commands completed. Restart required. Full recovery uses Windows System Restore, not a settings snapshot." + Environment.NewLine + winsockOutput + Environment.NewLine + ipResetOutput;
    }

    /// <summary>
    /// The script compares the highest restore-point sequence number before and after
    /// Checkpoint-Computer and throws if it did not grow, so a skipped checkpoint counts as
    /// failure. The timeout is 120 s.
    /// </summary>
    public static (bool ok, string message) CreateRestorePoint() => Attempt(() =>
        CommandRunner.PowerShell("$before=(Get-ComputerRestorePoint | Measure-Object -Property SequenceNumber -Maximum).Maximum; Checkpoint-Computer -Description 'FennoRio TCP Tweaker' -RestorePointType MODIFY_SETTINGS; $after=(Get-ComputerRestorePoint | Measure-Object -Property SequenceNumber -Maximum).Maximum; if ($null -eq $after -or $after -le $before) { throw 'No new restore point was created. System protection or its frequency limit may prevent creation.' }", 120_000),
        "A new Windows restore point was created and verified.");

    // --- ADAPTER DNS MANAGER ---

    public static (bool ok, string message) SetAdapterDns(string adapterName, string primaryDns, string secondaryDns) =>
        Attempt(() => VerifiedOperations.Dns(RecoveryService.IdForName(adapterName), primaryDns, secondaryDns),
            "DNS configuration verified.");

    // --- HOSTS MANAGER ---

    public static readonly string HostsFilePath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");

    /// <summary>
    /// A missing file reads as empty text; other I/O errors propagate to the caller.
    /// </summary>
    public static string ReadHostsFile() => File.Exists(HostsFilePath) ? File.ReadAllText(HostsFilePath) : "";

    /// <summary>
    /// Encoding.UTF8.GetBytes produces the bytes without a byte-order mark before
    /// VerifiedOperations.Hosts receives them.
    /// </summary>
    public static (bool ok, string message) SaveHostsFile(string content) =>
        Attempt(() => VerifiedOperations.Hosts(System.Text.Encoding.UTF8.GetBytes(content)), "Hosts content saved and verified.");

    // --- QOS PRIORITIES MANAGER ---

    public static List<string> GetActiveQosPolicies() => CommandRunner.PowerShell(
        "Get-NetQosPolicy -PolicyStore localhost | Select-Object -ExpandProperty Name", 30_000)
        .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
        .Where(n => Catalog.QosProfiles.Any(p => "FennoRio-" + p.Id == n)).ToList();

    /// <summary>
    /// The true argument selects applying the profile; RemoveGameQosPolicy passes false for the
    /// same operation.
    /// </summary>
    public static (bool ok, string message) ApplyGameQosPolicy(QosGameProfile profile) => Attempt(
        () => VerifiedOperations.Qos(profile, true), "Application-owned QoS policy verified.");

    /// <summary>
    /// Single throws when the name matches no catalog profile or more than one; inside Attempt that
    /// becomes a false result instead of an exception.
    /// </summary>
    public static (bool ok, string message) RemoveGameQosPolicy(string policyName) => Attempt(
        () => VerifiedOperations.Qos(Catalog.QosProfiles.Single(p => "FennoRio-" + p.Id == policyName), false),
        "Application-owned QoS policy removal verified.");

    // --- NIC TWEAKING METHODS ---

    /// <summary>
    /// Returns the HKLM registry subkey path of the driver entry for the given NetCfgInstanceId
    /// (adapter GUID) inside HKLM\...\Class\{4d36e972...}, or null if not found.
    /// </summary>
    public static string? FindDriverSubKey(string netCfgInstanceId)
    {
        try
        {
            string netBase = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
            using RegistryKey? baseKey = Registry.LocalMachine.OpenSubKey(netBase);
            if (baseKey is null) return null;

            foreach (string sub in baseKey.GetSubKeyNames())
            {
                if (sub.Length != 4) continue; // driver instance keys are 4-digit (e.g. 0000, 0011)
                using RegistryKey? instKey = baseKey.OpenSubKey(sub);
                if (instKey is null) continue;

                // The stored instance id is compared case-insensitively. The first matching subkey
                // wins, and the returned path is relative to HKLM.
                object? cfgId = instKey.GetValue("NetCfgInstanceId");
                if (cfgId != null && cfgId.ToString()?.Equals(netCfgInstanceId, StringComparison.OrdinalIgnoreCase) == true)
                    return netBase + "\\" + sub;
            }
        }
        catch { /* ignore */ }
        // Reached when no subkey matches, or when opening or enumerating the class key fails.
        return null;
    }

    /// <summary>Reads a current value of a driver advanced property from the driver registry key.</summary>
    public static string ReadDriverProperty(string driverSubKey, string keyword, string fallback = "0")
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(driverSubKey);
            // A missing driver key gives the fallback, but an exception gives "Unavailable", which
            // ReadAdapterSettings filters out.
            if (key is null) return fallback;
            return key.GetValue(keyword)?.ToString() ?? fallback;
        }
        catch { return "Unavailable"; }
    }

    /// <summary>Writes a driver advanced property only after reading the driver's supported values.</summary>
    public static (bool ok, string message) WriteDriverProperty(string driverSubKey, string keyword, string value)
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(driverSubKey);
        // The keyword must already exist on the driver key, so this method only changes existing
        // values and never adds new ones.
        if (key?.GetValue(keyword) is null)
            throw new NotSupportedException("Driver does not expose " + keyword + ".");
        using RegistryKey? node = key.OpenSubKey(@"Ndi\Params\" + keyword);
        using RegistryKey? enumNode = node?.OpenSubKey("enum");
        // Offload keywords are checked against fixed sets: 0 or 1 for *Lso keywords, and 0 to 3
        // for the others. Any other keyword must match a value name under
        // Ndi\Params\<keyword>\enum.
        bool validValue = RecoveryService.OffloadKeywords.Contains(keyword)
            ? keyword.StartsWith("*Lso", StringComparison.Ordinal) ? value is "0" or "1" : value is "0" or "1" or "2" or "3"
            : enumNode?.GetValueNames().Contains(value) == true;
        // When that check fails, a numeric range from the params node's min, max and step is
        // tried. For example, min 0, max 100 and step 10 accept 30 but not 35.
        if (!validValue && node is not null && int.TryParse(value, out int requested)
            && int.TryParse(node.GetValue("min")?.ToString(), out int min) && int.TryParse(node.GetValue("max")?.ToString(), out int max))
        {
            // A missing, unparsable or non-positive step is treated as 1, so every integer in
            // range is accepted.
            int step = int.TryParse(node.GetValue("step")?.ToString(), out int parsedStep) && parsedStep > 0 ? parsedStep : 1;
            validValue = requested >= min && requested <= max && (requested - min) % step == 0;
        }
        if (!validValue)
            throw new NotSupportedException($"Driver does not advertise {value} as a valid value for {keyword}.");
        // The existing value's kind is kept: DWORD properties are written as parsed integers and
        // string properties as text.
        RegistryValueKind kind = key.GetValueKind(keyword);
        if (kind is not RegistryValueKind.String and not RegistryValueKind.DWord)
            throw new NotSupportedException("Unsupported driver value type.");
        RecoveryService.WriteRegistry(driverSubKey, keyword,
            kind == RegistryValueKind.DWord ? int.Parse(value) : value, kind);
        return (true, "Verified driver property " + keyword + ". Restart Windows to activate.");
    }

    /// <summary>
    /// Disables the supported Ethernet power-saving properties on the driver registry key:
    /// *EnergyEfficientEthernet, EnableGreenEthernet and EEELinkAdvertisement.
    /// </summary>
    public static (bool ok, string message) DisableAdapterPowerSaving(string driverSubKey) => Attempt(() =>
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(driverSubKey);
        // Only the listed properties the driver already exposes are written. Each write goes
        // through WriteDriverProperty, so a property whose advertised values exclude 0 throws and
        // stops the loop, and Attempt then reports failure.
        string[] supported = new[] { "*EnergyEfficientEthernet", "EnableGreenEthernet", "EEELinkAdvertisement" }
            .Where(k => key?.GetValue(k) is not null).ToArray();
        if (supported.Length == 0) throw new NotSupportedException("This driver exposes no supported Ethernet power-saving properties.");
        foreach (string propertyName in supported) WriteDriverProperty(driverSubKey, propertyName, "0");
    }, "Supported Ethernet power-saving properties verified. Restart Windows to activate.");

    // --- WIFI TWEAKING METHODS ---

    public static WifiScanResult ScanWifiNetworks()
    {
        // CommandRunner.InspectionCancellation supplies the cancellation token for the scan.
        return WifiInspection.Read(CommandRunner.InspectionCancellation.Value);
    }

    /// <summary>
    /// Resolves the interface name to an id through RecoveryService before calling
    /// VerifiedOperations.Wifi; the success message depends on the requested state.
    /// </summary>
    public static (bool ok, string message) SetWlanAutoconfig(string interfaceName, bool enabled) =>
        Attempt(() => VerifiedOperations.Wifi(RecoveryService.IdForName(interfaceName), enabled), enabled ?
            "WLAN automatic connection enabled and verified." : "WLAN automatic connection disabled and verified. Windows will not automatically connect this adapter.");

    /// <summary>Enables or disables IPv6 for the selected adapter through binding control.</summary>
    public static (bool ok, string message) SetIpv6State(string adapterName, bool enabled) =>
        Attempt(() => VerifiedOperations.Ipv6(RecoveryService.IdForName(adapterName), enabled), "IPv6 binding verified.");

    /// <summary>Sets Prefer IPv4 over IPv6 (DisabledComponents bit 0x20).</summary>
    public static (bool ok, string message) SetIpv4PrecedenceOverIpv6() => Attempt(() =>
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters");
        // Existing DisabledComponents bits are preserved by OR-ing in 0x20, so 0x01 becomes 0x21;
        // an absent or non-DWORD value is treated as 0.
        int current = key?.GetValue("DisabledComponents") is int iv ? iv : 0;
        RecoveryService.WriteRegistry(@"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters", "DisabledComponents", current | 0x20, RegistryValueKind.DWord);
    }, "IPv4 preference bit saved and verified; restart Windows to apply.");

    // --- PROCESS EXECUTION HELPERS ---

    public static string RunCommand(string fileName, string args)
    {
        // PowerShell requests are not started as a process here: the text after "-Command " is
        // passed to CommandRunner.PowerShell with a 30 s timeout.
        if (fileName.StartsWith("powershell", StringComparison.OrdinalIgnoreCase))
        {
            int index = args.IndexOf("-Command ", StringComparison.OrdinalIgnoreCase);
            if (index < 0) throw new ArgumentException("A PowerShell command is required.");
            // index + 9 skips the nine characters of "-Command "; surrounding spaces and double
            // quotes are then trimmed, so -Command "Get-Date" yields Get-Date.
            return CommandRunner.PowerShell(args[(index + 9)..].Trim().Trim('"'), 30_000);
        }
        // Other commands resolve to <name>.exe in the Windows system folder, with any directory or
        // extension in fileName dropped. For example, a fileName of netsh.cmd becomes the system
        // folder's netsh.exe.
        string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), Path.GetFileNameWithoutExtension(fileName) + ".exe");
        // Blocks on the asynchronous run with a 15 s timeout and returns the output that
        // RequireSuccess produces.
        return CommandRunner.ExecuteAsync(target, args, 15_000).GetAwaiter().GetResult().RequireSuccess();
    }

    // --- PERSISTENCE HELPERS ---

    public static int GetSavedConnectionSpeed(int defaultSpeed = 6)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\FennoRio\TcpTweaker", false);
            // Only a DWORD value from 1 to 10 is accepted; anything else, or a read failure,
            // returns defaultSpeed.
            if (key != null && key.GetValue("ConnectionSpeed") is int val)
            {
                if (val >= 1 && val <= 10) return val;
            }
        }
        catch { }
        return defaultSpeed;
    }

    public static void SaveConnectionSpeed(int speed)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\FennoRio\TcpTweaker");
            // The value is clamped to 1..10, so 15 is stored as 10; write failures are ignored.
            key.SetValue("ConnectionSpeed", Math.Clamp(speed, 1, 10), RegistryValueKind.DWord);
        }
        catch { }
    }

    // --- SHARED EXECUTION HELPER ---

    public static (bool ok, string message) Attempt(Action action, string success)
    {
        try
        {
            // The snapshot and journal scope are created before the action runs. The scope stays
            // open while the action and the audit line run, and the journal's Id is appended to
            // the success message.
            BackupSnapshot journal = BackupService.CreateSnapshot(new(), "operation");
            using var journalScope = BackupService.BeginJournal(journal);
            action();
            BackupService.LogAudit(success + " Recovery: " + journal.Id);
            return (true, success + " Recovery: " + journal.Id);
        }
        catch (Exception ex)
        {
            // Any exception, including one from creating the snapshot, is logged and turned into a
            // false result carrying the exception's own message.
            BackupService.LogAudit("Operation failed: " + ex.Message);
            return (false, ex.Message + " Any completed writes have a recovery journal.");
        }
    }

    /// <summary>Runs a command but returns "Unavailable" instead of raising.</summary>
    private static string ReadOptionalCommand(string file, string arguments)
    {
        try { return RunCommand(file, arguments); }
        catch { return "Unavailable"; }
    }

    /// <summary>Toggles all supported Large Send Offload (IPv4/IPv6) or Checksum Offload properties
    /// on the driver registry key.</summary>
    public static void SetOffload(string adapterId, bool lso, bool enabled)
    {
        // Nothing in this method catches exceptions, so a missing driver key, no supported
        // keywords, or a rejected value all reach the caller.
        string path = FindDriverSubKey(adapterId) ?? throw new InvalidOperationException("Driver identity unavailable.");
        // Picks the *Lso keywords when lso is true and the other offload keywords otherwise, then
        // keeps only those present on the driver key.
        string[] keywords = RecoveryService.OffloadKeywords.Where(k => k.StartsWith("*Lso", StringComparison.Ordinal) == lso).ToArray();
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(path);
        string[] supported = keywords.Where(k => key?.GetValue(k) is not null).ToArray();
        if (supported.Length == 0) throw new NotSupportedException("No supported offload properties for this adapter.");
        // Enabling writes 1 for LSO and 3 for checksum offload, which is what ReadAdapterSettings
        // reports as enabled. Each write is validated by WriteDriverProperty, and the first
        // rejection stops the loop.
        foreach (string keyword in supported)
            WriteDriverProperty(path, keyword, enabled ? (lso ? "1" : "3") : "0");
    }

    /// <summary>Selects the adapters targeted by a bulk offload action; skip targets none.</summary>
    public static List<NetworkAdapterInfo> SelectTargets(
        IEnumerable<NetworkAdapterInfo> adapters, NetworkAdapterInfo? selected, bool skip, bool all)
        => skip ? [] : all ? adapters.ToList() : selected is not null ? [selected] : [];
}
