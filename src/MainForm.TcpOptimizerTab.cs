/*
 * Builds the TCP Optimizer tab page as a five-row vertical layout: an instruction banner, an
 * adapter and connection-speed card, a receive-window (RWIN) card, a two-column card of
 * catalog-driven TCP settings plus MTU, and a preset and pending-changes action card. Construction
 * also assigns the form's shared control fields (adapterCombo, speedSlider, rwinSlider, mtuBox,
 * pendingListBox, the radio buttons and action buttons) and wires their events to other MainForm
 * methods. The MTU box adds its edits to the shared pendingChanges dictionary and refreshes the
 * list through UpdatePendingListUi, and Apply, Stage and Clear are routed to their own methods.
 * The isUpdatingUi flag is checked by the MTU and preset handlers so that programmatic updates do
 * not trigger staging or presets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace FennoRio.TcpTweaker;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns a new page but also overwrites the form-level control fields, so it must run before
    /// any code that reads adapterCombo, speedSlider, rwinSlider, mtuBox or pendingListBox. Calling
    /// it a second time would leave those fields pointing at the newest page's controls.
    /// </summary>
    private TabPage BuildTcpOptimizerTab()
    {
        var page = new TabPage("TCP Optimizer") { BackColor = Theme.Canvas, Padding = new Padding(12) };

        // The row styles are added in the same order as the row indexes 0 to 4 used below. The
        // banner sizes to its content, the adapter, RWIN and action cards get fixed heights of
        // 155, 176 and 146 px, and the settings card takes all remaining height.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 5, ColumnCount = 1 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 155));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 176));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 146));

        var instructionCard = Theme.CreateInstructionBanner(
            "TCP & Network Stack Optimization Guidance",
            "1. Select your network adapter and connection speed.  2. Choose 'Optimal' to stage a workload preset or 'Custom' for manual tuning.  3. Review staged changes in the pending list below and click 'Apply Changes' (Administrator privileges required to commit to Windows Registry).",
            Theme.Cobalt);
        layout.Controls.Add(instructionCard, 0, 0);

        // Row 1 Card: Adapter & Speed Selection
        var cardAdapter = new FennoRioCard { Dock = DockStyle.Fill, AccentColor = Theme.Blue, Padding = new Padding(14, 8, 14, 6) };
        var topGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        topGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        topGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));

        var adapterPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        adapterPanel.Controls.Add(new Label { Text = "Network Adapter Selection", Font = Theme.SectionFont, ForeColor = Theme.Navy, AutoSize = true, Margin = new Padding(0, 0, 0, 4) });
        adapterCombo = new ComboBox { Width = 560, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.BodyFont };
        // SelectedIndexChanged also fires when code changes the selection, not only when the user
        // picks an adapter.
        adapterCombo.SelectedIndexChanged += (_, _) => OnAdapterChanged();
        adapterPanel.Controls.Add(adapterCombo);

        // Adapter mode checkboxes
        var adapterCheckPanel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 4, 0, 0) };
        dontModifyAdaptersCheck = new CheckBox { Text = "Don't modify Network Adapters", AutoSize = true, Font = Theme.SmallFont, ForeColor = Theme.DarkText };
        modifyAllAdaptersCheck = new CheckBox { Text = "Modify All Network Adapters", AutoSize = true, Font = Theme.SmallFont, ForeColor = Theme.DarkText };
        
        // The two checkboxes are mutually exclusive, but both may be unchecked. Clearing the other
        // box raises its handler, which does nothing because that box is now false, so the
        // handlers do not recurse.
        dontModifyAdaptersCheck.CheckedChanged += (_, _) => {
            if (dontModifyAdaptersCheck.Checked) modifyAllAdaptersCheck.Checked = false;
        };
        modifyAllAdaptersCheck.CheckedChanged += (_, _) => {
            if (modifyAllAdaptersCheck.Checked) dontModifyAdaptersCheck.Checked = false;
        };
        adapterCheckPanel.Controls.AddRange(new Control[] { dontModifyAdaptersCheck, modifyAllAdaptersCheck });
        adapterPanel.Controls.Add(adapterCheckPanel);

        adapterIpLabel = new Label { Text = "IP Address: —", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true, Margin = new Padding(0, 2, 0, 0) };
        adapterPanel.Controls.Add(adapterIpLabel);

        topGrid.Controls.Add(adapterPanel, 0, 0);

        var speedPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        var sliderHeader = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        sliderHeader.Controls.Add(new Label { Text = "Connection Speed:", Font = Theme.SectionFont, ForeColor = Theme.Navy, AutoSize = true });
        speedValueLabel = new Label { Text = "100+ Mbps", Font = Theme.BodyBoldFont, ForeColor = Theme.Cobalt, AutoSize = true, Margin = new Padding(8, 0, 0, 0) };
        sliderHeader.Controls.Add(speedValueLabel);
        speedPanel.Controls.Add(sliderHeader);

        // Value is set in the initializer before ValueChanged is subscribed, so
        // OnSpeedSliderChanged does not run during construction. Until it runs, the speed and hint
        // labels show their hard-coded starting text.
        speedSlider = new TrackBar { Minimum = 1, Maximum = 10, Value = 6, TickStyle = TickStyle.BottomRight, Width = 560, Height = 36 };
        speedSlider.ValueChanged += (_, _) => OnSpeedSliderChanged();
        speedPanel.Controls.Add(speedSlider);

        speedHintLabel = new Label { Text = "Calculated profile: Standard Broadband (Window Auto-Tuning: Normal, Congestion: Cubic)", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true };
        speedPanel.Controls.Add(speedHintLabel);

        topGrid.Controls.Add(speedPanel, 1, 0);
        // Keeps the controls in each half column at a shared width. For example, a client width of
        // 1200 gives 1200/2 − 16 = 584 px, while a width of 400 gives 184, which is clamped up to
        // 250. A MaximumSize height of 0 leaves height unbounded, so the auto-sized hint label
        // wraps at that width.
        topGrid.SizeChanged += (_, _) => {
            int halfW = Math.Max(250, topGrid.ClientSize.Width / 2 - 16);
            adapterCombo.Width = halfW;
            adapterCheckPanel.MaximumSize = new Size(halfW, 0);
            speedSlider.Width = halfW;
            speedHintLabel.MaximumSize = new Size(halfW, 0);
        };

        cardAdapter.Controls.Add(topGrid);
        layout.Controls.Add(cardAdapter, 0, 1);

        // Row 2 Card: RWIN Configuration
        var cardRwin = new FennoRioCard { Dock = DockStyle.Fill, AccentColor = Theme.Cobalt, Padding = new Padding(14, 6, 14, 6) };
        // The three fixed rows total 76 + 34 + 48 = 158 px. This fits inside the 176 px card row
        // after its 6 + 6 px vertical padding.
        var rwinTable = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        rwinTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
        rwinTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        rwinTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

        // The header's upper 30 px row holds the title and current value. The lower row holds the
        // preset buttons and the byte entry box.
        var rwinHeader = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        rwinHeader.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        rwinHeader.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        rwinHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var rwinLeftHeader = new FlowLayoutPanel 
        { 
            Dock = DockStyle.Fill, 
            FlowDirection = FlowDirection.LeftToRight, 
            WrapContents = false,
            AutoSize = true
        };
        rwinLeftHeader.Controls.Add(new Label { Text = "TCP Receive Window (RWIN):", Font = Theme.SectionFont, ForeColor = Theme.Navy, AutoSize = true, Margin = new Padding(0, 4, 0, 0) });
        rwinValueLabel = new Label { Text = "Default (Auto / Dynamic)", Font = Theme.BodyBoldFont, ForeColor = Theme.Cobalt, AutoSize = true, Margin = new Padding(6, 4, 0, 0) };
        rwinLeftHeader.Controls.Add(rwinValueLabel);
        rwinHeader.Controls.Add(rwinLeftHeader, 0, 0);

        // With RightToLeft flow, the first control added sits at the right edge, so the order of
        // the AddRange call below is reversed on screen.
        var rwinButtons = new FlowLayoutPanel 
        { 
            Dock = DockStyle.Fill, 
            FlowDirection = FlowDirection.RightToLeft, 
            WrapContents = false 
        };

        var rwinAutoBtn = Theme.CreateButton("Default", Theme.Surface, Theme.Muted, true, 28);
        rwinAutoBtn.Padding = new Padding(6, 2, 6, 2);
        rwinAutoBtn.Margin = new Padding(2, 2, 2, 2);
        // Zero is the value the Default button hands to SetRwinValue. It matches the "Default
        // (Auto / Dynamic)" starting text.
        rwinAutoBtn.Click += (_, _) => SetRwinValue(0);

        var rwinMaxBtn = Theme.CreateButton("Max (1 GB)", Theme.Surface, Theme.Orange, true, 28);
        rwinMaxBtn.Padding = new Padding(6, 2, 6, 2);
        rwinMaxBtn.Margin = new Padding(2, 2, 2, 2);
        // 1073741823 is 2^30 − 1, one byte below 1 GiB.
        rwinMaxBtn.Click += (_, _) => SetRwinValue(1073741823);

        var rwin64MBBtn = Theme.CreateButton("64 MB", Theme.Surface, Theme.Cobalt, true, 28);
        rwin64MBBtn.Padding = new Padding(6, 2, 6, 2);
        rwin64MBBtn.Margin = new Padding(2, 2, 2, 2);
        // 67108864 = 64 × 1024 × 1024 bytes.
        rwin64MBBtn.Click += (_, _) => SetRwinValue(67108864);

        var rwin16MBBtn = Theme.CreateButton("16 MB", Theme.Surface, Theme.Cobalt, true, 28);
        rwin16MBBtn.Padding = new Padding(6, 2, 6, 2);
        rwin16MBBtn.Margin = new Padding(2, 2, 2, 2);
        // 16777216 = 16 × 1024 × 1024 bytes.
        rwin16MBBtn.Click += (_, _) => SetRwinValue(16777216);

        var rwin64KBBtn = Theme.CreateButton("64 KB", Theme.Surface, Theme.Cobalt, true, 28);
        rwin64KBBtn.Padding = new Padding(6, 2, 6, 2);
        rwin64KBBtn.Margin = new Padding(2, 2, 2, 2);
        // 65535 is one byte less than 64 KiB (65536).
        rwin64KBBtn.Click += (_, _) => SetRwinValue(65535);

        var rwin16KBBtn = Theme.CreateButton("Min (16 KB)", Theme.Surface, Theme.Turquoise, true, 28);
        rwin16KBBtn.Padding = new Padding(6, 2, 6, 2);
        rwin16KBBtn.Margin = new Padding(2, 2, 2, 2);
        // 16384 = 16 × 1024 bytes.
        rwin16KBBtn.Click += (_, _) => SetRwinValue(16384);

        rwinBytesBox = new TextBox { Text = "Default", Width = 105, Font = Theme.BodyBoldFont, TextAlign = HorizontalAlignment.Center, Margin = new Padding(4, 3, 2, 2) };
        var rwinSetBtn = Theme.CreateButton("Set", Theme.Surface, Theme.Cobalt, true, 28);
        rwinSetBtn.Padding = new Padding(6, 2, 6, 2);
        rwinSetBtn.Margin = new Padding(2, 2, 4, 2);
        rwinSetBtn.Click += (_, _) => ApplyCustomRwinByteInput();
        // Pressing Enter in the box does the same thing as clicking Set. SuppressKeyPress stops
        // the Enter keystroke from reaching the single-line TextBox itself.
        rwinBytesBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; ApplyCustomRwinByteInput(); } };

        // On screen, from left to right, this reads: byte box, Set, Min, 64 KB, 16 MB, 64 MB, Max,
        // Default. This is because the flow runs right to left.
        rwinButtons.Controls.AddRange(new Control[] { rwinAutoBtn, rwinMaxBtn, rwin64MBBtn, rwin16MBBtn, rwin64KBBtn, rwin16KBBtn, rwinSetBtn, rwinBytesBox });
        rwinHeader.Controls.Add(rwinButtons, 0, 1);

        rwinTable.Controls.Add(rwinHeader, 0, 0);

        // The slider has positions 0 to 17, which OnRwinSliderChanged interprets. Position 0
        // matches the initial "Default" texts. As with the speed slider, Value is set before the
        // handler is attached, so no change event fires on construction.
        rwinSlider = new TrackBar { Minimum = 0, Maximum = 17, Value = 0, TickStyle = TickStyle.BottomRight, Dock = DockStyle.Fill, Height = 34 };
        rwinSlider.ValueChanged += (_, _) => OnRwinSliderChanged();
        rwinTable.Controls.Add(rwinSlider, 0, 1);

        var rwinScaleTable = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
        rwinScaleTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
        rwinScaleTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));

        // Static legend listing the named stops from left to right. Only the detail label beside
        // it is kept in a field for later updates.
        rwinScaleTable.Controls.Add(new Label { Text = "Default (Auto)  |  Min (16 KB)  |  64 KB  |  256 KB  |  1 MB  |  4 MB  |  16 MB (Auto-Tuning)  |  64 MB  |  256 MB  |  Max (1 GB)", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true, Margin = new Padding(0, 2, 0, 0) }, 0, 0);
        rwinDetailLabel = new Label { Text = "Windows Auto-Tuning manages RWIN dynamically (No registry override).", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true, TextAlign = System.Drawing.ContentAlignment.TopRight, Dock = DockStyle.Fill, Margin = new Padding(0, 2, 0, 0) };
        rwinScaleTable.Controls.Add(rwinDetailLabel, 1, 0);

        rwinTable.Controls.Add(rwinScaleTable, 0, 2);

        cardRwin.Controls.Add(rwinTable);
        layout.Controls.Add(cardRwin, 0, 2);

        // Row 3: Main TCP setting cards (Left) & Advanced / Timers / MTU (Right)
        var middleCard = new FennoRioCard { Dock = DockStyle.Fill, AccentColor = Theme.Turquoise, Padding = new Padding(16, 10, 16, 10) };
        var middleTable = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
        middleTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        middleTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));

        var leftCol = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        leftCol.Controls.Add(new Label { Text = "General Settings (SG TCPOptimizer)", Font = Theme.CardTitleFont, ForeColor = Theme.Navy, AutoSize = true, Margin = new Padding(0, 0, 0, 8) });

        // The array order gives the row order in the left column. Keys are matched against
        // Catalog.GlobalSettings ignoring case, FirstOrDefault takes the first match if a key
        // appears twice, and keys with no catalog entry are skipped without any row.
        var tcpGeneralKeys = new[] { "TcpWindowSize", "AutoTuningLevel", "ScalingHeuristics", "CongestionProvider", "ReceiveSideScaling", "ReceiveSegmentCoalescing", "DefaultTTL", "EcnCapability", "ChecksumOffload", "Chimney", "LargeSendOffload", "Timestamps" };
        foreach (var key in tcpGeneralKeys)
        {
            var def = Catalog.GlobalSettings.FirstOrDefault(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (def != null)
            {
                // Both columns pass the same tcpControlCombos collection, so rows from the general
                // and advanced lists share it.
                leftCol.Controls.Add(BuildSettingRow(def, tcpControlCombos, null));
            }
        }
        middleTable.Controls.Add(leftCol, 0, 0);

        var rightCol = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        rightCol.Controls.Add(new Label { Text = "Advanced Parameters & MTU", Font = Theme.CardTitleFont, ForeColor = Theme.Navy, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 0, 0, 8) });

        // Same lookup pattern as the general keys: catalog order is ignored, this array decides
        // the order, and unknown keys produce no row.
        var advancedKeys = new[] { "InitialRto", "MinRto", "MaxSynRetransmissions", "NonSackRttResiliency", "EnableDCA", "DisableTaskOffload", "EnablePMTUDiscovery", "EnablePMTUBHDetect", "DisableUserTOSSetting", "DefaultTOSValue", "NonBestEffortLimit", "DoNotUseNLA" };
        foreach (var key in advancedKeys)
        {
            var def = Catalog.GlobalSettings.FirstOrDefault(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (def != null)
            {
                rightCol.Controls.Add(BuildSettingRow(def, tcpControlCombos, null));
            }
        }

        // MTU inside Advanced column
        var mtuPanel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Margin = new Padding(0, 4, 0, 8) };
        mtuPanel.Controls.Add(new Label { Text = "Maximum Transmission Unit (MTU)", Font = Theme.SectionFont, ForeColor = Theme.Navy, AutoSize = true });
        
        var mtuLine = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        mtuBox = new TextBox { Text = "1500", Width = 90, Font = Theme.BodyFont };
        // Typing stages the MTU immediately, with no need for the Stage button. The handler exits
        // while isUpdatingUi is set or no adapter is selected, and text that is not an integer is
        // ignored.
        mtuBox.TextChanged += (_, _) => {
            if (isUpdatingUi || selectedAdapter == null) return;
            if (int.TryParse(mtuBox.Text.Trim(), out var mtuVal))
            {
                // Only values from 576 to 9000 that differ from the adapter's current MTU are
                // staged. The fixed key "MTU" means a new value replaces any earlier MTU entry, so
                // at most one is pending. With a current MTU of 1500, typing 1492 stages "1500 →
                // 1492".
                if (mtuVal >= 576 && mtuVal <= 9000 && mtuVal != selectedAdapter.CurrentMtu)
                {
                    pendingChanges["MTU"] = CreatePendingChange("MTU", "Adapter MTU", "Maximum Transmission Unit", selectedAdapter.Name, selectedAdapter.CurrentMtu.ToString(), mtuVal.ToString());
                    UpdatePendingListUi();
                }
                else if (mtuVal == selectedAdapter.CurrentMtu)
                {
                    pendingChanges.Remove("MTU");
                    UpdatePendingListUi();
                }
            }
        };
        mtuLine.Controls.Add(mtuBox);

        var mtu1500Btn = Theme.CreateButton("1500", Theme.Surface, Theme.Cobalt, true, 30);
        // Setting Text raises TextChanged, so the preset buttons go through the same range check
        // and staging as typed input.
        mtu1500Btn.Click += (_, _) => mtuBox.Text = "1500";

        var mtu1492Btn = Theme.CreateButton("1492", Theme.Surface, Theme.Cobalt, true, 30);
        mtu1492Btn.Click += (_, _) => mtuBox.Text = "1492";

        var mtu576Btn = Theme.CreateButton("576", Theme.Surface, Theme.Cobalt, true, 30);
        mtu576Btn.Click += (_, _) => mtuBox.Text = "576";

        testMtuButton = Theme.CreateButton("🔍 Auto-Detect", Theme.Turquoise, Color.White, false, 30);
        // The async lambda awaits the auto-detect routine, so the click returns control to the UI
        // thread while detection runs.
        testMtuButton.Click += async (_, _) => await RunMtuAutoDetectAsync();

        mtuLine.Controls.AddRange(new Control[] { mtu1500Btn, mtu1492Btn, mtu576Btn, testMtuButton });
        mtuPanel.Controls.Add(mtuLine);
        mtuPanel.Controls.Add(new Label { Text = "Standard Ethernet is 1500. PPPoE DSL is 1492.", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true });

        rightCol.Controls.Add(mtuPanel);

        middleTable.Controls.Add(rightCol, 1, 0);

        middleCard.Controls.Add(middleTable);
        layout.Controls.Add(middleCard, 0, 3);

        // Row 4 Card: Preset Style & Pending Staging Actions
        var cardPending = new FennoRioCard { Dock = DockStyle.Fill, AccentColor = Theme.Orange, Padding = new Padding(14, 6, 14, 6) };
        var actionTable = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        actionTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 72F));
        actionTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28F));

        var leftPending = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        var radioRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 0, 0, 2) };
        radioRow.Controls.Add(new Label { Text = "Choose settings: ", Font = Theme.BodyBoldFont, ForeColor = Theme.Navy, AutoSize = true, Margin = new Padding(0, 2, 8, 0) });
        
        // Only Current starts checked, and it is set in the initializer before any handler is
        // attached, so RefreshAllData is not called while the page is built.
        radioWindowsDefault = new RadioButton { Text = "Windows Default", AutoSize = true, Font = Theme.BodyFont, ForeColor = Theme.DarkText };
        radioCurrent = new RadioButton { Text = "Current", AutoSize = true, Font = Theme.BodyFont, ForeColor = Theme.DarkText, Checked = true };
        radioOptimal = new RadioButton { Text = "Optimal", AutoSize = true, Font = Theme.BodyFont, ForeColor = Theme.DarkText };
        radioCustom = new RadioButton { Text = "Custom", AutoSize = true, Font = Theme.BodyFont, ForeColor = Theme.DarkText };

        // CheckedChanged fires for both the radio losing the check and the one gaining it, so the
        // Checked test runs each action only for the newly selected option. The isUpdatingUi test
        // lets code switch radios without re-running presets.
        radioWindowsDefault.CheckedChanged += (_, _) => { if (!isUpdatingUi && radioWindowsDefault.Checked) ApplyPreset("defaults"); };
        radioCurrent.CheckedChanged += (_, _) => { if (!isUpdatingUi && radioCurrent.Checked) RefreshAllData(); };
        // Optimal reads the speed slider at the moment of selection. Moving the slider afterwards
        // does not re-stage through this handler.
        radioOptimal.CheckedChanged += (_, _) => { if (!isUpdatingUi && radioOptimal.Checked) StageSpeedOptimizedSettings(speedSlider.Value); };

        // Custom has no handler here, so choosing it does not stage or clear anything by itself.
        radioRow.Controls.AddRange(new Control[] { radioWindowsDefault, radioCurrent, radioOptimal, radioCustom });
        leftPending.Controls.Add(radioRow);

        leftPending.Controls.Add(new Label { Text = "Staged Pending Changes (Review before apply):", Font = Theme.SectionFont, ForeColor = Theme.Navy, AutoSize = true, Margin = new Padding(0, 2, 0, 2) });
        // The list displays the staged entries that UpdatePendingListUi renders from
        // pendingChanges.
        pendingListBox = new ListBox { Dock = DockStyle.Fill, Height = 56, Width = 720, Font = Theme.SmallFont, BorderStyle = BorderStyle.FixedSingle };
        leftPending.Controls.Add(pendingListBox);

        actionTable.Controls.Add(leftPending, 0, 0);

        // Right-to-left flow puts Apply at the right edge, followed by Stage and Clear. Wrapping
        // lets the buttons stack when the 28% column is narrow.
        var buttonStack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = true, Padding = new Padding(0, 10, 0, 0) };
        applyPendingButton = Theme.CreateButton("✔ Apply Changes", Theme.Orange, Color.White, false, 34);
        // Apply commits the staged list. The banner notes that committing to the registry needs
        // Administrator rights.
        applyPendingButton.Click += (_, _) => ApplyPendingChanges();

        var stageButton = Theme.CreateButton("＋ Stage Changes", Theme.Turquoise, Color.White, false, 34);
        // Stage collects the tab's current selections into the pending list, unlike the MTU box,
        // which stages on every valid edit.
        stageButton.Click += (_, _) => StageCurrentTabSelections();

        clearPendingButton = Theme.CreateButton("Clear", Theme.Surface, Theme.Muted, true, 34);
        clearPendingButton.Click += (_, _) => ClearPendingChanges();

        buttonStack.Controls.AddRange(new Control[] { applyPendingButton, stageButton, clearPendingButton });
        actionTable.Controls.Add(buttonStack, 1, 0);

        cardPending.Controls.Add(actionTable);
        layout.Controls.Add(cardPending, 0, 4);

        // The layout's five cards are attached to the page only at the end. The caller is
        // responsible for adding the returned page to a tab control.
        page.Controls.Add(layout);
        return page;
    }
}
