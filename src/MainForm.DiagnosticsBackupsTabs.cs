/*
 * Builds the Diagnostics and Backups top-level pages for the main form. Each builder nests a
 * TabControl with two sub-pages and docks a HorizontalTabMenu above it, linked to that TabControl.
 * Every sub-page uses the same shape: a two-row table with an instruction banner on top and a
 * FennoRioCard below holding a title, a data control and a strip of actions. The builders assign
 * form fields (adapterInfoGrid, mtuProgressBar, mtuResultLabel, pingGrid, startPingButton,
 * backupsListBox, auditLogTextBox) but put no data in them. The data comes from the members the
 * buttons call, so those fields stay null until the matching builder has run.
 */
using Microsoft.Win32;
using System.Drawing.Drawing2D;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace FennoRio.TcpTweaker;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns a page whose content is a Panel holding the nested TabControl and its strip menu.
    /// The adapter grid, progress bar and result label appear empty or in their initial state until
    /// other code writes to the fields.
    /// </summary>
    private TabPage BuildDiagnosticsTab()
    {
        var tab = new TabPage("Diagnostics")
        {
            BackColor = Theme.Canvas,
            Padding = new Padding(12),
        };

        var tabControl = new TabControl { Dock = DockStyle.Fill };

        var adapterDetailsTab = new TabPage("Adapter Details & MTU Probe")
        {
            BackColor = Theme.Canvas,
            Padding = new Padding(12),
        };

        // Column 0 is the only column; the banner goes in row 0 and the card in row 1.
        var adapterLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 1,
        };
        // The AutoSize row takes the banner's preferred height, and the Percent 100 row gives all
        // remaining height to the card.
        adapterLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        adapterLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var adapterInstruction = Theme.CreateInstructionBanner(
            "Active Network Interface & Optimal MTU Discovery Guidance",
            "1. Inspect live NIC hardware, MAC address, link speed, and gateway routing.  2. Probe an IPv4 packet size on the system-selected route; results may not describe the selected adapter.",
            Theme.Cobalt);
        adapterLayout.Controls.Add(adapterInstruction, 0, 0);

        var adapterCard = new FennoRioCard
        {
            Dock = DockStyle.Fill,
            AccentColor = Theme.Blue,
            Padding = new Padding(18, 14, 18, 14),
        };
        var adapterInnerLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
        };
        // Row heights are a fixed 40 px for the title, the rest for the grid and a fixed 85 px for
        // the MTU section. For example, a 500 px content area leaves 500 - 40 - 85 = 375 px for
        // the grid.
        adapterInnerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        adapterInnerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        adapterInnerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 85));

        var adapterTitle = new Label { Text = "Active Network Adapter Details", Font = Theme.CardTitleFont, ForeColor = Theme.Navy, AutoSize = true };
        adapterInnerLayout.Controls.Add(adapterTitle, 0, 0);

        // The grid is read-only and has no blank new-row line, so it shows only the rows that code
        // adds.
        adapterInfoGrid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            RowHeadersVisible = false,
            BackgroundColor = Theme.Surface,
            BorderStyle = BorderStyle.None,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        };
        Theme.ApplyGridStyle(adapterInfoGrid);
        adapterInfoGrid.Columns.Add("Property", "Property");
        adapterInfoGrid.Columns.Add("Value", "Value");
        // In Fill mode, column widths split in proportion to FillWeight, so a 1000 px wide grid
        // gives about 350 px to Property and 650 px to Value.
        adapterInfoGrid.Columns[0].FillWeight = 35;
        adapterInfoGrid.Columns[1].FillWeight = 65;
        adapterInnerLayout.Controls.Add(adapterInfoGrid, 0, 1);

        // With TopDown flow and no wrapping, the heading, progress bar and result label stack
        // vertically inside the 85 px row.
        var mtuPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(0, 6, 0, 0)
        };
        mtuPanel.Controls.Add(new Label { Text = "MTU Fragmentation Probe (ICMP Non-Fragment Packet Test):", Font = Theme.SectionFont, ForeColor = Theme.Navy, AutoSize = true });
        // The width is fixed at 1100 px rather than docked, so the bar does not follow the card
        // when the window is resized.
        mtuProgressBar = new ProgressBar { Width = 1100, Height = 20, Style = ProgressBarStyle.Continuous, Margin = new Padding(0, 4, 0, 4) };
        mtuResultLabel = new Label { Text = "Ready to test optimal packet size without ICMP fragmentation.", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true };
        mtuPanel.Controls.AddRange(new Control[] { mtuProgressBar, mtuResultLabel });
        adapterInnerLayout.Controls.Add(mtuPanel, 0, 2);

        adapterCard.Controls.Add(adapterInnerLayout);
        adapterLayout.Controls.Add(adapterCard, 0, 1);
        adapterDetailsTab.Controls.Add(adapterLayout);

        var pingTab = new TabPage("Multi-Edge Latency Benchmark")
        {
            BackColor = Theme.Canvas,
            Padding = new Padding(12),
        };

        var pingLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 1,
        };
        pingLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        pingLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var pingInstruction = Theme.CreateInstructionBanner(
            "Multi-Edge Global Latency & Jitter Benchmark Instructions",
            "1. Click 'Start Latency Benchmark' to ping tier-1 anycast global networks (Cloudflare, Google, Quad9, AWS, OpenDNS).  2. Review min, max, avg round-trip times and packet loss to verify jitter stability after applying tweaks.",
            Theme.Turquoise);
        pingLayout.Controls.Add(pingInstruction, 0, 0);

        var pingCard = new FennoRioCard
        {
            Dock = DockStyle.Fill,
            AccentColor = Theme.Turquoise,
            Padding = new Padding(18, 14, 18, 14),
        };
        var pingInnerLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
        };
        // The fixed 42 px header and 48 px action rows leave every remaining pixel to the results
        // grid.
        pingInnerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        pingInnerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        pingInnerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

        var pingHeaderPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
        };
        // UseMnemonic = false makes the '&' in the title draw literally instead of becoming an
        // underlined access key.
        pingHeaderPanel.Controls.Add(new Label { Text = "Multi-Edge Latency & Jitter Benchmark", Font = Theme.CardTitleFont, ForeColor = Theme.Navy, AutoSize = true, UseMnemonic = false });
        pingInnerLayout.Controls.Add(pingHeaderPanel, 0, 0);

        pingGrid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            RowHeadersVisible = false,
            BackgroundColor = Theme.Surface,
            BorderStyle = BorderStyle.None,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        };
        Theme.ApplyGridStyle(pingGrid);
        // The first argument of each Add is the column name, which can differ from its header
        // text. For example, "Host" is headed "Endpoint IP", so code that addresses cells by name
        // must use these keys.
        pingGrid.Columns.Add("Target", "Target");
        pingGrid.Columns.Add("Host", "Endpoint IP");
        pingGrid.Columns.Add("AvgMs", "Avg Latency");
        pingGrid.Columns.Add("MinMs", "Min");
        pingGrid.Columns.Add("MaxMs", "Max");
        pingGrid.Columns.Add("Loss", "Packet Loss");
        pingGrid.Columns.Add("Status", "Quality");
        pingInnerLayout.Controls.Add(pingGrid, 0, 1);

        // RightToLeft flow places the first control added against the right edge, so the start
        // button sits at the bottom-right of the card.
        var pingActionsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 6, 0, 0),
        };
        startPingButton = Theme.CreateButton("▶ Start Latency Benchmark", Theme.Turquoise, Color.White, false, 34);
        // Click expects a void delegate, so this async lambda awaits the benchmark and returns
        // control to the UI message loop while it runs.
        startPingButton.Click += async (_, _) => await RunLatencyBenchmarkAsync();
        pingActionsPanel.Controls.Add(startPingButton);
        pingInnerLayout.Controls.Add(pingActionsPanel, 0, 2);

        pingCard.Controls.Add(pingInnerLayout);
        pingLayout.Controls.Add(pingCard, 0, 1);
        pingTab.Controls.Add(pingLayout);

        tabControl.TabPages.Add(adapterDetailsTab);
        tabControl.TabPages.Add(pingTab);

        // The menu is docked to the top and, through LinkTo, drives which page of the nested
        // TabControl is shown. The TabControl's own tab headers stay as they are configured.
        var menu = new HorizontalTabMenu
        {
            Dock = DockStyle.Top,
            ActiveAccentColor = Theme.Turquoise,
            TabHeight = 36,
            Height = 38,
            BackColor = Color.FromArgb(236, 242, 248)
        };
        menu.LinkTo(tabControl);

        var container = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Canvas };
        // WinForms docks controls from the last added to the first. The Top menu, added second,
        // therefore claims its 38 px strip first, and the Fill TabControl takes only the area
        // below. Reversing these two Add calls would let the TabControl cover the menu.
        container.Controls.Add(tabControl);
        container.Controls.Add(menu);

        tab.Controls.Add(container);
        return tab;
    }

    /// <summary>
    /// Mirrors BuildDiagnosticsTab with a snapshot list and an audit-log viewer as the two
    /// sub-pages. Only backupsListBox and auditLogTextBox are stored in fields; the buttons are
    /// kept only through their click handlers.
    /// </summary>
    private TabPage BuildBackupsTab()
    {
        var tab = new TabPage("💾 Backups")
        {
            BackColor = Theme.Canvas,
            Padding = new Padding(12),
        };

        var tabControl = new TabControl { Dock = DockStyle.Fill };

        var backupsTab = new TabPage("Configuration Snapshots")
        {
            BackColor = Theme.Canvas,
            Padding = new Padding(12),
        };

        var backupsLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 1,
        };
        backupsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        backupsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var backupsInstruction = Theme.CreateInstructionBanner(
            "Network Configuration Snapshot Manager",
            "Each managed write records its original state before changing it. Restore a journal on its original computer, then restart Windows for driver settings. Legacy display-only backups are rejected.",
            Theme.Cobalt);
        backupsLayout.Controls.Add(backupsInstruction, 0, 0);

        var backupsCard = new FennoRioCard
        {
            Dock = DockStyle.Fill,
            AccentColor = Theme.Blue,
            Padding = new Padding(18, 14, 18, 14),
        };
        var backupsInnerLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
        };
        // Rows are a fixed 40 px title, the list filling the rest and a fixed 48 px button strip.
        backupsInnerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        backupsInnerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        backupsInnerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

        var backupsTitle = new Label { Text = "Saved Network Configuration Snapshots", Font = Theme.CardTitleFont, ForeColor = Theme.Navy, AutoSize = true };
        backupsInnerLayout.Controls.Add(backupsTitle, 0, 0);

        // The list starts with no items; RestoreSelectedBackup and ExportBackup are wired below to
        // act on whatever other code loads into it.
        backupsListBox = new ListBox
        {
            Dock = DockStyle.Fill,
            Font = Theme.BodyFont,
            BorderStyle = BorderStyle.FixedSingle,
        };
        backupsInnerLayout.Controls.Add(backupsListBox, 0, 1);

        // LeftToRight flow lays the buttons out from the left in AddRange order: restore, export,
        // then import.
        var backupsActionsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(0, 6, 0, 0),
        };

        var restoreButton = Theme.CreateButton("↩ Restore Selected Snapshot", Theme.Orange, Color.White, false, 34);
        // These handlers run synchronously on the UI thread, so the window does not respond to
        // input until each call returns.
        restoreButton.Click += (_, _) => RestoreSelectedBackup();
        var exportButton = Theme.CreateButton("📤 Export Snapshot...", Theme.Surface, Theme.Cobalt, true, 34);
        exportButton.Click += (_, _) => ExportBackup();
        var importButton = Theme.CreateButton("📥 Import Snapshot...", Theme.Surface, Theme.Cobalt, true, 34);
        importButton.Click += (_, _) => ImportBackup();

        backupsActionsPanel.Controls.AddRange(new Control[] { restoreButton, exportButton, importButton });
        backupsInnerLayout.Controls.Add(backupsActionsPanel, 0, 2);

        backupsCard.Controls.Add(backupsInnerLayout);
        backupsLayout.Controls.Add(backupsCard, 0, 1);
        backupsTab.Controls.Add(backupsLayout);

        var logTab = new TabPage("Operations Audit Log")
        {
            BackColor = Theme.Canvas,
            Padding = new Padding(12),
        };

        var logLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 1,
        };
        logLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        logLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var auditInstruction = Theme.CreateInstructionBanner(
            "Persistent Operations & Audit Trail",
            "1. Best-effort local record of all registry changes, netsh commands, and preset applications.  2. Click 'Refresh' to inspect the latest events or 'Open Logs Folder' to view raw log files.",
            Theme.Turquoise);
        logLayout.Controls.Add(auditInstruction, 0, 0);

        var logCard = new FennoRioCard
        {
            Dock = DockStyle.Fill,
            AccentColor = Theme.Turquoise,
            Padding = new Padding(18, 14, 18, 14),
        };
        var logInnerLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
        };
        // Same row split as the snapshot card: a 40 px title, the text box filling the middle and
        // a 48 px action strip.
        logInnerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        logInnerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        logInnerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

        // UseMnemonic = false keeps the '&' in "Audit & Operations" visible as text.
        var logTitle = new Label { Text = "Persistent Audit & Operations Log", Font = Theme.CardTitleFont, ForeColor = Theme.Navy, AutoSize = true, UseMnemonic = false };
        logInnerLayout.Controls.Add(logTitle, 0, 0);

        // Multiline with only a vertical scrollbar, so long log lines wrap under the default
        // WordWrap instead of scrolling sideways. The box starts empty because nothing here
        // assigns its Text.
        auditLogTextBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Font = Theme.CodeFont,
            BackColor = Theme.Surface,
            BorderStyle = BorderStyle.FixedSingle,
        };
        logInnerLayout.Controls.Add(auditLogTextBox, 0, 1);

        // With RightToLeft flow, the first button added (Open Logs Folder) ends up rightmost and
        // Refresh sits to its left.
        var logActionsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 6, 0, 0),
        };

        var openLogsButton = Theme.CreateButton("📂 Open Logs Folder", Theme.Surface, Theme.Cobalt, true, 34);
        // Opens the directory named by BackupService.LogDirectory through the form's OpenDirectory
        // helper.
        openLogsButton.Click += (_, _) => OpenDirectory(BackupService.LogDirectory);
        var refreshLogsButton = Theme.CreateButton("🔄 Refresh Log", Theme.Surface, Theme.Cobalt, true, 34);
        // Each click replaces the whole text box content with the string
        // BackupService.ReadAuditLogs returns, so nothing is appended and earlier text does not
        // persist.
        refreshLogsButton.Click += (_, _) => auditLogTextBox.Text = BackupService.ReadAuditLogs();

        logActionsPanel.Controls.AddRange(new Control[] { openLogsButton, refreshLogsButton });
        logInnerLayout.Controls.Add(logActionsPanel, 0, 2);

        logCard.Controls.Add(logInnerLayout);
        logLayout.Controls.Add(logCard, 0, 1);
        logTab.Controls.Add(logLayout);

        tabControl.TabPages.Add(backupsTab);
        tabControl.TabPages.Add(logTab);

        // Same strip menu setup as the Diagnostics page: docked to the top and linked to this
        // page's own nested TabControl.
        var menu = new HorizontalTabMenu
        {
            Dock = DockStyle.Top,
            ActiveAccentColor = Theme.Turquoise,
            TabHeight = 36,
            Height = 38,
            BackColor = Color.FromArgb(236, 242, 248)
        };
        menu.LinkTo(tabControl);

        // As in the Diagnostics builder, adding the Fill TabControl before the Top menu makes the
        // menu dock first, so the tabs render beneath it rather than under it.
        var container = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Canvas };
        container.Controls.Add(tabControl);
        container.Controls.Add(menu);

        tab.Controls.Add(container);
        return tab;
    }
}
