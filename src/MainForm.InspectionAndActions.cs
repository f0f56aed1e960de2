/*
 * Handles the form's apply actions and its background reads of network state. Apply actions check
 * elevation and run their service call on a worker thread through RunUiOperationAsync, which
 * disables the form until the call finishes; the driver and WLAN actions then re-read everything
 * through RefreshAllDataAsync. Every read goes through InspectAsync, which allows one inspection
 * at a time through the inspectionCancellation field, runs the read on the thread pool with a
 * token published to CommandRunner, and applies the result on the UI thread. RefreshAllDataAsync
 * pushes its snapshot into the controls while isUpdatingUi is set, so handlers such as
 * ToggleWlanAutoconfig ignore those programmatic changes.
 */
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Principal;

namespace FennoRio.TcpTweaker;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Writes only the driver properties whose combo selection differs from the inspected state,
    /// after the user confirms a list of "key: observed → target" lines.
    /// </summary>
    private async void ApplyDriverProperties()
    {
        if (selectedAdapter == null || !isAdministrator)
        { MessageBox.Show(this, "Select an adapter and run as administrator."); return; }
        string id = selectedAdapter.Id;
        // Keeps only keys that have an inspected state and whose selected choice IsChange reports
        // as a change, capturing the observed value for the recheck below; e.g. a combo moved from
        // "Enabled" to "Disabled" yields (key, "Disabled", "Enabled").
        var choices = driverControlCombos.Where(p => driverStates.TryGetValue(p.Key, out DriverPropertyState? s) && s.IsChange((p.Value.SelectedItem as DriverChoice)?.Value)).Select(p => (Key: p.Key, Target: ((DriverChoice)p.Value.SelectedItem!).Value, Observed: driverStates[p.Key].Current)).ToArray();
        if (choices.Length == 0)
        {
            MessageBox.Show(this, "No driver properties changed.");
            return;
        }

        if (MessageBox.Show(this, $"Apply to {selectedAdapter.Name}?\r\n{string.Join("\r\n", choices.Select(c => $"{c.Key}: {c.Observed} → {c.Target}"))}", "Review driver changes", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        { return; }

        // All observed values are rechecked before the first write, so a mismatch on any key
        // throws before anything is written.
        var (ok, msg) = await RunUiOperationAsync(() => NetworkService.Attempt(() =>
        {
            string path = NetworkService.FindDriverSubKey(id) ?? throw new InvalidOperationException("Staged adapter is missing.");
            foreach (var (k, _, observed) in choices)
            {
                // A property missing at apply time reads as "Unavailable" and so mismatches any
                // other observed value.
                if (NetworkService.ReadDriverProperty(path, k, "Unavailable") != observed)
                { throw new InvalidOperationException("Driver state changed. Refresh and review before applying."); }
            }
            foreach (var (k, target, _) in choices)
            { NetworkService.WriteDriverProperty(path, k, target); }
        }, $"Verified {choices.Length} changed driver settings. Restart Windows to activate."));
        // Re-reads even on failure so the controls show the registry as it now is.
        await RefreshAllDataAsync();
        MessageBox.Show(this, msg, ok ? "Driver settings saved" : "Driver operation incomplete", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private async void RunWifiScan()
    {
        await ReadWifiSnapshotAsync();
    }


    /// <summary>
    /// On success, replaces the grid rows with the snapshot's networks; on failure or cancellation
    /// the grid is emptied.
    /// </summary>
    private async Task ReadWifiSnapshotAsync()
    {
        bool ok = await InspectAsync("Reading Windows WLAN snapshot", NetworkService.ScanWifiNetworks, result =>
        {
            wifiGrid.Rows.Clear();
            foreach (var w in result.Networks)
            {
                wifiGrid.Rows.Add(w.Ssid, w.Bssid, $"{w.SignalPercent}%", w.Channel, w.RadioType, w.Encryption + " (authentication not inspected)");
            }
            // When no WLAN interface exists, the warnings are not shown.
            wifiScanStatusLabel.Text = result.InterfaceCount == 0 ? "No WLAN interfaces found." : $"Windows cached snapshot: {result.Networks.Count} access points. " + string.Join("; ", result.Warnings);
            statusLabel.Text = wifiScanStatusLabel.Text;
        });
        if (!ok) { wifiGrid.Rows.Clear(); wifiScanStatusLabel.Text = "WLAN inspection unavailable or cancelled; see status for details."; }
    }

    /// <summary>
    /// Applies the checkbox state as the WLAN autoconnect setting; the isUpdatingUi guard stops
    /// UpdateWifiState's programmatic Checked change from re-entering here.
    /// </summary>
    private async void ToggleWlanAutoconfig()
    {
        if (isUpdatingUi || selectedAdapter == null || !wifiAutoconfig.HasValue) return;
        bool disable = disableWlanAutoconnectCheckBox.Checked;
        // Without elevation the checkbox is put back to the stored state instead of applying
        // anything.
        if (!isAdministrator)
        { UpdateWifiState(); return; }
        if (disable && MessageBox.Show(this, "Disabling WLAN autoconfiguration prevents automatic wireless connections. Continue?", "WLAN automatic connection", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        { UpdateWifiState(); return; }

        // The id is captured before any await because RefreshAllDataAsync can replace
        // selectedAdapter.
        string id = selectedAdapter.Id;
        // The operation takes the desired enabled flag, so a checked "disable" box passes false.
        var (ok, msg) = await RunUiOperationAsync(() => NetworkService.Attempt(() => VerifiedOperations.Wifi(id, !disable), "WLAN automatic connection updated and verified."));
        await RefreshAllDataAsync();
        statusLabel.Text = msg;
        if (!ok) MessageBox.Show(this, msg, "WLAN operation incomplete");
    }

    private async void ToggleAdapterIpv6()
    {
        if (selectedAdapter == null) return;
        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to modify adapter network bindings.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string adapterId = selectedAdapter.Id;
        UseWaitCursor = true;
        // Reads the current binding on the worker thread and writes its opposite: a read of true
        // writes false.
        var (_, status) = await RunUiOperationAsync(() => NetworkService.Attempt(() => VerifiedOperations.Ipv6(adapterId, !VerifiedOperations.ReadIpv6(adapterId)), "IPv6 binding toggled and verified."));
        UseWaitCursor = false;
        ipv6StateLabel.Text = status;
        BackupService.LogAudit(status);
        MessageBox.Show(this, status, "IPv6 Stack Binding", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async void SetPreferIpv4()
    {
        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to adjust IPv4/IPv6 prefix routing policies.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        UseWaitCursor = true;
        // Unlike the adapter actions, this needs no selected adapter and does not refresh the
        // inspected data afterwards.
        var (isSuccess, resultMsg) = await RunUiOperationAsync(() => NetworkService.SetIpv4PrecedenceOverIpv6());
        UseWaitCursor = false;

        // Both outcomes are written to the audit log before the user sees the result.
        BackupService.LogAudit($"IPv4 preference result success={isSuccess}: {resultMsg}");
        if (!isSuccess)
        {
            MessageBox.Show(this, resultMsg, "IPv4 preference failed");
        }
        else
        {
            PromptRebootReminder("IPv4 Precedence Configured", resultMsg);
        }
    }

    /// <summary>
    /// Disables the whole form and runs the operation on the thread pool; an exception becomes
    /// (false, its message) instead of reaching the async void caller.
    /// </summary>
    private async Task<(bool, string)> RunUiOperationAsync(Func<(bool Success, string Message)> operation)
    {
        Enabled = false;
        UseWaitCursor = true;
        try
        {
            return await Task.Run(operation);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
        finally
        {
            // The finally block re-enables the form and reloads the backup list after every
            // operation, whether it succeeded or threw.
            Enabled = true;
            UseWaitCursor = false;
            RefreshBackupsList();
        }
    }

    private void ShowAbout()
    {
        string about = "⚡ FennoRio.com TCP Tweaker v2.5.2\r\n\r\n" +
            "A modern, native Windows utility for precision TCP/IP stack optimization, " +
            "congestion control configuration, MTU probe testing, and competitive gaming latency tuning.\r\n\r\n" +
            "Key Features:\r\n" +
            "• Core TCP/IP Stack & Congestion Provider (Cubic, BBR2, CTCP)\r\n" +
            "• Anti-Lag & Gaming Latency Tuning (Nagle's Algorithm, Instant ACK)\r\n" +
            "• One-Click Performance Presets with Before/After Review\r\n" +
            "• Automatic Non-Fragmenting MTU Detection Probe\r\n" +
            "• Real-Time Multi-Edge Ping & Jitter Benchmarking\r\n" +
            "• DNS Server Switcher & Windows Hosts File Editor\r\n" +
            "• Per-Game Network QoS DSCP Tagging & Hardware Driver Tuning\r\n" +
            "• Wi-Fi Signal Analyzer, WLAN Autoconfiguration & IPv6 Management\r\n" +
            "• Automatic JSON Recovery Snapshots & SHA-256 Verification\r\n\r\n" +
            "Official Website: https://fennorio.example/\r\n" +
            "Online Speed Test: https://fennorio.example/internet-speed-test/\r\n\r\n" +
            "Copyright © 2026 FennoRio.com. All rights reserved.";

        MessageBox.Show(this, about, "About FennoRio.com TCP Tweaker", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }


    /// <summary>
    /// RWIN choices in ascending order; the 0 entry means no override. Apart from 65535 and the
    /// last entry, each value from 16384 to 536870912 doubles the one before.
    /// </summary>
    public static readonly RwinStepInfo[] RwinSteps =
    [
        new RwinStepInfo(0, "Default (Auto / Dynamic)", "No registry override; Windows TCP stack dynamically auto-tunes RWIN via BDP."),
        new RwinStepInfo(16384, "16,384 Bytes (16 KB - Minimum)", "Minimum recommended RWIN. Constrains receive buffer for low-memory or high-loss links."),
        new RwinStepInfo(32768, "32,768 Bytes (32 KB)", "Conservative buffer size for low-bandwidth connections."),
        new RwinStepInfo(65535, "65,535 Bytes (64 KB - Standard 16-bit)", "Maximum standard unscaled TCP window. Classic default for dial-up & legacy networks."),
        new RwinStepInfo(131072, "131,072 Bytes (128 KB)", "Window Scale shift factor 1. Good for basic DSL lines."),
        new RwinStepInfo(262144, "262,144 Bytes (256 KB)", "Window Scale shift factor 2. Low bufferbloat broadband."),
        new RwinStepInfo(524288, "524,288 Bytes (512 KB)", "Window Scale shift factor 3. Moderate cable and broadband."),
        new RwinStepInfo(1048576, "1,048,576 Bytes (1 MB)", "Window Scale shift factor 4. Recommended for 25-50 Mbps connections."),
        new RwinStepInfo(2097152, "2,097,152 Bytes (2 MB)", "Window Scale shift factor 5. Recommended for 50-100 Mbps connections."),
        new RwinStepInfo(4194304, "4,194,304 Bytes (4 MB)", "Window Scale shift factor 6. Recommended for 100-250 Mbps connections."),
        new RwinStepInfo(8388608, "8,388,608 Bytes (8 MB)", "Window Scale shift factor 7. Recommended for 250-500 Mbps connections."),
        new RwinStepInfo(16777216, "16,777,216 Bytes (16 MB - Default Max)", "Window Scale shift factor 8. Standard maximum window for Windows Auto-Tuning."),
        new RwinStepInfo(33554432, "33,554,432 Bytes (32 MB)", "Window Scale shift factor 9. Sustained gigabit throughput."),
        new RwinStepInfo(67108864, "67,108,864 Bytes (64 MB - High-Speed)", "Window Scale shift factor 10. Maximum window supported by Windows Experimental auto-tuning."),
        new RwinStepInfo(134217728, "134,217,728 Bytes (128 MB)", "Window Scale shift factor 11. Multi-gigabit 2.5G/5G connections."),
        new RwinStepInfo(268435456, "268,435,456 Bytes (256 MB)", "Window Scale shift factor 12. High-throughput 10 Gbps networks."),
        new RwinStepInfo(536870912, "536,870,912 Bytes (512 MB)", "Window Scale shift factor 13. Data center and high-performance links."),
        new RwinStepInfo(1073741823, "1,073,741,823 Bytes (1 GB - Maximum)", "Window Scale shift factor 14 (0x3FFFFFFF). Absolute maximum DWORD value allowed in Windows registry.")
    ];

    /// <summary>
    /// Shows the error both in the status bar and in a modal dialog.
    /// </summary>
    private void ShowError(string title, Exception ex)
    {
        statusLabel.Text = "Error: " + ex.Message;
        MessageBox.Show(this, title + ":\r\n" + ex.Message, "FennoRio.com TCP Tweaker", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Set by HandleFormLoad so the initial load can be awaited from outside the form.
    /// </summary>
    internal Task? InitialInspection { get; private set; }
    internal bool InitialInspectionStarted { get; private set; }
    /// <summary>
    /// Runs read on the thread pool and, unless cancelled, failed or disposed, passes its value to
    /// apply on the UI thread; returns true only when apply ran.
    /// </summary>
    private async Task<bool> InspectAsync<T>(string label, Func<T> read, Action<T> apply)
    {
        // A second call while one inspection runs returns false at once without reading.
        if (inspectionCancellation != null || IsDisposed)
            return false;
        using var cancellation = new CancellationTokenSource();
        inspectionCancellation = cancellation;
        // Records each top-level control's Enabled state so the finally block restores it rather
        // than enabling everything; the status strip stays usable.
        var controls = Controls.Cast<Control>().Where(c => c != statusStrip).Select(c => (Control: c, Enabled: c.Enabled)).ToArray();
        foreach (var c in controls)
            c.Control.Enabled = false;
        cancelInspectionButton.Visible = true;
        statusLabel.Text = $"{label}…";
        UseWaitCursor = true;
        try
        {
            var value = await Task.Run(() =>
            {
                // Makes the token visible to CommandRunner during the read and clears it
                // afterwards so it does not outlive this inspection.
                CommandRunner.InspectionCancellation.Value = cancellation.Token;
                try
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    return read();
                }
                finally
                {
                    CommandRunner.InspectionCancellation.Value = default;
                }
            }, cancellation.Token);
            // A cancel requested while the read was finishing discards the result and skips apply.
            cancellation.Token.ThrowIfCancellationRequested();
            // The form may have closed during the await, so nothing is applied to disposed
            // controls.
            if (IsDisposed)
                return false;
            apply(value);
            return true;
        }
        catch (OperationCanceledException)
        {
            if (!IsDisposed)
                statusLabel.Text = "Inspection cancelled; previous displayed data was retained.";
            return false;
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
                SetInspectionStatus($"{label} failed: {ex.Message}");
            return false;
        }
        finally
        {
            // Cleared on every exit path so the next inspection is not refused.
            inspectionCancellation = null;
            if (!IsDisposed)
            {
                foreach (var c in controls)
                    c.Control.Enabled = c.Enabled;
                cancelInspectionButton.Visible = false;
                UseWaitCursor = false;
            }
        }
    }
    private async Task RefreshAllDataAsync()
    {
        // Prefers the combo's current item over the stored field, so a newly picked adapter is the
        // one re-read.
        string? selectedId = (adapterCombo.SelectedItem as NetworkAdapterInfo)?.Id ?? selectedAdapter?.Id;
        await InspectAsync("Reading network configuration", () =>
        {
            var notices = new List<string>();
            // Checks for cancellation, then turns a failed read into a notice plus fallback value;
            // cancellation itself still propagates. Reads not wrapped here fail the whole
            // inspection.
            T Capture<T>(Func<T> read, T fallback, string feature)
            { CommandRunner.InspectionCancellation.Value.ThrowIfCancellationRequested(); try { return read(); } catch (Exception exception) when (exception is not OperationCanceledException) { notices.Add($"{feature}: {exception.Message}"); return fallback; } }
            var discoveredAdapters = NetworkService.GetNetworkAdapters();
            // Falls back to the first adapter when the previous one vanished; stays null when none
            // exist.
            var selected = discoveredAdapters.FirstOrDefault(a => a.Id == selectedId) ?? discoveredAdapters.FirstOrDefault();
            var tcp = NetworkService.ReadCurrentTcpGlobalSettings();
            var adapter = selected == null ? new() : NetworkService.ReadAdapterSettings(selected.Id);
            var path = selected == null ? null : NetworkService.FindDriverSubKey(selected.Id);
            var driver = Capture(() => DriverInspection.Read(path), new(), "Driver inspection");
            // WLAN state is read only when a system interface with the adapter's name is 802.11 or
            // contains "Wi-Fi" in its name; otherwise null, which disables the checkbox.
            bool? wifi = selected != null && System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Any(n => (n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 || n.Name.Contains("Wi-Fi", StringComparison.OrdinalIgnoreCase)) && n.Name.Equals(selected.Name, StringComparison.OrdinalIgnoreCase)) ? Capture(() => VerifiedOperations.ReadWifi(selected.Id), (bool?)null, "WLAN state") : null;
            var hosts = Capture(NetworkService.ReadHostsFile, null, "Hosts read");
            // The feature text prefixes the notice, which SetQosItems later finds by its "QoS
            // unavailable" start.
            var qos = Capture(NetworkService.GetActiveQosPolicies, new List<string>(), "QoS unavailable");
            return new InspectionState(discoveredAdapters, selected, tcp, adapter, path, driver, wifi, hosts, qos, BackupService.LoadAllBackups(), BackupService.ReadAuditLogs(), notices);
        }, state =>
        {
            // Set for the whole apply so control handlers ignore the programmatic updates.
            isUpdatingUi = true;
            try
            {
                adapters = state.Adapters;
                selectedAdapter = state.Selected;
                adapterCombo.Items.Clear(); adapterCombo.Items.AddRange(adapters.Cast<object>().ToArray()); adapterCombo.SelectedItem = selectedAdapter;
                currentTcpSettings = state.Tcp; currentAdapterSettings = state.Adapter; inspectedDriverPath = state.DriverPath; driverStates = state.Driver; wifiAutoconfig = state.Wifi;
                adapterIpLabel.Text = "IP Address: " + (selectedAdapter?.IpAddress ?? "No adapter selected");
                // The hosts text is replaced only when a read succeeded and the editor may reload,
                // which keeps unsaved edits.
                UpdateUiWithCurrentSettings(); UpdateDriverTabInfo(); UpdateWifiState(); if (state.Hosts != null && hostsEdits.CanReload(hostsEditorBox.Text, false)) AcceptHosts(state.Hosts);
                SetBackupItems(state.Backups);
                SetQosItems(state.Qos, state.Notices.FirstOrDefault(n => n.StartsWith("QoS unavailable")));
                auditLogTextBox.Text = state.Logs;
                RefreshDiagnostics();
                // Any notices replace the success message, joined with " | ".
                SetInspectionStatus(state.Notices.Count == 0 ? $"Settings refreshed at {DateTime.Now:T}." : string.Join(" | ", state.Notices));
            }
            finally { isUpdatingUi = false; }
        });
    }

    /// <summary>
    /// Full text goes to the tooltip; the label gets it on one line, cut to 177 chars plus "…" when
    /// over 180, so a 200-char message shows 178.
    /// </summary>
    private void SetInspectionStatus(string text)
    { statusLabel.ToolTipText = text; string singleLine = string.Join(" ", text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)); statusLabel.Text = singleLine.Length > 180 ? singleLine[..177] + "…" : singleLine; }

    /// <summary>
    /// Passes the adapter-scope checkboxes so the change records which adapters it applies to.
    /// </summary>
    private PendingChange CreatePendingChange(string key, string category, string name, string target, string current, string value) =>
        PendingScope.Capture(new PendingChange(key, category, name, target, current, value), adapters, selectedAdapter, dontModifyAdaptersCheck.Checked, modifyAllAdaptersCheck.Checked);

    private void AcceptHosts(string text)
    {
        hostsEdits.Accept(text);
        hostsEditorBox.Text = text;
        hostsStatusLabel.Text = "Hosts content loaded; no unsaved edits.";
    }

    /// <summary>
    /// Saves and restores isUpdatingUi instead of clearing it, so a call during RefreshAllDataAsync
    /// leaves the flag set.
    /// </summary>
    private void UpdateWifiState()
    {
        bool was = isUpdatingUi;
        isUpdatingUi = true;
        try
        {
            disableWlanAutoconnectCheckBox.Enabled = wifiAutoconfig.HasValue && isAdministrator;
            // Checked means disabled; an unknown (null) state leaves it unchecked.
            disableWlanAutoconnectCheckBox.Checked = wifiAutoconfig == false;
            disableWlanAutoconnectCheckBox.Text = wifiAutoconfig.HasValue ? "Disable WLAN automatic connection (currently " + (wifiAutoconfig.Value ? "enabled" : "disabled") + ")" : "WLAN automatic connection unavailable for this adapter";
        }
        finally
        {
            isUpdatingUi = was;
        }
    }

    /// <summary>
    /// Reselects the previously selected snapshot by Id after rebuilding, else the first item.
    /// </summary>
    private void SetBackupItems(List<(string Path, BackupSnapshot Snapshot)> backups)
    {
        string? selectedId = (backupsListBox.SelectedItem as BackupListItem)?.Snapshot.Id;
        backupsListBox.Items.Clear();
        foreach (var (path, snapshot) in backups)
            backupsListBox.Items.Add(new BackupListItem(path, snapshot));
        backupsListBox.SelectedItem = backupsListBox.Items.Cast<BackupListItem>().FirstOrDefault(b => b.Snapshot.Id == selectedId);
        if (backupsListBox.SelectedIndex < 0 && backupsListBox.Items.Count > 0)
            backupsListBox.SelectedIndex = 0;
    }

    /// <summary>
    /// An empty list shows one placeholder line: the failure notice if given, otherwise a "none
    /// configured" message.
    /// </summary>
    private void SetQosItems(List<string> policies, string? failure = null)
    {
        qosActiveListBox.Items.Clear();
        foreach (string policy in policies)
        { qosActiveListBox.Items.Add(policy); }
        if (policies.Count == 0)
        { qosActiveListBox.Items.Add(failure ?? "No application QoS policies configured."); }
    }

    /// <summary>
    /// Flags are set before awaiting so callers can see the load has started and await its task.
    /// </summary>
    private async void HandleFormLoad(object? sender, EventArgs e) { InitialInspectionStarted = true; InitialInspection = LoadInitialDataAsync(); await InitialInspection; }
    private void HandleFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Closing during an inspection only cancels it; the user must close again once it ends.
        if (inspectionCancellation != null)
        { inspectionCancellation.Cancel(); e.Cancel = true; return; }
        if (hostsEdits.IsDirty(hostsEditorBox.Text) && MessageBox.Show(this, "Discard unsaved hosts edits and close?", "Unsaved hosts edits", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        { e.Cancel = true; }
    }
    private void HandleCancelInspectionClick(object? sender, EventArgs e) => inspectionCancellation?.Cancel();
    /// <summary>
    /// Recomputed on every keystroke by comparing the editor text with the last accepted content.
    /// </summary>
    private void HandleHostsEditorTextChanged(object? sender, EventArgs e) { hostsStatusLabel.Text = hostsEdits.IsDirty(hostsEditorBox.Text) ? "Unsaved hosts edits — refresh will preserve them." : "No unsaved hosts edits."; }

    /// <summary>
    /// Value is the byte count offered in the RWIN list; DisplayText and DetailText are the label
    /// and explanation shown for it.
    /// </summary>
    public record RwinStepInfo(int Value, string DisplayText, string DetailText);
}
