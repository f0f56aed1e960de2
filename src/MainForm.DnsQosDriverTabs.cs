/*
 * Builds two top-level pages for the main form, each holding an inner TabControl with two sub-tabs
 * that a HorizontalTabMenu strip is linked to. The DNS page fills a resolver combo from
 * Catalog.DnsResolvers and, through OnDnsPresetChanged, the primary and secondary address boxes,
 * then wires Apply and Flush buttons; its second sub-tab is a hosts-file text box with Save and
 * Reload. The QoS page adds one row per Catalog.QosProfiles entry whose button hands that profile
 * to ApplyGameQos, plus a list box for active policies. The driver sub-tab adds one combo per
 * Catalog.DriverTweaks entry and registers it in driverControlCombos by keyword. Both builders
 * assign form fields that the click handlers and other members then read.
 */
using System.Diagnostics;

namespace FennoRio.TcpTweaker;

public sealed partial class MainForm
{
    /// <summary>
    /// Returns the "DNS &amp; Hosts" page: a resolver sub-tab and a hosts editor sub-tab. It
    /// assigns dnsPresetCombo, primaryDnsBox, secondaryDnsBox, hostsStatusLabel and hostsEditorBox,
    /// so those fields hold these controls only after this method has run.
    /// </summary>
    private TabPage BuildDnsHostsTab()
    {
        var page = new TabPage("DNS & Hosts") { BackColor = Theme.Canvas, Padding = new Padding(12) };
        
        var outer = new TabControl { Dock = DockStyle.Fill };
        var dnsTab = new TabPage("DNS Resolvers") { BackColor = Theme.Canvas, Padding = new Padding(12) };
        
        // The first row auto-sizes to the instruction banner and the 100 percent row gives all
        // remaining height to the card, so the card grows with the window while the banner keeps
        // its natural height.
        var dnsRoot = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
        dnsRoot.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        dnsRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var dnsInfo = Theme.CreateInstructionBanner(
            "DNS Resolver Addresses (IPv4)",
            "1. Choose a high-performance privacy resolver (Cloudflare, Google, Quad9, AdGuard, OpenDNS).  " +
            "2. Click 'Apply DNS' to bind these servers directly to your active adapter.  " +
            "3. Use 'Flush Cache' to immediately purge stale resolver entries from Windows.",
            Theme.Turquoise);
        dnsRoot.Controls.Add(dnsInfo, 0, 0);

        var dnsCard = new FennoRioCard { Dock = DockStyle.Fill, AccentColor = Theme.Turquoise, Padding = new Padding(20, 16, 20, 16) };
        // Top-down flow with WrapContents off keeps every control in a single column, and
        // AutoScroll adds a vertical scrollbar when the window is too short, instead of wrapping
        // controls into a second column.
        var dnsStack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };

