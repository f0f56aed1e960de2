/*
 * Changes per-adapter and system network settings, always in the same order: read the current
 * value, record it through BackupService.Record as a RecoveryEntry, apply the change, then read it
 * back and throw if it differs. MTU, DNS and IPv6 changes run PowerShell scripts prefixed by
 * RecoveryService.AdapterScript, which must define the $a those scripts use. WLAN
 * autoconfiguration goes through wlanapi P/Invoke, hosts through file IO, and QoS through policy
 * commands. Restore sends a recorded entry back through these same methods by its Kind, so most
 * restores also record the value they replace.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace FennoRio.TcpTweaker;

public static class VerifiedOperations
{
    /// <summary>
    /// The wlanapi functions report failure through their uint return value, so last-error capture
    /// is off and each result goes through Check.
    /// </summary>
    [DllImport("wlanapi.dll", SetLastError = false)]
    private static extern uint WlanOpenHandle(uint version, nint reserved, out uint negotiated, out nint handle);
    [DllImport("wlanapi.dll", SetLastError = false)]
    private static extern uint WlanCloseHandle(nint handle, nint reserved);
    [DllImport("wlanapi.dll", SetLastError = false)]
    private static extern uint WlanQueryInterface(nint handle, ref Guid guid, int opcode, nint reserved, out uint size, out nint data, out int type);
    [DllImport("wlanapi.dll", SetLastError = false)]
    private static extern uint WlanSetInterface(nint handle, ref Guid guid, int opcode, uint size, ref int data, nint reserved);
    [DllImport("wlanapi.dll", SetLastError = false)]
    private static extern void WlanFreeMemory(nint memory);

    /// <summary>
    /// Quotes a value as a PowerShell literal through CommandRunner before it is spliced into a
    /// script.
    /// </summary>
    private static string Ps(string value) => CommandRunner.Literal(value);
    /// <summary>
    /// Both stores are read and recorded before either is written, so a store whose MTU does not
    /// parse as an integer stops the change with nothing altered. For example, 1500 passes, while
    /// 500 or 9001 throws before anything is read. The persistent store is then set first, followed
    /// by the active one.
    /// </summary>
    public static void Mtu(string id, int value)
    {
        if (value is < 576 or > 9000) throw new ArgumentOutOfRangeException(nameof(value), "IPv4 MTU must be 576–9000.");
        var adapterScript = RecoveryService.AdapterScript(id);
        foreach (var store in new[] { "PersistentStore", "ActiveStore" })
        {
            var output = CommandRunner.PowerShell(adapterScript + $"Get-NetIPInterface -InterfaceIndex $a.ifIndex -AddressFamily IPv4 -PolicyStore {store} | Select-Object -ExpandProperty NlMtuBytes");
            if (!int.TryParse(output, out _)) throw new InvalidOperationException("MTU state unavailable.");
            BackupService.Record(new RecoveryEntry("mtu", id, store, output, true));
        }
        SetMtuStore(id, value, "PersistentStore");
        SetMtuStore(id, value, "ActiveStore");
    }
    /// <summary>
    /// The script writes the value, reads the same store back and throws in PowerShell if
    /// NlMtuBytes differs, so the write and its check run as one command.
    /// </summary>
    private static void SetMtuStore(string id, int value, string store)
        => CommandRunner.PowerShell(RecoveryService.AdapterScript(id) + $"Set-NetIPInterface -InterfaceIndex $a.ifIndex -AddressFamily IPv4 -PolicyStore {store} -NlMtuBytes {value}; " +
            $"if ((Get-NetIPInterface -InterfaceIndex $a.ifIndex -AddressFamily IPv4 -PolicyStore {store}).NlMtuBytes -ne {value}) {{ throw 'MTU readback failed' }}");
    /// <summary>
    /// An empty string means that slot is unused, and each non-empty value must parse as IPv4. A
    /// primary alone sets one server, and both empty resets the adapter to automatic DNS. A
    /// secondary without a primary is refused.
    /// </summary>
    public static void Dns(string id, string primary, string secondary)
    {
        foreach (var value in new[] { primary, secondary }.Where(v => v.Length > 0))
            if (!IPAddress.TryParse(value, out var address) || address.AddressFamily != AddressFamily.InterNetwork) throw new ArgumentException("Enter valid IPv4 DNS addresses.");
        if (primary.Length == 0 && secondary.Length != 0) throw new ArgumentException("A secondary DNS server requires a primary server.");
        DnsAddresses(id, new[] { primary, secondary }.Where(v => v.Length > 0).ToArray());
    }
    private static void DnsAddresses(string id, string[] addresses)
    {
        // Validated again because Restore calls this directly with addresses read from a backup.
        foreach (var value in addresses) if (!IPAddress.TryParse(value, out var address) || address.AddressFamily != AddressFamily.InterNetwork) throw new ArgumentException("Invalid DNS recovery address.");
        var adapterScript = RecoveryService.AdapterScript(id);
        string original;
        // The key is closed before PowerShell changes it, so the readback below opens it afresh.
        using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + id)
            ?? throw new InvalidOperationException("DNS configuration could not be captured."))
            original = key.GetValue("NameServer")?.ToString() ?? "";
        // Separators are turned into commas, so a NameServer of "a b;c" is recorded as "a,b,c". A
        // blank value is recorded under the name automatic, and anything else as static.
        var normalizedOriginal = string.IsNullOrWhiteSpace(original) ? "" : string.Join(',', original.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries));
        BackupService.Record(new RecoveryEntry("dns", id, string.IsNullOrWhiteSpace(original) ? "automatic" : "static", normalizedOriginal, true));
        // Each address is quoted through Ps, and an empty list resets the servers instead of
        // setting them.
        var target = addresses.Length == 0 ? "-ResetServerAddresses" : "-ServerAddresses @(" + string.Join(',', addresses.Select(Ps)) + ")";
        CommandRunner.PowerShell(adapterScript + "Get-DnsClientServerAddress -InterfaceIndex $a.ifIndex -AddressFamily IPv4 | Set-DnsClientServerAddress " + target);
        if (addresses.Length != 0)
        {
            var after = CommandRunner.PowerShell(adapterScript + "(Get-DnsClientServerAddress -InterfaceIndex $a.ifIndex -AddressFamily IPv4).ServerAddresses -join ','");
            // The readback has to match the requested servers exactly, in the same order and
            // joined by commas.
            if (after != string.Join(',', addresses)) throw new IOException("DNS readback failed.");
        }
        else
        {
            // After a reset, the registry NameServer must be blank; a missing key also passes.
            using var check = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + id);
            if (!string.IsNullOrWhiteSpace(check?.GetValue("NameServer")?.ToString())) throw new IOException("Automatic DNS readback failed.");
        }
    }
    /// <summary>
    /// bool.Parse throws if PowerShell prints anything but True or False. Escape makes adapter
    /// names that contain wildcard characters match literally.
    /// </summary>
    public static bool ReadIpv6(string id) => bool.Parse(CommandRunner.PowerShell(RecoveryService.AdapterScript(id) + "(Get-NetAdapterBinding -Name ([WildcardPattern]::Escape($a.Name)) -IncludeHidden -ComponentID ms_tcpip6).Enabled"));
    public static void Ipv6(string id, bool enabled)
    {
        var adapterScript = RecoveryService.AdapterScript(id);
        var selector = adapterScript + "(Get-NetAdapterBinding -Name ([WildcardPattern]::Escape($a.Name)) -IncludeHidden -ComponentID ms_tcpip6).Enabled";
        var original = CommandRunner.PowerShell(selector);
        // The original value is validated before anything is recorded or changed.
        if (!bool.TryParse(original, out _)) throw new IOException("IPv6 binding state unavailable.");
        BackupService.Record(new RecoveryEntry("ipv6", id, "binding", original, true));
        // enabled becomes $true or $false in the script, and the readback below compares against
        // True or False as .NET prints them.
        CommandRunner.PowerShell(adapterScript + "Set-NetAdapterBinding -Name ([WildcardPattern]::Escape($a.Name)) -IncludeHidden -ComponentID ms_tcpip6 -Enabled $" + enabled.ToString().ToLowerInvariant());
        if (CommandRunner.PowerShell(selector) != enabled.ToString()) throw new IOException("IPv6 binding readback failed.");
    }
    /// <summary>
    /// Any non-zero WLAN API result becomes a Win32Exception, and the unchecked cast keeps codes
    /// above int.MaxValue from overflowing.
    /// </summary>
    private static void Check(uint result) { if (result != 0) throw new Win32Exception(unchecked((int)result)); }
    /// <summary>
    /// Queries the interface and reads the first 32 bits of the returned buffer, treating any
    /// non-zero value as enabled. The buffer is freed before the handle is closed, and both happen
    /// even if the read throws.
    /// </summary>
    public static bool ReadWifi(string id)
    {
        var guid = Guid.Parse(id);
        Check(WlanOpenHandle(2, 0, out _, out var handle));
        try
        {
            Check(WlanQueryInterface(handle, ref guid, 1, 0, out _, out var data, out _));
            try
            {
                return Marshal.ReadInt32(data) != 0;
            }
            finally
            {
                WlanFreeMemory(data);
            }
        }
        finally
        {
            WlanCloseHandle(handle, 0);
        }
    }
    /// <summary>
    /// The current state is recorded even when it already equals the requested one. The handle is
    /// closed before ReadWifi opens its own to verify the write.
    /// </summary>
    public static void Wifi(string id, bool enabled)
    {
        var original = ReadWifi(id);
        BackupService.Record(new RecoveryEntry("wifi", id, "autoconfig", original.ToString(), true));
        var guid = Guid.Parse(id);
        Check(WlanOpenHandle(2, 0, out _, out var handle));
        try
        {
            var value = enabled ? 1 : 0;
            Check(WlanSetInterface(handle, ref guid, 1, sizeof(int), ref value, 0));
        }
        finally
        {
            WlanCloseHandle(handle, 0);
        }
        if (ReadWifi(id) != enabled) throw new IOException("WLAN autoconfiguration readback failed.");
    }
    public static void Hosts(byte[]? content)
    {
        var path = NetworkService.HostsFilePath;
        var existed = File.Exists(path);
        // The old bytes are recorded as Base64 along with whether the file existed, so Restore can
        // tell an empty file from a missing one.
        BackupService.Record(new RecoveryEntry("hosts", "hosts", "content", existed ? Convert.ToBase64String(File.ReadAllBytes(path)) : "", existed));
        // Null deletes the file. Restore passes null for a file that did not exist, so undoing a
        // change that created hosts removes it again.
        if (content is null)
        {
            if (existed) File.Delete(path);
            return;
        }
        File.WriteAllBytes(path, content);
        if (!File.ReadAllBytes(path).SequenceEqual(content)) throw new IOException("Hosts readback failed.");
    }
    /// <summary>
    /// Only the policy named FennoRio- plus the profile Id is touched. If it is already in the
    /// requested state, nothing is recorded or run. Otherwise the entry is named policy-complete,
    /// the form Restore accepts, and stores the DSCP value when the policy existed.
    /// </summary>
    public static void Qos(QosGameProfile profile, bool enabled)
    {
        var name = "FennoRio-" + profile.Id;
        var original = QosOwnership.Read(profile);
        if (original == enabled) return;
        BackupService.Record(new RecoveryEntry("qos", name, "policy-complete", original ? profile.DscpValue.ToString() : "", original));
        CommandRunner.PowerShell(enabled
            ? "New-NetQosPolicy -PolicyStore localhost -Name " + Ps(name) + " -AppPathNameMatchCondition " + Ps(profile.ExecutablePattern) + " -DSCPAction " + profile.DscpValue + " -NetworkProfile All -IPProtocolMatchCondition Both -Precedence 127 | Out-Null"
            : "Remove-NetQosPolicy -PolicyStore localhost -Name " + Ps(name) + " -Confirm:$false");
        if (QosOwnership.Read(profile) != enabled) throw new IOException("QoS policy readback failed.");
    }
    /// <summary>
    /// Dispatches on Kind, and an unknown kind throws InvalidDataException. A Value that cannot be
    /// parsed for its kind throws from the parse.
    /// </summary>
    public static void Restore(RecoveryEntry entry)
    {
        switch (entry.Kind)
        {
            case "hosts": Hosts(entry.Exists ? Convert.FromBase64String(entry.Value) : null); break;
            case "wifi": Wifi(entry.Target, bool.Parse(entry.Value)); break;
            case "ipv6": Ipv6(entry.Target, bool.Parse(entry.Value)); break;
            case "dns":
                // An entry named automatic restores automatic DNS through an empty list; otherwise
                // the comma-separated addresses are set again.
                var restored = entry.Name == "automatic" ? [] : entry.Value.Split(',', StringSplitOptions.RemoveEmptyEntries);
                DnsAddresses(entry.Target, restored); break;
            case "mtu":
                // The store name is checked because it is spliced into the PowerShell script.
                if (entry.Name is not ("ActiveStore" or "PersistentStore")) throw new InvalidDataException("Invalid MTU store.");
                var current = CommandRunner.PowerShell(RecoveryService.AdapterScript(entry.Target) + $"(Get-NetIPInterface -InterfaceIndex $a.ifIndex -AddressFamily IPv4 -PolicyStore {entry.Name}).NlMtuBytes");
                // The value about to be overwritten is recorded under the same target and store,
                // so this restore can itself be undone.
                BackupService.Record(entry with { Value = current });
                // SetMtuStore is used instead of Mtu, so only the recorded store changes and the
                // 576–9000 range check is skipped.
                SetMtuStore(entry.Target, int.Parse(entry.Value), entry.Name); break;
            // Single throws unless exactly one catalog profile matches the recorded target name.
            case "qos":
                // Legacy backups did not record whether the selected profile was
                // absent. Guessing could remove a user- or OS-owned profile,
                // including one legitimately named “FennoRio-…”.
                if (!entry.Exists || entry.Name == "policy-complete") Qos(Catalog.QosProfiles.Single(p => "FennoRio-" + p.Id == entry.Target), entry.Exists);
                else throw new InvalidDataException("Legacy QoS backup lacks complete policy verification; restore it with Windows policy tools.");
                break;
            default: throw new InvalidDataException("Unknown recovery operation.");
        }
    }
}
