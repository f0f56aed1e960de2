/*
 * Holds the fixed tables that describe the network options: stack-wide and per-adapter settings,
 * workload presets, DNS resolver choices, per-executable QoS tags, NIC driver properties, and two
 * columns of grouped advanced items. Each table is a static list filled by a collection
 * initializer before the class is first used. No table holds a reference to another. They are tied
 * together only by matching string ids, such as a preset key naming a GlobalSettings row, or an
 * advanced item reusing the same id. Because those links are plain strings, nothing checks them at
 * compile time, so an id renamed in one table silently stops matching in the others.
 */
using System.Collections.Generic;

namespace FennoRio.TcpTweaker;

/// <summary>
/// Declared static, so it has no instances and its tables are shared by the whole process. Each
/// field is static readonly, which fixes only which List the field points to. Callers can still
/// Add, Remove or replace elements in these lists, and every later reader of the field would then
/// see the altered table.
/// </summary>
public static class Catalog
{
    /// <summary>
    /// Stack-wide settings, one SettingDefinition per row, each keyed by its first argument. The
    /// fifth argument is either a registry subkey path written without a hive, with the value name
    /// sixth, or a prefixed token such as netsh:rss; for every netsh: row, the sixth argument
    /// repeats the text after the prefix. Some option arrays hold two spellings of one choice, and
    /// presets name only one of them. NetworkThrottlingIndex keeps both "disabled: ffffffff" and
    /// "Disabled (0xFFFFFFFF)", and presets use the latter; NonBestEffortLimit keeps "0" and "0%",
    /// and presets use "0%". Rows such as Chimney, EnableDCA and DefaultTOSValue have no key in any
    /// preset.
    /// </summary>
    public static readonly List<SettingDefinition> GlobalSettings = new()
    {
        new("TcpWindowSize", "TCP Receive Window (RWIN)", "TCP Window Size (RWIN Registry)", "Determines the TCP receive window (RWIN) buffer size in the registry (TcpWindowSize and GlobalMaxTcpWindowSize). Minimum 16 KB to Maximum 1 GB.", @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize", "Default (Auto)", "65535", "Default (Auto)", new[] { "Default (Auto)", "16384 (16 KB - Min)", "32768 (32 KB)", "65535 (64 KB)", "131072 (128 KB)", "262144 (256 KB)", "524288 (512 KB)", "1048576 (1 MB)", "2097152 (2 MB)", "4194304 (4 MB)", "8388608 (8 MB)", "16777216 (16 MB)", "33554432 (32 MB)", "67108864 (64 MB)", "134217728 (128 MB)", "268435456 (256 MB)", "536870912 (512 MB)", "1073741823 (1 GB - Max)" }, true, false),
        new("AutoTuningLevel", "Core TCP/IP Stack", "TCP Window Auto-Tuning Level", "Controls dynamic TCP receive window sizing to maximize connection bandwidth and minimize buffer overflows.", "netsh:autotuninglevel", "autotuninglevel", "normal", "normal", "normal", new[] { "normal", "disabled", "highlyrestricted", "restricted", "experimental" }, true, false),
        new("CongestionProvider", "Core TCP/IP Stack", "TCP Congestion Provider", "Algorithm regulating how TCP scales throughput and responds to packet congestion or drops.", "netsh:congestionprovider", "congestionprovider", "default", "cubic", "cubic", new[] { "default", "cubic", "bbr2", "ctcp", "newreno" }, true, false),
        new("ReceiveSideScaling", "Hardware Offloading", "Receive-Side Scaling (RSS)", "Enables network receive processing to be distributed across multiple CPU cores.", "netsh:rss", "rss", "enabled", "enabled", "enabled", new[] { "enabled", "disabled" }, true, false),
        new("ReceiveSegmentCoalescing", "Hardware Offloading", "Receive Segment Coalescing (RSC)", "Combines multiple incoming packets into larger segments. The latency, CPU and throughput tradeoffs depend on the workload.", "netsh:rsc", "rsc", "enabled", "disabled", "enabled", new[] { "enabled", "disabled" }, true, false),
        new("EcnCapability", "Core TCP/IP Stack", "Explicit Congestion Notification (ECN)", "Allows routers to notify endpoints of impending congestion without dropping packets.", "netsh:ecncapability", "ecncapability", "disabled", "enabled", "enabled", new[] { "disabled", "enabled" }, true, false),
        new("Timestamps", "RFC 1323 Options", "TCP Timestamps (RFC 1323)", "Adds 12-byte timestamp headers to packets for fine-grained RTT measurement. Typically disabled to reduce header overhead.", "netsh:timestamps", "timestamps", "disabled", "disabled", "disabled", new[] { "disabled", "enabled" }, true, false),
        new("InitialRto", "Core TCP/IP Stack", "Initial Retransmission Timeout (ms)", "How long TCP waits before resending an unacknowledged initial SYN connection packet.", "netsh:initialrto", "initialrto", "2000", "1000", "2000", new[] { "1000", "2000", "3000" }, true, false),
        new("MaxSynRetransmissions", "Core TCP/IP Stack", "Max SYN Retransmissions", "The number of connection attempts TCP makes before aborting.", "netsh:maxsynretransmissions", "maxsynretransmissions", "4", "2", "3", new[] { "2", "3", "4" }, true, false),
        new("NonSackRttResiliency", "Core TCP/IP Stack", "Non-SACK RTT Resiliency", "Provides extra resiliency for non-selective-acknowledgment connections.", "netsh:nonsackrttresiliency", "nonsackrttresiliency", "disabled", "disabled", "disabled", new[] { "disabled", "enabled" }, true, false),
        new("NetworkThrottlingIndex", "Multimedia & Gaming", "Network Throttling Index", "Windows limits non-multimedia network processing to prioritize audio/video. Disabling unlocks full network bandwidth during gaming.", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex", "10", "disabled: ffffffff", "disabled: ffffffff", new[] { "disabled: ffffffff", "optimal: 10", "default: 10", "20", "70", "Disabled (0xFFFFFFFF)" }, true, false),
        new("SystemResponsiveness", "Multimedia & Gaming", "System Responsiveness", "Reserves CPU scheduling for background tasks. Values below 10 are treated as 20 by Windows. A value of 10 is an optional workload-dependent adjustment.", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness", "20", "10", "optimal: 10", new[] { "optimal: 10", "gaming: 10", "default: 20", "10", "20" }, true, false),
        new("MaxUserPort", "Dynamic Ports", "Max User Port (Dynamic Ports)", "Maximum port number allocated for outbound connections. Increasing to 65534 prevents socket exhaustion under heavy load.", @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "MaxUserPort", "Default (5000)", "65534", "65534", new[] { "65534", "32768", "Default (5000)", "5000" }, true, false),
        new("TcpTimedWaitDelay", "Dynamic Ports", "TCP Timed Wait Delay (seconds)", "Time a connection stays in TIME_WAIT state before being recycled. Lowering to 30 frees sockets 4x faster.", @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpTimedWaitDelay", "Default (120)", "30", "30", new[] { "30", "60", "Default (120)", "120" }, true, false),
        new("LargeSystemCache", "Memory & Cache", "Large System Cache", "0 optimizes physical memory for application performance (recommended for Gaming and Desktop). 1 prioritizes filesystem cache.", @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "LargeSystemCache", "0", "0", "enabled: 1", new[] { "enabled: 1", "default: 0", "1", "0" }, true, false),
        new("LanmanServerSize", "Memory & Cache", "Lanman Server Optimization", "Configures server memory buffer size. 1 = Minimal memory, 2 = Balanced, 3 = High performance network file transfers.", @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "Size", "1", "optimized: 3", "optimized: 3", new[] { "optimized: 3", "balanced: 2", "default: 1", "3", "2", "1" }, true, false),
        new("DnsPriority", "Host Resolution", "DNS Name Resolution Priority", "Priority level of standard DNS queries compared to legacy NetBIOS or local hosts files (lower number = higher priority).", @"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "DnsPriority", "2000", "6", "6", new[] { "6", "2000" }, true, false),
        new("ScalingHeuristics", "Core TCP/IP Stack", "TCP Window Scaling Heuristics", "Windows internal heuristics that automatically limit receive window auto-tuning under certain conditions. Disabling ensures uninterrupted auto-tuning.", "netsh:heuristics", "heuristics", "disabled", "disabled", "disabled", new[] { "disabled", "enabled" }, true, false),
        new("MinRto", "Core TCP/IP Stack", "Min Retransmission Timeout (ms)", "The minimum timeout threshold for TCP retransmission packets (default is 300ms).", "netsh:minrto", "minrto", "300", "300", "300", new[] { "300", "200", "100" }, true, false),
        new("NonBestEffortLimit", "Quality of Service (QoS)", "Non-Best Effort Limit (% Reserved QoS Bandwidth)", "Controls the bandwidth reservation limit for QoS-aware applications. Changing this does not recover a fixed percentage of idle bandwidth.", @"SOFTWARE\Policies\Microsoft\Windows\Psched", "NonBestEffortLimit", "Default (20%)", "0", "0", new[] { "0", "10", "20", "0%", "Default (20%)" }, true, false),
        new("DoNotUseNLA", "Quality of Service (QoS)", "Do Not Use NLA (Network Location Awareness for QoS)", "Allows QoS policies to apply across all network interfaces even when domain or enterprise NLA is not present.", @"SYSTEM\CurrentControlSet\Services\Tcpip\QoS", "Do not use NLA", "default: 0", "optimal: 1", "optimal: 1", new[] { "optimal: 1", "default: 0", "1 (Enabled)", "Default (0)" }, true, false),
        new("MaxConnectionsPerServer", "Web Concurrency", "Max Connections Per HTTP/1.1 Server", "Increases simultaneous outbound HTTP/1.1 connections per web server (default 2 or 6, optimized to 8 or 16).", @"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPERSERVER", "explorer.exe", "Default (6)", "8", "8", new[] { "8", "16", "10", "Default (6)", "6" }, true, false),
        new("MaxConnectionsPer1_0Server", "Web Concurrency", "Max Connections Per HTTP/1.0 Server", "Increases simultaneous outbound HTTP/1.0 connections per web server (default 4, optimized to 8 or 16).", @"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPER1_0SERVER", "explorer.exe", "Default (4)", "8", "8", new[] { "8", "16", "10", "Default (4)", "4" }, true, false),
        new("LocalPriority", "Host Resolution", "Local Host Resolution Priority", "Priority level of local hostname lookup compared to DNS and NetBIOS (lower = higher priority).", @"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "LocalPriority", "499", "4", "4", new[] { "4", "499" }, true, false),
        new("HostsPriority", "Host Resolution", "Hosts File Resolution Priority", "Priority level of the local hosts file compared to DNS (lower = higher priority).", @"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "HostsPriority", "500", "5", "5", new[] { "5", "500" }, true, false),
        new("NetbtPriority", "Host Resolution", "NetBIOS Name Resolution Priority", "Priority level of legacy NetBIOS name resolution (lower = higher priority).", @"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "NetbtPriority", "2001", "7", "7", new[] { "7", "2001" }, true, false),
        new("SynAttackProtect", "Network Security", "SYN Flood Attack Protection", "Enables TCP SYN attack protection threshold handling under high connection loads.", @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "SynAttackProtect", "1", "1", "1", new[] { "1", "0" }, true, false),
        new("Chimney", "Hardware Offloading", "TCP Chimney Offload", "Transfers network processing from the CPU to the network adapter processor. In modern Windows (10/11), this is deprecated and set to disabled.", "netsh:chimney", "chimney", "disabled", "disabled", "disabled", new[] { "disabled", "enabled", "automatic" }, true, false),
        new("EnableDCA", "Hardware Offloading", "Direct Cache Access (DCA)", "Allows capable network controllers to deliver incoming data directly into CPU processor cache, reducing memory bus latency.", "netsh:dca", "dca", "enabled", "enabled", "enabled", new[] { "enabled", "disabled" }, true, false),
        new("DisableTaskOffload", "Hardware Offloading", "Task Offload (DisableTaskOffload)", "Enables or disables delegating packet processing tasks (checksum calculation, large send) to the network adapter.", @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DisableTaskOffload", "0 (Enabled)", "0 (Enabled)", "0 (Enabled)", new[] { "0 (Enabled)", "1 (Disabled)" }, true, false),
        new("EnablePMTUDiscovery", "Path MTU", "Path MTU Discovery (EnablePMTUDiscovery)", "Enables automatic detection of the path MTU to avoid packet fragmentation across diverse routing gateways.", @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnablePMTUDiscovery", "1 (Enabled)", "1 (Enabled)", "1 (Enabled)", new[] { "1 (Enabled)", "0 (Disabled)" }, true, false),
        new("EnablePMTUBHDetect", "Path MTU", "PMTU Black Hole Detection (EnablePMTUBHDetect)", "Detects black-hole routers that drop packets larger than their MTU without returning ICMP fragmentation-needed notifications.", @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnablePMTUBHDetect", "0 (Disabled)", "0 (Disabled)", "0 (Disabled)", new[] { "0 (Disabled)", "1 (Enabled)" }, true, false),
        new("DisableUserTOSSetting", "Quality of Service (QoS)", "Disable User TOS Setting (Type of Service)", "Controls whether user-mode applications can modify Type of Service (TOS) / DSCP priority bits in IP packet headers.", @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DisableUserTOSSetting", "0 (Allowed)", "0 (Allowed)", "0 (Allowed)", new[] { "0 (Allowed)", "1 (Blocked)" }, true, false),
        new("DefaultTOSValue", "Quality of Service (QoS)", "Default TOS Value (DSCP Header Value)", "The default Type of Service (TOS) value stamped on outgoing IP packets.", @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DefaultTOSValue", "0", "0", "0", new[] { "0", "46", "32", "8" }, true, false),
        new("DefaultTTL", "Core TCP/IP Stack", "Time to Live (TTL)", "Default time-to-live limit (hop count) stamped on outgoing IP packets before they are discarded.", @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DefaultTTL", "64", "64", "64", new[] { "64", "128", "32", "Default (64)" }, true, false),
        new("ChecksumOffload", "Hardware Offloading", "Checksum Offloading", "Enables or disables delegating TCP/IP packet checksum calculations to the network adapter hardware.", "netadapter:checksum", "ChecksumOffload", "enabled", "disabled", "enabled", new[] { "enabled", "disabled" }, true, false),
        new("LargeSendOffload", "Hardware Offloading", "Large Send Offload (LSO)", "Enables the network adapter to divide large data blocks into TCP segments, reducing CPU overhead during bulk transfers.", "netadapter:lso", "LargeSendOffload", "enabled", "disabled", "enabled", new[] { "enabled", "disabled" }, true, false)
    };

    /// <summary>
    /// Per-adapter settings in the same SettingDefinition shape, located by an adapter: token whose
    /// suffix equals both the id and the sixth argument, as in adapter:MTU and MTU. The
    /// AdvancedGroupsRight items for the three ACK and Nagle ids display these values under
    /// Tcpip\Parameters\Interfaces\{NIC}. Every preset names all four ids. Broadband, balanced and
    /// defaults use "Default (0)" for TCPNoDelay and "Default (2)" for TcpAckFrequency, and only
    /// defaults uses "Default (1500)" for MTU. Gaming gives "1" for TCPNoDelay and "0" for
    /// TcpDelAckTicks. Each of these values is an exact entry in its row's option array.
    /// </summary>
    public static readonly List<SettingDefinition> AdapterSettings = new()
    {
        new("TCPNoDelay", "Adapter Latency", "TCP NoDelay (Nagle's Algorithm)", "Disables Nagle's buffering algorithm so small packets are transmitted immediately without waiting for an ACK. Legacy override; effectiveness varies by Windows and application.", "adapter:TCPNoDelay", "TCPNoDelay", "default: n/a", "optimal: 1", "default: n/a", new[] { "default: n/a", "optimal: 1", "0", "1", "Default (0)" }, true, false),
        new("TcpAckFrequency", "Adapter Latency", "TCP Ack Frequency", "Controls delayed-ACK behavior. 1 sends an ACK response for every single packet immediately (workload-dependent). 2 waits for packet pairs (bulk throughput).", "adapter:TcpAckFrequency", "TcpAckFrequency", "default: n/a", "optimal: 1", "default: n/a", new[] { "default: n/a", "optimal: 1", "2", "1", "Default (2)" }, true, false),
        new("TcpDelAckTicks", "Adapter Latency", "TCP Del Ack Ticks", "Controls the delay timer for ACKs (0 disables delayed ACK timer completely).", "adapter:TcpDelAckTicks", "TcpDelAckTicks", "default: n/a", "optimal: 0", "default: n/a", new[] { "default: n/a", "optimal: 0", "0", "Default (0)" }, true, false),
        new("MTU", "Adapter MTU", "Maximum Transmission Unit (MTU)", "The largest packet size (in bytes) that can be sent over this network interface without fragmentation. Standard Ethernet is 1500; PPPoE DSL is 1492.", "adapter:MTU", "MTU", "Default (1500)", "1500", "1500", new[] { "1500", "1492", "1480", "1450", "Default (1500)" }, true, false)
    };

    /// <summary>
    /// Workload presets keyed by setting id. Each value is spelled as one entry in that setting's
    /// option array, or as the bare number that ChoiceToken reads from it. For example, gaming
    /// uses "Disabled (0xFFFFFFFF)", "0%" and "1 (Enabled)", and broadband uses "16777216", which
    /// selects "16777216 (16 MB)" for TcpWindowSize. Renaming an option string
    /// therefore means updating every preset that uses it. The dictionaries are keyed by the first
    /// argument of the GlobalSettings and AdapterSettings entries. Each preset covers both lists,
    /// so stack and adapter values are staged together. The "NegativeCacheTime" key matches no
    /// entry in either list.
    /// </summary>
    public static readonly List<PresetProfile> Presets = new()
    {
        new("gaming", "⚡ Ultra-Low Latency & Competitive Gaming", "A workload preset for evaluating TCP and adapter behavior; improvements are not guaranteed.", "Disables Nagle's algorithm (TCPNoDelay=1), sets TCP ACK frequency (TcpAckFrequency=1), disables multimedia throttling (0xFFFFFFFF), sets system responsiveness to 10% (workload-dependent scheduling), sets Initial RTO to 1000ms, and disables RSC for comparison testing.", new Dictionary<string,string> {
            {"AutoTuningLevel","normal"}, {"CongestionProvider","cubic"}, {"ReceiveSideScaling","enabled"}, {"ReceiveSegmentCoalescing","disabled"}, {"EcnCapability","enabled"}, {"Timestamps","disabled"}, {"InitialRto","1000"}, {"MaxSynRetransmissions","2"}, {"NetworkThrottlingIndex","Disabled (0xFFFFFFFF)"}, {"SystemResponsiveness","10"}, {"MaxUserPort","65534"}, {"TcpTimedWaitDelay","30"}, {"LargeSystemCache","0"}, {"LanmanServerSize","3"}, {"DnsPriority","6"}, {"NegativeCacheTime","0"},
            {"TCPNoDelay","1"}, {"TcpAckFrequency","1"}, {"TcpDelAckTicks","0"}, {"MTU","1500"},
            {"ScalingHeuristics","disabled"}, {"MinRto","300"}, {"NonBestEffortLimit","0%"}, {"DoNotUseNLA","1 (Enabled)"}, {"MaxConnectionsPerServer","16"}, {"MaxConnectionsPer1_0Server","16"}, {"LocalPriority","4"}, {"HostsPriority","5"}, {"NetbtPriority","7"}, {"SynAttackProtect","1"}, {"DefaultTTL","64"}, {"TcpWindowSize","65535"}, {"ChecksumOffload","disabled"}, {"LargeSendOffload","disabled"}
        }),
        new("broadband", "🚀 High-Bandwidth Broadband & Streaming", "Maximized download throughput for Gigabit, fiber broadband, 4K streaming, and massive file transfers.", "Enables full TCP window auto-tuning, Cubic congestion provider, Receive-Side Scaling (RSS), Receive Segment Coalescing (RSC), unthrottles network processing, optimizes Lanman server memory buffers, and configures large system caching for sustained throughput.", new Dictionary<string,string> {
            {"AutoTuningLevel","normal"}, {"CongestionProvider","cubic"}, {"ReceiveSideScaling","enabled"}, {"ReceiveSegmentCoalescing","enabled"}, {"EcnCapability","enabled"}, {"Timestamps","disabled"}, {"InitialRto","2000"}, {"MaxSynRetransmissions","3"}, {"NetworkThrottlingIndex","Disabled (0xFFFFFFFF)"}, {"SystemResponsiveness","10"}, {"MaxUserPort","65534"}, {"TcpTimedWaitDelay","30"}, {"LargeSystemCache","1"}, {"LanmanServerSize","3"}, {"DnsPriority","6"}, {"NegativeCacheTime","0"},
            {"TCPNoDelay","Default (0)"}, {"TcpAckFrequency","Default (2)"}, {"TcpDelAckTicks","Default (0)"}, {"MTU","1500"},
            {"ScalingHeuristics","disabled"}, {"MinRto","300"}, {"NonBestEffortLimit","0%"}, {"DoNotUseNLA","1 (Enabled)"}, {"MaxConnectionsPerServer","16"}, {"MaxConnectionsPer1_0Server","16"}, {"LocalPriority","4"}, {"HostsPriority","5"}, {"NetbtPriority","7"}, {"SynAttackProtect","1"}, {"DefaultTTL","64"}, {"TcpWindowSize","16777216"}, {"ChecksumOffload","enabled"}, {"LargeSendOffload","enabled"}
        }),
        new("balanced", "🌐 Balanced Productivity & Home Performance", "Safe, modern configuration providing high stability and fast web response for everyday browsing and work.", "Keeps Windows Auto-Tuning normal, enables RSS for multi-core packet handling, unthrottles multimedia network limits, sets dynamic port range, and cleans up DNS resolution priority.", new Dictionary<string,string> {
            {"AutoTuningLevel","normal"}, {"CongestionProvider","default"}, {"ReceiveSideScaling","enabled"}, {"ReceiveSegmentCoalescing","enabled"}, {"EcnCapability","disabled"}, {"Timestamps","disabled"}, {"InitialRto","2000"}, {"MaxSynRetransmissions","4"}, {"NetworkThrottlingIndex","Disabled (0xFFFFFFFF)"}, {"SystemResponsiveness","20"}, {"MaxUserPort","65534"}, {"TcpTimedWaitDelay","60"}, {"LargeSystemCache","0"}, {"LanmanServerSize","2"}, {"DnsPriority","6"}, {"NegativeCacheTime","0"},
            {"TCPNoDelay","Default (0)"}, {"TcpAckFrequency","Default (2)"}, {"TcpDelAckTicks","Default (0)"}, {"MTU","1500"},
            {"ScalingHeuristics","disabled"}, {"MinRto","300"}, {"NonBestEffortLimit","0%"}, {"DoNotUseNLA","1 (Enabled)"}, {"MaxConnectionsPerServer","10"}, {"MaxConnectionsPer1_0Server","10"}, {"LocalPriority","4"}, {"HostsPriority","5"}, {"NetbtPriority","7"}, {"SynAttackProtect","1"}, {"DefaultTTL","64"}, {"TcpWindowSize","1048576"}, {"ChecksumOffload","enabled"}, {"LargeSendOffload","enabled"}
        }),
        new("defaults", "↩ Windows-oriented baseline (review before applying)", "Restores all managed settings and overrides back to clean out-of-the-box Windows defaults.", "Re-enables standard multimedia throttling, resets system responsiveness to 20%, removes TCPNoDelay and TcpAckFrequency adapter overrides, and stages a Windows-oriented TCP baseline that must be reviewed for this OS.", new Dictionary<string,string> {
            {"AutoTuningLevel","normal"}, {"CongestionProvider","default"}, {"ReceiveSideScaling","enabled"}, {"ReceiveSegmentCoalescing","enabled"}, {"EcnCapability","disabled"}, {"Timestamps","disabled"}, {"InitialRto","2000"}, {"MaxSynRetransmissions","4"}, {"NetworkThrottlingIndex","10"}, {"SystemResponsiveness","20"}, {"MaxUserPort","Default (5000)"}, {"TcpTimedWaitDelay","Default (120)"}, {"LargeSystemCache","0"}, {"LanmanServerSize","1"}, {"DnsPriority","2000"}, {"NegativeCacheTime","5"},
            {"TCPNoDelay","Default (0)"}, {"TcpAckFrequency","Default (2)"}, {"TcpDelAckTicks","Default (0)"}, {"MTU","Default (1500)"},
            {"ScalingHeuristics","disabled"}, {"MinRto","300"}, {"NonBestEffortLimit","Default (20%)"}, {"DoNotUseNLA","Default (0)"}, {"MaxConnectionsPerServer","Default (6)"}, {"MaxConnectionsPer1_0Server","Default (4)"}, {"LocalPriority","499"}, {"HostsPriority","500"}, {"NetbtPriority","2001"}, {"SynAttackProtect","1"}, {"DefaultTTL","64"}, {"TcpWindowSize","Default (Auto)"}, {"ChecksumOffload","enabled"}, {"LargeSendOffload","enabled"}
        })
    };

    /// <summary>
    /// Resolver choices, each given as an id, a display name, a primary and a secondary IPv4
    /// address, a DNS-over-HTTPS endpoint URL and a short description. The dhcp row passes empty
    /// strings in all three of those address and URL places instead of values, so code that walks
    /// this list for an address or URL meets one row without them. The descriptions are display
    /// text only; no field here records filtering or privacy behavior as data.
    /// </summary>
    public static readonly List<DnsResolverOption> DnsResolvers = new()
    {
        new("cloudflare", "Cloudflare DNS (1.1.1.1)", "1.1.1.1", "1.0.0.1", "https://cloudflare-dns.com/dns-query", "Public IPv4 DNS resolver. Review provider privacy terms and measure from your connection."),
        new("google", "Google Public DNS (8.8.8.8)", "8.8.8.8", "8.8.4.4", "https://dns.google/dns-query", "High reliability and extensive worldwide routing infrastructure."),
        new("quad9", "Quad9 Secure (9.9.9.9)", "9.9.9.9", "149.112.112.112", "https://dns.quad9.net/dns-query", "Blocks malicious hostnames, phishing, and malware domains automatically."),
        new("adguard", "AdGuard DNS (Ad-Blocking)", "94.140.14.14", "94.140.15.15", "https://dns.adguard-dns.com/dns-query", "Filters advertisements, tracking counters, and phishing domains at the DNS level."),
        new("opendns", "Cisco OpenDNS", "208.67.222.222", "208.67.220.220", "https://doh.opendns.com/dns-query", "Enterprise-grade uptime with content filtering options."),
        new("dhcp", "Automatic (DHCP / ISP Default)", "", "", "", "Reverts adapter DNS settings to obtain automatically from your local router or ISP.")
    };

    /// <summary>
    /// Per-game QoS tags, each given as an id, a display name, an executable file name, a DSCP code
    /// point and the class name for that code point, then a description. Every row uses 46, the
    /// DiffServ code point for Expedited Forwarding, which is the class named in the fifth
    /// argument. Changing the number without the label, or the reverse, leaves the two disagreeing.
    /// DSCP fills the upper six bits of the IP TOS byte, so 46 shifted left by two gives a TOS byte
    /// of 184.
    /// </summary>
    public static readonly List<QosGameProfile> QosProfiles = new()
    {
        new("valorant", "Valorant (Riot Games)", "VALORANT-Win64-Shipping.exe", 46, "Expedited Forwarding (EF)", "Prioritizes low-latency tick packets with DSCP 46 (Voice/Real-time class)."),
        new("cs2", "Counter-Strike 2 (Valve)", "cs2.exe", 46, "Expedited Forwarding (EF)", "Prioritizes competitive 64/128-subtick networking traffic."),
        new("fortnite", "Fortnite (Epic Games)", "FortniteClient-Win64-Shipping.exe", 46, "Expedited Forwarding (EF)", "Ensures build and movement packets avoid buffer queuing delay."),
        new("cod", "Call of Duty / Warzone", "cod.exe", 46, "Expedited Forwarding (EF)", "Requests DSCP 46 for matching traffic; network equipment determines treatment."),
        new("apex", "Apex Legends (EA / Respawn)", "r5apex.exe", 46, "Expedited Forwarding (EF)", "Tags tick packets for priority transmission through local routers."),
        new("overwatch", "Overwatch 2 (Blizzard)", "Overwatch.exe", 46, "Expedited Forwarding (EF)", "Requests DSCP 46; application and network behavior determine results.")
    };

    /// <summary>
    /// NIC driver advanced properties, each given as a property keyword, a display name, a
    /// description, two bare values and the option list. Keywords starting with an asterisk follow
    /// the standardized NDIS keyword form, while EnableGreenEthernet, RoamingSensitivityLevel and
    /// PreferredBand do not. In every row, both bare values equal the number that leads one of the
    /// options. For example, "3" and "0" for *FlowControl match "3 (Rx &amp; Tx Enabled)" and "0
    /// (Disabled)". The buffer rows use plain numbers as options, so 256 and 512 match exactly.
    /// Keep that pairing when adding or removing options.
    /// </summary>
    public static readonly List<DriverTweakOption> DriverTweaks = new()
    {
        new("*InterruptModeration", "Interrupt Moderation", "Controls whether the NIC batches packet interrupts. Compare latency and CPU usage with representative workloads.", "1", "0", new[] { "0 (Disabled)", "1 (Enabled)" }),
        new("*FlowControl", "Flow Control", "Allows endpoints to pause packet transmission under congestion. Disabling changes congestion handling and may increase packet loss.", "3", "0", new[] { "0 (Disabled)", "1 (Tx Enabled)", "2 (Rx Enabled)", "3 (Rx & Tx Enabled)" }),
        new("*PriorityVLANTag", "Priority & VLAN Tagging", "Enables IEEE 802.1p QoS packet priority tags and VLAN tagging through the NIC hardware.", "3", "3", new[] { "0 (Disabled)", "1 (Packet Priority Enabled)", "2 (VLAN Enabled)", "3 (Priority & VLAN Enabled)" }),
        new("*SpeedDuplex", "Speed & Duplex", "Negotiates physical Ethernet wire link rate.", "0", "0", new[] { "0 (Auto Negotiation)", "4 (100 Mbps Full Duplex)", "6 (1.0 Gbps Full Duplex)", "7 (2.5 Gbps Full Duplex)" }),
        new("*ReceiveBuffers", "Receive Buffers (Ring Size)", "Hardware memory buffer for inbound frames. Higher values prevent packet loss under bursts.", "256", "512", new[] { "128", "256", "512", "1024", "2048" }),
        new("*TransmitBuffers", "Transmit Buffers (Ring Size)", "Hardware memory buffer for outbound frames. Higher values prevent dropouts during intense uploads.", "256", "512", new[] { "128", "256", "512", "1024", "2048" }),
        new("*EnergyEfficientEthernet", "Energy Efficient Ethernet (EEE)", "Puts physical Ethernet PHY to sleep between packet transmissions. Wake delay and power effects depend on the hardware.", "1", "0", new[] { "0 (Disabled)", "1 (Enabled)" }),
        new("EnableGreenEthernet", "Green Ethernet (Power Saving)", "Scales transmit power down when idle. Effects depend on adapter and workload.", "1", "0", new[] { "0 (Disabled / Performance)", "1 (Enabled)" }),
        new("RoamingSensitivityLevel", "Wi-Fi Roaming Sensitivity", "Controls how aggressively the Wi-Fi card seeks alternative access points. Lower values may delay roaming; evaluate coverage and reconnection behavior.", "3", "1", new[] { "1 (Lowest / Steady Gaming)", "2 (Medium-Low)", "3 (Medium)", "4 (Medium-High)", "5 (Highest)" }),
        new("PreferredBand", "Wi-Fi Preferred Band", "Steers connection toward higher frequency low-interference bands.", "0", "2", new[] { "0 (No Preference)", "1 (Prefer 2.4 GHz)", "2 (Prefer 5 GHz)", "3 (Prefer 6 GHz)" })
    };

    /// <summary>
    /// Left column of grouped advanced items. Each group is a title, its items, an icon glyph and a
    /// Theme color; the Retransmit Timeout icon appends U+FE0F, the variation selector that
    /// requests emoji rendering. Each item reuses a GlobalSettings id but carries its own literal
    /// copies of the options, the two values after them and the description, none read from
    /// GlobalSettings. The InitialRto item gives "3000" then "2000", where the GlobalSettings row
    /// has "2000", "1000", "2000". The MaxConnectionsPer1_0Server item lists no bare "4". Edit both
    /// tables when an option or its wording changes.
    /// </summary>
    public static readonly List<AdvancedGroupDefinition> AdvancedGroupsLeft = new()
    {
        new("Internet Explorer Optimization", new List<AdvancedGroupItem> {
            new("MaxConnectionsPer1_0Server", "MaxConnectionsPer1_0Server :", true, new[] { "8", "16", "10", "Default (4)" }, "Default (4)", "8", "Increases simultaneous outbound HTTP/1.0 connections per web server (default 4, optimized to 8 or 16).", @"HKLM\SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPER1_0SERVER", "Max Connections (HTTP/1.0)", "FEATURE_MAXCONNECTIONSPER1_0SERVER • Concurrency"),
            new("MaxConnectionsPerServer", "MaxConnectionsPerServer :", true, new[] { "8", "16", "10", "Default (6)" }, "Default (6)", "8", "Increases simultaneous outbound HTTP/1.1 connections per web server (default 6, optimized to 8 or 16).", @"HKLM\SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPERSERVER", "Max Connections (HTTP/1.1)", "FEATURE_MAXCONNECTIONSPERSERVER • Concurrency")
        }, "🌐", Theme.Blue),
        new("Host Resolution Priority", new List<AdvancedGroupItem> {
            new("LocalPriority", "LocalPriority :", true, new[] { "4", "499" }, "499", "4", "Priority level of local hostname lookup compared to DNS and NetBIOS (lower number = higher priority).", @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider\LocalPriority", "Local Hostname Priority", "LocalPriority • Lower number = higher priority"),
            new("HostsPriority", "HostPriority :", true, new[] { "5", "500" }, "500", "5", "Priority level of local hosts file resolution compared to DNS (lower number = higher priority).", @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider\HostsPriority", "Hosts File Priority", "HostsPriority • Static hosts file mapping"),
            new("DnsPriority", "DnsPriority :", true, new[] { "6", "2000" }, "2000", "6", "Priority level of standard DNS queries compared to legacy NetBIOS (lower number = higher priority).", @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider\DnsPriority", "DNS Server Priority", "DnsPriority • Standard DNS resolution priority"),
            new("NetbtPriority", "NetbtPriority :", true, new[] { "7", "2001" }, "2001", "7", "Priority level of legacy NetBIOS name resolution (lower number = higher priority).", @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider\NetbtPriority", "NetBIOS Name Priority", "NetbtPriority • Legacy WINS / NetBIOS resolution")
        }, "🧭", Theme.Turquoise),
        new("Retransmissions", new List<AdvancedGroupItem> {
            new("MaxSynRetransmissions", "Max SYN Retransmissions :", false, new[] { "4", "2", "3" }, "4", "4", "The number of connection attempts TCP makes before aborting unacknowledged SYN packets.", "netsh int tcp set global maxsynretransmissions=X", "Max SYN Retransmissions", "maxsynretransmissions • Initial SYN retry attempts"),
            new("NonSackRttResiliency", "NonSackRttResiliency :", false, new[] { "disabled", "enabled" }, "disabled", "disabled", "Provides extra round-trip time resiliency for non-selective-acknowledgment connections.", "netsh int tcp set global nonsackrttresiliency=disabled|enabled", "Non-SACK RTT Resiliency", "nonsackrttresiliency • Round-trip timeout tolerance")
        }, "🔁", Theme.Cobalt),
        new("Retransmit Timeout (RTO)", new List<AdvancedGroupItem> {
            new("InitialRto", "Initial RTO :", true, new[] { "2000", "1000", "3000" }, "3000", "2000", "How long TCP waits (in ms) before resending an unacknowledged initial SYN connection packet.", "netsh int tcp set global initialrto=X", "Initial Retransmit Timeout (RTO)", "initialrto • Initial connection SYN wait (ms)"),
            new("MinRto", "Min RTO :", true, new[] { "300", "200", "100" }, "300", "300", "The minimum timeout threshold (in ms) for TCP retransmission packets (default is 300ms).", "netsh int tcp set global minrto=X", "Minimum Retransmit Timeout (Min RTO)", "minrto • Minimum timeout threshold (ms)")
        }, "⏱\uFE0F", Theme.Orange)
    };

    /// <summary>
    /// Right column, built the same way as the left. The eighth item argument is display text for
    /// where a value lives. Here it is a full path starting with HKLM and ending in the value name,
    /// unlike the hive-less subkey plus separate value name in GlobalSettings; the left column's
    /// netsh rows show a netsh command line instead. The third item argument is true here only for
    /// NonBestEffortLimit, MaxUserPort and TcpTimedWaitDelay. Starting values use two spellings,
    /// "default: 10" or "default: n/a" against "Default (20%)" or "Default (5000)", and each must
    /// match an entry of its own option array exactly.
    /// </summary>
    public static readonly List<AdvancedGroupDefinition> AdvancedGroupsRight = new()
    {
        new("Type/Quality of Service", new List<AdvancedGroupItem> {
            new("NonBestEffortLimit", "QoS: NonBestEffortLimit :", true, new[] { "0", "10", "20", "Default (20%)" }, "Default (20%)", "0", "Controls the reservation limit for QoS-aware applications; this is not a throughput guarantee.", @"HKLM\SOFTWARE\Policies\Microsoft\Windows\Psched\NonBestEffortLimit", "QoS Bandwidth Reservation Limit", "NonBestEffortLimit • Reserved bandwidth percentage"),
            new("DoNotUseNLA", "QoS: Do not use NLA :", false, new[] { "optimal: 1", "default: 0" }, "default: 0", "optimal: 1", "Allows QoS policies to apply across all network interfaces without requiring enterprise domain NLA.", @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\QoS\Do not use NLA", "Apply QoS Without NLA", "Do not use NLA • Enforces QoS without domain NLA")
        }, "⚡", Theme.Turquoise),
        new("Gaming Tweak - Network Throttling Index", new List<AdvancedGroupItem> {
            new("NetworkThrottlingIndex", "NetworkThrottlingIndex:", false, new[] { "disabled: ffffffff", "optimal: 10", "default: 10", "20", "70" }, "default: 10", "disabled: ffffffff", "Disabling network throttling stops Windows from limiting non-multimedia network packets during games.", @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\NetworkThrottlingIndex", "Network Throttling Index", "NetworkThrottlingIndex • Multimedia packet throttle"),
            new("SystemResponsiveness", "SystemResponsiveness:", false, new[] { "optimal: 10", "gaming: 10", "default: 20" }, "default: 20", "optimal: 10", "Reserves CPU scheduling for background tasks. Setting to 10 is optimal balanced; values below 10 are treated as 20.", @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\SystemResponsiveness", "System Responsiveness", "SystemResponsiveness • CPU scheduling reserve (%)")
        }, "🎮", Theme.Orange),
        new("Gaming Tweak - Disable Nagle's algorithm", new List<AdvancedGroupItem> {
            new("TcpAckFrequency", "TcpAckFrequency:", false, new[] { "default: n/a", "optimal: 1", "2" }, "default: n/a", "default: n/a", "1 sends immediate ACK responses for every packet (workload-dependent). Default n/a waits for packet pairs.", @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{NIC}\TcpAckFrequency", "TCP ACK Frequency", "TcpAckFrequency • 1 sends immediate packet ACKs"),
            new("TCPNoDelay", "TCPNoDelay:", false, new[] { "default: n/a", "optimal: 1", "0" }, "default: n/a", "default: n/a", "Legacy TCP buffering override; effectiveness depends on Windows and the application.", @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{NIC}\TCPNoDelay", "Disable Nagle's Algorithm (TCPNoDelay)", "TCPNoDelay • Legacy TCP buffering override"),
            new("TcpDelAckTicks", "TcpDelAckTicks:", false, new[] { "default: n/a", "optimal: 0" }, "default: n/a", "default: n/a", "0 completely disables the 200ms delayed ACK timer.", @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{NIC}\TcpDelAckTicks", "TCP Delayed ACK Ticks", "TcpDelAckTicks • 0 disables 200ms delayed ACK timer")
        }, "🚀", Theme.Cobalt),
        new("Network Memory Allocation", new List<AdvancedGroupItem> {
            new("LargeSystemCache", "LargeSystemCache:", false, new[] { "enabled: 1", "default: 0" }, "default: 0", "enabled: 1", "1 prioritizes system working cache for sustained network filesystem throughput and transfers.", @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\LargeSystemCache", "Large System Cache", "LargeSystemCache • File system working cache set"),
            new("LanmanServerSize", "Size:", false, new[] { "optimized: 3", "balanced: 2", "default: 1" }, "default: 1", "optimized: 3", "Configures server buffer size. 1 = Minimal memory, 2 = Balanced, 3 = High performance network file transfers.", @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters\Size", "Server Memory Cache Size", "Size • LanmanServer buffer memory allocation")
        }, "💾", Theme.Blue),
        new("Dynamic Port Allocation", new List<AdvancedGroupItem> {
            new("MaxUserPort", "MaxUserPort :", true, new[] { "65534", "32768", "Default (5000)" }, "Default (5000)", "65534", "Maximum port number allocated for outbound connections. Expanding to 65534 prevents socket exhaustion.", @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\MaxUserPort", "Max Dynamic User Ports", "MaxUserPort • Dynamic socket port range (up to 65534)"),
            new("TcpTimedWaitDelay", "TcpTimedWaitDelay :", true, new[] { "30", "60", "Default (120)" }, "Default (120)", "30", "Time in seconds connections stay in TIME_WAIT before being recycled. 30 frees sockets 4x faster.", @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\TcpTimedWaitDelay", "TCP Timed Wait Delay", "TcpTimedWaitDelay • TIME_WAIT recycling timer (sec)")
        }, "🚪", Theme.Navy)
    };
}
