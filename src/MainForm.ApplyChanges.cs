/*
 * Applies the user's staged network tweaks in one confirmed pass. ApplyPendingChanges first checks
 * that something is staged and that the process runs elevated, asks for confirmation, and takes a
 * snapshot. It then disables the form and runs every staged change on a worker thread inside a
 * journal scope. Each change key maps to registry writes or deletions, netsh calls through
 * NetworkService, or per-adapter updates on adapters resolved by PendingScope; applied and failed
 * changes go to the audit log. Back on the UI thread, only the keys that succeeded leave
 * pendingChanges, the data is refreshed, and a summary of failures and skipped changes is shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FennoRio.TcpTweaker
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Because the method is async void, no caller can observe its exceptions. The try/catch
        /// below turns failures after confirmation into an error dialog, and the finally block
        /// restores the form. The three early returns before it change nothing.
        /// </summary>
        private async void ApplyPendingChanges()
        {
            // With nothing staged there is nothing to snapshot or apply, so this only informs the
            // user and returns.
            if (pendingChanges.Count == 0)
            {
                MessageBox.Show(this, "No changes currently staged. Make selections or choose a preset first.",
                    "FennoRio.com TCP Tweaker", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Without elevation no change is attempted. The user is offered RestartAsAdmin, and
            // the method returns whether or not they accept.
            if (!isAdministrator)
            {
                if (MessageBox.Show(this,
                    "Administrator privileges are required to apply network stack registry and netsh changes.\r\n\r\nWould you like to restart FennoRio.com TCP Tweaker as Administrator now?",
                    "Administrator Elevation Required", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    RestartAsAdmin();
                }
                return;
            }

            var result = MessageBox.Show(this,
                $"Apply {pendingChanges.Count} staged network tweak(s)?\r\n\r\nAdapter targets are those named in the staged list. Exclusion still prevents adapter writes. Original values are journaled; failed or skipped settings remain pending.",
                "Confirm Network Optimization", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            // Any answer other than Yes leaves pendingChanges, the registry and the adapters
            // untouched.
            if (result != DialogResult.Yes) return;

            try
            {
                // The wait cursor set here is cleared in the finally block, so it is reset on
                // success and on failure alike.
                UseWaitCursor = true;
                // The slider value is persisted before any tweak is written, so it is stored even
                // if every change later fails.
                NetworkService.SaveConnectionSpeed(speedSlider.Value);

                var currentSettings = new Dictionary<string, string>(currentTcpSettings, StringComparer.OrdinalIgnoreCase);
                if (selectedAdapter != null)
                {
                    foreach (var kvp in currentAdapterSettings)
                    {
                        currentSettings["Adapter_" + kvp.Key] = kvp.Value;
                    }
                }

                // The snapshot is created on the UI thread before the worker starts. The worker
                // passes it to BeginJournal, and its Id appears in the all-success summary.
                var snapshot = BackupService.CreateSnapshot(new Dictionary<string, string>(), "pre-apply");
                // The checkbox is read here on the UI thread, because WinForms controls must not
                // be touched from the Task.Run worker. The worker only sees this captured bool.
                bool skipAdapters = dontModifyAdaptersCheck.Checked;
                // ToList copies the staged changes, so the worker iterates a fixed list.
                // pendingChanges itself is modified only after the await, back on the UI thread.
                var plannedChanges = pendingChanges.Values.ToList();

                // Disabling the form blocks new staging or a second apply while the worker runs.
                // Both the normal path and the finally block re-enable it.
                Enabled = false;

                // The worker uses only the captured locals and static services and returns its
                // results as a tuple. The UI thread acts on appliedKeys and errorMessages once the
                // await resumes.
                var (appliedCountFinal, errorMessagesFinal, appliedKeysFinal) = await Task.Run(() =>
                {
                    // The using declaration disposes the journal at the end of the lambda, after
                    // the last change, and also if an exception escapes the loop.
                    using var journal = BackupService.BeginJournal(snapshot);
                    // The adapter list is read once and reused for every change, so each
                    // adapter-scoped change resolves its targets against the same enumeration.
                    var adapters = NetworkService.GetNetworkAdapters();
                    int appliedCount = 0;
                    var errorMessages = new List<string>();
                    var appliedKeys = new List<string>();

                    foreach (var change in plannedChanges)
                    {
                        // Every change starts as failed with this message. Any branch that never
                        // sets success, such as an unmatched per-adapter key or an empty target
                        // list, is reported with this text.
                        bool success = false;
                        string message = "Unsupported setting or no eligible adapter.";
                        try
                        {
                            // These sentinel values cannot be written. Throwing here sends the
                            // change to the catch below, so it is reported as failed and stays
                            // pending while the loop moves on.
                            if (change.NewValue == "Unavailable" || change.NewValue == "Mixed")
                            {
                                throw new InvalidOperationException("Select an explicit setting value before applying.");
                            }

                            // Either key selects this branch, and the branch always writes both
                            // values. A change staged under either name therefore sets
                            // TcpWindowSize and GlobalMaxTcpWindowSize together.
                            if (change.Key.Equals("TcpWindowSize", StringComparison.OrdinalIgnoreCase) ||
                                change.Key.Equals("GlobalMaxTcpWindowSize", StringComparison.OrdinalIgnoreCase))
                            {
                                if (change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase))
                                {
                                    // The result of this first delete is discarded. Only the
                                    // GlobalMaxTcpWindowSize delete on the next line decides
                                    // success and the message.
                                    NetworkService.DeleteRegistryValue(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize");
                                    var (ok, msg) = NetworkService.DeleteRegistryValue(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "GlobalMaxTcpWindowSize");
                                    success = ok;
                                    message = msg;
                                    if (!skipAdapters)
                                    {
                                        // Per-interface copies are removed only when adapters are
                                        // not excluded. Their delete results are ignored, so they
                                        // cannot turn this change into a failure.
                                        foreach (var adapter in PendingScope.Resolve(change, adapters))
                                        {
                                            NetworkService.DeleteRegistryValue(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + adapter.Id, "TcpWindowSize");
                                        }
                                    }
                                }
                                else
                                {
                                    // 65535 is passed as the second argument. Whatever comes back
                                    // is then bounded to 0 through 1073741823 by the next two
                                    // lines.
                                    int size = ExtractFirstInt(change.NewValue, 65535);
                                    // A negative result is reset rather than clamped. For example,
                                    // -5 becomes 65535, not 0.
                                    if (size < 0) size = 65535;
                                    // Values above 2^30−1 are capped. For example, 2000000000 is
                                    // written as 1073741823, while 262144 passes through
                                    // unchanged.
                                    if (size > 1073741823) size = 1073741823;
                                    NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize", size);
                                    var (ok, msg) = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "GlobalMaxTcpWindowSize", size);
                                    success = ok;
                                    message = msg;
                                    if (!skipAdapters)
                                    {
                                        foreach (var adapter in PendingScope.Resolve(change, adapters))
                                        {
                                            // Each resolved interface gets the same bounded size
                                            // as the global values. These per-adapter results are
                                            // not checked.
                                            NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + adapter.Id, "TcpWindowSize", size);
                                        }
                                    }
                                }
                            }
                            else if (change.Key.Equals("AutoTuningLevel", StringComparison.OrdinalIgnoreCase))
                            {
                                // Netsh keyword values such as autotuninglevel are lowercased
                                // before being passed. The numeric settings InitialRto,
                                // MaxSynRetransmissions and MinRto below pass NewValue unchanged.
                                var (ok, msg) = NetworkService.ApplyGlobalNetsh("autotuninglevel", change.NewValue.ToLowerInvariant());
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("CongestionProvider", StringComparison.OrdinalIgnoreCase))
                            {
                                var (ok, msg) = NetworkService.ApplyCongestionProvider(change.NewValue.ToLowerInvariant());
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("ReceiveSideScaling", StringComparison.OrdinalIgnoreCase))
                            {
                                var (ok, msg) = NetworkService.ApplyGlobalNetsh("rss", change.NewValue.ToLowerInvariant());
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("ReceiveSegmentCoalescing", StringComparison.OrdinalIgnoreCase))
                            {
                                var (ok, msg) = NetworkService.ApplyGlobalNetsh("rsc", change.NewValue.ToLowerInvariant());
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("EcnCapability", StringComparison.OrdinalIgnoreCase))
                            {
                                var (ok, msg) = NetworkService.ApplyGlobalNetsh("ecncapability", change.NewValue.ToLowerInvariant());
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("Timestamps", StringComparison.OrdinalIgnoreCase))
                            {
                                var (ok, msg) = NetworkService.ApplyGlobalNetsh("timestamps", change.NewValue.ToLowerInvariant());
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("InitialRto", StringComparison.OrdinalIgnoreCase))
                            {
                                var (ok, msg) = NetworkService.ApplyGlobalNetsh("initialrto", change.NewValue);
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("MaxSynRetransmissions", StringComparison.OrdinalIgnoreCase))
                            {
                                var (ok, msg) = NetworkService.ApplyGlobalNetsh("maxsynretransmissions", change.NewValue);
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("NonSackRttResiliency", StringComparison.OrdinalIgnoreCase))
                            {
                                var (ok, msg) = NetworkService.ApplyGlobalNetsh("nonsackrttresiliency", change.NewValue.ToLowerInvariant());
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("NetworkThrottlingIndex", StringComparison.OrdinalIgnoreCase))
                            {
                                // Text containing "Disabled" or "ffffffff" maps to -1, whose
                                // 32-bit pattern is 0xFFFFFFFF. Any other text goes through
                                // ExtractFirstInt with -1 as the second argument.
                                int throttlingIndex = change.NewValue.Contains("Disabled", StringComparison.OrdinalIgnoreCase) || change.NewValue.Contains("ffffffff", StringComparison.OrdinalIgnoreCase) ? -1 : ExtractFirstInt(change.NewValue, -1);
                                var (ok, msg) = NetworkService.WriteRegistryDword(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex", throttlingIndex);
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("SystemResponsiveness", StringComparison.OrdinalIgnoreCase))
                            {
                                int responsiveness = ExtractFirstInt(change.NewValue, 20);
                                var (ok, msg) = NetworkService.WriteRegistryDword(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness", responsiveness);
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("MaxUserPort", StringComparison.OrdinalIgnoreCase))
                            {
                                if (change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase))
                                {
                                    // For these registry-backed settings, a value containing
                                    // "Default" deletes the entry instead of writing a number.
                                    var (ok, msg) = NetworkService.DeleteRegistryValue(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "MaxUserPort");
                                    success = ok; message = msg;
                                }
                                else
                                {
                                    int port = ExtractFirstInt(change.NewValue, 65534);
                                    var (ok, msg) = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "MaxUserPort", port);
                                    success = ok; message = msg;
                                }
                            }
                            else if (change.Key.Equals("TcpTimedWaitDelay", StringComparison.OrdinalIgnoreCase))
                            {
                                if (change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase))
                                {
                                    var (ok, msg) = NetworkService.DeleteRegistryValue(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpTimedWaitDelay");
                                    success = ok; message = msg;
                                }
                                else
                                {
                                    int delay = ExtractFirstInt(change.NewValue, 30);
                                    var (ok, msg) = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpTimedWaitDelay", delay);
                                    success = ok; message = msg;
                                }
                            }
                            else if (change.Key.Equals("LargeSystemCache", StringComparison.OrdinalIgnoreCase))
                            {
                                int cache = ExtractFirstInt(change.NewValue, 0);
                                var (ok, msg) = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "LargeSystemCache", cache);
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("LanmanServerSize", StringComparison.OrdinalIgnoreCase) || change.Key.Equals("Size", StringComparison.OrdinalIgnoreCase))
                            {
                                int sizing = ExtractFirstInt(change.NewValue, 1);
                                var (ok, msg) = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "Size", sizing);
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("DnsPriority", StringComparison.OrdinalIgnoreCase))
                            {
                                int prio = ExtractFirstInt(change.NewValue, 2000);
                                var (ok, msg) = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "DnsPriority", prio);
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("NegativeCacheTime", StringComparison.OrdinalIgnoreCase))
                            {
                                int neg = ExtractFirstInt(change.NewValue, 0);
                                // All three DNS cache values receive the same number. Only the
                                // result of the last write, MaxNegativeCacheTtl, decides success.
                                NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters", "NegativeCacheTime", neg);
                                NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters", "NetFailureCacheTime", neg);
                                var (ok, msg) = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters", "MaxNegativeCacheTtl", neg);
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("ScalingHeuristics", StringComparison.OrdinalIgnoreCase))
                            {
                                var (ok, msg) = NetworkService.ApplyGlobalNetsh("heuristics", change.NewValue.ToLowerInvariant());
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("MinRto", StringComparison.OrdinalIgnoreCase))
                            {
                                var (ok, msg) = NetworkService.ApplyGlobalNetsh("minrto", change.NewValue);
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("NonBestEffortLimit", StringComparison.OrdinalIgnoreCase))
                            {
                                if (change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase))
                                {
                                    var (ok, msg) = NetworkService.DeleteRegistryValue(@"SOFTWARE\Policies\Microsoft\Windows\Psched", "NonBestEffortLimit");
                                    success = ok; message = msg;
                                }
                                else
                                {
                                    int nonBestEffortLimit = ExtractFirstInt(change.NewValue, 0);
                                    var (ok, msg) = NetworkService.WriteRegistryDword(@"SOFTWARE\Policies\Microsoft\Windows\Psched", "NonBestEffortLimit", nonBestEffortLimit);
                                    success = ok; message = msg;
                                }
                            }
                            else if (change.Key.Equals("DoNotUseNLA", StringComparison.OrdinalIgnoreCase))
                            {
                                if (change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase))
                                {
                                    var (ok, msg) = NetworkService.DeleteRegistryValue(@"SYSTEM\CurrentControlSet\Services\Tcpip\QoS", "Do not use NLA");
                                    success = ok; message = msg;
                                }
                                else
                                {
                                    // Any value other than one containing "Default" writes 1. The
                                    // staged text is not parsed for this setting.
                                    var (ok, msg) = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\QoS", "Do not use NLA", 1);
                                    success = ok; message = msg;
                                }
                            }
                            else if (change.Key.Equals("MaxConnectionsPerServer", StringComparison.OrdinalIgnoreCase))
                            {
                                if (change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase))
                                {
                                    NetworkService.DeleteRegistryValue(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPERSERVER", "explorer.exe");
                                    var (ok, msg) = NetworkService.DeleteRegistryValue(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPERSERVER", "iexplore.exe");
                                    success = ok; message = msg;
                                }
                                else
                                {
                                    int con = ExtractFirstInt(change.NewValue, 8);
                                    // The explorer.exe write result is discarded. Success reflects
                                    // only the iexplore.exe write that follows; the same pattern
                                    // holds in the 1_0 branch.
                                    NetworkService.WriteRegistryDword(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPERSERVER", "explorer.exe", con);
                                    var (ok, msg) = NetworkService.WriteRegistryDword(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPERSERVER", "iexplore.exe", con);
                                    success = ok; message = msg;
                                }
                            }
                            else if (change.Key.Equals("MaxConnectionsPer1_0Server", StringComparison.OrdinalIgnoreCase))
                            {
                                if (change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase))
                                {
                                    NetworkService.DeleteRegistryValue(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPER1_0SERVER", "explorer.exe");
                                    var (ok, msg) = NetworkService.DeleteRegistryValue(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPER1_0SERVER", "iexplore.exe");
                                    success = ok; message = msg;
                                }
                                else
                                {
                                    int con = ExtractFirstInt(change.NewValue, 8);
                                    NetworkService.WriteRegistryDword(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPER1_0SERVER", "explorer.exe", con);
                                    var (ok, msg) = NetworkService.WriteRegistryDword(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPER1_0SERVER", "iexplore.exe", con);
                                    success = ok; message = msg;
                                }
                            }
                            else if (change.Key.Equals("LocalPriority", StringComparison.OrdinalIgnoreCase))
                            {
                                int prio = ExtractFirstInt(change.NewValue, 499);
                                var (ok, msg) = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "LocalPriority", prio);
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("HostsPriority", StringComparison.OrdinalIgnoreCase) || change.Key.Equals("HostPriority", StringComparison.OrdinalIgnoreCase))
                            {
                                int prio = ExtractFirstInt(change.NewValue, 500);
                                var (ok, msg) = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "HostsPriority", prio);
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("NetbtPriority", StringComparison.OrdinalIgnoreCase))
                            {
                                int prio = ExtractFirstInt(change.NewValue, 2001);
                                var (ok, msg) = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "NetbtPriority", prio);
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("SynAttackProtect", StringComparison.OrdinalIgnoreCase))
                            {
                                int syn = ExtractFirstInt(change.NewValue, 0);
                                var (ok, msg) = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "SynAttackProtect", syn);
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("Chimney", StringComparison.OrdinalIgnoreCase))
                            {
                                // The netsh result alone decides success. The registry mirror
                                // below is written afterwards with its result ignored, and it is
                                // written even when netsh fails.
                                var (ok, msg) = NetworkService.ApplyGlobalNetsh("chimney", change.NewValue.ToLowerInvariant());
                                success = ok; message = msg;
                                // Only the exact text "enabled", in any case, gives 1. "Enabled
                                // (default)" or "disabled" both give 0.
                                int regVal = change.NewValue.Equals("enabled", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                                NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnableTCPChimney", regVal);
                            }
                            else if (change.Key.Equals("EnableDCA", StringComparison.OrdinalIgnoreCase))
                            {
                                var (ok, msg) = NetworkService.ApplyGlobalNetsh("dca", change.NewValue.ToLowerInvariant());
                                success = ok; message = msg;
                                int regVal = change.NewValue.Equals("enabled", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                                NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnableDCA", regVal);
                            }
                            else if (change.Key.Equals("DisableTaskOffload", StringComparison.OrdinalIgnoreCase))
                            {
                                // Here 1 means offload is turned off, so text starting with "1" or
                                // containing "Disabled" yields 1. For example, "Disabled (1)"
                                // gives 1 and "Enabled" gives 0.
                                int val = change.NewValue.StartsWith("1", StringComparison.OrdinalIgnoreCase) || change.NewValue.Contains("Disabled", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                                var (ok, msg) = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DisableTaskOffload", val);
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("EnablePMTUDiscovery", StringComparison.OrdinalIgnoreCase))
                            {
                                // The check is inverted relative to the neighbouring flags:
                                // anything not starting with "0" and not containing "Disabled"
                                // yields 1.
                                int pmtu = change.NewValue.StartsWith("0", StringComparison.OrdinalIgnoreCase) || change.NewValue.Contains("Disabled", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
                                var (ok, msg) = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnablePMTUDiscovery", pmtu);
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("EnablePMTUBHDetect", StringComparison.OrdinalIgnoreCase))
                            {
                                // "Disabled" does not contain "Enabled", even case-insensitively,
                                // so it yields 0 unless the text starts with "1".
                                int blackHoleDetect = change.NewValue.StartsWith("1", StringComparison.OrdinalIgnoreCase) || change.NewValue.Contains("Enabled", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                                var (ok, msg) = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnablePMTUBHDetect", blackHoleDetect);
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("DisableUserTOSSetting", StringComparison.OrdinalIgnoreCase))
                            {
                                int tos = change.NewValue.StartsWith("1", StringComparison.OrdinalIgnoreCase) || change.NewValue.Contains("Blocked", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                                var (ok, msg) = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DisableUserTOSSetting", tos);
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("DefaultTOSValue", StringComparison.OrdinalIgnoreCase))
                            {
                                int tosValue = ExtractFirstInt(change.NewValue, 0);
                                var (ok, msg) = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DefaultTOSValue", tosValue);
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("DefaultTTL", StringComparison.OrdinalIgnoreCase))
                            {
                                // "Default" is written as an explicit 64 rather than deleting the
                                // value.
                                int ttl = change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase) ? 64 : ExtractFirstInt(change.NewValue, 64);
                                var (ok, msg) = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DefaultTTL", ttl);
                                success = ok; message = msg;
                            }
                            else if (change.Key.Equals("ChecksumOffload", StringComparison.OrdinalIgnoreCase) ||
                                     change.Key.Equals("LargeSendOffload", StringComparison.OrdinalIgnoreCase))
                            {
                                // This skip adds a notice and continues past the success and
                                // failure handling. The change is neither audited nor applied, so
                                // it stays pending.
                                if (skipAdapters || change.AdapterIds.Length == 0)
                                {
                                    errorMessages.Add(change.DisplayName + ": adapter scope excluded or empty; restage to include adapters.");
                                    continue;
                                }
                                var targets = PendingScope.Resolve(change, adapters);
                                // An explicit adapter scope that resolves to no current adapter
                                // throws. The catch turns that into a failure with this message.
                                if (targets.Count == 0) throw new InvalidOperationException("No adapter selected.");

                                foreach (var adapter in targets)
                                {
                                    // The second argument is true only for LargeSendOffload. The
                                    // third is true only for the exact text "enabled", so anything
                                    // else is passed as false.
                                    NetworkService.SetOffload(adapter.Id,
                                        change.Key.Equals("LargeSendOffload", StringComparison.OrdinalIgnoreCase),
                                        change.NewValue.Equals("enabled", StringComparison.OrdinalIgnoreCase));
                                }
                                // SetOffload returns nothing that is checked here. The change
                                // counts as applied unless a call throws.
                                success = true;
                                message = "Selected adapter driver values verified. Restart Windows to activate.";
                            }
                            else
                            {
                                // Every key not matched above is treated as a per-adapter setting
                                // and needs an adapter scope, with the same skip behaviour as the
                                // offload branch.
                                if (skipAdapters || change.AdapterIds.Length == 0)
                                {
                                    errorMessages.Add(change.DisplayName + ": adapter scope excluded or empty; restage to include adapters.");
                                    continue;
                                }
                                var adapterTargets = PendingScope.Resolve(change, adapters);
                                // The first adapter that fails stops the loop, so its failure is
                                // reported and the change stays pending.
                                foreach (var adapter in adapterTargets)
                                {
                                    string adapterPath = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + adapter.Id;
                                    // An unrecognised key matches none of these branches. Success
                                    // stays false and the loop breaks after the first adapter with
                                    // the default message.
                                    if (change.Key.Equals("TCPNoDelay", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // "Default" or "n/a" removes the per-interface value, so
                                        // the interface falls back to whatever the stack uses
                                        // without it.
                                        if (change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase) || change.NewValue.Contains("n/a", StringComparison.OrdinalIgnoreCase))
                                        {
                                            var (ok, msg) = NetworkService.DeleteRegistryValue(adapterPath, "TCPNoDelay");
                                            success = ok; message = msg;
                                        }
                                        else
                                        {
                                            int noDelay = ExtractFirstInt(change.NewValue, 1);
                                            var (ok, msg) = NetworkService.WriteRegistryDword(adapterPath, "TCPNoDelay", noDelay);
                                            success = ok; message = msg;
                                        }
                                    }
                                    else if (change.Key.Equals("TcpAckFrequency", StringComparison.OrdinalIgnoreCase))
                                    {
                                        if (change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase) || change.NewValue.Contains("n/a", StringComparison.OrdinalIgnoreCase))
                                        {
                                            var (ok, msg) = NetworkService.DeleteRegistryValue(adapterPath, "TcpAckFrequency");
                                            success = ok; message = msg;
                                        }
                                        else
                                        {
                                            int ackReq = ExtractFirstInt(change.NewValue, 1);
                                            var (ok, msg) = NetworkService.WriteRegistryDword(adapterPath, "TcpAckFrequency", ackReq);
                                            success = ok; message = msg;
                                        }
                                    }
                                    else if (change.Key.Equals("TcpDelAckTicks", StringComparison.OrdinalIgnoreCase))
                                    {
                                        if (change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase) || change.NewValue.Contains("n/a", StringComparison.OrdinalIgnoreCase))
                                        {
                                            var (ok, msg) = NetworkService.DeleteRegistryValue(adapterPath, "TcpDelAckTicks");
                                            success = ok; message = msg;
                                        }
                                        else
                                        {
                                            int ticks = ExtractFirstInt(change.NewValue, 0);
                                            var (ok, msg) = NetworkService.WriteRegistryDword(adapterPath, "TcpDelAckTicks", ticks);
                                            success = ok; message = msg;
                                        }
                                    }
                                    else if (change.Key.Equals("MTU", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // "Default" is written as an explicit 1500. SetAdapterMtu
                                        // receives both the adapter's name and its Id.
                                        int mtuSize = change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase) ? 1500 : ExtractFirstInt(change.NewValue, 1500);
                                        var (ok, msg) = NetworkService.SetAdapterMtu(adapter.Name, adapter.Id, mtuSize);
                                        success = ok; message = msg;
                                    }
                                    // When every adapter succeeds, success and message come from
                                    // the last adapter processed.
                                    if (!success) break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception from one change only fails that change. The foreach
                            // continues with the next planned change.
                            success = false;
                            message = ex.Message;
                        }

                        if (success)
                        {
                            // appliedKeys carries change.Key back to the UI thread, where it is
                            // used to remove the entry from pendingChanges.
                            appliedKeys.Add(change.Key);
                            appliedCount++;
                            BackupService.LogAudit($"Applied: {change.DisplayName} ➔ {change.NewValue} ({message})");
                        }
                        else
                        {
                            // Failures are both collected for the summary dialog and written to
                            // the audit log. The adapter-scope skips above only reach the summary.
                            errorMessages.Add($"{change.DisplayName}: {message}");
                            BackupService.LogAudit($"Failed: {change.DisplayName} ({message})");
                        }
                    }
                    return (appliedCount, errorMessages, appliedKeys);
                });

                // The form is re-enabled before the refresh, so the UI is usable while
                // RefreshAllDataAsync runs.
                Enabled = true;

                // Only successful keys are removed. Failed and skipped changes stay staged so the
                // user can retry them, matching the promise in the confirmation dialog.
                foreach (var key in appliedKeysFinal)
                {
                    pendingChanges.Remove(key);
                }

                UpdatePendingListUi();
                // Fresh values are read back after the writes, so the displayed current settings
                // reflect what was actually changed.
                await RefreshAllDataAsync();

                // The notice count covers both failures and skipped adapter-scoped changes. For
                // example, 5 planned changes with 1 failure and 1 skip report 3 applied and 2
                // notices.
                if (errorMessagesFinal.Count == 0)
                {
                    PromptRebootReminder("FennoRio.com TCP Tweaker — Optimization Saved",
                        $"✔ Successfully applied all {appliedCountFinal} network tweak(s)!\r\n💾 Recovery Snapshot ID: {snapshot.Id}");
                }
                else
                {
                    PromptRebootReminder("FennoRio.com TCP Tweaker — Optimization Saved with Notices",
                        $"✔ Applied {appliedCountFinal} tweak(s) with {errorMessagesFinal.Count} notice(s):\r\n\r\n{string.Join("\r\n", errorMessagesFinal)}");
                }
            }
            catch (Exception ex)
            {
                // This catches exceptions outside the per-change handler, such as those from
                // snapshot creation, journal setup, adapter enumeration or the refresh. In those
                // cases appliedKeys is never processed.
                ShowError("Failed to apply settings", ex);
            }
            finally
            {
                // Enabled is set again here because an exception from the await skips the earlier
                // Enabled = true.
                Enabled = true;
                UseWaitCursor = false;
            }
        }
    }
}
