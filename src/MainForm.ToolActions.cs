/*
 * Handles the form's tool tabs: adapter diagnostics, the MTU probe, the latency benchmark,
 * recovery snapshots (create, restore, export, import), Windows restore points, DNS flush and
 * Winsock reset, DNS presets, hosts editing, QoS policies and NIC driver settings. Most handlers
 * follow the same path. They check the shared selectedAdapter and isAdministrator state, disable a
 * control or show a wait cursor, and hand the work to NetworkService, BackupService or
 * RecoveryService through InspectAsync, RunUiOperationAsync or Task.Run. They then write an audit
 * line and report through statusLabel or a MessageBox. Snapshot creation and export are linked:
 * export can create a snapshot first and relies on that snapshot being selected in backupsListBox
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FennoRio.TcpTweaker;

public sealed partial class MainForm
{
    /// <summary>
    /// Rebuilds the grid row by row from the selected adapter's properties; with no adapter
    /// selected it returns before clearing, so the grid keeps its earlier rows.
    /// </summary>
    private void RefreshDiagnostics()
    {
        if (selectedAdapter is null) return;

        adapterInfoGrid.Rows.Clear();
        adapterInfoGrid.Rows.Add("Adapter Name", selectedAdapter.Name);
        adapterInfoGrid.Rows.Add("Description", selectedAdapter.Description);
        adapterInfoGrid.Rows.Add("Operational Status", selectedAdapter.Status);
        adapterInfoGrid.Rows.Add("Physical (MAC) Address", selectedAdapter.MacAddress);
        adapterInfoGrid.Rows.Add("IPv4 Address", selectedAdapter.IpAddress);
        adapterInfoGrid.Rows.Add("Subnet Mask", selectedAdapter.SubnetMask);
        adapterInfoGrid.Rows.Add("Default Gateway", selectedAdapter.Gateway);
        adapterInfoGrid.Rows.Add("DNS Servers", selectedAdapter.DnsServers);
        // N0 adds group separators and drops decimals, so 1000 shows as "1,000 Mbps" under an
        // English culture.
        adapterInfoGrid.Rows.Add("Link Speed", $"{selectedAdapter.SpeedMbps:N0} Mbps");
        adapterInfoGrid.Rows.Add("Current MTU", $"{selectedAdapter.CurrentMtu} bytes");
    }

    private async Task RunMtuAutoDetectAsync()
    {
        try
        {
            // The button stays disabled until the finally block, so a second click cannot start a
            // second probe while this one is running.
            testMtuButton.Enabled = false;
            mtuProgressBar.Style = ProgressBarStyle.Marquee;
            mtuResultLabel.Text = "Running MTU probe packets...";

            // Progress<T> captures the synchronization context it is created on, so messages
            // reported from the probe are posted back to the UI thread before they touch the
            // label.
            var progress = new Progress<string>(msg => mtuResultLabel.Text = msg);
            // The probe always targets this fixed address, so the result describes the Windows
            // route to it, not the adapter picked in the UI.
            var safeMtu = await NetworkService.DetectOptimalMtuAsync("1.1.1.1", progress);

            mtuProgressBar.Style = ProgressBarStyle.Continuous;
            mtuProgressBar.Value = 100;
            mtuResultLabel.Text = $"System-route IPv4 MTU up to 1500: {safeMtu} bytes.";
            MessageBox.Show(this,
                $"System-route IPv4 MTU: {safeMtu} bytes (search capped at 1500).\r\nThis measures the Windows route to 1.1.1.1, not necessarily the selected adapter. No setting was staged.",
                "FennoRio.com TCP Tweaker", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ShowError("MTU Auto-Detect Failed", ex);
            mtuResultLabel.Text = "Probe failed. Check internet connection.";
        }
        finally
        {
            testMtuButton.Enabled = true;
            // Resetting the style here ensures the marquee animation stops on the failure path
            // too, where the success-path reset never ran.
            mtuProgressBar.Style = ProgressBarStyle.Continuous;
        }
    }

    /// <summary>
    /// Measures the targets one at a time and adds each grid row as soon as its measurement
    /// finishes; because the try wraps the whole loop, an exception on one target skips all
    /// remaining targets.
    /// </summary>
    private async Task RunLatencyBenchmarkAsync()
    {
        try
        {
            startPingButton.Enabled = false;
            startPingButton.Text = "⏳ Measuring...";
            // Clearing first keeps rows from an earlier run from mixing with this run's results.
            pingGrid.Rows.Clear();

            (string ip, string label)[] targets =
            [
                ("1.1.1.1", "Cloudflare DNS"),
                ("8.8.8.8", "Google Public DNS"),
                ("9.9.9.9", "Quad9 Secure DNS"),
                ("208.67.222.222", "Cisco OpenDNS")
            ];

            foreach (var (ip, label) in targets)
            {
                statusLabel.Text = $"Testing latency against {label} ({ip})...";
                var res = await NetworkService.MeasureLatencyAsync(ip, label);
                pingGrid.Rows.Add(
                    res.HostName, res.Target, $"{res.AvgMs} ms",
                    $"{res.MinMs} ms", $"{res.MaxMs} ms",
                    $"{res.PacketLossPercent}%", res.Status);
            }

            statusLabel.Text = "Latency benchmark complete.";
        }
        catch (Exception ex)
        {
            ShowError("Latency test failed", ex);
        }
        finally
        {
            startPingButton.Enabled = true;
            startPingButton.Text = "▶ Start Latency Benchmark";
        }
    }

    /// <summary>
    /// Replaces the list items with whatever BackupService.LoadAllBackups returns.
    /// </summary>
    private void RefreshBackupsList()
    {
        SetBackupItems(BackupService.LoadAllBackups());
    }

    /// <summary>
    /// Fire-and-forget wrapper for UI callers; the snapshot returned by the async version is
    /// discarded here.
    /// </summary>
    private async void CreateManualSnapshot() => await CreateManualSnapshotAsync();

    /// <summary>
    /// saved stays null unless InspectAsync invokes the completion callback, so a null return means
    /// no snapshot was delivered; ExportBackup uses that to stop.
    /// </summary>
    private async Task<BackupSnapshot?> CreateManualSnapshotAsync()
    {
        // The adapter id is read once before the capture starts, so changing the selection
        // mid-capture cannot change which interface key is recorded.
        var adapterId = selectedAdapter?.Id;
        BackupSnapshot? saved = null;
        await this.InspectAsync("Capturing manual recovery snapshot", () =>
        {
            var snapshot = BackupService.CreateSnapshot(new Dictionary<string, string>(), "manual");
            // The journal stays open for the whole capture and is disposed when the delegate
            // returns or throws.
            using var _ = BackupService.BeginJournal(snapshot);
            // Only global settings whose registry path begins with SYSTEM\ or SOFTWARE\ are
            // captured; any other catalog entries are left out of the snapshot.
            foreach (var definition in Catalog.GlobalSettings.Where(s => s.RegistryPath.StartsWith("SYSTEM\\") || s.RegistryPath.StartsWith("SOFTWARE\\")))
            {
                // Cancellation is checked before each registry read, so a cancel request stops the
                // capture between values by throwing OperationCanceledException.
                CommandRunner.InspectionCancellation.Value!.ThrowIfCancellationRequested();
                BackupService.Record(RecoveryService.CaptureRegistry(definition.RegistryPath, definition.ValueName));
            }

            if (adapterId is not null)
            {
                var adapterPath = "SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\" + adapterId;
                // A fixed set of five per-interface value names is captured under the adapter's
                // Tcpip Interfaces key; this block runs only when an adapter was selected.
                foreach (var value in new[] { "TCPNoDelay", "TcpAckFrequency", "TcpDelAckTicks", "TcpWindowSize", "MTU" })
                {
                    BackupService.Record(RecoveryService.CaptureRegistry(adapterPath, value));
                }
            }

            foreach (var pair in TcpInspection.Read())
            {
                CommandRunner.InspectionCancellation.Value!.ThrowIfCancellationRequested();
                // Settings that TcpInspection reports as "Unavailable" go to the audit log instead
                // of the snapshot, so no placeholder text is stored as a value to restore.
                if (pair.Value == "Unavailable")
                {
                    BackupService.LogAudit("Manual backup skipped unavailable " + pair.Key);
                    continue;
                }
                BackupService.Record(new RecoveryEntry("tcp", "global", pair.Key, pair.Value, true, 0, ""));
            }
            return snapshot;
        }, snapshot =>
        {
            saved = snapshot;
            RefreshBackupsList();
            // The reloaded list is searched by snapshot Id; if no item matches, FirstOrDefault
            // yields null and the selection is cleared.
            backupsListBox.SelectedItem = backupsListBox.Items.Cast<BackupListItem>().FirstOrDefault(b => b.Snapshot.Id == snapshot.Id);
            statusLabel.Text = $"Saved {snapshot.Recovery.Count} values. Unavailable settings are logged; this is not a full system backup.";
        });
        return saved;
    }

    /// <summary>
    /// Needs a selected item, administrator rights and an explicit Yes before it calls
    /// RecoveryService.Restore.
    /// </summary>
    private async void RestoreSelectedBackup()
    {
        if (backupsListBox.SelectedItem is not BackupListItem item) return;
        if (!isAdministrator) { MessageBox.Show(this, "Run as administrator to restore a backup."); return; }

        var snapshot = item.Snapshot;
        if (MessageBox.Show(this, $"Restore backup {snapshot.Id} from {snapshot.Timestamp:g} ({snapshot.Recovery.Count} values)?\r\nA pre-restore journal will preserve the current values.", "Restore recovery journal", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        // The whole form is disabled during the restore, and the finally block re-enables it and
        // reloads all data whether the restore succeeded or threw.
        Enabled = false;
        try
        {
            // The restore runs on a thread-pool thread so the message loop keeps running while
            // registry writes happen.
            await Task.Run(() => RecoveryService.Restore(snapshot));
            MessageBox.Show(this, "Recorded values restored and verified. Restart Windows for restart-dependent settings.");
        }
        catch (Exception ex)
        {
            ShowError("Restore incomplete", ex);
        }
        finally
        {
            Enabled = true;
            await RefreshAllDataAsync();
        }
    }

    private async void ExportBackup()
    {
        // When the list is empty, a snapshot is created first, and that creation's callback
        // selects it; for example, a new snapshot with Id X becomes the selected item and the save
        // dialog proposes "TCP-Tweaker-X.json". A null result ends the export.
        if (backupsListBox.Items.Count == 0 && await CreateManualSnapshotAsync() is null) return;
        if (backupsListBox.SelectedItem is not BackupListItem selected)
        {
            MessageBox.Show(this, "Select a recovery snapshot in Backups first.");
            return;
        }
        using var sfd = new SaveFileDialog { Filter = "JSON Backup (*.json)|*.json", FileName = "TCP-Tweaker-" + selected.Snapshot.Id + ".json" };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        // The dialog's FileName is read inside the work delegate; the dialog itself is disposed
        // only when this method finishes, after the await.
        await this.InspectAsync("Exporting selected backup " + selected.Snapshot.Id, () => BackupService.ExportSnapshot(selected.Snapshot, sfd.FileName), _ =>
        {
            statusLabel.Text = "Exported selected backup " + selected.Snapshot.Id;
        });
    }

    /// <summary>
    /// Runs synchronously on the UI thread; a null result from ImportBackup is treated as a parse
    /// failure and the list is not refreshed.
    /// </summary>
    private void ImportBackup()
    {
        using var ofd = new OpenFileDialog { Filter = "JSON Backup (*.json)|*.json" };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;

        var snapshot = BackupService.ImportBackup(ofd.FileName);
        if (snapshot is not null)
        {
            RefreshBackupsList();
            MessageBox.Show(this, $"Successfully imported backup snapshot '{snapshot.Id}' with {snapshot.Recovery.Count} values.", "FennoRio.com TCP Tweaker", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        MessageBox.Show(this, "Failed to parse imported backup file. Check format.", "Import Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Requires administrator rights; the wait cursor covers only the background call, and the
    /// audit entry is written only on success.
    /// </summary>
    private async Task CreateRestorePointAsync()
    {
        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to create a System Restore Point.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        statusLabel.Text = "Creating Windows System Restore Point...";
        UseWaitCursor = true;
        // The method group is passed to Task.Run, so the restore point is created on a thread-pool
        // thread and its (success, message) tuple is awaited.
        var (success, msg) = await Task.Run(NetworkService.CreateRestorePoint);
        UseWaitCursor = false;

        if (success)
        {
            BackupService.LogAudit("Windows System Restore Point created successfully.");
            MessageBox.Show(this, "Windows System Restore Point created successfully!", "FennoRio.com TCP Tweaker", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            MessageBox.Show(this, "Could not create System Restore Point: " + msg, "Restore Point Notice", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        statusLabel.Text = "Ready.";
    }

    private async void FlushDns()
    {
        // The delegate always pairs true with the command output, so any other success value can
        // only come from RunUiOperationAsync itself.
        var (success, result) = await RunUiOperationAsync(() => (true, NetworkService.FlushDnsCache()));
        BackupService.LogAudit($"DNS cache flush success={success}: {result}");
        MessageBox.Show(this, result.Trim(), "Flush DNS Cache", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Requires administrator rights and a Yes confirmation. On failure it shows the result and
    /// returns before the audit entry and the reboot prompt.
    /// </summary>
    private async void ResetNetworkStack()
    {
        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to reset the network stack.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (MessageBox.Show(this, "Reset Winsock and TCP/IP configuration?\r\n\r\nA verified Windows restore point is required first. This may remove custom network configuration. Recovery uses Windows System Restore; app journals cannot reverse a complete stack reset. Restart required.", "Confirm Network Reset", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        var (success, result) = await RunUiOperationAsync(() => (true, NetworkService.ResetTcpStack()));
        if (!success)
        {
            MessageBox.Show(this, result, "Network reset incomplete");
            return;
        }

        BackupService.LogAudit("Executed Winsock & TCP/IP stack reset.");

        // The null-coalescing guard ensures the reboot prompt gets a string even if the operation
        // returned no text.
        PromptRebootReminder("Network Stack Reset Complete", result ?? "");
    }

    private void PromptRebootReminder(string title, string details)
    {
        var msg = details +
            "\r\n\r\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\r\n" +
            "🔄 SYSTEM REBOOT REQUIRED\r\n" +
            "━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\r\n" +
            "Windows TCP/IP stack, congestion provider, offload, and adapter registry\r\n" +
            "settings require a computer restart to initialize and take full effect.\r\n\r\n" +
            "Would you like to restart your computer now?";

        // Button2 (No) is the default, so pressing Enter does not restart the machine.
        if (MessageBox.Show(this, msg, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
        {
            try
            {
                // shutdown /r /t 5 schedules a restart after a five-second delay, and /c attaches
                // the quoted comment to it.
                var startInfo = new ProcessStartInfo("shutdown.exe", "/r /t 5 /c \"Restarting to apply FennoRio.com TCP Tweaker settings...\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not initiate automated restart:\r\n" + ex.Message + "\r\n\r\nPlease restart Windows manually at your convenience.", "Manual Reboot Required", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        else
        {
            MessageBox.Show(this, "⚠️ Remember to reboot your computer so all saved network optimizations and registry values take effect.", "Reboot Reminder", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// The application exits only when RelaunchAsAdmin returns true; otherwise this instance stays
    /// open, and exceptions are shown instead of propagating.
    /// </summary>
    private void RestartAsAdmin()
    {
        try
        {
            if (Program.RelaunchAsAdmin())
            {
                Application.Exit();
            }
        }
        catch (Exception ex)
        {
            ShowError("Failed to elevate", ex);
        }
    }

    private static void OpenDirectory(string path)
    {
        try
        {
            // The folder is created first so Explorer is given a path that exists; any failure in
            // either step is silently ignored.
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo("explorer.exe", path) { UseShellExecute = true });
        }
        catch { }
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // With UseShellExecute the URL opens in whatever handler the shell has registered for
            // it; failures are ignored.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { }
    }

    private void OnDnsPresetChanged()
    {
        // The combo index is used directly as a position in Catalog.DnsResolvers, so the combo
        // items must be in catalog order. Any index outside the catalog, such as -1 when nothing
        // is selected, leaves both boxes unchanged.
        var sel = dnsPresetCombo.SelectedIndex;
        if (sel >= 0 && sel < Catalog.DnsResolvers.Count)
        {
            var opt = Catalog.DnsResolvers[sel];
            primaryDnsBox.Text = opt.PrimaryIpv4;
            secondaryDnsBox.Text = opt.SecondaryIpv4;
        }
    }

    /// <summary>
    /// Needs a selected adapter and administrator rights. The audit entry, the data refresh and the
    /// message are produced for both success and failure.
    /// </summary>
    private async void ApplySelectedDns()
    {
        if (selectedAdapter is null)
        {
            MessageBox.Show(this, "Please select an active network adapter in the TCP Optimizer tab first.", "FennoRio.com TCP Tweaker", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to modify adapter DNS configuration.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Trimming removes stray spaces around typed addresses before they are passed to
        // SetAdapterDns and written to the audit log.
        var primaryDns = primaryDnsBox.Text.Trim();
        var secondaryDns = secondaryDnsBox.Text.Trim();

        UseWaitCursor = true;
        var (success, result) = await RunUiOperationAsync(() => NetworkService.SetAdapterDns(selectedAdapter.Name, primaryDns, secondaryDns));
        UseWaitCursor = false;
        BackupService.LogAudit($"DNS change on {selectedAdapter.Name}: {primaryDns} / {secondaryDns} - {result}");
        RefreshAllData();
        MessageBox.Show(this, result, success ? "DNS Updated" : "DNS Update Notice", MessageBoxButtons.OK, success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private async void ReloadHostsContent()
    {
        // The discard prompt appears only when the editor text differs from hostsEdits' tracked
        // state; otherwise the reload starts at once.
        if (hostsEdits.IsDirty(hostsEditorBox.Text) && MessageBox.Show(this, "Discard unsaved hosts edits and reload from disk?", "Unsaved hosts edits", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        await this.InspectAsync("Reloading hosts content", NetworkService.ReadHostsFile, text =>
        {
            AcceptHosts(text);
            statusLabel.Text = "Hosts content reloaded.";
        });
    }

    private async void SaveHostsContent()
    {
        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to edit the Windows hosts file.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        UseWaitCursor = true;
        // The editor text is read on the UI thread before the work is queued, so the delegate
        // writes exactly what was shown when Save was pressed.
        var content = hostsEditorBox.Text;
        var (success, result) = await RunUiOperationAsync(() => NetworkService.SaveHostsFile(content));
        UseWaitCursor = false;
        if (success)
        {
            // hostsEdits is updated only after a successful save, so after a failed write the
            // editor still counts as having unsaved edits.
            hostsEdits.Accept(content);
            hostsStatusLabel.Text = "Hosts content saved.";
        }
        BackupService.LogAudit($"Hosts save success={success}: {result}");
        MessageBox.Show(this, result, success ? "Hosts File Saved" : "Hosts Save Error", MessageBoxButtons.OK, success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
    }

    private async void RefreshActiveQosPolicies()
    {
        // InspectAsync returning false means the policies were not delivered, and the list then
        // shows a single placeholder message instead of stale entries.
        if (!await this.InspectAsync("Reading QoS policies", NetworkService.GetActiveQosPolicies, policies =>
        {
            SetQosItems(policies);
            statusLabel.Text = "QoS policies refreshed.";
        }))
        {
            SetQosItems([], "QoS inspection unavailable; see status.");
        }
    }

    private async void ApplyGameQos(QosGameProfile profile)
    {
        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to create Windows QoS network policies.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        UseWaitCursor = true;
        var (success, result) = await RunUiOperationAsync(() => NetworkService.ApplyGameQosPolicy(profile));
        UseWaitCursor = false;
        BackupService.LogAudit($"QoS result success={success}: {result}");
        // The policy list is reloaded after both success and failure, so it reflects whatever
        // state the apply left behind.
        RefreshActiveQosPolicies();
        MessageBox.Show(this, result, "Gaming QoS Policy", MessageBoxButtons.OK, success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private async void RemoveSelectedQos()
    {
        if (qosActiveListBox.SelectedItem is null) return;
        var policyName = qosActiveListBox.SelectedItem.ToString() ?? "";
        // Only application-owned policy names are sent for removal; the "none configured" and
        // "QoS unavailable" rows are placeholders.
        if (!policyName.StartsWith("FennoRio-", StringComparison.Ordinal)) return;
        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to remove QoS policies.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The success flag is discarded; the result text is always shown with the information icon
        // after the list is refreshed.
        var (_, result) = await RunUiOperationAsync(() => NetworkService.RemoveGameQosPolicy(policyName));
        RefreshActiveQosPolicies();
        MessageBox.Show(this, result, "Remove QoS Policy", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Refills every driver combo from driverStates. A key with no state becomes "Unavailable" with
    /// no choices.
    /// </summary>
    private void UpdateDriverTabInfo()
    {
        driverAdapterLabel.Text = selectedAdapter is null
            ? "No adapter selected."
            : "Selected adapter: " + selectedAdapter.Description + " — only explicitly changed values are applied.";
        foreach (var (key, combo) in driverControlCombos)
        {
            combo.Items.Clear();
            if (!driverStates.TryGetValue(key, out var state))
                state = new("Unavailable", []);
            foreach (var choice in state.Choices) combo.Items.Add(choice);
            var matchingChoice = state.Choices.FirstOrDefault(c => c.Value == state.Current);
            // When the current value is not among the choices, a "Current; leave unchanged" entry
            // is inserted at the top. For a missing key this gives an entry built from
            // "Unavailable" at index 0, which is then selected.
            if (matchingChoice is null) { matchingChoice = new(state.Current, "Current; leave unchanged"); combo.Items.Insert(0, matchingChoice); }
            combo.SelectedItem = matchingChoice;
            // Whether a combo can be edited follows the state's CanEdit flag, not whether any
            // choices were found.
            combo.Enabled = state.CanEdit;
        }
    }

    /// <summary>
    /// Returns silently without a selected adapter. The adapter Id must map to a driver registry
    /// subkey, otherwise a warning is shown and nothing is changed.
    /// </summary>
    private async void DisableDriverPowerThrottling()
    {
        if (selectedAdapter is null) return;
        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to modify adapter driver hardware settings.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var subKey = NetworkService.FindDriverSubKey(selectedAdapter.Id);
        if (subKey is null)
        {
            MessageBox.Show(this, "Driver registry path could not be mapped for this adapter.", "FennoRio.com TCP Tweaker", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        UseWaitCursor = true;
        var (success, result) = await RunUiOperationAsync(() => NetworkService.DisableAdapterPowerSaving(subKey));
        UseWaitCursor = false;
        BackupService.LogAudit($"Driver power-saving result success={success}: {result}");
        MessageBox.Show(this, result, "NIC Power Optimization", MessageBoxButtons.OK, success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }
}
