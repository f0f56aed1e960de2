/*
 * Checks that backup recovery records name only allowlisted targets, captures and writes registry
 * and TCP settings, and replays a snapshot to undo changes. WriteRegistry and SetTcp follow the
 * same order: record the current value with BackupService.Record, apply the change, then read it
 * back and throw on any mismatch, so a failed change still leaves a recovery record. Restore
 * validates a whole snapshot, opens a journal seeded with a pre-restore snapshot, and replays the
 * entries newest first, collecting failures instead of stopping. QosOwnership applies the same
 * exact-match idea to QoS policies, and the RegistryReader/RegistryWriter hooks replace direct
 * HKLM access when they are set.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Reflection;

namespace FennoRio.TcpTweaker
{
    public static class QosOwnership
    {
        /// <summary>
        /// The complete property set a policy named for this profile must have. Validate checks
        /// only these keys, so extra properties on the observed policy are ignored.
        /// </summary>
        internal static Dictionary<string, string> Expected(QosGameProfile profile)
        {
            return new Dictionary<string, string>
            {
                ["AppPathNameMatchCondition"] = profile.ExecutablePattern,
                ["DSCPAction"] = profile.DscpValue.ToString(),
                ["NetworkProfile"] = "All",
                ["Precedence"] = "127",
                ["IPProtocolMatchCondition"] = "Both",
                ["TemplateMatchCondition"] = "None",
                ["UserMatchCondition"] = "",
                ["NetDirectPortMatchCondition"] = "0",
                ["IPPortMatchCondition"] = "0",
                ["IPSrcPrefixMatchCondition"] = "",
                ["IPSrcPortStartMatchCondition"] = "0",
                ["IPSrcPortEndMatchCondition"] = "0",
                ["IPDstPrefixMatchCondition"] = "",
                ["IPDstPortStartMatchCondition"] = "0",
                ["IPDstPortEndMatchCondition"] = "0",
                ["URIMatchCondition"] = "",
                ["URIRecursiveMatchCondition"] = "False",
                ["PriorityValue8021Action"] = "-1",
                ["MinBandwidthWeightAction"] = "0",
                ["ThrottleRateAction"] = "0"
            };
        }
        internal static void Validate(QosGameProfile profile, string json)
        {
            // A JSON null literal deserializes to null and is reported as missing state.
            // Non-string JSON values would fail to deserialize, which is why Read casts every
            // property to a string.
            var observed = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? throw new InvalidDataException("Missing QoS state.");
            foreach (var item in Expected(profile))
            {
                // A missing key counts as a difference, and the values are compared
                // case-insensitively, so "both" matches "Both".
                if (!observed.TryGetValue(item.Key, out var actual) || !String.Equals(actual, item.Value, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Policy differs from the complete application-owned definition (" + item.Key + "). It was not modified. Use Windows policy tools to review it.");
            }
        }
        public static bool Read(QosGameProfile profile)
        {
            // Builds the body of a PowerShell hashtable, for example
            // "DSCPAction=[string]$p[0].DSCPAction;...", with one string-cast entry per expected
            // key.
            string properties = string.Join(";", Expected(profile).Keys.Select(k => k + "=[string]$p[0]." + k));
            // Only policies in the localhost store whose name is exactly "FennoRio-" plus the
            // profile Id are selected. Two or more matches throw, and no match produces no output.
            string output = CommandRunner.PowerShell("$p=@(Get-NetQosPolicy -PolicyStore localhost | Where-Object Name -eq " + CommandRunner.Literal("FennoRio-" + profile.Id) + "); if ($p.Count -gt 1) { throw 'Ambiguous policy' }; if ($p.Count -eq 1) { @{" + properties + "} | ConvertTo-Json -Compress }");
            // Returns false only when the policy is absent. A policy that exists but differs
            // throws from Validate.
            if (string.IsNullOrWhiteSpace(output)) return false;
            Validate(profile, output);
            return true;
        }
    }

    public static class RecoveryService
    {
        /// <summary>
        /// When these hooks are set they replace every HKLM read and write. The readback in
        /// WriteRegistry still goes through CaptureRegistry, so the reader has to reflect what the
        /// writer stored.
        /// </summary>
        internal static Func<string, string, RecoveryEntry>? RegistryReader;
        internal static Action<string, string, object?, RegistryValueKind>? RegistryWriter;
        /// <summary>
        /// Allowlist shared by Validate, ReadTcp and SetTcp. A name outside it can never be
        /// recorded or applied.
        /// </summary>
        internal static readonly string[] TcpParameters = { "autotuninglevel", "rss", "rsc", "ecncapability", "timestamps", "initialrto", "maxsynretransmissions", "nonsackrttresiliency", "congestionprovider", "minrto", "heuristics" };
        internal static readonly string[] OffloadKeywords = { "*IPChecksumOffloadIPv4", "*TCPChecksumOffloadIPv4", "*TCPChecksumOffloadIPv6", "*UDPChecksumOffloadIPv4", "*UDPChecksumOffloadIPv6", "*LsoV2IPv4", "*LsoV2IPv6" };
        private const string TcpPath = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
        /// <summary>
        /// The trailing backslash lets the four-digit adapter instance subkey follow directly after
        /// this prefix.
        /// </summary>
        private const string DriverRoot = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}\";

        private static bool ManagedRegistry(string path, string name)
        {
            if (Catalog.GlobalSettings.Any(s => s.RegistryPath.Equals(path, StringComparison.OrdinalIgnoreCase) && s.ValueName.Equals(name, StringComparison.OrdinalIgnoreCase))) return true;
            if (path.Equals(TcpPath, StringComparison.OrdinalIgnoreCase) && new[] { "TcpWindowSize", "GlobalMaxTcpWindowSize" }.Contains(name)) return true;
            // The offset 12 skips "\Interfaces\", so the remainder must parse as a GUID in full. A
            // deeper path such as "{guid}\x" is rejected. Value names in these checks are matched
            // case-sensitively.
            if (path.StartsWith(TcpPath + @"\Interfaces\", StringComparison.OrdinalIgnoreCase) && Guid.TryParse(path[(TcpPath.Length + 12)..], out _) && new[] { "TcpWindowSize", "TCPNoDelay", "TcpAckFrequency", "TcpDelAckTicks", "MTU" }.Contains(name)) return true;
            if (path.Equals(@"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters", StringComparison.OrdinalIgnoreCase) && new[] { "NegativeCacheTime", "NetFailureCacheTime", "MaxNegativeCacheTtl" }.Contains(name)) return true;
            if (path.Equals(@"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters", StringComparison.OrdinalIgnoreCase) && name == "DisabledComponents") return true;
            // The path must start with the prefix and also exactly equal one of the two keys, so
            // other FeatureControl subkeys under the same prefix are not managed.
            if (path.StartsWith(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONS", StringComparison.OrdinalIgnoreCase) && new[] { @"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPERSERVER", @"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPER1_0SERVER" }.Contains(path) && new[] { "explorer.exe", "iexplore.exe" }.Contains(name)) return true;
            // The remainder after DriverRoot must be exactly four digits, for example "0007". A
            // nested path such as "0007\Ndi" fails the anchored match.
            if (path.StartsWith(DriverRoot, StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(path[DriverRoot.Length..], @"^\d{4}$") && (Catalog.DriverTweaks.Any(t => t.Keyword == name) || OffloadKeywords.Contains(name) || new[] { "PnPCapabilities", "*EnergyEfficientEthernet", "EnableGreenEthernet", "EEELinkAdvertisement" }.Contains(name))) return true;
            return false;
        }
        public static void Validate(RecoveryEntry entry)
        {
            // The 4194304 limit applies to the string length of the recorded value, before any
            // kind-specific decoding.
            if (entry == null || entry.Target == null || entry.Name == null || entry.Value == null || entry.Value.Length > 4194304)
                throw new InvalidDataException("Invalid recovery record.");
            // The switch acts as an allowlist: any kind not listed is invalid. Driver-key registry
            // entries also need a GUID AdapterId so that Restore can relocate the subkey.
            bool valid = entry.Kind switch
            {
                "registry" => ManagedRegistry(entry.Target, entry.Name) && (!entry.Exists || Enum.IsDefined(typeof(RegistryValueKind), entry.ValueKind)) && (!entry.Target.StartsWith(DriverRoot, StringComparison.OrdinalIgnoreCase) || Guid.TryParse(entry.AdapterId, out _)),
                "tcp" => entry.Target == "global" && TcpParameters.Contains(entry.Name) && Regex.IsMatch(entry.Value, "^[a-zA-Z0-9]+$"),
                "dns" or "mtu" or "wifi" or "ipv6" => Guid.TryParse(entry.Target, out _),
                "qos" => Catalog.QosProfiles.Any(p => "FennoRio-" + p.Id == entry.Target),
                "hosts" => entry.Target == "hosts" && entry.Name == "content",
                _ => false
            };
            if (!valid) throw new InvalidDataException("Backup contains an unsupported recovery target.");
            // Decoding runs here only so that malformed JSON or an unsupported kind throws during
            // validation. The result is discarded.
            if (entry.Kind == "registry" && entry.Exists) DecodeRegistry(entry);
            // The MTU must lie between 576 and 9000 inclusive: "1500" passes, "500" fails.
            if (entry.Kind == "mtu" && (entry.Name is not ("ActiveStore" or "PersistentStore") || !int.TryParse(entry.Value, out int mtu) || mtu is < 576 or > 9000))
                throw new InvalidDataException("Invalid MTU recovery value.");
            // The pattern binds tighter than &&, so this reads (Kind is wifi or ipv6) and (Value
            // is neither "True" nor "False"). The match is case-sensitive.
            if (entry.Kind is "wifi" or "ipv6" && entry.Value is not ("True" or "False"))
                throw new InvalidDataException("Invalid switch recovery value.");
            // Called only so that invalid Base64 throws.
            if (entry.Kind == "hosts" && entry.Exists) Convert.FromBase64String(entry.Value);
            if (entry.Kind == "dns")
            {
                if (entry.Name is not ("automatic" or "static")) throw new InvalidDataException("Invalid DNS mode.");
                // An empty value, as in automatic mode, yields no addresses and passes. Every
                // listed address must be IPv4.
                foreach (string address in entry.Value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    if (!System.Net.IPAddress.TryParse(address, out var ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                        throw new InvalidDataException("Invalid DNS address.");
            }
            // Single is safe from the zero case because the switch already required a matching
            // profile. An existing policy must have recorded the profile's current DSCP value.
            if (entry.Kind == "qos" && entry.Exists && entry.Value != Catalog.QosProfiles.Single(p => "FennoRio-" + p.Id == entry.Target).DscpValue.ToString())
                throw new InvalidDataException("QoS backup value differs from the managed profile; exact recovery is unavailable.");
        }
        /// <summary>
        /// Reverses the JSON produced by CaptureRegistry, with the kind choosing the target type.
        /// Binary values travel as a Base64 JSON string. Kind 0 (RegistryValueKind.Unknown) reaches
        /// the default arm and throws, but entries for absent values store 0 and are never decoded.
        /// </summary>
        private static object? DecodeRegistry(RecoveryEntry entry) => (RegistryValueKind)entry.ValueKind switch
        {
            RegistryValueKind.DWord => System.Text.Json.JsonSerializer.Deserialize<int>(entry.Value),
            RegistryValueKind.QWord => System.Text.Json.JsonSerializer.Deserialize<long>(entry.Value),
            RegistryValueKind.String or RegistryValueKind.ExpandString => System.Text.Json.JsonSerializer.Deserialize<string>(entry.Value) ?? "",
            RegistryValueKind.MultiString => System.Text.Json.JsonSerializer.Deserialize<string[]>(entry.Value) ?? Array.Empty<string>(),
            RegistryValueKind.Binary or RegistryValueKind.None => System.Text.Json.JsonSerializer.Deserialize<byte[]>(entry.Value) ?? Array.Empty<byte>(),
            _ => throw new InvalidDataException("Unsupported registry type."),
        };
        public static RecoveryEntry CaptureRegistry(string path, string name)
        {
            // The allowlist check runs before the hook, so the hook also only sees managed
            // targets.
            if (!ManagedRegistry(path, name)) throw new InvalidOperationException("Unmanaged registry target: " + name);
            if (RegistryReader != null) return RegistryReader(path, name);
            using var key = Registry.LocalMachine.OpenSubKey(path);
            // A missing key or value gives Exists false, an empty Value and kind 0. Value names
            // are matched case-insensitively.
            bool exists = key?.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase) == true;
            // Keeps ExpandString data unexpanded, so restoring it writes back the original %VAR%
            // form.
            var value = exists ? key!.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) : null;
            // NetCfgInstanceId ties a driver subkey to its adapter, which lets Restore find the
            // right subkey if the instance number has changed.
            string adapter = path.StartsWith(DriverRoot, StringComparison.OrdinalIgnoreCase) ? key?.GetValue("NetCfgInstanceId")?.ToString() ?? "" : "";
            return new RecoveryEntry("registry", path, name, exists ? System.Text.Json.JsonSerializer.Serialize(value) : "", exists, exists ? (int)key!.GetValueKind(name) : 0, adapter);
        }
        public static void WriteRegistry(string path, string name, object? value, RegistryValueKind kind = RegistryValueKind.DWord)
        {
            // The prior state is recorded before the write, so it stays saved even if the write or
            // the readback fails.
            BackupService.Record(CaptureRegistry(path, name));
            if (RegistryWriter != null) RegistryWriter(path, name, value, kind);
            else
            {
                using var key = Registry.LocalMachine.CreateSubKey(path, true);
                // Passing false means deleting a value that is already absent does not throw.
                if (value == null) key!.DeleteValue(name, false);
                else key!.SetValue(name, value, kind);
            }
            var actual = CaptureRegistry(path, name);
            // For a delete, the value must now be absent. Otherwise the kind must match and the
            // JSON must match, for example int 1 written as DWord reads back and serializes to
            // "1".
            if (value == null ? actual.Exists : !actual.Exists || actual.ValueKind != (int)kind || actual.Value != System.Text.Json.JsonSerializer.Serialize(value))
                throw new IOException("Registry readback failed for " + name);
        }

        public static string ReadTcp(string parameter)
        {
            if (!TcpParameters.Contains(parameter)) throw new NotSupportedException("Unsupported TCP setting: " + parameter);
            // "Unavailable" is treated as a failure, so an unreadable prior value is never
            // recorded as recovery data.
            string value = TcpInspection.Read()[parameter];
            if (value == "Unavailable") throw new NotSupportedException("Unable to capture TCP setting: " + parameter);
            return value;
        }
        public static void SetTcp(string parameter, string value)
        {
            // Only letters and digits are accepted because the value is appended straight into the
            // netsh command line.
            if (!TcpParameters.Contains(parameter) || !Regex.IsMatch(value, "^[a-zA-Z0-9]+$")) throw new InvalidDataException("Invalid TCP parameter.");
            string prior = ReadTcp(parameter);
            BackupService.Record(new RecoveryEntry("tcp", "global", parameter, prior, true, 0, ""));
            // For example, ("rss","enabled") gives "interface tcp set global rss=enabled", while
            // minrto goes through the internet supplemental template.
            string command = parameter switch
            {
                "heuristics" => "interface tcp set heuristics " + value,
                "congestionprovider" or "minrto" => "interface tcp set supplemental template=internet " + parameter + "=" + value,
                _ => "interface tcp set global " + parameter + "=" + value,
            };
            NetworkService.RunCommand("netsh", command);
            string observed = ReadTcp(parameter);
            // The readback is case-insensitive. The prior value was already recorded, which is why
            // the message says recovery was saved.
            if (!observed.Equals(value, StringComparison.OrdinalIgnoreCase)) throw new IOException($"TCP readback differs: requested {value}, observed {observed}. Recovery was saved.");
        }
        public static string AdapterScript(string id)
        {
            if (!Guid.TryParse(id, out var guid)) throw new InvalidDataException("Invalid adapter identity.");
            // The GUID is passed in its normalized form. The returned prefix leaves exactly one
            // adapter, hidden ones included, in $a for the caller to append commands to.
            return @"$a = @(Get-NetAdapter -IncludeHidden | Where-Object { $_.InterfaceGuid -eq [guid]" + CommandRunner.Literal(guid.ToString()) + @" }); if ($a.Count -ne 1) { throw 'Adapter is missing or ambiguous' }; $a=$a[0]; ";
        }
        /// <summary>
        /// Single throws when no adapter, or more than one adapter, has this name.
        /// </summary>
        public static string IdForName(string name) => NetworkService.GetNetworkAdapters().Single(a => a.Name == name).Id;
        public static void Restore(BackupSnapshot snapshot)
        {
            BackupService.Validate(snapshot);
            if (!snapshot.MachineName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Recovery is restricted to the original computer.");
            if (snapshot.Recovery.Count == 0) throw new InvalidDataException("This backup has no reversible operations.");
            // The disposable journal, seeded with an empty "pre-restore" snapshot, stays open
            // until Restore returns.
            using var _ = BackupService.BeginJournal(BackupService.CreateSnapshot(new Dictionary<string, string>(), "pre-restore"));
            var errors = new List<string>();
            // Entries are replayed newest first. If a value went 0→1→2, the records "0" and "1"
            // are written as 1 then 0, so the earliest state wins.
            foreach (var item in snapshot.Recovery.AsEnumerable().Reverse())
            {
                try
                {
                    switch (item.Kind)
                    {
                        case "registry":
                            string target = item.Target;
                            // Driver entries are written to the adapter's current subkey, found
                            // through AdapterId, instead of the recorded four-digit path.
                            if (item.AdapterId.Length > 0)
                            {
                                target = NetworkService.FindDriverSubKey(item.AdapterId) ?? throw new InvalidOperationException("Original adapter is missing.");
                            }
                            else if (target.StartsWith(TcpPath + @"\Interfaces\", StringComparison.OrdinalIgnoreCase) && !NetworkService.GetNetworkAdapters().Any(a => a.Id.Equals(target[(TcpPath.Length + 12)..], StringComparison.OrdinalIgnoreCase)))
                            {
                                throw new InvalidOperationException("Original adapter is missing.");
                            }
                            // A value that was absent originally decodes to null, so WriteRegistry
                            // deletes it.
                            WriteRegistry(target, item.Name, item.Exists ? DecodeRegistry(item) : null, (RegistryValueKind)item.ValueKind);
                            break;
                        case "tcp": SetTcp(item.Name, item.Value); break;
                        default: VerifiedOperations.Restore(item); break;
                    }
                    BackupService.LogAudit("Restored " + item.Kind + "/" + item.Name);
                }
                catch (Exception ex) { errors.Add(item.Name + ": " + ex.Message); }
            }
            // Throws only after every entry has been tried, listing each failed name with its
            // message.
            if (errors.Count > 0) throw new IOException("Restore incomplete. Successful changes have a pre-restore backup. " + string.Join(Environment.NewLine, errors));
        }
    }
}
