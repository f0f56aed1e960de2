using System.Diagnostics;
using System.Reflection;

namespace FennoRio.TcpTweaker;

/// <summary>
/// Headless UI self-test: renders every tab and nested tab at two window sizes and runs
/// state-handling checks against private MainForm members through reflection.
/// </summary>
internal static class UiSmokeTests
{
    public static int Run()
    {
        // Artifacts go under the current directory, so screenshots land wherever the test is
        // launched from.
        var root = Path.Combine(Environment.CurrentDirectory, "test-artifacts", "ui");
        Directory.CreateDirectory(root);
        // Set before MainForm is constructed so backups written during the test stay inside the
        // artifact folder.
        BackupService.TestDirectory = Path.Combine(root, "app-data");
        ApplicationConfiguration.Initialize();
        using var form = new MainForm();
        form.StartPosition = FormStartPosition.Manual;
        // Placed far off-screen so the window can be shown and painted without appearing to the
        // user.
        form.Location = new Point(-20_000, -20_000);
        form.ShowInTaskbar = false;
        form.Show();
        var wait = Stopwatch.StartNew();
        // Loops until the inspection has both been started and finished; checking only IsCompleted
        // could pass before the task exists.
        while (!form.InitialInspectionStarted || !form.InitialInspection.IsCompleted)
        {
            // The inspection marshals results back to the UI thread, so the message loop must keep
            // pumping or this would deadlock.
            Application.DoEvents();
            Thread.Sleep(10);
            if (wait.Elapsed > TimeSpan.FromSeconds(120))
            {
                throw new TimeoutException("Initial inspection did not complete.");
            }
        }
        // Rethrows any failure from the initial inspection instead of continuing with partially
        // filled controls.
        form.InitialInspection.GetAwaiter().GetResult();
        RunInteractionChecks(form);
        // Field names are looked up by string; renaming these MainForm fields breaks the test at
        // run time, not compile time.
        var tabs = (TabControl)(typeof(MainForm).GetField("mainTabs", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!);
        var menu = (HorizontalTabMenu)(typeof(MainForm).GetField("mainSectionMenu", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!);
        Size[] sizes = [new Size(1320, 860), new Size(1080, 720)];
        for (var s = 0; s < sizes.Length; s++)
        {
            var size = sizes[s];
            form.Size = size;
            for (var i = 0; i < tabs.TabPages.Count; i++)
            {
            // Navigation goes through the custom menu so the test proves the menu drives the
            // TabControl.
            menu.SelectIndex(i);
            Application.DoEvents();
            if (tabs.SelectedIndex != i) throw new InvalidOperationException("Navigation selection failed.");
            using var bitmap = new Bitmap(form.Width, form.Height);
            form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
            bitmap.Save(Path.Combine(root, $"tab-{i}-{size.Width}.png"));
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
                // Restores the first nested page so the next window size starts from the same
                // state.
                nested.SelectedIndex = 0;
            }
            // 2000 pixels overshoots most pages; WinForms clamps it to the maximum scroll, giving
            // a capture of the bottom.
            tabs.TabPages[i].AutoScrollPosition = new Point(0, 2000);
            Application.DoEvents();
            var lower = new Bitmap(form.Width, form.Height);
            try
            {
                form.DrawToBitmap(lower, new Rectangle(0, 0, form.Width, form.Height));
                lower.Save(Path.Combine(root, $"tab-{i}-lower-{size.Width}.png"));
                tabs.TabPages[i].AutoScrollPosition = Point.Empty;
            }
            finally
            {
                lower.Dispose();
            }
            }
        }
        Console.WriteLine($"Rendered {tabs.TabPages.Count} tabs at two window sizes. No write actions invoked.");
        form.Close();
        return 0;
    }

    /// <summary>
    /// Depth-first, parent before children, walking the whole control tree.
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
    /// Blocks on a task while still pumping messages; 120 seconds is the same deadline as the
    /// initial inspection.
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

    private static void RunInteractionChecks(MainForm form)
    {
        T field<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
        void set(string name, object? value) => typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, value);
        object? invokePrivate(string name, params object?[]? args) => typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, args);
        void Check(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }

