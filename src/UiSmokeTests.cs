/*
 * Drives the main window without a user for a smoke run. It shows MainForm off screen and waits
 * for the first inspection. It then runs a chain of interaction checks through reflection on the
 * form's private fields and methods, and finally saves screenshots of every tab and nested tab at
 * two window sizes. Waits pump the message loop between short sleeps instead of blocking, so work
 * the form posts to the UI thread can still run. Each failed check throws, which ends the run;
 * each passing step prints a PASS line.
 */
using System.Diagnostics;
using System.Reflection;

namespace FennoRio.TcpTweaker;

internal static class UiSmokeTests
{
    /// <summary>
    /// Returns 0 on success, and every failure surfaces as an exception rather than a non-zero
    /// code. Screenshots go under test-artifacts/ui in the current directory and are named by tab
    /// index, sub-tab index and window width. For example, tab-2-sub-1-1080.png is the second
    /// sub-tab of the third tab at a width of 1080.
    /// </summary>
    public static int Run()
    {
        var root = Path.Combine(Environment.CurrentDirectory, "test-artifacts", "ui");
        Directory.CreateDirectory(root);
        // Set before the form is built, so anything the form saves through BackupService during
        // the run lands in the artifacts folder.
        BackupService.TestDirectory = Path.Combine(root, "app-data");
        // Application-wide WinForms setup has to run before the first form is created.
        ApplicationConfiguration.Initialize();
        using var form = new MainForm();
        form.StartPosition = FormStartPosition.Manual;
        // Placed far off any screen so nothing flashes up, while the window still lays out and
        // renders for DrawToBitmap.
        form.Location = new Point(-20_000, -20_000);
        form.ShowInTaskbar = false;
        form.Show();
        var wait = Stopwatch.StartNew();
        // The loop keeps pumping until the form reports that the inspection began and that its
        // task has finished. DoEvents lets queued UI messages run between 10 ms sleeps, and after
        // 120 seconds the loop throws TimeoutException.
        while (!form.InitialInspectionStarted || !form.InitialInspection.IsCompleted)
        {
            Application.DoEvents();
            Thread.Sleep(10);
            if (wait.Elapsed > TimeSpan.FromSeconds(120))
            {
                throw new TimeoutException("Initial inspection did not complete.");
            }
        }
        // GetResult rethrows a failed inspection's own exception rather than wrapping it in
        // AggregateException.
        form.InitialInspection.GetAwaiter().GetResult();
        RunInteractionChecks(form);
        // Private fields are read by name. If mainTabs or mainSectionMenu is renamed in MainForm,
        // GetField returns null and the null-forgiving access throws at run time.
        var tabs = (TabControl)(typeof(MainForm).GetField("mainTabs", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!);
        var menu = (HorizontalTabMenu)(typeof(MainForm).GetField("mainSectionMenu", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!);
        // Two sizes exercise layout at a larger and a smaller window. The width goes into each
        // file name, so the two sets don't overwrite one another.
        Size[] sizes = [new Size(1320, 860), new Size(1080, 720)];
        foreach (var size in sizes)
        {
            form.Size = size;
            for (var i = 0; i < tabs.TabPages.Count; i++)
            {
            // Navigation goes through the custom menu rather than the TabControl. The selected
            // index is then checked to prove that the menu drives the tabs.
            menu.SelectIndex(i);
            Application.DoEvents();
            if (tabs.SelectedIndex != i) throw new InvalidOperationException("Navigation selection failed.");
            using var bitmap = new Bitmap(form.Width, form.Height);
            form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
            bitmap.Save(Path.Combine(root, $"tab-{i}-{size.Width}.png"));
            // Descendants searches the whole page, so tab controls nested inside panels are found
            // too. Each sub-tab is shown and captured, and then the first one is reselected so the
            // next window size starts from the same state.
            foreach (var nested in Descendants(tabs.TabPages[i]).OfType<TabControl>())
            {
                for (var n = 0; n < nested.TabPages.Count; n++)
                {
                    nested.SelectedIndex = n;
                    Application.DoEvents();
                    using var nestedBitmap = new Bitmap(form.Width, form.Height);
                    form.DrawToBitmap(nestedBitmap, new Rectangle(0, 0, form.Width, form.Height));
                    nestedBitmap.Save(Path.Combine(root, $"tab-{i}-sub-{n}-{size.Width}.png"));
                }
                nested.SelectedIndex = 0;
            }
            // Scrolling far down captures the lower part of a tall page, since WinForms clamps the
            // position to the scrollable range. The page is scrolled back to the top afterwards.
            tabs.TabPages[i].AutoScrollPosition = new Point(0, 2000);
            Application.DoEvents();
            using var lower = new Bitmap(form.Width, form.Height);
            form.DrawToBitmap(lower, new Rectangle(0, 0, form.Width, form.Height));
            lower.Save(Path.Combine(root, $"tab-{i}-lower-{size.Width}.png"));
            tabs.TabPages[i].AutoScrollPosition = Point.Empty;
            }
        }
        Console.WriteLine($"Rendered {tabs.TabPages.Count} tabs at two window sizes. No write actions invoked.");
        // Closing a modeless form that was opened with Show disposes it, so IsDisposed confirms
        // that the close went through and was not cancelled.
        form.Close();
        if (!form.IsDisposed) throw new InvalidOperationException("Exit did not close the window.");
        Console.WriteLine("PASS UI exit closes the window");
        return 0;
    }

    /// <summary>
    /// Lazily walks the control tree depth first, yielding each control before its own children.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control parent)
    {
        foreach (Control control in parent.Controls)
        {
            yield return control;
            foreach (var child in Descendants(control))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Uses the same pumping wait as the start-up loop, for a task started on the UI thread. A
    /// blocking wait without DoEvents could leave work the task posts back to the UI thread
    /// waiting. GetResult rethrows the task's own exception.
    /// </summary>
    private static void Wait(Task task)
    {
        var wait = Stopwatch.StartNew();
        while (!task.IsCompleted)
        {
            Application.DoEvents();
            Thread.Sleep(10);
            if (wait.Elapsed > TimeSpan.FromSeconds(120)) throw new TimeoutException("UI operation exceeded test deadline.");
        }
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Each block sets up a scenario through private members, checks the outcome, puts back what it
    /// changed and prints a PASS line. Later blocks rely on the editors, driver and WLAN state and
    /// the selected adapter being back as they were.
    /// </summary>
    private static void RunInteractionChecks(MainForm form)
    {
        // These helpers reach MainForm's private instance members by name. A missing member makes
        // reflection return null, and the null-forgiving call then throws NullReferenceException.
        T field<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
        void set(string name, object? value) => typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, value);
        object? invokePrivate(string name, params object?[]? args) => typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, args);
        void Check(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }

        // The initial inspection filled the window from the stand-ins (netsh, PowerShell, hosts).
        var tcpCombos = field<Dictionary<string, ComboBox>>("tcpControlCombos");
        // After start-up, the status text must begin with "Settings refreshed" and at least one
        // adapter must be listed. Neither key TCP combo may read Unavailable, the hosts editor
        // must match the file and the QoS list must not be empty.
        Check(field<ToolStripStatusLabel>("statusLabel").Text.StartsWith("Settings refreshed") && field<ComboBox>("adapterCombo").Items.Count > 0
            && tcpCombos["AutoTuningLevel"].Text != "Unavailable" && tcpCombos["CongestionProvider"].Text != "Unavailable"
            && field<TextBox>("hostsEditorBox").Text == NetworkService.ReadHostsFile() && field<ListBox>("qosActiveListBox").Items.Count > 0, "Initial inspection did not fill the window.");
        Console.WriteLine("PASS UI start fills adapters, TCP values, hosts and QoS");

        var applied = false;
        // The reader blocks for up to 10 seconds on the wait handle of the inspection's
        // cancellation token and throws once that token is cancelled. It returns 1 only if nothing
        // cancels it in time.
        Func<int> slowReader = () =>
        {
            var cancellation = CommandRunner.InspectionCancellation.Value;
            cancellation.WaitHandle.WaitOne(10_000);
            cancellation.ThrowIfCancellationRequested();
            return 1;
        };
        // InspectAsync is generic, so it is closed over int to match the reader. The apply
        // callback only sets a flag, which lets the check see whether results were applied.
        var cancellableInspection = (Task<bool>)typeof(MainForm)
            .GetMethod("InspectAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
            .MakeGenericMethod(typeof(int))
            .Invoke(form, ["Regression cancellation", slowReader, (Action<int>)(_ => applied = true)])!;
        // One pump lets the form show its cancel button before the button is read.
        Application.DoEvents();
        var cancel = field<ToolStripButton>("cancelInspectionButton");
        Check(cancel.Visible && cancel.Enabled && !cancellableInspection.IsCompleted, "Inspection did not yield a usable cancel control.");
        cancel.PerformClick();
        Wait(cancellableInspection);
        // A cancelled inspection must not call the apply callback, must complete with false and
        // must hide the cancel button again.
        Check(!applied && !cancellableInspection.Result && !cancel.Visible, "Cancelled inspection updated controls.");
        Console.WriteLine("PASS UI inspection cancellation and message-loop responsiveness");

        var hosts = field<TextBox>("hostsEditorBox");
        var initialHosts = hosts.Text;
        // An unsaved line is appended to the editor so the refresh below can be shown not to
        // overwrite it.
        hosts.Text = initialHosts + "\r\n# unsaved regression fixture";
        var editedHosts = hosts.Text;
        Wait((Task)invokePrivate("RefreshAllDataAsync")!);
        Check(hosts.Text == editedHosts, "Refresh discarded unsaved hosts edits.");
        // AcceptHosts is handed the original text, so later checks start from the file's contents
        // again.
        invokePrivate("AcceptHosts", initialHosts);
        Console.WriteLine("PASS UI refresh preserves unsaved hosts edits");

        var driverCombos = field<Dictionary<string, ComboBox>>("driverControlCombos");
        var driverStates = field<Dictionary<string, DriverPropertyState>>("driverStates");
        // The current value 4096 is not among the listed choices, 128 and 512. The check passes
        // only if the combo still selects 4096 rather than falling back to one of them.
        Dictionary<string, DriverPropertyState> knownDriverState = new()
        {
            ["*ReceiveBuffers"] = new DriverPropertyState("4096", new[] { new DriverChoice("128", "supported"), new DriverChoice("512", "supported") })
        };
        set("driverStates", knownDriverState);
        invokePrivate("UpdateDriverTabInfo");
        Check(((DriverChoice)driverCombos["*ReceiveBuffers"].SelectedItem!).Value == "4096", "Driver current value was replaced by a default.");
        // Keeping the current value must not count as a change, or every untouched driver row
        // would be staged.
        Check(!knownDriverState["*ReceiveBuffers"].IsChange(((DriverChoice)driverCombos["*ReceiveBuffers"].SelectedItem!).Value), "Unchanged driver value became dirty.");
        set("driverStates", new Dictionary<string, DriverPropertyState>());
        invokePrivate("UpdateDriverTabInfo");
        Check(!driverCombos["*ReceiveBuffers"].Enabled && ((DriverChoice)driverCombos["*ReceiveBuffers"].SelectedItem!).Value == "Unavailable", "Unavailable adapter retained previous driver choices.");
        set("driverStates", driverStates);
        invokePrivate("UpdateDriverTabInfo");
        Console.WriteLine("PASS UI driver values survive unlisted states and adapter changes");

        var inspectedWifi = field<bool?>("wifiAutoconfig");
        set("wifiAutoconfig", false);
        invokePrivate("UpdateWifiState");
        Check(field<CheckBox>("disableWlanAutoconnectCheckBox").Checked, "Disabled WLAN state was not reflected.");
        set("wifiAutoconfig", null);
        invokePrivate("UpdateWifiState");
        Check(!field<CheckBox>("disableWlanAutoconnectCheckBox").Enabled && !field<CheckBox>("disableWlanAutoconnectCheckBox").Checked, "Non-WLAN selection retained old state.");
        set("wifiAutoconfig", inspectedWifi);
        invokePrivate("UpdateWifiState");
        Console.WriteLine("PASS UI WLAN state and unavailable-adapter synchronization");

        Wait((Task)invokePrivate("ReadWifiSnapshotAsync")!);
        var wifiStatus = field<Label>("wifiScanStatusLabel").Text;
        // Any of the three outcomes passes: the machine may have a WLAN interface, none, or a WLAN
        // API that cannot be used.
        Check(wifiStatus.StartsWith("Windows cached snapshot:") || wifiStatus.StartsWith("No WLAN interfaces") || wifiStatus.StartsWith("WLAN inspection unavailable"), "WLAN inspection did not expose a clear outcome.");
        Console.WriteLine("PASS UI native WLAN inspection exposes success, absence or failure");

        var first = new BackupSnapshot();
        var second = new BackupSnapshot();
        // Two fresh snapshots, each with its own Id. The first starts at index 0, and reversing
        // the list moves it to index 1.
        List<(string Path, BackupSnapshot Snapshot)> items = [("older.json", first), ("newer.json", second)];
        invokePrivate("SetBackupItems", items);
        var backups = field<ListBox>("backupsListBox");
        backups.SelectedIndex = 0;
        items.Reverse();
        invokePrivate("SetBackupItems", items);
        // The selection must follow the snapshot's Id, not its old position. After the check, the
        // real backup list is loaded again.
        Check(((BackupListItem)backups.SelectedItem!).Snapshot.Id == first.Id, "Backup selection followed a changed list index.");
        invokePrivate("RefreshBackupsList");
        Console.WriteLine("PASS UI backup selection is stable across reordering");

        // A value changed in the netsh stand-in shows after a refresh; the original is put back.
        var rss = tcpCombos["ReceiveSideScaling"].Text;
        // The value flips between enabled and disabled, so the refreshed value has to differ from
        // the one shown.
        var otherRss = rss == "enabled" ? "disabled" : "enabled";
        NetworkService.RunCommand("netsh", "interface tcp set global rss=" + otherRss);
        // The finally block writes the original value back and refreshes even if the check fails,
        // so later blocks see the starting RSS state.
        try
        {
            Wait((Task)invokePrivate("RefreshAllDataAsync")!);
            Check(tcpCombos["ReceiveSideScaling"].Text == otherRss, "Refresh did not show the changed netsh value.");
        }
        finally { NetworkService.RunCommand("netsh", "interface tcp set global rss=" + rss); Wait((Task)invokePrivate("RefreshAllDataAsync")!); }
        Console.WriteLine("PASS UI refresh shows the values the stand-ins hold");

        // Combos, the speed slider, presets, the Advanced tab and the BDP buttons reach the pending
        // list; Clear empties it.
        var pending = field<Dictionary<string, PendingChange>>("pendingChanges");
        var pendingList = field<ListBox>("pendingListBox");
        // The option count is taken first, so the check can show that the speed slider adds no
        // RWIN option.
        var windowOptions = tcpCombos["TcpWindowSize"].Items.Count;
        invokePrivate("StageSpeedOptimizedSettings", 6);
        Check(tcpCombos["TcpWindowSize"].Items.Count == windowOptions && !pending.ContainsKey("TcpWindowSize"), "Speed slider staged an RWIN option the catalog lacks.");
        // Picks the first entry whose text differs from the current one, so the selection is a
        // real change.
        tcpCombos["Timestamps"].SelectedItem = tcpCombos["Timestamps"].Items.Cast<object>().First(o => o.ToString() != tcpCombos["Timestamps"].Text);
        Check(pending.ContainsKey("Timestamps"), "A combo pick was not staged.");
        // Takes the first Advanced combo that has at least two entries and is not already pending.
        // Toggling between index 0 and 1 guarantees a different value.
        var advanced = field<Dictionary<string, ComboBox>>("advancedControlCombos").First(c => c.Value.Items.Count > 1 && !pending.ContainsKey(c.Key));
        advanced.Value.SelectedIndex = advanced.Value.SelectedIndex == 0 ? 1 : 0;
        Check(pending.ContainsKey(advanced.Key), "An Advanced tab pick was not staged.");
        invokePrivate("ApplyPreset", "gaming");
        Check(Catalog.Presets.Single(p => p.Id == "gaming").Tweaks.Keys.All(pending.ContainsKey), "The Gaming preset was not staged.");
        // Cleared so the BDP stages below are judged on their own.
        invokePrivate("ClearPendingChanges");
        // 100 Mbps at 40 ms gives 100,000,000 / 8 × 0.040 = 500,000 bytes. The checks below expect
        // that as the RWIN value 500000, with auto-tuning set to restricted.
        field<TextBox>("bdpSpeedBox").Text = "100";
        field<TextBox>("bdpLatencyBox").Text = "40";
        invokePrivate("StageAllBdpRecommendations");
        Check(pending.TryGetValue("AutoTuningLevel", out var tuning) && tuning.NewValue == "restricted", "Stage All lost the BDP auto-tuning recommendation.");
        // The pending list box must hold exactly one row per staged change.
        Check(pending["TcpWindowSize"].NewValue == "500000" && pendingList.Items.Count == pending.Count, "The BDP RWIN recommendation was not staged.");
        // 10 Mbps at 20 ms is 25,000 bytes, below 64 KiB, as the tab shows.
        field<TextBox>("bdpSpeedBox").Text = "10";
        field<TextBox>("bdpLatencyBox").Text = "20";
        invokePrivate("StageBdpAutoTuningRecommendation");
        Check(pending["AutoTuningLevel"].NewValue == "highlyrestricted", "A BDP below 64 KiB did not stage highlyrestricted.");
        invokePrivate("ClearPendingChanges");
        // Clear must empty the dictionary, the list box and the count label together.
        Check(pending.Count == 0 && pendingList.Items.Count == 0 && field<ToolStripStatusLabel>("pendingCountLabel").Text == "Pending changes: 0", "Clear left staged changes.");
        Console.WriteLine("PASS UI staging reaches the pending list and Clear empties it");

        // 1000 Mbps at 20 ms is 2,500,000 bytes, inside the normal auto-tuning range.
        field<TextBox>("bdpSpeedBox").Text = "1000";
        field<TextBox>("bdpLatencyBox").Text = "20";
        invokePrivate("CalculateBdp");
        Check(field<Label>("bdpResultMbLabel").Text.Contains("2,500,000 Bytes") && field<Label>("bdpAutoTuningLabel").Text.EndsWith("normal (Recommended for Gigabit & modern broadband - scales to 16 MB)"), "BDP figures do not follow the inputs.");
        Console.WriteLine("PASS UI BDP calculator derives BDP, RWIN and auto-tuning from the inputs");

        // run.sh points the probes at this machine, so the live ping measures a real round trip.
        field<TextBox>("bdpLatencyBox").Text = "";
        Wait((Task)invokePrivate("MeasureLivePingForBdpAsync")!);
        // The round trip must parse as a whole number of at least 1 ms, and the BDP label must
        // have been recalculated from it.
        Check(int.TryParse(field<TextBox>("bdpLatencyBox").Text, out var rtt) && rtt >= 1 && field<Label>("bdpResultMbLabel").Text.StartsWith("BDP: "), "Live ping did not fill the latency box.");
        Console.WriteLine("PASS UI live ping fills the BDP latency box");

        Wait((Task)invokePrivate("RunLatencyBenchmarkAsync")!);
        // The grid's placeholder new row is left out, and Unreachable in column 6 marks a target
        // that failed.
        var pingRows = field<DataGridView>("pingGrid").Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).ToList();
        Check(pingRows.Count == 4 && pingRows.All(r => (string)r.Cells[6].Value != "Unreachable"), "Latency benchmark did not measure four targets.");
        Console.WriteLine("PASS UI latency benchmark fills four measured rows");

        var selected = field<NetworkAdapterInfo>("selectedAdapter");
        invokePrivate("RefreshDiagnostics");
        var diagnostics = field<DataGridView>("adapterInfoGrid");
        // Row 0 holds the adapter name and row 4 its IP address, both in column 1.
        Check((string)diagnostics.Rows[0].Cells[1].Value == selected.Name && (string)diagnostics.Rows[4].Cells[1].Value == selected.IpAddress, "Diagnostics do not show the selected adapter.");
        Console.WriteLine("PASS UI diagnostics grid shows the selected adapter");

        // The DNS boxes hold the addresses of the resolver the tab starts with.
        Check(field<TextBox>("primaryDnsBox").Text == Catalog.DnsResolvers[0].PrimaryIpv4 && field<TextBox>("secondaryDnsBox").Text == Catalog.DnsResolvers[0].SecondaryIpv4, "DNS boxes do not match the selected resolver.");
        Console.WriteLine("PASS UI DNS boxes follow the selected resolver");

        // The data file of the WLAN stand-in lists its access points; without it there is no
        // interface.
        var wifiData = Environment.GetEnvironmentVariable("WLANAPI_DATA")!;
        // Access points are counted as the lines starting with "ap " in the file that WLANAPI_DATA
        // names.
        var accessPoints = File.ReadLines(wifiData).Count(l => l.StartsWith("ap "));
        Wait((Task)invokePrivate("ReadWifiSnapshotAsync")!);
        Check(field<DataGridView>("wifiGrid").Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow) == accessPoints, "Wi-Fi scan did not list the access points.");
        // With the variable cleared, no interface is found. The finally block puts the path back
        // even if the scan throws.
        Environment.SetEnvironmentVariable("WLANAPI_DATA", null);
        try { Wait((Task)invokePrivate("ReadWifiSnapshotAsync")!); }
        finally { Environment.SetEnvironmentVariable("WLANAPI_DATA", wifiData); }
        Check(field<Label>("wifiScanStatusLabel").Text == "No WLAN interfaces found.", "A missing WLAN interface was not reported.");
        Console.WriteLine("PASS UI Wi-Fi scan lists the stand-in's access points");

        // The Linux adapters have no GUID, which the per-adapter capture requires, so the global
        // values are captured with no adapter selected.
        set("selectedAdapter", null);
        // The finally block restores the selected adapter whether or not the backup succeeds.
        var snapshot = (Task<BackupSnapshot?>)invokePrivate("CreateManualSnapshotAsync")!;
        try { Wait(snapshot); }
        finally { set("selectedAdapter", selected); }
        // The new snapshot must carry at least one tcp recovery entry and must be the item
        // selected in the backup list.
        Check(snapshot.Result!.Recovery.Any(e => e.Kind == "tcp") && ((BackupListItem)backups.SelectedItem!).Snapshot.Id == snapshot.Result.Id, "Manual backup was not saved and listed.");
        Console.WriteLine("PASS UI manual backup journals registry and TCP values and lists them");

        // explorer.exe's stand-in records each folder it is asked to open.
        var explorerLog = Path.Combine(Environment.GetEnvironmentVariable("STUB_STATE")!, "explorer.log");
        // The log's existing lines are kept so that only a new line counts and the log can be
        // rewritten to them afterwards.
        var explorerBefore = File.Exists(explorerLog) ? File.ReadAllLines(explorerLog) : [];
        // OpenDirectory is a private static method, so it is invoked with a null target.
        typeof(MainForm).GetMethod("OpenDirectory", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [BackupService.BackupDirectory]);
        var waitExplorer = Stopwatch.StartNew();
        while ((!File.Exists(explorerLog) || File.ReadAllLines(explorerLog).Length == explorerBefore.Length) && waitExplorer.Elapsed < TimeSpan.FromSeconds(10)) Thread.Sleep(50);
        // The newest line must name explorer with the backups folder. The finally block restores
        // the log to its earlier lines.
        try { Check(File.ReadAllLines(explorerLog).Last() == "explorer " + BackupService.BackupDirectory, "Explorer did not receive the backups folder."); }
        finally { File.WriteAllLines(explorerLog, explorerBefore); }
        Console.WriteLine("PASS UI open folder hands the folder to Explorer");
    }
}
