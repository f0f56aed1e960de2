/*
 * Builds the Advanced Settings tab and connects its controls to the pending-change workflow.
 * BuildAdvancedSettingsTab stacks four rows: an instruction banner, an RWIN card with preset
 * buttons, a byte text box and a slider, a scrolling two-column grid of group cards, and a
 * guidance card with preset radio buttons, a help label and Apply/Stage/Reset buttons.
 * BuildAdvancedGroupBox builds one card per catalog group and stores each item's combo box in
 * advancedControlCombos by key. When the user edits a combo, the Custom radio is checked and that
 * one setting is staged; hovering over a row writes its details into the help label.
 * SetAdvancedSettingsPreset puts every item's default or optimal value into its combo and adds or
 * removes a pending change for each item. The shared isUpdatingUi flag is raised during these
 * programmatic edits so the combo and radio handlers do not stage changes or reload data.
 */
namespace FennoRio.TcpTweaker;

public sealed partial class MainForm
{
    /// <summary>
    /// Assigns the fields that other methods read later: advRwinValueLabel, advRwinBytesBox,
    /// advRwinSlider, advRwinDetailLabel, the four advRadio buttons, advHelpLabel and
    /// advPendingSummaryLabel. Through BuildAdvancedGroupBox it also fills advancedControlCombos.
    /// Code that uses these fields needs this method to have run first.
    /// </summary>
    private TabPage BuildAdvancedSettingsTab()
    {
        var tabPage = new TabPage("Advanced Settings")
        {
            BackColor = Theme.Canvas,
            Padding = new Padding(12)
        };

        var mainLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 4,
            ColumnCount = 1
        };
        // The banner takes its natural height, the RWIN card and the guidance card get fixed
        // heights of 176 and 155 px, and the group grid gets all the remaining height.
        mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 176));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 155));

        var headerCard = Theme.CreateInstructionBanner(
            "Advanced Network Parameters & Host Resolution Tuning",
            "1. Fine-tune DNS priority, TTL caching, Type of Service (QoS), and network throttling.  2. Keep RWIN slider at 'Default (Auto)' unless diagnosing specific bandwidth limitations.  3. Choose 'Optimal' to stage workload presets for review, then click 'Apply Changes'.",
            accent: Theme.Navy);
        mainLayout.Controls.Add(headerCard, 0, 0);

        var rwinCard = new FennoRioCard
        {
            Dock = DockStyle.Fill,
            AccentColor = Theme.Cobalt,
            Padding = new Padding(14, 6, 14, 6)
        };
        var rwinTable = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3
        };
        // The three RWIN rows total 76 + 34 + 48 = 158 px. With the card's 6 px top and bottom
        // padding that is 170 px, which fits in the 176 px row of the main layout.
        rwinTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
        rwinTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        rwinTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

        var rwinTop = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        rwinTop.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        rwinTop.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        rwinTop.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var rwinValueFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true };
        rwinValueFlow.Controls.Add(new Label
        {
            Text = "TCP Receive Window (RWIN):",
            Font = Theme.SectionFont,
            ForeColor = Theme.Navy,
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 0)
        });

        // Stored in a field, not a local, so other methods can rewrite the readout after the tab
        // is built.
        advRwinValueLabel = new Label
        {
            Text = "Default (Auto / Dynamic)",
            Font = Theme.BodyBoldFont,
            ForeColor = Theme.Cobalt,
            AutoSize = true,
            Margin = new Padding(6, 4, 0, 0)
        };
        rwinValueFlow.Controls.Add(advRwinValueLabel);
        rwinTop.Controls.Add(rwinValueFlow, 0, 0);

        // With RightToLeft flow the first control added sits at the right edge. Left to right the
        // row reads: byte box, Set, Min, 64 KB, 16 MB, 64 MB, Max, Default.
        var rwinButtonsFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };

        var defBtn = Theme.CreateButton("Default", Theme.Surface, Theme.Muted, true, 28);
        defBtn.Padding = new Padding(6, 2, 6, 2);
        defBtn.Margin = new Padding(2, 2, 2, 2);
        // Default passes 0, the same value the Windows Default preset uses in
        // SetAdvancedSettingsPreset.
        defBtn.Click += (_, _) => SetRwinValue(0);

        var maxBtn = Theme.CreateButton("Max (1 GB)", Theme.Surface, Theme.Orange, true, 28);
        maxBtn.Padding = new Padding(6, 2, 6, 2);
        maxBtn.Margin = new Padding(2, 2, 2, 2);
        // 1073741823 is 2^30 − 1, one byte under 1 GiB.
        maxBtn.Click += (_, _) => SetRwinValue(1073741823);

        var btn64mb = Theme.CreateButton("64 MB", Theme.Surface, Theme.Cobalt, true, 28);
        btn64mb.Padding = new Padding(6, 2, 6, 2);
        btn64mb.Margin = new Padding(2, 2, 2, 2);
        // 67108864 = 64 × 1024 × 1024.
        btn64mb.Click += (_, _) => SetRwinValue(67108864);

        var btn16mb = Theme.CreateButton("16 MB", Theme.Surface, Theme.Cobalt, true, 28);
        btn16mb.Padding = new Padding(6, 2, 6, 2);
        btn16mb.Margin = new Padding(2, 2, 2, 2);
        // 16777216 = 16 × 1024 × 1024, the same value the Optimal preset applies.
        btn16mb.Click += (_, _) => SetRwinValue(16777216);

        var btn64kb = Theme.CreateButton("64 KB", Theme.Surface, Theme.Cobalt, true, 28);
        btn64kb.Padding = new Padding(6, 2, 6, 2);
        btn64kb.Margin = new Padding(2, 2, 2, 2);
        // 65535 is 2^16 − 1, one byte under 64 KiB.
        btn64kb.Click += (_, _) => SetRwinValue(65535);

        var minBtn = Theme.CreateButton("Min (16 KB)", Theme.Surface, Theme.Turquoise, true, 28);
        minBtn.Padding = new Padding(6, 2, 6, 2);
        minBtn.Margin = new Padding(2, 2, 2, 2);
        // 16384 = 16 × 1024.
        minBtn.Click += (_, _) => SetRwinValue(16384);

        var setBtn = Theme.CreateButton("Set", Theme.Surface, Theme.Cobalt, true, 28);
        setBtn.Padding = new Padding(6, 2, 6, 2);
        setBtn.Margin = new Padding(2, 2, 4, 2);
        // Set and the Enter key in the byte box both call ApplyCustomAdvRwinByteInput, so the two
        // ways of submitting a typed value behave the same.
        setBtn.Click += (_, _) => ApplyCustomAdvRwinByteInput();

        advRwinBytesBox = new TextBox
        {
            Text = "Default",
            Width = 105,
            Font = Theme.BodyBoldFont,
            TextAlign = HorizontalAlignment.Center,
            Margin = new Padding(4, 3, 2, 2)
        };
        advRwinBytesBox.KeyDown += (s, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // SuppressKeyPress stops the Enter key from being passed on to the single-line
                // text box once the input has been handled.
                e.SuppressKeyPress = true;
                ApplyCustomAdvRwinByteInput();
            }
        };

        rwinButtonsFlow.Controls.AddRange(new Control[]
        {
            defBtn,
            maxBtn,
            btn64mb,
            btn16mb,
            btn64kb,
            minBtn,
            setBtn,
            advRwinBytesBox
        });
        rwinTop.Controls.Add(rwinButtonsFlow, 0, 1);

        rwinTable.Controls.Add(rwinTop, 0, 0);

        // TrackBar.ValueChanged fires when Value is set in code as well as when the user drags, so
        // OnAdvRwinSliderChanged runs whenever something assigns Value.
        advRwinSlider = new TrackBar
        {
            Minimum = 0,
            Maximum = 17,
            Value = 0,
            TickStyle = TickStyle.BottomRight,
            Dock = DockStyle.Fill,
            Height = 34
        };
        // Every slider move goes through OnAdvRwinSliderChanged.
        advRwinSlider.ValueChanged += (_, _) => OnAdvRwinSliderChanged();
        rwinTable.Controls.Add(advRwinSlider, 0, 1);

        var rwinStepsTable = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Margin = Padding.Empty
        };
        rwinStepsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        rwinStepsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));

        var rwinStepsLabel = new Label
        {
            Text = "Default (Auto)  |  Min (16 KB)  |  64 KB  |  256 KB  |  1 MB  |  4 MB  |  16 MB (Auto-Tuning)  |  64 MB  |  256 MB  |  Max (1 GB)",
            Font = Theme.SmallFont,
            ForeColor = Theme.Muted,
            AutoSize = true,
            Margin = new Padding(0, 2, 0, 0)
        };
        rwinStepsTable.Controls.Add(rwinStepsLabel, 0, 0);

        advRwinDetailLabel = new Label
        {
            Text = "Windows Auto-Tuning manages RWIN dynamically (No registry override).",
            Font = Theme.SmallFont,
            ForeColor = Theme.Muted,
            TextAlign = ContentAlignment.TopRight,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 2, 0, 0)
        };
        rwinStepsTable.Controls.Add(advRwinDetailLabel, 1, 0);

        rwinTable.Controls.Add(rwinStepsTable, 0, 2);
        rwinCard.Controls.Add(rwinTable);

        mainLayout.Controls.Add(rwinCard, 0, 1);

        var scrollCanvas = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = Theme.Canvas
        };

        // Docked to the top with AutoSize, so the grid grows to the height of its cards. The
        // AutoScroll panel then shows a scroll bar when the grid is taller than the middle row.
        var groupsGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 1,
            AutoSize = true,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 0, 4, 0)
        };
        groupsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        groupsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

        // RowCount matches the number of groups. Each card is added without a cell address, so the
        // cards fill the rows in catalog order.
        var leftCol = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            RowCount = Catalog.AdvancedGroupsLeft.Count,
            AutoSize = true,
            BackColor = Color.Transparent
        };
        leftCol.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var group in Catalog.AdvancedGroupsLeft)
        {
            var groupBox = BuildAdvancedGroupBox(group);
            // The 8 px right margin here and the 8 px left margin on right-column cards give a 16
            // px gutter between the columns. The 12 px bottom margin separates stacked cards.
            groupBox.Margin = new Padding(0, 0, 8, 12);
            groupBox.Dock = DockStyle.Fill;
            leftCol.Controls.Add(groupBox);
        }
        groupsGrid.Controls.Add(leftCol, 0, 0);

        var rightCol = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            RowCount = Catalog.AdvancedGroupsRight.Count,
            AutoSize = true,
            BackColor = Color.Transparent
        };
        rightCol.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var group in Catalog.AdvancedGroupsRight)
        {
            var groupBox = BuildAdvancedGroupBox(group);
            groupBox.Margin = new Padding(8, 0, 0, 12);
            groupBox.Dock = DockStyle.Fill;
            rightCol.Controls.Add(groupBox);
        }
        groupsGrid.Controls.Add(rightCol, 1, 0);

        scrollCanvas.Controls.Add(groupsGrid);
        mainLayout.Controls.Add(scrollCanvas, 0, 2);

        var guidanceCard = new FennoRioCard
        {
            Dock = DockStyle.Fill,
            AccentColor = Theme.Cobalt,
            Padding = new Padding(14, 8, 14, 8)
        };
        var guidanceTable = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        guidanceTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
        guidanceTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));

        var instructionsStack = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false
        };

        var radioFlow = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(0, 0, 0, 4)
        };
        radioFlow.Controls.Add(new Label
        {
            Text = "Choose settings: ",
            Font = Theme.BodyBoldFont,
            ForeColor = Theme.Navy,
            AutoSize = true,
            Margin = new Padding(0, 3, 10, 0)
        });

        // The four radio buttons share radioFlow as their parent, so WinForms lets only one be
        // checked at a time. Current starts checked and its handler does not run here, because the
        // handlers are attached after construction.
        advRadioWindowsDefault = new RadioButton { Text = "Windows Default", AutoSize = true, Font = Theme.BodyFont, ForeColor = Theme.DarkText };
        advRadioCurrent = new RadioButton { Text = "Current", AutoSize = true, Font = Theme.BodyFont, ForeColor = Theme.DarkText, Checked = true };
        advRadioOptimal = new RadioButton { Text = "Optimal", AutoSize = true, Font = Theme.BodyFont, ForeColor = Theme.DarkText };
        advRadioCustom = new RadioButton { Text = "Custom", AutoSize = true, Font = Theme.BodyFont, ForeColor = Theme.DarkText };

        // Checking one radio raises CheckedChanged on both the radio being unchecked and the one
        // being checked. Each handler acts only when its own radio is checked. Custom has no
        // handler; the combo handlers check it to mark a manual edit.
        advRadioWindowsDefault.CheckedChanged += (_, _) =>
        {
            // The isUpdatingUi guard keeps programmatic radio changes made during a refresh from
            // re-applying a preset.
            if (!isUpdatingUi && advRadioWindowsDefault.Checked)
            {
                SetAdvancedSettingsPreset(optimal: false);
            }
        };
        advRadioCurrent.CheckedChanged += (_, _) =>
        {
            if (!isUpdatingUi && advRadioCurrent.Checked)
            {
                // Choosing Current reloads the live values through RefreshAllData, the same call
                // the Reset button makes.
                RefreshAllData();
            }
        };
        advRadioOptimal.CheckedChanged += (_, _) =>
        {
            if (!isUpdatingUi && advRadioOptimal.Checked)
            {
                SetAdvancedSettingsPreset(optimal: true);
            }
        };

        radioFlow.Controls.AddRange(new Control[]
        {
            advRadioWindowsDefault,
            advRadioCurrent,
            advRadioOptimal,
            advRadioCustom
        });
        instructionsStack.Controls.Add(radioFlow);

        // The label has a fixed 980 × 76 size with AutoEllipsis, so the four-line text from
        // OnAdvancedItemHover is cut off with an ellipsis instead of resizing the card.
        advHelpLabel = new Label
        {
            Text = "Hover over or select any advanced parameter above to view its registry path, default value, and optimization details.",
            Font = Theme.BodyFont,
            ForeColor = Theme.DarkText,
            BackColor = Theme.NoticeBackground,
            BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(10, 6, 10, 6),
            Size = new Size(980, 76),
            AutoEllipsis = true
        };
        instructionsStack.Controls.Add(advHelpLabel);

        guidanceTable.Controls.Add(instructionsStack, 0, 0);

        var actionStack = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(0, 4, 0, 0)
        };

        // RightToLeft places Apply at the right edge, Stage in the middle and Reset on the left.
        var buttonFlow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        var applyButton = Theme.CreateButton("✔ Apply Changes", Theme.Orange, Color.White, outline: false, height: 34);
        applyButton.Click += (_, _) => ApplyPendingChanges();
        var stageButton = Theme.CreateButton("＋ Stage Changes", Theme.Turquoise, Color.White, outline: false, height: 34);
        // Stage hands the current combo selections to StageAdvancedSelections, and Apply commits
        // whatever is pending through ApplyPendingChanges.
        stageButton.Click += (_, _) => StageAdvancedSelections();
        var resetButton = Theme.CreateButton("🔄 Reset", Theme.Surface, Theme.Cobalt, outline: true, height: 34);
        resetButton.Click += (_, _) => RefreshAllData();
        buttonFlow.Controls.AddRange(new Control[] { applyButton, stageButton, resetButton });
        actionStack.Controls.Add(buttonFlow);

        advPendingSummaryLabel = new Label
        {
            Text = "Staged Changes: 0",
            Font = Theme.BodyBoldFont,
            ForeColor = Theme.Navy,
            AutoSize = true,
            Margin = new Padding(0, 8, 0, 0)
        };
        actionStack.Controls.Add(advPendingSummaryLabel);

        guidanceTable.Controls.Add(actionStack, 1, 0);

        guidanceCard.Controls.Add(guidanceTable);
        mainLayout.Controls.Add(guidanceCard, 0, 3);
        tabPage.Controls.Add(mainLayout);

        return tabPage;
    }

    /// <summary>
    /// Builds one card per group with a two-column table: the labels take 63 % of the width and the
    /// combo takes 37 %. Each item's combo is stored in advancedControlCombos under its key by
    /// indexer assignment, so a repeated key leaves only the last combo reachable.
    /// </summary>
    private ModernGroupCard BuildAdvancedGroupBox(AdvancedGroupDefinition groupDef)
    {
        var groupBox = new ModernGroupCard
        {
            Title = groupDef.GroupTitle,
            Icon = groupDef.Icon,
            AccentColor = groupDef.AccentColor ?? Theme.Cobalt,
            ItemCount = groupDef.Items.Count,
            Dock = DockStyle.Fill,
            AutoSize = true
        };

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = groupDef.Items.Count,
            AutoSize = true,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 2, 0, 2)
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 63));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 37));

        for (var index = 0; index < groupDef.Items.Count; index++)
        {
            var item = groupDef.Items[index];
            // Each item gets a fixed 82 px row. A group with 3 items therefore has 246 px of rows
            // plus 4 px of table padding, whatever the length of its text.
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));

            var rowPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                Padding = new Padding(6, 4, 6, 4),
                Margin = Padding.Empty
            };

            var labelStack = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = Color.Transparent
            };

            var lblTitle = new Label
            {
                Text = item.FormattedDisplayName,
                Font = Theme.BodyBoldFont,
                ForeColor = Theme.DarkText,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 1)
            };

            var lblSubtitle = new Label
            {
                Text = !string.IsNullOrWhiteSpace(item.Subtitle) ? item.Subtitle : item.Key,
                Font = Theme.SmallFont,
                ForeColor = Theme.Muted,
                AutoSize = true,
                Margin = Padding.Empty
            };

            labelStack.Controls.Add(lblTitle);
            labelStack.Controls.Add(lblSubtitle);

            // Caps both AutoSize labels at the stack's width so long text wraps instead of
            // spilling into the combo column. The cap never goes below 100 px; for example, a 300
            // px stack gives a 296 px cap. A height of 0 means no height limit.
            labelStack.SizeChanged += (_, _) =>
            {
                var textWidth = Math.Max(100, labelStack.ClientSize.Width - 4);
                lblTitle.MaximumSize = new Size(textWidth, 0);
                lblSubtitle.MaximumSize = new Size(textWidth, 0);
            };

            rowPanel.Controls.Add(labelStack);

            var comboPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                Padding = new Padding(4, 8, 8, 8),
                Margin = Padding.Empty
            };

            var combo = new ComboBox
            {
                DropDownStyle = item.IsEditable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList,
                Font = Theme.BodyFont,
                FlatStyle = FlatStyle.Flat,
                Dock = DockStyle.Fill,
                Width = 220,
                Height = 30,
                BackColor = Theme.Surface,
                ForeColor = Theme.DarkText
            };
            foreach (var allowedValue in item.AllowedValues)
            {
                combo.Items.Add(allowedValue);
            }

            // SetAdvancedSettingsPreset looks combos up here by key to set preset values.
            advancedControlCombos[item.Key] = combo;

            // Each loop iteration declares a new rowPanel, comboPanel and item, so these local
            // functions work on their own row and not the last one built.
            void SetHover()
            {
                rowPanel.BackColor = Color.FromArgb(244, 248, 254);
                comboPanel.BackColor = Color.FromArgb(244, 248, 254);
                // Hovering also refreshes the help label with this item's details.
                OnAdvancedItemHover(item);
            }
            void ClearHover()
            {
                rowPanel.BackColor = Color.Transparent;
                comboPanel.BackColor = Color.Transparent;
            }

            rowPanel.MouseEnter += (_, _) => SetHover();
            rowPanel.MouseLeave += (_, _) => ClearHover();

            // The labels only set the highlight. It is cleared by the MouseLeave handlers on the
            // panels and the combo.
            labelStack.MouseEnter += (_, _) => SetHover();
            lblTitle.MouseEnter += (_, _) => SetHover();
            lblSubtitle.MouseEnter += (_, _) => SetHover();

            comboPanel.MouseEnter += (_, _) => SetHover();
            comboPanel.MouseLeave += (_, _) => ClearHover();

            combo.MouseEnter += (_, _) => SetHover();
            combo.MouseLeave += (_, _) => ClearHover();
            // Keyboard focus entering the combo also shows the item's help, but there is no Leave
            // handler, so focus alone never clears the highlight.
            combo.Enter += (_, _) => SetHover();

            // During a preset or refresh isUpdatingUi is true, so filling the combos
            // programmatically does not stage changes or switch to Custom. The null check covers
            // events raised before the radios exist, because these combos are built before the
            // guidance card. Checking Custom unchecks the other radios, whose handlers ignore
            // that.
            combo.SelectedIndexChanged += (_, _) =>
            {
                if (!isUpdatingUi)
                {
                    if (advRadioCustom != null)
                    {
                        advRadioCustom.Checked = true;
                    }
                    StageSingleAdvancedSetting(item.Key, combo.Text);
                }
            };
            // Only editable items stage typed text. On an editable combo a single pick from the
            // list can raise both SelectedIndexChanged and TextChanged, so
            // StageSingleAdvancedSetting may be called twice with the same key and text.
            combo.TextChanged += (_, _) =>
            {
                if (!isUpdatingUi && item.IsEditable)
                {
                    if (advRadioCustom != null)
                    {
                        advRadioCustom.Checked = true;
                    }
                    StageSingleAdvancedSetting(item.Key, combo.Text);
                }
            };

            comboPanel.Controls.Add(combo);

            table.Controls.Add(rowPanel, 0, index);
            table.Controls.Add(comboPanel, 1, index);
        }

        groupBox.Controls.Add(table);
        return groupBox;
    }

    /// <summary>
    /// Writes four lines: name and key, source, baseline versus optimal, and impact. It returns
    /// early if the help label has not been created yet.
    /// </summary>
    private void OnAdvancedItemHover(AdvancedGroupItem item)
    {
        if (advHelpLabel == null)
        {
            return;
        }

        advHelpLabel.Text = $"📌 {item.FormattedDisplayName}  [{item.Key}]\r\n" +
                            $"📂 Registry / Source: {item.RegistryOrSource}\r\n" +
                            $"⚙\uFE0F Baseline value: {item.DefaultValue}     |     ⚡ Optimal: {item.OptimalValue}\r\n" +
                            $"💡 Impact: {item.Description}";
    }

    /// <summary>
    /// Walks every item in the left groups and then the right groups, and puts the default or
    /// optimal value into its combo. The target is compared with the live value; a difference is
    /// staged, and a match removes any earlier staged entry for that key. The pending list is
    /// refreshed once at the end.
    /// </summary>
    private void SetAdvancedSettingsPreset(bool optimal)
    {
        // Raising isUpdatingUi silences the combo and radio handlers while values are set. The
        // finally block lowers the flag even if a step throws, so later user edits are still
        // handled.
        isUpdatingUi = true;
        try
        {
            foreach (var groupDef in Catalog.AdvancedGroupsLeft.Concat(Catalog.AdvancedGroupsRight))
            {
                foreach (var item in groupDef.Items)
                {
                    var targetValue = optimal ? item.OptimalValue : item.DefaultValue;
                    if (advancedControlCombos.TryGetValue(item.Key, out var combo))
                    {
                        SelectMatchingOrAppend(combo, targetValue);
                    }

                    var currentValue = GetCurrentValue(item.Key);
                    // The comparison ignores case, so a target of "Enabled" against a current
                    // "enabled" counts as unchanged and drops any staged change for the key.
                    if (!targetValue.Equals(currentValue, StringComparison.OrdinalIgnoreCase))
                    {
                        // An item whose source path contains Parameters\Interfaces is scoped to
                        // the selected adapter, for example "Ethernet" when that adapter is
                        // selected. Every other item, and any item when no adapter is selected, is
                        // scoped "Global".
                        var targetScope = item.RegistryOrSource.Contains("Parameters\\Interfaces") && selectedAdapter != null ? selectedAdapter.Name : "Global";
                        // TrimEnd strips trailing spaces and colons, so a label "TTL: " becomes
                        // "TTL". Indexer assignment replaces any earlier entry for the same key.
                        pendingChanges[item.Key] = CreatePendingChange(item.Key, groupDef.GroupTitle, item.LabelText.TrimEnd(' ', ':'), targetScope, currentValue, targetValue);
                    }
                    else
                    {
                        pendingChanges.Remove(item.Key);
                    }
                }
            }

            // RWIN is set inside the guarded block: 16777216 (16 MiB) for Optimal and 0 for
            // Windows Default.
            if (optimal)
            {
                SetRwinValue(16777216);
            }
            else
            {
                SetRwinValue(0);
            }
        }
        finally
        {
            isUpdatingUi = false;
        }

        // Runs after the flag is lowered, refreshing the pending list once for the whole preset
        // instead of once per item.
        UpdatePendingListUi();
    }
}