        // Stays false unless the apply callback runs, proving a cancelled read never reaches the
        // controls.
        var applied = false;
        Func<int> slowReader = () =>
        {
            // The reader observes the token InspectAsync exposes through
            // CommandRunner.InspectionCancellation and waits up to 10 s, so it is still running
            // when cancel is clicked.
            var cancellation = CommandRunner.InspectionCancellation.Value;
            cancellation.WaitHandle.WaitOne(10_000);
            cancellation.ThrowIfCancellationRequested();
            return 1;
        };
        var cancellableInspection = (Task<bool>)typeof(MainForm)
            .GetMethod("InspectAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
            .MakeGenericMethod(typeof(int))
            .Invoke(form, ["Regression cancellation", slowReader, (Action<int>)(_ => applied = true)])!;
        // One pump lets InspectAsync show the cancel button before it is checked.
        Application.DoEvents();
        var cancel = field<ToolStripButton>("cancelInspectionButton");
        Check(cancel.Visible && cancel.Enabled && !cancellableInspection.IsCompleted, "Inspection did not yield a usable cancel control.");
        cancel.PerformClick();
        Wait(cancellableInspection);
        Check(!applied && !cancellableInspection.Result && !cancel.Visible, "Cancelled inspection updated controls.");
        Console.WriteLine("PASS UI inspection cancellation and message-loop responsiveness");

        var hosts = field<TextBox>("hostsEditorBox");
        var initialHosts = hosts.Text;
        hosts.Text = initialHosts + "\r\n# unsaved regression fixture";
        var editedHosts = hosts.Text;
        // A refresh must not overwrite text the user has not saved yet.
        Wait((Task)invokePrivate("RefreshAllDataAsync")!);
        Check(hosts.Text == editedHosts, "Refresh discarded unsaved hosts edits.");
        // Puts back the inspected hosts text so later checks start clean.
        invokePrivate("AcceptHosts", initialHosts);
        Console.WriteLine("PASS UI refresh preserves unsaved hosts edits");

        var driverCombos = field<Dictionary<string, ComboBox>>("driverControlCombos");
        var driverStates = field<Dictionary<string, DriverPropertyState>>("driverStates");
        // The current value "4096" is absent from the choices on purpose; the combo must still
        // show it rather than fall back to a listed default.
        Dictionary<string, DriverPropertyState> knownDriverState = new()
        {
            ["*ReceiveBuffers"] = new DriverPropertyState("4096", new[] { new DriverChoice("128", "supported"), new DriverChoice("512", "supported") })
        };
        set("driverStates", knownDriverState);
        invokePrivate("UpdateDriverTabInfo");
        Check(((DriverChoice)driverCombos["*ReceiveBuffers"].SelectedItem!).Value == "4096", "Driver current value was replaced by a default.");
        Check(!knownDriverState["*ReceiveBuffers"].IsChange(((DriverChoice)driverCombos["*ReceiveBuffers"].SelectedItem!).Value), "Unchanged driver value became dirty.");
        set("driverStates", new Dictionary<string, DriverPropertyState>());
        invokePrivate("UpdateDriverTabInfo");
        Check(!driverCombos["*ReceiveBuffers"].Enabled && ((DriverChoice)driverCombos["*ReceiveBuffers"].SelectedItem!).Value == "Unavailable", "Unavailable adapter retained previous driver choices.");
        set("driverStates", driverStates);
        invokePrivate("UpdateDriverTabInfo");
        Console.WriteLine("PASS UI driver values survive unlisted states and adapter changes");

        // The inspected value is saved first so the fixture values can be undone afterwards.
        var inspectedWifi = field<bool?>("wifiAutoconfig");
        set("wifiAutoconfig", false);
        invokePrivate("UpdateWifiState");
        Check(field<CheckBox>("wifiScanCheckBox").Checked, "Disabled WLAN state was not reflected.");
        set("wifiAutoconfig", null);
        invokePrivate("UpdateWifiState");
        Check(!field<CheckBox>("wifiScanCheckBox").Enabled && !field<CheckBox>("wifiScanCheckBox").Checked, "Non-WLAN selection retained old state.");
        set("wifiAutoconfig", inspectedWifi);
        invokePrivate("UpdateWifiState");
        Console.WriteLine("PASS UI WLAN state and unavailable-adapter synchronization");

        Wait((Task)invokePrivate("ReadWifiSnapshotAsync")!);
        var wifiStatus = field<Label>("wifiScanStatusLabel").Text;
        Check(wifiStatus.StartsWith("Windows cached snapshot:") || wifiStatus.StartsWith("No WLAN interfaces") || wifiStatus.StartsWith("WLAN inspection unavailable"), "WLAN inspection did not expose a clear outcome.");
        Console.WriteLine("PASS UI native WLAN inspection exposes success, absence or failure");

        var first = new BackupSnapshot();
        var second = new BackupSnapshot();
        List<(string Name, BackupSnapshot Snapshot)> items = [("older.json", first), ("newer.json", second)];
        invokePrivate("SetBackupItems", items);
        var backups = field<ListBox>("backupsListBox");
        backups.SelectedIndex = 0;
        // Reverses the order so index 0 now points to a different snapshot; the selection must
        // follow the snapshot Id.
        items.Reverse();
        invokePrivate("SetBackupItems", items);
        Check(((BackupListItem)backups.SelectedItem!).Snapshot.Id == first.Id, "Backup selection followed a changed list index.");
        invokePrivate("RefreshBackupsList");
        Console.WriteLine("PASS UI backup selection is stable across reordering");
    }
}
