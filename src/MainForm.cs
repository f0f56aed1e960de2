/*
 * Builds and wires the main window of a Windows TCP/IP tuning tool. The constructor checks
 * administrator rights and then runs BuildLayout, which creates the header, ten tab pages, the
 * section menu and the status strip. It then adds a cancel button to that strip and builds the
 * menu strip. Shared state lives in fields: detected adapters, the current TCP and adapter
 * settings, and staged pending changes. These dictionaries use case-insensitive keys, so names
 * differing only in case map to one entry. BuildLayout must run before any code touches
 * statusStrip or hostsEditorBox, because those fields start as null! and are filled during layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FennoRio.TcpTweaker
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Set once in the constructor before BuildLayout runs, so the header shows one fixed mode
        /// for the life of the form.
        /// </summary>
        private readonly bool isAdministrator;
        private List<NetworkAdapterInfo> adapters = new List<NetworkAdapterInfo>();
        private NetworkAdapterInfo? selectedAdapter;
        private Dictionary<string, string> currentTcpSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> currentAdapterSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Changes staged by the user, keyed by setting name; with OrdinalIgnoreCase, staging the
        /// same setting again under a different casing replaces the entry instead of adding a
        /// second one.
        /// </summary>
        private readonly Dictionary<string, PendingChange> pendingChanges = new Dictionary<string, PendingChange>(StringComparer.OrdinalIgnoreCase);
        private bool isUpdatingUi;

        // Header
        private GradientHeaderPanel? headerPanel;
        /// <summary>
        /// Fields initialised to null! are assigned while the layout is built; reading them before
        /// BuildLayout returns would throw a NullReferenceException.
        /// </summary>
        private Label adminBadge = null!;
        /// <summary>
        /// Stays null when the process already has administrator rights, because the button is only
        /// created in the non-admin branch of BuildLayout.
        /// </summary>
        private Button? elevateButton;

        // Tabs
        private HorizontalTabMenu mainSectionMenu = null!;
        private TabControl mainTabs = null!;
        private StatusStrip statusStrip = null!;
        private ToolStripStatusLabel statusLabel = null!;
        private ToolStripStatusLabel pendingCountLabel = null!;

        // TCP Optimizer & Pending Changes
        private ComboBox adapterCombo = null!;
        private CheckBox dontModifyAdaptersCheck = null!;
        private CheckBox modifyAllAdaptersCheck = null!;
        private Label adapterIpLabel = null!;
        private TrackBar speedSlider = null!;
        private Label speedValueLabel = null!;
        private Label speedHintLabel = null!;
        private TrackBar rwinSlider = null!;
        private Label rwinValueLabel = null!;
        private Label rwinDetailLabel = null!;
        private TextBox rwinBytesBox = null!;
        /// <summary>
        /// Maps a setting name to its combo box on the TCP Optimizer tab; lookups ignore case like
        /// the settings dictionaries.
        /// </summary>
        private readonly Dictionary<string, ComboBox> tcpControlCombos = new Dictionary<string, ComboBox>(StringComparer.OrdinalIgnoreCase);
        private TextBox mtuBox = null!;
        private Button testMtuButton = null!;
        private RadioButton radioWindowsDefault = null!;
        private RadioButton radioCurrent = null!;
        private RadioButton radioOptimal = null!;
        private RadioButton radioCustom = null!;
        private ListBox pendingListBox = null!;
        private Button applyPendingButton = null!;
        private Button clearPendingButton = null!;

        // Advanced Settings
        private readonly Dictionary<string, ComboBox> advancedControlCombos = new Dictionary<string, ComboBox>(StringComparer.OrdinalIgnoreCase);
        private TrackBar advRwinSlider = null!;
        private Label advRwinValueLabel = null!;
        private Label advRwinDetailLabel = null!;
        private TextBox advRwinBytesBox = null!;
        private RadioButton advRadioWindowsDefault = null!;
        private RadioButton advRadioCurrent = null!;
        private RadioButton advRadioOptimal = null!;
        private RadioButton advRadioCustom = null!;
        private Label advHelpLabel = null!;
        private Label advPendingSummaryLabel = null!;

        // BDP Calculator
        private TextBox bdpSpeedBox = null!;
        private ComboBox bdpSpeedUnitCombo = null!;
        private TextBox bdpLatencyBox = null!;
        private Label bdpResultMbLabel = null!;
        private Label bdpResultRwinLabel = null!;
        private Label bdpAutoTuningLabel = null!;
        private Label bdpFormulaLabel = null!;
        private Label bdpThroughputLabel = null!;
        private Label bdpLatencyStatusLabel = null!;
        private Label bdpPendingSummaryLabel = null!;
        private Button bdpTestPingButton = null!;
        private Button bdpCalculateButton = null!;

        // Gaming & Latency
        private readonly Dictionary<string, ComboBox> gamingControlCombos = new Dictionary<string, ComboBox>(StringComparer.OrdinalIgnoreCase);
        private Label gamingSettingHelpLabel = null!;

        // Diagnostics
        private DataGridView adapterInfoGrid = null!;
        private DataGridView pingGrid = null!;
        private Button startPingButton = null!;
        private ProgressBar mtuProgressBar = null!;
        private Label mtuResultLabel = null!;

        // Backups
        private ListBox backupsListBox = null!;
        private TextBox auditLogTextBox = null!;

        // DNS & Hosts
        private ComboBox dnsPresetCombo = null!;
        private TextBox primaryDnsBox = null!;
        private TextBox secondaryDnsBox = null!;
        private TextBox hostsEditorBox = null!;
        private Label hostsStatusLabel = null!;

        // QoS
        private ListBox qosActiveListBox = null!;

        // Driver Properties
        private readonly Dictionary<string, ComboBox> driverControlCombos = new Dictionary<string, ComboBox>(StringComparer.OrdinalIgnoreCase);
        private Label driverAdapterLabel = null!;

        // Wi-Fi & IPv6
        private DataGridView wifiGrid = null!;
        private Label wifiScanStatusLabel = null!;
        private CheckBox disableWlanAutoconnectCheckBox = null!;
        private Label ipv6StateLabel = null!;

        private readonly SplashScreenForm? splashScreen;
        private CancellationTokenSource? inspectionCancellation;
        /// <summary>
        /// Readonly but not created in BuildLayout; the constructor assigns it after the layout
        /// exists, so statusStrip is already there to host it.
        /// </summary>
        private readonly ToolStripButton cancelInspectionButton;

        private readonly HostsEditState hostsEdits = new HostsEditState();

        /// <summary>
        /// Case-insensitive like the other settings maps, so property names that differ only in
        /// case share one state entry.
        /// </summary>
        private Dictionary<string, DriverPropertyState> driverStates = new Dictionary<string, DriverPropertyState>(StringComparer.OrdinalIgnoreCase);
        private string? inspectedDriverPath;
        /// <summary>
        /// Nullable, so null is a third value kept apart from true and false.
        /// </summary>
        private bool? wifiAutoconfig;

        public MainForm(SplashScreenForm? splash = null)
        {
            // BuildLayout reads isAdministrator for the badge and the elevate button.
            isAdministrator = NetworkService.IsAdministrator();
            // Progress reports go through the null-conditional operator, so the form also works
            // when no splash screen is passed.
            splashScreen = splash;
            Text = "FennoRio.com TCP Tweaker";
            Size = new Size(1320, 860);
            StartPosition = FormStartPosition.CenterScreen;
            splashScreen?.UpdateProgress(20, "Building workspace...");
            // Layout comes first because the next lines add to statusStrip and the constructor
            // later subscribes to hostsEditorBox, both of which must already exist.
            BuildLayout();
            // InspectAsync disables every top-level control but the status strip, so the cancel
            // button lives there and is shown only while an inspection runs.
            cancelInspectionButton = new ToolStripButton("✖ Cancel") { Visible = false };
            statusStrip.Items.Add(cancelInspectionButton);
            splashScreen?.UpdateProgress(70, "Building menus...");
            // The menu is added after the layout controls, which puts it last in the Controls
            // collection; WinForms docks from the back of that order, so the menu takes the top
            // edge above the header.
            BuildMenu();
            Load += HandleFormLoad;
            FormClosing += HandleFormClosing;
            cancelInspectionButton.Click += HandleCancelInspectionClick;
            // This subscription can only run after BuildLayout has created hostsEditorBox;
            // otherwise it would throw.
            hostsEditorBox.TextChanged += HandleHostsEditorTextChanged;
            splashScreen?.UpdateProgress(90, "Inspecting network configuration...");
        }

        /// <summary>
        /// Creates the File, Tools and Help menus, whose items forward to existing actions such as
        /// snapshot export and import, restore points, DNS flush, stack reset and opening folders
        /// or pages.
        /// </summary>
        private void BuildMenu()
        {
            MenuStrip menu = new MenuStrip();
            menu.BackColor = Theme.Surface;
            menu.ForeColor = Theme.Navy;
            menu.Font = Theme.BodyFont;
            menu.Padding = new Padding(8, 2, 0, 2);
            menu.Renderer = new FennoRioMenuRenderer();

            ToolStripMenuItem file = new ToolStripMenuItem("📁 File");
            file.DropDownItems.Add("📤 Export Configuration Snapshot...", null, (_, _) => ExportBackup());
            file.DropDownItems.Add("📥 Import Configuration Snapshot...", null, (_, _) => ImportBackup());
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add("↺ Stage Windows-oriented Baseline", null, (_, _) => ApplyPreset("defaults"));
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add("❌ Exit", null, (_, _) => Close());

            ToolStripMenuItem tools = new ToolStripMenuItem("🛠 Tools");
            // The handler is an async lambda, so the menu click returns at once while the restore
            // point is created.
            tools.DropDownItems.Add("🛡 Create Windows System Restore Point", null, async (_, _) => await CreateRestorePointAsync());
            tools.DropDownItems.Add("🧹 Flush Windows DNS Cache", null, (_, _) => FlushDns());
            tools.DropDownItems.Add("⚡ Reset Winsock & TCP/IP Stack", null, (_, _) => ResetNetworkStack());
            tools.DropDownItems.Add(new ToolStripSeparator());
            tools.DropDownItems.Add("📂 Open Backups Directory", null, (_, _) => OpenDirectory(BackupService.BackupDirectory));
            tools.DropDownItems.Add("📜 Open Audit Logs Directory", null, (_, _) => OpenDirectory(BackupService.LogDirectory));

            ToolStripMenuItem help = new ToolStripMenuItem("❓ Help");
            help.DropDownItems.Add("🌐 Official Website (FennoRio.com)", null, (_, _) => OpenUrl("https://fennorio.com/"));
            help.DropDownItems.Add("🚀 Online Internet Speed Test", null, (_, _) => OpenUrl("https://fennorio.com/internet-speed-test/"));
            help.DropDownItems.Add(new ToolStripSeparator());
            help.DropDownItems.Add("ℹ About FennoRio.com TCP Tweaker", null, (_, _) => ShowAbout());

            menu.Items.AddRange(new ToolStripItem[] { file, tools, help });
            // Registering the strip as MainMenuStrip makes it the form's main menu for Alt-key
            // navigation, in addition to adding it as a control.
            MainMenuStrip = menu;
            Controls.Add(menu);
        }

        /// <summary>
        /// Creates every visual part except the menu and the cancel button, and stores the control
        /// references in fields for later use. The header, workspace and status strip are added to
        /// Controls in that order, and the workspace is then brought to the front so its Fill dock
        /// gets the space left by the others.
        /// </summary>
        private void BuildLayout()
        {
            headerPanel = new GradientHeaderPanel
            {
                Dock = DockStyle.Top,
                Height = 156,
                Padding = new Padding(20, 12, 20, 12)
            };

            TableLayoutPanel headerLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                BackColor = Color.Transparent
            };
            // The three columns split the header 42/18/40 percent: branding on the left, the admin
            // badge in the middle and the action buttons on the right.
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F));
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18F));
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));

            FlowLayoutPanel brandPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = Color.Transparent
            };
            Label titleLabel = new Label
            {
                AutoSize = true,
                Text = "⚡ FennoRio.com TCP Tweaker",
                ForeColor = Color.White,
                Font = Theme.HeaderTitleFont,
                BackColor = Color.Transparent
            };
            Label subtitleLabel = new Label
            {
                AutoSize = true,
                Text = "Precision Windows TCP/IP, Congestion Control & Network Stack Tuning",
                ForeColor = Theme.SubtitleText,
                Font = Theme.HeaderSubtitleFont,
                BackColor = Color.Transparent,
                UseMnemonic = false,
                Margin = new Padding(2, 2, 0, 0)
            };
            brandPanel.Controls.AddRange(new Control[] { titleLabel, subtitleLabel });
            brandPanel.SizeChanged += (_, _) =>
            {
                // Caps both labels at the panel width minus 8, with a floor of 200, so they wrap
                // instead of overflowing; a 150-pixel panel still gives them 200. Height 0 leaves
                // the height unlimited.
                titleLabel.MaximumSize = new Size(Math.Max(200, brandPanel.Width - 8), 0);
                subtitleLabel.MaximumSize = titleLabel.MaximumSize;
            };

            adminBadge = new Label
            {
                AutoSize = true,
                Anchor = AnchorStyles.None,
                Padding = new Padding(12, 6, 12, 6),
                Font = Theme.BodyBoldFont,
                ForeColor = Theme.Navy,
                BackColor = isAdministrator ? Theme.Turquoise : Theme.Orange,
                Text = isAdministrator ? "🔒 ADMINISTRATOR" : "READ-ONLY MODE"
            };

            FlowLayoutPanel headerButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 4, 0, 0)
            };
            Button refreshButton = Theme.CreateButton("🔄 Refresh", Theme.Blue, Color.White, false, 32);
            refreshButton.Click += (_, _) => RefreshAllData();
            Button createBackupButton = Theme.CreateButton("💾 Create Backup", Theme.Turquoise, Color.White, false, 32);
            createBackupButton.Click += (_, _) => CreateManualSnapshot();
            Button restoreButton = Theme.CreateButton("↩ Restore Backup", Theme.Cobalt, Color.White, false, 32);
            // Index 9 is the tenth page added below, the Backups tab; if the order of TabPages.Add
            // calls changes, this index must change with it.
            restoreButton.Click += (_, _) => mainTabs.SelectedIndex = 9;
            Button speedTestButton = Theme.CreateButton("🚀 Speed Test", Theme.Orange, Color.White, false, 32);
            speedTestButton.Click += (_, _) => OpenUrl("https://fennorio.com/internet-speed-test/");
            // Because the flow runs right to left, the first control ends up rightmost, so Speed
            // Test sits at the far right and Refresh at the far left.
            headerButtons.Controls.AddRange(new Control[] { speedTestButton, restoreButton, createBackupButton, refreshButton });
            if (!isAdministrator)
            {
                elevateButton = Theme.CreateButton("🔒 Run as Admin", Theme.Orange, Color.White, false, 32);
                elevateButton.Click += (_, _) => RestartAsAdmin();
                headerButtons.Controls.Add(elevateButton);
                // Moving the elevate button to child index 0 makes it the first item in the
                // right-to-left flow, so it appears rightmost instead of after Refresh.
                headerButtons.Controls.SetChildIndex(elevateButton, 0);
            }

            headerLayout.Controls.Add(brandPanel, 0, 0);
            headerLayout.Controls.Add(adminBadge, 1, 0);
            headerLayout.Controls.Add(headerButtons, 2, 0);
            headerPanel.Controls.Add(headerLayout);
            Controls.Add(headerPanel);

            // The page order set here is what the index used by the Restore button depends on.
            mainTabs = new TabControl { Dock = DockStyle.Fill };
            mainTabs.TabPages.Add(BuildTcpOptimizerTab());
            mainTabs.TabPages.Add(BuildAdvancedSettingsTab());
            mainTabs.TabPages.Add(BuildBdpTab());
            mainTabs.TabPages.Add(BuildGamingLatencyTab());
            mainTabs.TabPages.Add(BuildPresetsTab());
            mainTabs.TabPages.Add(BuildDnsHostsTab());
            mainTabs.TabPages.Add(BuildGamingQosDriverTab());
            mainTabs.TabPages.Add(BuildWifiIpv6Tab());
            mainTabs.TabPages.Add(BuildDiagnosticsTab());
            mainTabs.TabPages.Add(BuildBackupsTab());

            // The section menu docks to the top of the workspace and sits above the tab control.
            mainSectionMenu = new HorizontalTabMenu
            {
                Dock = DockStyle.Top,
                ActiveAccentColor = Theme.Orange,
                TabHeight = 40,
                Height = 62,
                BackColor = Color.FromArgb(236, 242, 248)
            };
            mainSectionMenu.LinkTo(mainTabs);

            Panel workspace = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Canvas };
            workspace.Controls.Add(mainTabs);
            // Added after mainTabs, so it docks first and takes the top strip; mainTabs then fills
            // the rest of the workspace.
            workspace.Controls.Add(mainSectionMenu);
            Controls.Add(workspace);

            statusStrip = new StatusStrip { BackColor = Theme.Surface, ForeColor = Theme.Muted, Font = Theme.SmallFont };
            // Spring makes the status text take all spare width, which pushes the pending-change
            // counter to the right end of the strip.
            statusLabel = new ToolStripStatusLabel("Ready. All systems operational.") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            pendingCountLabel = new ToolStripStatusLabel("Pending changes: 0") { ForeColor = Theme.Navy, Font = Theme.BodyBoldFont };
            statusStrip.Items.AddRange(new ToolStripItem[] { statusLabel, pendingCountLabel });
            Controls.Add(statusStrip);
            // Moves the Fill-docked workspace to the front of the z-order, so it is docked last
            // and only fills what the header, menu and status strip leave free.
            workspace.BringToFront();

            // Scrollable tabs, with stacked panels stretched to fill the page height.
            foreach (TabPage page in mainTabs.TabPages)
            {
                page.AutoScroll = true;
                // The first tab needs 880 pixels, the page titled BDP Calculator 580 and every
                // other tab 740. The BDP case is matched on the page text, so renaming that tab
                // changes its minimum.
                int minHeight = page == mainTabs.TabPages[0] ? 880 : (page.Text == "BDP Calculator" ? 580 : 740);
                foreach (Control child in page.Controls)
                {
                    // Every child is top-docked and sized to at least minHeight; AutoScroll on the
                    // page shows a scrollbar when the page is shorter than that.
                    child.Dock = DockStyle.Top;
                    child.Height = Math.Max(minHeight, page.ClientSize.Height - page.Padding.Vertical);
                    // Recomputes the height on each page resize. For example, a client height of
                    // 700 with 10 pixels of vertical padding gives max(740, 690) = 740, so the
                    // page scrolls. Each child gets its own handler, which captures that child and
                    // the minHeight of its page.
                    page.SizeChanged += (_, _) => child.Height = Math.Max(minHeight, page.ClientSize.Height - page.Padding.Vertical);
                }
            }
        }
    }
}
