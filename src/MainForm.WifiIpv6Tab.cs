/*
 * Builds the "Wi-Fi & IPv6" tab page with two sub-pages, a WLAN snapshot grid and an IPv6 controls
 * card, hosted in a TabControl under a HorizontalTabMenu. It assigns the form fields
 * wifiScanStatusLabel, wifiGrid, disableWlanAutoconnectCheckBox and ipv6StateLabel, so it must run
 * before other code touches them. Actions are routed out to RunWifiScan, ToggleWlanAutoconfig,
 * ToggleAdapterIpv6 and SetPreferIpv4. This method only wires the controls and performs no network
 * work itself.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FennoRio.TcpTweaker
{
    public sealed partial class MainForm
    {
        private TabPage BuildWifiIpv6Tab()
        {
            var page = new TabPage("Wi-Fi & IPv6")
            {
                BackColor = Theme.Canvas,
                Padding = new Padding(12)
            };

            var subTabs = new TabControl { Dock = DockStyle.Fill };

            // ---------------------------------------------------------
            // 1. Wi-Fi Signal & WLAN Autoconfiguration Subtab
            // ---------------------------------------------------------
            var wifiSubTab = new TabPage("Wi-Fi Signal & WLAN Autoconfiguration")
            {
                BackColor = Theme.Canvas,
                Padding = new Padding(12)
            };

            // Row 0 sizes to the instruction banner and row 1 takes all remaining height for the
            // card.
            var wifiLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1
            };
            wifiLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            wifiLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var wifiInstruction = Theme.CreateInstructionBanner(
                "Wi-Fi Signal Inspection & Gaming WLAN Autoconfiguration Instructions",
                "1. Click 'Refresh WLAN Snapshot' to read Windows cached access points, signal levels, channels, and bands.  2. The WLAN autoconfiguration control disables automatic wireless connections. Use it only when you intend to manage connectivity manually.",
                Theme.Turquoise
            );
            // Controls are placed by explicit column and row, so the order of Add calls does not
            // decide their position.
            wifiLayout.Controls.Add(wifiInstruction, 0, 0);

            var wifiSignalCard = new FennoRioCard
            {
                Dock = DockStyle.Fill,
                AccentColor = Theme.Turquoise,
                Padding = new Padding(18, 14, 18, 14)
            };

            var wifiSignalInner = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3
            };
            // The 48-pixel header and 68-pixel action strip are fixed, and the grid in the middle
            // row absorbs any resize.
            wifiSignalInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            wifiSignalInner.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            wifiSignalInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 68f));

            var wifiHeaderFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false
            };
            wifiHeaderFlow.Controls.Add(new Label
            {
                Text = "Wi-Fi Signal Analyzer & WLAN Autoconfiguration",
                Font = Theme.CardTitleFont,
                ForeColor = Theme.Navy,
                AutoSize = true,
                UseMnemonic = false
            });

            // Stored in a field so scan code can replace this starting text with status.
            wifiScanStatusLabel = new Label
            {
                Text = "Reads Windows cached BSSID records; authentication is not inspected.",
                Font = Theme.SmallFont,
                ForeColor = Theme.Muted,
                AutoSize = true
            };
            wifiHeaderFlow.Controls.Add(wifiScanStatusLabel);
            wifiSignalInner.Controls.Add(wifiHeaderFlow, 0, 0);

            // Read-only, with no new-row placeholder, so the grid only shows rows added from code.
            wifiGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                BackgroundColor = Theme.Surface,
                BorderStyle = BorderStyle.None,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            // Styling is applied before the columns exist.
            Theme.ApplyGridStyle(wifiGrid);
            // The first argument is each column's Name, usable as a cell key; the second is the
            // header text.
            wifiGrid.Columns.Add("SSID", "Network (SSID)");
            wifiGrid.Columns.Add("BSSID", "Access point (BSSID)");
            wifiGrid.Columns.Add("Signal", "Signal");
            wifiGrid.Columns.Add("Channel", "Channel");
            wifiGrid.Columns.Add("Radio", "Band / Radio");
            wifiGrid.Columns.Add("Security", "Security");
            wifiSignalInner.Controls.Add(wifiGrid, 0, 1);

            var wifiActionFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(0, 6, 0, 0)
            };

            var btnScanRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
            var btnWifiScan = Theme.CreateButton("Refresh WLAN Snapshot", Theme.Turquoise, Color.White, false, 34);
            // The button only starts the scan; grid contents come from RunWifiScan.
            btnWifiScan.Click += (_, _) => RunWifiScan();

            disableWlanAutoconnectCheckBox = new CheckBox
            {
                Text = "Disable WLAN automatic connection (manual reconnection may be required)",
                Font = Theme.BodyBoldFont,
                ForeColor = Theme.Navy,
                AutoSize = true,
                Margin = new Padding(16, 6, 0, 0)
            };
            // Fires on every Checked change, including changes made from code, so setting Checked
            // programmatically also runs ToggleWlanAutoconfig.
            disableWlanAutoconnectCheckBox.CheckedChanged += (_, _) => ToggleWlanAutoconfig();

            // The button and checkbox share one left-to-right row, and the checkbox's left margin
            // of 16 separates them.
            btnScanRow.Controls.Add(btnWifiScan);
            btnScanRow.Controls.Add(disableWlanAutoconnectCheckBox);
            wifiActionFlow.Controls.Add(btnScanRow);

            wifiActionFlow.Controls.Add(new Label
            {
                Text = "Disabling WLAN autoconfiguration prevents Windows from automatically connecting this adapter. It does not guarantee lower latency.",
                Font = Theme.SmallFont,
                ForeColor = Theme.Muted,
                AutoSize = true,
                Margin = new Padding(0, 2, 0, 0)
            });
            // The action flow fills the fixed 68-pixel bottom row.
            wifiSignalInner.Controls.Add(wifiActionFlow, 0, 2);

            wifiSignalCard.Controls.Add(wifiSignalInner);
            wifiLayout.Controls.Add(wifiSignalCard, 0, 1);
            wifiSubTab.Controls.Add(wifiLayout);

            // ---------------------------------------------------------
            // 2. IPv6 Stack Management Subtab
            // ---------------------------------------------------------
            var ipv6SubTab = new TabPage("IPv6 Stack Management")
            {
                BackColor = Theme.Canvas,
                Padding = new Padding(12)
            };

            var ipv6Layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1
            };
            ipv6Layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            ipv6Layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var ipv6Instruction = Theme.CreateInstructionBanner(
                "IPv6 Stack Management & IPv4 Low-Latency Steering Guidance",
                "1. Disable IPv6 adapter binding if experiencing packet loss from unoptimized ISP IPv6 routes.  2. Or click 'Prefer IPv4 Over IPv6' (prefix policy 0x20) to route gaming and web traffic via fast IPv4 while keeping IPv6 available for modern apps.",
                Theme.Blue
            );
            ipv6Layout.Controls.Add(ipv6Instruction, 0, 0);

            var ipv6CardContainer = new FennoRioCard
            {
                Dock = DockStyle.Fill,
                AccentColor = Theme.Blue,
                Padding = new Padding(20, 16, 20, 16)
            };

            // AutoScroll lets the stacked controls scroll when the card is shorter than its
            // content, since wrapping is off.
            var ipv6FlowPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true
            };

            ipv6FlowPanel.Controls.Add(new Label
            {
                Text = "Dual-Stack IPv6 & Route Steering",
                Font = Theme.CardTitleFont,
                ForeColor = Theme.Navy,
                AutoSize = true,
                UseMnemonic = false,
                Margin = new Padding(0, 0, 0, 6)
            });
            // With AutoSize on, a MaximumSize of width 1100 and height 0 makes the text wrap at
            // 1100 pixels and grow in height without limit.
            ipv6FlowPanel.Controls.Add(new Label
            {
                Text = "Manage IPv6 protocol binding and route preferences for troubleshooting; effects depend on applications and network configuration.",
                Font = Theme.BodyFont,
                ForeColor = Theme.DarkText,
                AutoSize = true,
                MaximumSize = new Size(1100, 0),
                Margin = new Padding(0, 0, 0, 16)
            });

            // The starting text is fixed here and is not read from the adapter.
            ipv6StateLabel = new Label
            {
                Text = "Active Adapter IPv6 Status: Enabled",
                Font = Theme.SectionFont,
                ForeColor = Theme.Cobalt,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 14)
            };
            ipv6FlowPanel.Controls.Add(ipv6StateLabel);

            var btnToggleIpv6 = Theme.CreateButton("Toggle IPv6 Binding (Enable / Disable)", Theme.Blue, Color.White, false, 34);
            // The button has no state of its own; enable versus disable is decided inside
            // ToggleAdapterIpv6.
            btnToggleIpv6.Click += (_, _) => ToggleAdapterIpv6();
            ipv6FlowPanel.Controls.Add(btnToggleIpv6);

            ipv6FlowPanel.Controls.Add(new Label
            {
                Text = "Disabling IPv6 on the active adapter forces pure IPv4 routing, resolving lag and timeouts if your ISP has broken IPv6 peering.",
                Font = Theme.SmallFont,
                ForeColor = Theme.Muted,
                AutoSize = true,
                MaximumSize = new Size(1100, 0),
                Margin = new Padding(0, 4, 0, 18)
            });

            var btnPreferIpv4 = Theme.CreateButton("Prefer IPv4 Over IPv6 (Low-Latency Steering)", Theme.Orange, Color.White, false, 34);
            // Handled by SetPreferIpv4; this builder makes no registry change.
            btnPreferIpv4.Click += (_, _) => SetPreferIpv4();
            ipv6FlowPanel.Controls.Add(btnPreferIpv4);

            ipv6FlowPanel.Controls.Add(new Label
            {
                Text = "Configures Windows prefix policies (DisabledComponents = 0x20) so IPv4 is preferred over IPv6 for outbound requests while keeping IPv6 functional for applications that require it.",
                Font = Theme.SmallFont,
                ForeColor = Theme.Muted,
                AutoSize = true,
                MaximumSize = new Size(1100, 0),
                Margin = new Padding(0, 4, 0, 0)
            });

            ipv6CardContainer.Controls.Add(ipv6FlowPanel);
            ipv6Layout.Controls.Add(ipv6CardContainer, 0, 1);
            ipv6SubTab.Controls.Add(ipv6Layout);

            // Add subtabs
            subTabs.TabPages.Add(wifiSubTab);
            // Both pages are added before LinkTo so the menu is linked to the complete set of
            // pages.
            subTabs.TabPages.Add(ipv6SubTab);

            var horizontalMenu = new HorizontalTabMenu
            {
                Dock = DockStyle.Top,
                ActiveAccentColor = Theme.Turquoise,
                TabHeight = 36,
                Height = 38,
                BackColor = Color.FromArgb(236, 242, 248)
            };
            horizontalMenu.LinkTo(subTabs);

            var contentHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Canvas };
            // Order matters for docking. The control added last is docked first, so the Top menu
            // claims its strip and the Fill TabControl takes the remaining space. Reversing these
            // two adds would let the TabControl fill the whole area under the menu.
            contentHost.Controls.Add(subTabs);
            contentHost.Controls.Add(horizontalMenu);

            // The host panel is the page's only child, giving the page one filled container.
            page.Controls.Add(contentHost);
            return page;
        }
    }
}