        // UseMnemonic is off so the "&" in the title is drawn literally rather than being
        // swallowed as an access-key underline marker.
        dnsStack.Controls.Add(new Label { Text = "Encrypted & Fast Public DNS Resolvers", Font = Theme.CardTitleFont, ForeColor = Theme.Navy, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 0, 0, 8) });
        // A MaximumSize width of 1300 with height 0 makes the auto-sized label wrap at 1300 pixels
        // and grow as tall as the wrapped text needs.
        dnsStack.Controls.Add(new Label { Text = "Switch your active network adapter to low-latency, privacy-respecting DNS resolvers with zero tracking and built-in malware blocking.", Font = Theme.BodyFont, ForeColor = Theme.DarkText, AutoSize = true, MaximumSize = new Size(1300, 0), Margin = new Padding(0, 0, 0, 16) });

        dnsStack.Controls.Add(new Label { Text = "Select DNS Provider:", Font = Theme.SectionFont, ForeColor = Theme.Navy, AutoSize = true, Margin = new Padding(0, 0, 0, 4) });
        dnsPresetCombo = new ComboBox { Width = 760, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.BodyFont, Margin = new Padding(0, 4, 0, 14) };
        // The combo holds only names, so a selected index lines up with the same position in
        // Catalog.DnsResolvers as long as both keep the same order.
        foreach (var opt in Catalog.DnsResolvers) dnsPresetCombo.Items.Add(opt.Name);
        // With an empty catalog no item is selected and SelectedIndex stays -1.
        if (dnsPresetCombo.Items.Count > 0) dnsPresetCombo.SelectedIndex = 0;
        // The handler is attached after the initial selection, so setting index 0 above does not
        // call OnDnsPresetChanged while the address text boxes are still unassigned.
        dnsPresetCombo.SelectedIndexChanged += (_, _) => OnDnsPresetChanged();
        dnsStack.Controls.Add(dnsPresetCombo);

        dnsStack.Controls.Add(new Label { Text = "Primary IPv4 DNS Server:", Font = Theme.BodyBoldFont, ForeColor = Theme.DarkText, AutoSize = true });
        primaryDnsBox = new TextBox { Width = 760, Font = Theme.BodyFont, Margin = new Padding(0, 4, 0, 12) };
        dnsStack.Controls.Add(primaryDnsBox);

        dnsStack.Controls.Add(new Label { Text = "Secondary IPv4 DNS Server:", Font = Theme.BodyBoldFont, ForeColor = Theme.DarkText, AutoSize = true });
        secondaryDnsBox = new TextBox { Width = 760, Font = Theme.BodyFont, Margin = new Padding(0, 4, 0, 18) };
        dnsStack.Controls.Add(secondaryDnsBox);
        // Now that both boxes exist they take the addresses of the resolver selected above, so
        // Apply with the default selection sets that resolver instead of automatic DNS.
        OnDnsPresetChanged();

        // AutoSize lets this row take the width of its two buttons inside the top-down stack
        // rather than a default fixed size.
        var dnsActions = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        var applyDnsBtn = Theme.CreateButton("✔ Apply DNS to Active Adapter", Theme.Turquoise, Color.White, false, 34);
        applyDnsBtn.Click += (_, _) => ApplySelectedDns();
        var flushDnsBtn = Theme.CreateButton("Flush Cache", Theme.Surface, Theme.Cobalt, true, 34);
        flushDnsBtn.Click += (_, _) => FlushDns();
        dnsActions.Controls.AddRange(new Control[] { applyDnsBtn, flushDnsBtn });
        dnsStack.Controls.Add(dnsActions);

        dnsCard.Controls.Add(dnsStack);
        dnsRoot.Controls.Add(dnsCard, 0, 1);
        dnsTab.Controls.Add(dnsRoot);

        // Hosts Editor sub-tab
        var hostsTab = new TabPage("Hosts File Editor") { BackColor = Theme.Canvas, Padding = new Padding(12) };

        var hostsRoot = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
        hostsRoot.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        hostsRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var hostsInfo = Theme.CreateInstructionBanner(
            "Windows Local Hosts Mapping & DNS Override",
            "1. Add local IP-to-hostname mappings directly (e.g. '127.0.0.1 telemetry.example.com').  " +
            "2. Click 'Save Hosts File' to persist changes (an automatic backup is generated before write).  " +
            "3. Click 'Reload' to discard unsaved edits and reload from disk.",
            Theme.Blue);
        hostsRoot.Controls.Add(hostsInfo, 0, 0);

        var hostsCard = new FennoRioCard { Dock = DockStyle.Fill, AccentColor = Theme.Blue, Padding = new Padding(18, 14, 18, 14) };
        // Three rows: a fixed 48-pixel header, the editor taking all remaining height, and a fixed
        // 48-pixel footer for the buttons.
        var hostsStack = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3 };
        hostsStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        hostsStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        hostsStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

        var hostsHeader = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        hostsHeader.Controls.Add(new Label { Text = "Windows Hosts File Editor", Font = Theme.CardTitleFont, ForeColor = Theme.Navy, AutoSize = true });
        // The label starts by showing the hosts file path; as a field it can be rewritten later
        // with status text.
        hostsStatusLabel = new Label { Text = "Location: " + NetworkService.HostsFilePath, Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true };
        hostsHeader.Controls.Add(hostsStatusLabel);
        hostsStack.Controls.Add(hostsHeader, 0, 0);

        // WordWrap off with both scrollbars keeps each hosts entry on its own visual line. Nothing
        // in this method loads the file, so the box stays empty until other code fills it.
        hostsEditorBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = Theme.CodeFont, BackColor = Theme.Surface, BorderStyle = BorderStyle.FixedSingle };
        hostsStack.Controls.Add(hostsEditorBox, 0, 1);

        // Right-to-left flow places the first added control at the far right, so Save sits in the
        // corner and Reload appears to its left.
        var hostsFooter = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 6, 0, 0) };
        var saveHostsBtn = Theme.CreateButton("💾 Save Hosts File", Theme.Blue, Color.White, false, 34);
        saveHostsBtn.Click += (_, _) => SaveHostsContent();
        var reloadHostsBtn = Theme.CreateButton("↺ Reload", Theme.Surface, Theme.Cobalt, true, 34);
        reloadHostsBtn.Click += (_, _) => ReloadHostsContent();
        hostsFooter.Controls.AddRange(new Control[] { saveHostsBtn, reloadHostsBtn });
        hostsStack.Controls.Add(hostsFooter, 0, 2);

        hostsCard.Controls.Add(hostsStack);
        hostsRoot.Controls.Add(hostsCard, 0, 1);
        hostsTab.Controls.Add(hostsRoot);

        // Sub-tabs are added in display order, so the resolver tab is the one selected by default.
        outer.TabPages.Add(dnsTab);
        outer.TabPages.Add(hostsTab);

        var horizontalMenu = new HorizontalTabMenu
        {
            Dock = DockStyle.Top,
            ActiveAccentColor = Theme.Turquoise,
            TabHeight = 36,
            Height = 38,
            BackColor = Color.FromArgb(236, 242, 248)
        };
        horizontalMenu.LinkTo(outer);

        var mainLayout = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Canvas };
        // WinForms docks controls in reverse order of the Controls collection, so the menu, added
        // last, claims the top strip first and the Fill-docked TabControl takes what is left.
        // Swapping these two Add calls would let the TabControl cover the menu.
        mainLayout.Controls.Add(outer);
        mainLayout.Controls.Add(horizontalMenu);

        page.Controls.Add(mainLayout);

        return page;
    }

    /// <summary>
    /// Returns the "QoS &amp; Driver" page: per-game QoS rows with an active policy list, and a NIC
    /// driver sub-tab. It assigns qosActiveListBox and driverAdapterLabel and adds one entry per
    /// driver tweak to driverControlCombos.
    /// </summary>
    private TabPage BuildGamingQosDriverTab()
    {
        var page = new TabPage("QoS & Driver") { BackColor = Theme.Canvas, Padding = new Padding(12) };
        
        var outer = new TabControl { Dock = DockStyle.Fill };
        var qosTab = new TabPage("Per-Game QoS Policies") { BackColor = Theme.Canvas, Padding = new Padding(12) };
        
        var qosRoot = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
        qosRoot.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        qosRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var qosInfo = Theme.CreateInstructionBanner(
            "Per-Game DSCP Traffic Prioritization Guidance",
            "1. Select your game title to inject a high-priority QoS policy.  " +
            "2. Policies request DSCP 46; handling depends on Windows, applications, routers, and network policy.  " +
            "3. Refresh or remove active QoS policies below.",
            Theme.Orange);
        qosRoot.Controls.Add(qosInfo, 0, 0);

        var qosCard = new FennoRioCard { Dock = DockStyle.Fill, AccentColor = Theme.Orange, Padding = new Padding(18, 14, 18, 14) };
        // The same header, fill and footer row split as the hosts card: 48 pixels, remaining
        // height, 48 pixels.
        var qosStack = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3 };
        qosStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        qosStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        qosStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

        var qosHeader = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        qosHeader.Controls.Add(new Label { Text = "Per-Game Network QoS (DSCP Tagging)", Font = Theme.CardTitleFont, ForeColor = Theme.Navy, AutoSize = true });
        qosHeader.Controls.Add(new Label { Text = "Tags game packets with DSCP 46 (Expedited Forwarding) for router and switch priority.", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true });
        qosStack.Controls.Add(qosHeader, 0, 0);

        // Game rows and the policy list share one scrolling column, so a long profile catalog
        // pushes the list further down rather than squeezing it.
        var qosContent = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        qosContent.Controls.Add(new Label { Text = "Available Competitive Game Profiles:", Font = Theme.SectionFont, ForeColor = Theme.Navy, AutoSize = true, Margin = new Padding(0, 0, 0, 6) });

        // Since C# 5 each foreach iteration has its own loop variable, so every button's lambda
        // captures its own profile; clicking the third row's button passes the third profile.
        foreach (var game in Catalog.QosProfiles)
        {
            // Rows use absolute positions inside a fixed 960-pixel panel: name at y 4, details at
            // y 26, and the button at x 780 so it lands near the right edge.
            var gameRow = new Panel { Width = 960, Height = 52, Margin = new Padding(0, 2, 0, 4) };
            var nameLabel = new Label { Text = game.GameName, Font = Theme.BodyBoldFont, ForeColor = Theme.DarkText, Location = new Point(0, 4), AutoSize = true };
            var detailLabel = new Label { Text = $"Process: {game.ExecutablePattern} | DSCP Value: {game.DscpValue} (Expedited Forwarding)", Font = Theme.SmallFont, ForeColor = Theme.Muted, Location = new Point(0, 26), AutoSize = true };
            var applyBtn = Theme.CreateButton("＋ Prioritize Game", Theme.Orange, Color.White, false, 32);
            applyBtn.Location = new Point(780, 8);
            applyBtn.Click += (_, _) => ApplyGameQos(game);

            gameRow.Controls.AddRange(new Control[] { nameLabel, detailLabel, applyBtn });
            qosContent.Controls.Add(gameRow);
        }

        qosContent.Controls.Add(new Label { Text = "Active Windows QoS Policies:", Font = Theme.SectionFont, ForeColor = Theme.Navy, AutoSize = true, Margin = new Padding(0, 10, 0, 4) });
        // Nothing in this method adds items, so the list starts empty; the Refresh and Remove
        // buttons below are the controls that act on it.
        qosActiveListBox = new ListBox { Width = 960, Height = 100, Font = Theme.SmallFont, BorderStyle = BorderStyle.FixedSingle };
        qosContent.Controls.Add(qosActiveListBox);

        qosStack.Controls.Add(qosContent, 0, 1);

        var qosFooter = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(0, 6, 0, 0) };
        var refreshBtn = Theme.CreateButton("🔄 Refresh Active", Theme.Surface, Theme.Cobalt, true, 34);
        refreshBtn.Click += (_, _) => RefreshActiveQosPolicies();
        var removeBtn = Theme.CreateButton("− Remove Selected", Theme.Surface, Theme.DangerRed, true, 34);
        removeBtn.Click += (_, _) => RemoveSelectedQos();
        qosFooter.Controls.AddRange(new Control[] { refreshBtn, removeBtn });
        qosStack.Controls.Add(qosFooter, 0, 2);

        qosCard.Controls.Add(qosStack);
        qosRoot.Controls.Add(qosCard, 0, 1);
        qosTab.Controls.Add(qosRoot);

        // Driver Tweaks sub-tab
        var driverTab = new TabPage("NIC Advanced Driver Settings") { BackColor = Theme.Canvas, Padding = new Padding(12) };

        var driverRoot = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
        driverRoot.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        driverRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var driverInfo = Theme.CreateInstructionBanner(
            "Network Interface Card (NIC) Driver Hardware Tuning Instructions",
            "1. Review driver-advertised properties for the selected adapter.  " +
            "2. Change only the values you intend to test; performance and energy effects vary.  " +
            "3. Click 'Apply Driver Tweaks' to persist settings.",
            Theme.Cobalt);
        driverRoot.Controls.Add(driverInfo, 0, 0);

        var driverCard = new FennoRioCard { Dock = DockStyle.Fill, AccentColor = Theme.Cobalt, Padding = new Padding(18, 14, 18, 14) };
        var driverStack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };

        // UseMnemonic is off so the "&" in the heading shows as a literal character.
        driverStack.Controls.Add(new Label { Text = "NIC Driver & Hardware Optimization", Font = Theme.CardTitleFont, ForeColor = Theme.Navy, AutoSize = true, UseMnemonic = false });
        // "Detecting..." is only placeholder text. Other code must update it through
        // driverAdapterLabel once the adapter is known.
        driverAdapterLabel = new Label { Text = "Selected Adapter Driver: Detecting...", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true, Margin = new Padding(0, 2, 0, 10) };
        driverStack.Controls.Add(driverAdapterLabel);

        // The power-throttling control is its own shaded panel with a separate button, outside the
        // catalog-driven combos below.
        var powerControl = new Panel { Width = 960, Height = 64, BackColor = Theme.NoticeBackground, Padding = new Padding(12, 8, 12, 8), Margin = new Padding(0, 0, 0, 10) };
        var powerTitle = new Label { Text = "Disable Power Throttling & Green Ethernet", Font = Theme.BodyBoldFont, ForeColor = Theme.Navy, Location = new Point(12, 8), AutoSize = true, UseMnemonic = false };
        var powerDesc = new Label { Text = "Disables supported Ethernet energy-saving properties; latency and power effects depend on hardware.", Font = Theme.SmallFont, ForeColor = Theme.Muted, Location = new Point(12, 30), AutoSize = true };
        var powerBtn = Theme.CreateButton("Disable Throttling", Theme.Turquoise, Color.White, false, 32);
        powerBtn.Location = new Point(780, 14);
        powerBtn.Click += (_, _) => DisableDriverPowerThrottling();
        powerControl.Controls.AddRange(new Control[] { powerTitle, powerDesc, powerBtn });
        driverStack.Controls.Add(powerControl);

        // Builds one row per catalog tweak, each with a name label, an option combo and a
        // description.
        foreach (var tweak in Catalog.DriverTweaks)
        {
            var row = new Panel { Width = 960, Height = 58, Margin = new Padding(0, 2, 0, 4) };
            // Tweak names are shown with UseMnemonic off, so any "&" in a catalog name is
            // displayed as written.
            var label = new Label { Text = tweak.DisplayName, Font = Theme.BodyBoldFont, ForeColor = Theme.Navy, Location = new Point(0, 2), AutoSize = true, UseMnemonic = false };
            var combo = new ComboBox { Width = 280, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.BodyFont, Location = new Point(0, 24) };
            foreach (var opt in tweak.Options) combo.Items.Add(opt);
            // Each combo starts on its first option; a tweak with no options leaves its combo with
            // no selection (index -1).
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
            // Assigning by key means a tweak whose Keyword repeats an earlier one leaves only the
            // later combo under that key, though both rows are still displayed.
            driverControlCombos[tweak.Keyword] = combo;

            // The description sits to the right of the 280-pixel combo, starting at x 295, with a
            // fixed 650 by 44 size so longer text wraps inside that box.
            var desc = new Label { Text = tweak.Description, Font = Theme.SmallFont, ForeColor = Theme.Muted, Location = new Point(295, 8), Size = new Size(650, 44) };
            row.Controls.AddRange(new Control[] { label, combo, desc });
            driverStack.Controls.Add(row);
        }

        // The footer is placed inside the scrolling stack rather than a fixed bottom row, so the
        // Apply button scrolls with the rows beneath the last tweak.
        var driverFooter = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 10, 0, 0) };
        var applyTweaksBtn = Theme.CreateButton("✔ Apply Driver Tweaks", Theme.Cobalt, Color.White, false, 34);
        applyTweaksBtn.Click += (_, _) => ApplyDriverProperties();
        driverFooter.Controls.Add(applyTweaksBtn);
        driverStack.Controls.Add(driverFooter);

        driverCard.Controls.Add(driverStack);
        driverRoot.Controls.Add(driverCard, 0, 1);
        driverTab.Controls.Add(driverRoot);

        // The QoS sub-tab is added first and so is the one shown by default.
        outer.TabPages.Add(qosTab);
        outer.TabPages.Add(driverTab);

        var horizontalMenu = new HorizontalTabMenu
        {
            Dock = DockStyle.Top,
            ActiveAccentColor = Theme.Turquoise,
            TabHeight = 36,
            Height = 38,
            BackColor = Color.FromArgb(236, 242, 248)
        };
        horizontalMenu.LinkTo(outer);

        var mainLayout = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Canvas };
        // As on the DNS page, the Fill-docked TabControl is added before the top-docked menu so
        // that the menu is docked first and stays visible above it.
        mainLayout.Controls.Add(outer);
        mainLayout.Controls.Add(horizontalMenu);

        page.Controls.Add(mainLayout);

        return page;
    }
}
