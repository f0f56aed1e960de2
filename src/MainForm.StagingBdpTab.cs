/*
 * Stages edits to TCP settings as pending changes and builds a tab that computes the
 * bandwidth-delay product (BDP) from a bandwidth and a latency. Each staging method compares a
 * proposed value with GetCurrentValue. It looks the key up in Catalog's global list and then its
 * adapter list to fill in the display name, the category and the target, and it refreshes the
 * pending list. The BDP tab wires its text boxes, unit combo and preset buttons so that each edit
 * reruns CalculateBdp. CalculateBdp rewrites the result labels and picks an auto-tuning level from
 * byte thresholds. Stage, Apply and Clear buttons pass the work to the staging and pending-change
 * methods.
 */
using System.Globalization;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace FennoRio.TcpTweaker;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Stages or unstages one setting. A value equal to the current one removes the key, so setting
    /// a control back to its current value drops the earlier staged entry. The category argument is
    /// used only when the key is in neither catalog list.
    /// </summary>
    private void StageSingleSetting(string key, string newVal, string category = "TCP Receive Window (RWIN)")
    {
        // These two values leave pendingChanges untouched, so an entry staged earlier for the key
        // stays as it was.
        if (newVal is "Unavailable" or "Mixed")
        {
            return;
        }

        string currentVal = GetCurrentValue(key);
        // The comparison ignores case, so "Normal" against "normal" counts as no change and goes
        // to the unstage branch.
        if (!newVal.Equals(currentVal, StringComparison.OrdinalIgnoreCase))
        {
            // The global list is searched first, so a key present in both lists takes its metadata
            // from the global entry.
            var currentSetting = Catalog.GlobalSettings.FirstOrDefault(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase)) ??
                                 Catalog.AdapterSettings.FirstOrDefault(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            var displayName = currentSetting?.DisplayName ?? key;
            var settingCategory = currentSetting?.Category ?? category;
            // The adapter name is used only for catalog entries whose RegistryPath starts with
            // "adapter" while an adapter is selected. Keys not in the catalog, and adapter keys
            // with no selected adapter, are labelled "Global".
            var adapterName = currentSetting is not null && currentSetting.RegistryPath.StartsWith("adapter", StringComparison.OrdinalIgnoreCase) && selectedAdapter is not null
                ? selectedAdapter.Name
                : "Global";

            // Writing by key replaces any earlier entry, so each key holds at most one pending
            // change. That entry records the current value as read at this moment.
            pendingChanges[key] = CreatePendingChange(key, settingCategory, displayName, adapterName, currentVal, newVal);
            UpdatePendingListUi();
        }
        else
        {
            pendingChanges.Remove(key);
            UpdatePendingListUi();
        }
    }

    /// <summary>
    /// Works like StageSingleSetting, except that keys missing from the catalog fall back to the
    /// "Advanced Settings" category instead of a caller-supplied one.
    /// </summary>
    private void StageSingleAdvancedSetting(string key, string newVal)
    {
        if (newVal is "Unavailable" or "Mixed")
        {
            return;
        }

        string currentVal = GetCurrentValue(key);
        if (!newVal.Equals(currentVal, StringComparison.OrdinalIgnoreCase))
        {
            var currentSetting = Catalog.GlobalSettings.FirstOrDefault(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase)) ??
                                 Catalog.AdapterSettings.FirstOrDefault(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            var displayName = currentSetting?.DisplayName ?? key;
            var category = currentSetting?.Category ?? "Advanced Settings";
            var adapterName = currentSetting is not null && currentSetting.RegistryPath.StartsWith("adapter", StringComparison.OrdinalIgnoreCase) && selectedAdapter is not null
                ? selectedAdapter.Name
                : "Global";

            pendingChanges[key] = CreatePendingChange(key, category, displayName, adapterName, currentVal, newVal);
            UpdatePendingListUi();
        }
        else
        {
            pendingChanges.Remove(key);
            UpdatePendingListUi();
        }
    }

    /// <summary>
    /// Stages every advanced combo in one pass and refreshes the list once at the end. Unlike the
    /// single-setting methods, it skips blank text and values equal to the current one without
    /// removing their keys, and it does not filter out the "Unavailable" or "Mixed" values.
    /// </summary>
    private void StageAdvancedSelections()
    {
        foreach (var (key, combo) in advancedControlCombos)
        {
            // Trimming the text means a combo holding only whitespace counts as empty and is
            // skipped.
            var newVal = combo.Text.Trim();
            var currentVal = GetCurrentValue(key);
            if (!string.IsNullOrEmpty(newVal) && !newVal.Equals(currentVal, StringComparison.OrdinalIgnoreCase))
            {
                var currentSetting = Catalog.GlobalSettings.FirstOrDefault(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase)) ??
                                     Catalog.AdapterSettings.FirstOrDefault(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
                var displayName = currentSetting?.DisplayName ?? key;
                var category = currentSetting?.Category ?? "Advanced Settings";
                var adapterName = currentSetting is not null && currentSetting.RegistryPath.StartsWith("adapter", StringComparison.OrdinalIgnoreCase) && selectedAdapter is not null
                    ? selectedAdapter.Name
                    : "Global";

                pendingChanges[key] = CreatePendingChange(key, category, displayName, adapterName, currentVal, newVal);
            }
        }
        // The refresh runs after the loop, so the pending list updates once however many combos
        // changed.
        UpdatePendingListUi();
    }

    /// <summary>
    /// Builds the BDP tab and assigns the bdp* control fields that CalculateBdp and the preset
    /// handlers read. The final CalculateBdp call replaces the placeholder label text with figures
    /// computed from the default inputs.
    /// </summary>
    private TabPage BuildBdpTab()
    {
        var tabPage = new TabPage("BDP Calculator")
        {
            BackColor = Theme.Canvas,
            Padding = new Padding(12, 8, 12, 8)
        };

        var rootLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
            ColumnCount = 1
        };
        // The banner row sizes to its content, the card grid takes all remaining height and the
        // action bar gets a fixed 48 pixels.
        rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

        var instructionBanner = Theme.CreateInstructionBanner(
            "Bandwidth-Delay Product (BDP) & Optimal TCP Buffer Calculation",
            "1. Enter connection bandwidth and round-trip ping latency.  2. BDP calculates theoretical buffer size: BDP (Bytes) = [Bandwidth (bps) × Latency (ms)] / 8000.  3. Click 'Calculate BDP' or stage recommended Auto-Tuning and RWIN buffer settings.",
            Theme.Cobalt);
        instructionBanner.Margin = new Padding(0, 0, 0, 6);
        rootLayout.Controls.Add(instructionBanner, 0, 0);

        var contentGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1
        };
        contentGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        contentGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));

        // Left Card: Connection Parameters
        var leftCard = new FennoRioCard { Dock = DockStyle.Fill, AccentColor = Theme.Turquoise, Padding = new Padding(14, 8, 14, 8) };
        var leftInner = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };

        leftInner.Controls.Add(new Label { Text = "Connection Parameters", Font = Theme.CardTitleFont, ForeColor = Theme.Navy, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 0, 0, 6) });
        leftInner.Controls.Add(new Label { Text = "Connection Bandwidth:", Font = Theme.BodyBoldFont, ForeColor = Theme.Navy, AutoSize = true, UseMnemonic = false });
        var speedPanel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 2, 0, 4) };
        bdpSpeedBox = new TextBox { Text = "1000", Width = 120, Font = Theme.BodyFont };
        bdpSpeedUnitCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.BodyFont, Width = 100 };
        // Selecting index 0 makes "Mbps" the default unit, which is also the unit CalculateBdp
        // assumes for anything it does not recognise.
        bdpSpeedUnitCombo.Items.AddRange(["Mbps", "Gbps", "kbps"]);
        bdpSpeedUnitCombo.SelectedIndex = 0;
        speedPanel.Controls.AddRange([bdpSpeedBox, bdpSpeedUnitCombo]);
        leftInner.Controls.Add(speedPanel);

        leftInner.Controls.Add(new Label { Text = "Quick Bandwidth Presets:", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true, UseMnemonic = false });
        var speedPresetPanel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 2, 0, 6) };
        string[] speedPresets = ["50 Mbps", "100 Mbps", "500 Mbps", "1 Gbps", "2.5 Gbps", "10 Gbps"];
        foreach (var preset in speedPresets)
        {
            var btn = Theme.CreateButton(preset, Theme.Surface, Theme.Cobalt, outline: true, height: 26);
            btn.Padding = new Padding(8, 2, 8, 2);
            // A preset containing "Gbps" loses its suffix and selects Gbps, so "2.5 Gbps" becomes
            // text "2.5" with unit Gbps. Every other preset is treated as Mbps.
            btn.Click += (_, _) =>
            {
                if (preset.Contains("Gbps"))
                {
                    bdpSpeedBox.Text = preset.Replace(" Gbps", "");
                    bdpSpeedUnitCombo.SelectedItem = "Gbps";
                }
                else
                {
                    bdpSpeedBox.Text = preset.Replace(" Mbps", "");
                    bdpSpeedUnitCombo.SelectedItem = "Mbps";
                }
                // Setting the text and unit may already trigger recalculation through the change
                // handlers wired further down. The explicit call still covers a click that changes
                // neither; running it again only rewrites the labels.
                CalculateBdp();
            };
            speedPresetPanel.Controls.Add(btn);
        }
        leftInner.Controls.Add(speedPresetPanel);

        leftInner.Controls.Add(new Label { Text = "Network Round-Trip Time (RTT / Latency):", Font = Theme.BodyBoldFont, ForeColor = Theme.Navy, AutoSize = true, UseMnemonic = false });
        var latencyPanel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 2, 0, 2) };
        bdpLatencyBox = new TextBox { Text = "20", Width = 100, Font = Theme.BodyFont };
        var latencyUnit = new Label { Text = "ms", Font = Theme.BodyFont, AutoSize = true, Margin = new Padding(4, 4, 10, 0) };
        bdpTestPingButton = Theme.CreateButton("Test Live Ping", Theme.Turquoise, Color.White, false, 26);
        // The async handler lets the live ping measurement run without blocking the UI thread
        // while it waits.
        bdpTestPingButton.Click += async (_, _) => await MeasureLivePingForBdpAsync();
        latencyPanel.Controls.AddRange([bdpLatencyBox, latencyUnit, bdpTestPingButton]);
        leftInner.Controls.Add(latencyPanel);

        bdpLatencyStatusLabel = new Label { Text = "Live latency measurement ready.", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 0, 0, 4) };
        leftInner.Controls.Add(bdpLatencyStatusLabel);

        leftInner.Controls.Add(new Label { Text = "Typical Network Latency Ranges:", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true, UseMnemonic = false });
        var latencyPresetPanel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 2, 0, 6) };
        (string Desc, string Val)[] latencyPresets = [
            ("5 ms (Fiber)", "5"),
            ("15 ms (Metro)", "15"),
            ("35 ms (Regional)", "35"),
            ("70 ms (Coast)", "70"),
            ("120 ms (Transat.)", "120")
        ];
        // Each latency preset fills in the millisecond value, shows which preset was chosen in the
        // status label and recalculates at once.
        foreach (var preset in latencyPresets)
        {
            var btn = Theme.CreateButton(preset.Desc, Theme.Surface, Theme.Cobalt, outline: true, height: 26);
            btn.Padding = new Padding(8, 2, 8, 2);
            btn.Click += (_, _) =>
            {
                bdpLatencyBox.Text = preset.Val;
                bdpLatencyStatusLabel.Text = "Selected preset: " + preset.Desc;
                // Resets the status colour, because the Calculate button sets it to Cobalt.
                bdpLatencyStatusLabel.ForeColor = Theme.Muted;
                CalculateBdp();
            };
            latencyPresetPanel.Controls.Add(btn);
        }
        leftInner.Controls.Add(latencyPresetPanel);

        var calcActionPanel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 2, 0, 6) };
        bdpCalculateButton = Theme.CreateButton("⚡ Calculate BDP", Theme.Cobalt, Color.White, false, 30);
        // Reruns the calculation and sets the status line; the result labels themselves come from
        // CalculateBdp.
        bdpCalculateButton.Click += (_, _) =>
        {
            CalculateBdp();
            bdpLatencyStatusLabel.Text = "BDP calculations updated successfully.";
            bdpLatencyStatusLabel.ForeColor = Theme.Cobalt;
        };
        calcActionPanel.Controls.Add(bdpCalculateButton);
        leftInner.Controls.Add(calcActionPanel);

        // Recalculates on every keystroke or unit change. Partial or invalid input only shows the
        // prompt text in the result labels.
        bdpSpeedBox.TextChanged += (_, _) => CalculateBdp();
        bdpSpeedUnitCombo.SelectedIndexChanged += (_, _) => CalculateBdp();
        bdpLatencyBox.TextChanged += (_, _) => CalculateBdp();

        leftCard.Controls.Add(leftInner);
        contentGrid.Controls.Add(leftCard, 0, 0);

        // Right Card: Buffer Calculations
        var rightCard = new FennoRioCard { Dock = DockStyle.Fill, AccentColor = Theme.Orange, Padding = new Padding(14, 8, 14, 8) };
        var rightInner = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };

        rightInner.Controls.Add(new Label { Text = "Buffer & RWIN Calculations", Font = Theme.CardTitleFont, ForeColor = Theme.Navy, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 0, 0, 6) });

        // The initial texts correspond to the defaults of 1000 Mbps and 20 ms. They are
        // overwritten when CalculateBdp runs at the end of this method.
        bdpResultMbLabel = new Label { Text = "BDP: 2.38 MB (2,441 KB / 2,500,000 Bytes)", Font = Theme.SectionFont, ForeColor = Theme.Orange, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 2, 0, 2) };
        bdpResultRwinLabel = new Label { Text = "Recommended RWIN: 2.38 MB (1x minimum) to 4.77 MB (2x buffer)", Font = Theme.BodyBoldFont, ForeColor = Theme.Navy, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 2, 0, 2) };
        bdpAutoTuningLabel = new Label { Text = "Recommended Windows Auto-Tuning: normal (Supports up to 16 MB)", Font = Theme.BodyFont, ForeColor = Theme.DarkText, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 2, 0, 2) };
        bdpFormulaLabel = new Label { Text = "Formula: BDP = [1,000 Mbps × 20 ms] / 8 = 2,500,000 Bytes", Font = Theme.CodeFont, ForeColor = Theme.Cobalt, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 2, 0, 2) };
        bdpThroughputLabel = new Label { Text = "BDP defines buffer capacity needed to prevent throughput collapse over latency.", Font = Theme.BodyFont, ForeColor = Theme.SuccessGreen, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 2, 0, 6) };

        rightInner.Controls.Add(bdpResultMbLabel);
        rightInner.Controls.Add(bdpResultRwinLabel);
        rightInner.Controls.Add(bdpAutoTuningLabel);
        rightInner.Controls.Add(bdpFormulaLabel);
        rightInner.Controls.Add(bdpThroughputLabel);

        var stageActionPanel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 4, 0, 6) };
        var stageAutoTuningBtn = Theme.CreateButton("Stage Recommended Auto-Tuning", Theme.Orange, Color.White, false, 30);
        // Each stage button only calls its recommendation method; this tab holds no staged state
        // of its own.
        stageAutoTuningBtn.Click += (_, _) => StageBdpAutoTuningRecommendation();

        var stageRwinBtn = Theme.CreateButton("Stage Recommended RWIN Buffer", Theme.Cobalt, Color.White, false, 30);
        stageRwinBtn.Click += (_, _) => StageBdpRwinRecommendation();

        var stageAllBtn = Theme.CreateButton("Stage All BDP Recommendations", Theme.Turquoise, Color.White, false, 30);
        stageAllBtn.Click += (_, _) => StageAllBdpRecommendations();

        stageActionPanel.Controls.AddRange([stageAutoTuningBtn, stageRwinBtn, stageAllBtn]);
        rightInner.Controls.Add(stageActionPanel);

        rightInner.Controls.Add(new Label { Text = "Standard RWIN Size Presets:", Font = Theme.BodyBoldFont, ForeColor = Theme.Navy, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 4, 0, 2) });
        var rwinPresetPanel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 2, 0, 4) };
        (string Label, int Bytes)[] rwinPresets = [
            ("Default (Auto)", 0),
            ("Min (16 KB)", 16384),
            ("64 KB", 65535),
            ("16 MB", 16777216),
            ("64 MB", 67108864),
            ("Max (1 GB)", 1073741823)
        ];
        // Each RWIN preset passes its byte count to SetRwinValue, with 0 for the "Default (Auto)"
        // entry, and then refreshes the pending list.
        foreach (var (label, bytes) in rwinPresets)
        {
            var btn = Theme.CreateButton(label, Theme.Surface, Theme.Cobalt, outline: true, height: 26);
            btn.Padding = new Padding(6, 2, 6, 2);
            btn.Margin = new Padding(2, 2, 2, 2);
            btn.Click += (_, _) =>
            {
                SetRwinValue(bytes);
                UpdatePendingListUi();
                // The count is read after SetRwinValue has run, so it includes the preset just
                // staged.
                statusLabel.Text = $"TCP Receive Window (RWIN) preset '{label}' staged ({pendingChanges.Count} pending). Click 'Apply Changes' to write.";
            };
            rwinPresetPanel.Controls.Add(btn);
        }
        rightInner.Controls.Add(rwinPresetPanel);

        rightCard.Controls.Add(rightInner);
        contentGrid.Controls.Add(rightCard, 1, 0);

        rootLayout.Controls.Add(contentGrid, 0, 1);

        // Action card at the bottom of the tab
        var actionCard = new FennoRioCard { Dock = DockStyle.Fill, AccentColor = Theme.Orange, Padding = new Padding(14, 4, 14, 4) };
        var actionGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        actionGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
        actionGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));

        var infoPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, AutoSize = true };
        // Starts with the number of changes already pending when the tab is built.
        bdpPendingSummaryLabel = new Label { Text = $"Staged Changes: {pendingChanges.Count}", Font = Theme.BodyBoldFont, ForeColor = Theme.Navy, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 6, 12, 0) };
        var reviewLabel = new Label { Text = "Review and apply staged tweaks directly to the Windows network stack.", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 7, 0, 0) };
        infoPanel.Controls.AddRange([bdpPendingSummaryLabel, reviewLabel]);
        actionGrid.Controls.Add(infoPanel, 0, 0);

        // RightToLeft flow puts the first control added, Apply, at the far right and Clear to its
        // left.
        var buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
        var applyBtn = Theme.CreateButton("✓ Apply Changes", Theme.Orange, Color.White, false, 30);
        applyBtn.Click += (_, _) => ApplyPendingChanges();
        var clearStageBtn = Theme.CreateButton("Clear", Theme.Surface, Theme.Muted, outline: true, height: 30);
        clearStageBtn.Click += (_, _) => ClearPendingChanges();
        buttonPanel.Controls.AddRange([applyBtn, clearStageBtn]);
        actionGrid.Controls.Add(buttonPanel, 1, 0);

        actionCard.Controls.Add(actionGrid);
        rootLayout.Controls.Add(actionCard, 0, 2);

        tabPage.Controls.Add(rootLayout);

        // Runs once all labels exist, so the first display matches the default inputs and not the
        // placeholder strings.
        CalculateBdp();

        return tabPage;
    }

    /// <summary>
    /// Recomputes BDP from the current inputs and writes every result label. The null guards let it
    /// run safely if a change handler fires before BuildBdpTab has created all the controls.
    /// </summary>
    private void CalculateBdp()
    {
        if (bdpSpeedBox is null || bdpLatencyBox is null)
        {
            return;
        }

        // Commas become dots before parsing with the invariant culture, so "2,5" parses as 2.5. A
        // thousands-style entry such as "1,000" becomes "1.000", which is 1.
        string speedStr = bdpSpeedBox.Text.Trim().Replace(',', '.');
        string latencyStr = bdpLatencyBox.Text.Trim().Replace(',', '.');

        // Input that will not parse, or is zero or negative, replaces the results with prompts and
        // returns before any arithmetic.
        if (!double.TryParse(speedStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var speed) || speed <= 0 ||
            !double.TryParse(latencyStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var latencyMs) || latencyMs <= 0)
        {
            if (bdpResultMbLabel is not null) bdpResultMbLabel.Text = "BDP: Enter valid positive numbers for bandwidth and latency.";
            if (bdpResultRwinLabel is not null) bdpResultRwinLabel.Text = "Recommended RWIN: Pending valid inputs";
            if (bdpAutoTuningLabel is not null) bdpAutoTuningLabel.Text = "Recommended Windows Auto-Tuning: Pending calculation";
            if (bdpFormulaLabel is not null) bdpFormulaLabel.Text = "Formula: BDP = [Bandwidth (bps) × Latency (s)] / 8";
            if (bdpThroughputLabel is not null) bdpThroughputLabel.Text = "Awaiting valid parameters.";
            return;
        }

        // A missing selection falls back to "Mbps", and the default switch arm treats any other
        // unit string as megabits.
        string unit = bdpSpeedUnitCombo?.SelectedItem?.ToString() ?? "Mbps";
        double bps = unit switch
        {
            "Gbps" => speed * 1_000_000_000,
            "kbps" => speed * 1_000,
            _ => speed * 1_000_000
        };

        // Example with 1000 Mbps and 20 ms: 1,000,000,000 bps × 0.02 s = 20,000,000 bits, and
        // dividing by 8 gives 2,500,000 bytes. That is about 2,441 KB and 2.38 MB, so the 2x RWIN
        // figure is 4.77 MB.
        double bdpBytes = (bps * (latencyMs / 1000.0)) / 8.0;
        double bdpKb = bdpBytes / 1024.0;
        // KB and MB here use binary divisors of 1024 and 1024², while the bandwidth units above
        // use decimal multipliers.
        double bdpMb = bdpBytes / (1024.0 * 1024.0);

        if (bdpResultMbLabel is not null) bdpResultMbLabel.Text = $"BDP: {bdpMb:F2} MB ({bdpKb:N0} KB / {bdpBytes:N0} Bytes)";
        if (bdpResultRwinLabel is not null) bdpResultRwinLabel.Text = $"Recommended RWIN: {bdpMb:F2} MB (1x minimum) to {bdpMb * 2.0:F2} MB (2x buffer)";

        // "normal" covers everything from 1 MiB up to and including 16 MiB, because the tests
        // below use a strict greater-than and strict less-than.
        string autoTuningValue = "normal";
        string autoTuningDesc = "normal (Recommended for Gigabit & modern broadband - scales to 16 MB)";
        // Examples: 10 Gbps at 120 ms gives 150,000,000 bytes, which is "experimental". 50 Mbps at
        // 5 ms gives 31,250 bytes, which is "highlyrestricted". 100 Mbps at 35 ms gives 437,500
        // bytes, which is "restricted".
        if (bdpBytes > 16777216.0)
        {
            autoTuningValue = "experimental";
            autoTuningDesc = "experimental (Required for high BDP > 16 MB - scales window up to 64 MB)";
        }
        else if (bdpBytes < 65536.0)
        {
            autoTuningValue = "highlyrestricted";
            autoTuningDesc = "highlyrestricted (Window scaled very conservatively for very low-speed lines)";
        }
        else if (bdpBytes < 1048576.0)
        {
            autoTuningValue = "restricted";
            autoTuningDesc = "restricted (Window scaled up to 1 MB for basic broadband)";
        }

        if (bdpAutoTuningLabel is not null) bdpAutoTuningLabel.Text = "Recommended Windows Auto-Tuning: " + autoTuningDesc;
        // Dividing bits·ms by 8000 is the same as converting ms to seconds and dividing by 8 as in
        // the calculation above. N0 and G format with the current culture, although the inputs are
        // parsed with the invariant culture.
        if (bdpFormulaLabel is not null) bdpFormulaLabel.Text = $"Formula: BDP = [{speed:G} {unit} ({bps:N0} bps) × {latencyMs:G} ms] / 8000 = {bdpBytes:N0} Bytes ({bdpMb:F2} MB)";
        // Uses the short auto-tuning keyword, not the longer description shown in the auto-tuning
        // label.
        if (bdpThroughputLabel is not null) bdpThroughputLabel.Text = "BDP estimate with " + autoTuningValue + " auto-tuning; measured throughput depends on complete network path.";
    }
}
