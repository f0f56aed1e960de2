/*
 * Keeps the form's setting combo boxes, speed slider and receive-window (RWIN) controls in step
 * with the loaded adapter and TCP values, and stages the user's changes. BuildSettingRow registers
 * each combo in a key dictionary, and the three dictionaries are later walked by
 * UpdateUiWithCurrentSettings, which picks values through GetCurrentValue and
 * SelectMatchingOrAppend. The shared isUpdatingUi flag separates code-driven changes from user
 * changes. Blocks that set controls programmatically raise it, and the handlers that check it then
 * skip saving and staging. The slider and RWIN paths push chosen values into combos the same way
 * and then stage them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FennoRio.TcpTweaker
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Builds one labelled combo row for a setting and registers the combo in combos under
        /// def.Key; a second row with the same key replaces the earlier entry.
        /// </summary>
        private Control BuildSettingRow(SettingDefinition def, Dictionary<string, ComboBox> combos, Action<SettingDefinition>? onHover = null)
        {
            // Fixed layout: the name label sits at the top, the combo below it at y=24 (210 wide),
            // and the description to the right starting at x=220.
            var panel = new Panel { Width = 560, Height = 62, Margin = new Padding(0, 2, 0, 4) };

            var lbl = new Label
            {
                Text = def.DisplayName,
                Font = Theme.BodyBoldFont,
                ForeColor = Theme.Navy,
                Location = new Point(0, 2),
                AutoSize = true
            };

            var combo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = Theme.BodyFont,
                Location = new Point(0, 24),
                Width = 210
            };

            // No item is selected here; a selection first arrives from UpdateUiWithCurrentSettings
            // or the staging paths.
            foreach (var opt in def.AllowedValues)
            {
                combo.Items.Add(opt);
            }

            // Registered before the handler is attached; the dictionary is what the update and
            // staging code iterates, so an unregistered combo would never show current values.
            combos[def.Key] = combo;

            // Only user-driven selections are staged; selections made inside isUpdatingUi blocks
            // fall through without effect.
            combo.SelectedIndexChanged += (_, _) =>
            {
                if (!isUpdatingUi && combo.SelectedItem != null)
                {
                    var sel = combo.SelectedItem.ToString() ?? "";
                    // For the window size, the RWIN sliders follow the combo. Text containing
                    // "Default" maps to 0, otherwise the first integer is used, e.g. "65535 (64
                    // KB)" gives 65535. Because the flag is clear here, SetRwinValue also stages
                    // TcpWindowSize and reselects AutoTuningLevel, whose own handler may then
                    // stage that key too.
                    if (def.Key.Equals("TcpWindowSize", StringComparison.OrdinalIgnoreCase))
                    {
                        if (sel.Contains("Default", StringComparison.OrdinalIgnoreCase))
                        {
                            SetRwinValue(0);
                        }
                        else
                        {
                            SetRwinValue(ExtractFirstInt(sel, 0));
                        }
                    }
                    // Any manual pick moves the profile selection to Custom before the value is
                    // staged.
                    if (radioCustom != null) radioCustom.Checked = true;
                    // Runs after SetRwinValue, so for TcpWindowSize the combo's own text is the
                    // last value staged for the key.
                    StageSingleSetting(def.Key, sel, def.Category);
                }
            };

            // Both the label and the combo raise the hover callback, so the help text updates over
            // either one.
            if (onHover != null)
            {
                combo.MouseEnter += (_, _) => onHover(def);
                lbl.MouseEnter += (_, _) => onHover(def);
            }

            var desc = new Label
            {
                Text = def.Description,
                Font = Theme.SmallFont,
                ForeColor = Theme.Muted,
                Location = new Point(220, 4),
                Size = new Size(335, 54)
            };

            panel.Controls.AddRange(new Control[] { lbl, combo, desc });
            return panel;
        }

        /// <summary>
        /// Fills the help panel from the definition; RegistryPath and ValueName are joined with a
        /// backslash into a single path line.
        /// </summary>
        private void OnGamingSettingHover(SettingDefinition def)
        {
            gamingSettingHelpLabel.Text = $"📌 {def.DisplayName}\r\n\r\n" +
                                          $"Category: {def.Category}\r\n" +
                                          $"Registry / Source: {def.RegistryPath}\\{def.ValueName}\r\n" +
                                          $"Default Value: {def.DefaultValue}\r\n" +
                                          $"Gaming Recommended: {def.GamingValue}\r\n\r\n" +
                                          $"Explanation:\r\n{def.Description}";
        }

        /// <summary>
        /// The saved speed (6 when none is passed back) is clamped to the slider range so an
        /// out-of-range stored value cannot throw. It is set under the guard so
        /// OnSpeedSliderChanged does not save it back or stage settings.
        /// </summary>
        private async Task LoadInitialDataAsync()
        {
            isUpdatingUi = true;
            try
            {
                speedSlider.Value = Math.Clamp(NetworkService.GetSavedConnectionSpeed(6), speedSlider.Minimum, speedSlider.Maximum);
            }
            finally
            {
                isUpdatingUi = false;
            }
            // Called explicitly because the guarded assignment above does not produce the label
            // update.
            UpdateSpeedSliderLabels(speedSlider.Value);
            await RefreshAllDataAsync();
        }

        /// <summary>
        /// Non-awaitable wrapper for callers that cannot await; the caller gets no completion or
        /// error from it.
        /// </summary>
        private async void RefreshAllData()
        {
            await RefreshAllDataAsync();
        }

        private void UpdateUiWithCurrentSettings()
        {
            // The previous flag value is restored instead of false, so this can run inside another
            // guarded block without clearing the outer guard early.
            var oldUpdating = isUpdatingUi;
            isUpdatingUi = true;
            try
            {
                foreach (var (key, combo) in tcpControlCombos)
                {
                    SelectMatchingOrAppend(combo, GetCurrentValue(key));
                }

                foreach (var (key, combo) in advancedControlCombos)
                {
                    SelectMatchingOrAppend(combo, GetCurrentValue(key));
                }

                foreach (var (key, combo) in gamingControlCombos)
                {
                    SelectMatchingOrAppend(combo, GetCurrentValue(key));
                }

                // Reloaded values reflect the system state, so both radio groups return to
                // Current.
                if (advRadioCurrent != null) advRadioCurrent.Checked = true;
                if (radioCurrent != null) radioCurrent.Checked = true;

                if (selectedAdapter != null)
                {
                    mtuBox.Text = selectedAdapter.CurrentMtu.ToString();
                }

                SyncRwinSliderWithCurrent();
            }
            finally
            {
                isUpdatingUi = oldUpdating;
            }
        }

        /// <summary>
        /// Lookup order: adapter settings, then TCP settings, skipping blanks and the "default:
        /// n/a" placeholder. Next come placeholder values, then alias keys, then netsh display
        /// labels. For example, if the adapter holds "default: n/a" and TCP has nothing, the second
        /// pass returns "default: n/a".
        /// </summary>
        private string GetCurrentValue(string key)
        {
            if (currentAdapterSettings.TryGetValue(key, out var adapterVal))
            {
                if (!string.IsNullOrWhiteSpace(adapterVal) && !adapterVal.Equals("default: n/a", StringComparison.OrdinalIgnoreCase))
                    return adapterVal;
            }

            if (currentTcpSettings.TryGetValue(key, out var tcpVal))
            {
                if (!string.IsNullOrWhiteSpace(tcpVal) && !tcpVal.Equals("default: n/a", StringComparison.OrdinalIgnoreCase))
                    return tcpVal;
            }

            // adapterVal and tcpVal are null when their lookups failed, which IsNullOrWhiteSpace
            // treats as blank.
            if (!string.IsNullOrWhiteSpace(adapterVal)) return adapterVal;
            if (!string.IsNullOrWhiteSpace(tcpVal)) return tcpVal;

            // Special key alias fallbacks
            if (key.Equals("HostPriority", StringComparison.OrdinalIgnoreCase) &&
                currentTcpSettings.TryGetValue("HostsPriority", out var hostsPriority))
                return hostsPriority;

            // Aliases run in both directions, so either spelling finds a value stored under the
            // other.
            if (key.Equals("HostsPriority", StringComparison.OrdinalIgnoreCase) &&
                currentTcpSettings.TryGetValue("HostPriority", out var hostPriority))
                return hostPriority;

            if (key.Equals("Size", StringComparison.OrdinalIgnoreCase) &&
                currentTcpSettings.TryGetValue("LanmanServerSize", out var lanmanServerSize))
                return lanmanServerSize;

            if (key.Equals("LanmanServerSize", StringComparison.OrdinalIgnoreCase) &&
                currentTcpSettings.TryGetValue("Size", out var size))
                return size;

            // Live netsh labels
            string netshLabel;
            // Maps setting keys to the labels under which netsh output is stored in
            // currentTcpSettings.
            switch (key)
            {
                case "AutoTuningLevel": netshLabel = "Receive Window Auto-Tuning Level"; break;
                case "CongestionProvider": netshLabel = "Add-On Congestion Control Provider"; break;
                case "ReceiveSideScaling": netshLabel = "Receive-Side Scaling State"; break;
                case "ReceiveSegmentCoalescing": netshLabel = "Receive Segment Coalescing State"; break;
                case "EcnCapability": netshLabel = "ECN Capability"; break;
                case "Timestamps": netshLabel = "RFC 1323 Timestamps"; break;
                case "InitialRto": netshLabel = "Initial RTO"; break;
                case "MaxSynRetransmissions": netshLabel = "Max SYN Retransmissions"; break;
                case "NonSackRttResiliency": netshLabel = "Non Sack Rtt Resiliency"; break;
                default: netshLabel = key; break;
            }

            if (currentTcpSettings.TryGetValue(netshLabel, out var netshValue))
                return netshValue;

            // An empty result is shown as "Unavailable" by SelectMatchingOrAppend.
            return "";
        }

        /// <summary>
        /// Items are compared by ChoiceToken, not raw text. When nothing matches, the target is
        /// appended, so the list can grow, and later calls with the same value match the appended
        /// item. Changing SelectedIndex raises SelectedIndexChanged, which is why callers wrap this
        /// in the isUpdatingUi guard.
        /// </summary>
        private static void SelectMatchingOrAppend(ComboBox combo, string target)
        {
            if (string.IsNullOrWhiteSpace(target))
            {
                target = "Unavailable";
            }

            var token = TcpInspection.ChoiceToken(target);
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (TcpInspection.ChoiceToken(combo.Items[i]?.ToString() ?? "") == token)
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
            combo.Items.Add(target);
            combo.SelectedIndex = combo.Items.Count - 1;
        }

        /// <summary>
        /// Takes the first run of digits with an optional minus sign: "-5 ms" gives -5, "Default"
        /// gives the fallback. A digit run too large for int fails TryParse and also gives the
        /// fallback.
        /// </summary>
        private static int ExtractFirstInt(string text, int fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            var match = Regex.Match(text, @"-?\d+");
            return match.Success && int.TryParse(match.Value, out var val) ? val : fallback;
        }

        private async void OnAdapterChanged()
        {
            // Ignored during programmatic updates and while an inspection is running, which is
            // signalled by a non-null inspectionCancellation.
            if (isUpdatingUi || inspectionCancellation != null) return;

            if (adapterCombo.SelectedItem is NetworkAdapterInfo info)
            {
                selectedAdapter = info;
                await RefreshAllDataAsync();
            }
        }

        /// <summary>
        /// Any value outside 1–9 falls to the last arm. The hint has three tiers: 6 and above, 2
        /// and below, and 3–5.
        /// </summary>
        private void UpdateSpeedSliderLabels(int val)
        {
            string name = val switch
            {
                1 => "1 - 5 Mbps (Legacy DSL / Dialup)",
                2 => "10 - 25 Mbps (Basic Broadband)",
                3 => "50 Mbps (Standard Cable)",
                4 => "100 Mbps (Fast Cable / VDSL)",
                5 => "250 Mbps (Fiber / DOCSIS 3.0)",
                6 => "500 Mbps (High-Speed Fiber)",
                7 => "1 Gbps (Gigabit Fiber)",
                8 => "2.5 Gbps (Multi-Gigabit)",
                9 => "5 Gbps (Ultra Fiber)",
                _ => "10+ Gbps (Enterprise Multi-Gigabit)"
            };
            speedValueLabel.Text = name;

            if (val >= 6)
            {
                speedHintLabel.Text = "Gigabit+ detected: Auto-Tuning = Normal, Congestion = Cubic, RSS = Enabled, RSC = Enabled.";
            }
            else if (val <= 2)
            {
                speedHintLabel.Text = "Low bandwidth: Auto-Tuning = Restricted, Congestion = Default, Timestamps = Disabled.";
            }
            else
            {
                speedHintLabel.Text = "Standard Broadband: Auto-Tuning = Normal, Congestion = Cubic, RSS = Enabled.";
            }
        }

        private void OnSpeedSliderChanged()
        {
            var val = speedSlider.Value;
            UpdateSpeedSliderLabels(val);
            // Only user moves are persisted; the guarded load in LoadInitialDataAsync skips this.
            if (!isUpdatingUi) NetworkService.SaveConnectionSpeed(val);

            if (!isUpdatingUi && radioOptimal != null && !radioOptimal.Checked)
            {
                radioOptimal.Checked = true;
            }

            if (!isUpdatingUi)
            {
                StageSpeedOptimizedSettings(val);
            }
        }

        /// <summary>
        /// Combos are set under the guard so their handlers do not stage each change one by one.
        /// StageCurrentTabSelections then runs once after the flag clears. Example: val 2 gives
        /// restricted / default / "65535 (64 KB)", and val 3 gives normal / cubic / "Default
        /// (Auto)". This path selects the window-size combo without calling SetRwinValue, so the
        /// RWIN sliders are not moved.
        /// </summary>
        private void StageSpeedOptimizedSettings(int val)
        {
            isUpdatingUi = true;
            try
            {
                var autoTune = val <= 2 ? "restricted" : "normal";
                var congestion = val <= 2 ? "default" : "cubic";
                var windowSize = val <= 2 ? "65535 (64 KB)" : "Default (Auto)";

                if (tcpControlCombos.TryGetValue("AutoTuningLevel", out var cbAuto))
                    SelectMatchingOrAppend(cbAuto, autoTune);

                if (tcpControlCombos.TryGetValue("CongestionProvider", out var cbCong))
                    SelectMatchingOrAppend(cbCong, congestion);

                if (tcpControlCombos.TryGetValue("TcpWindowSize", out var cbWnd))
                    SelectMatchingOrAppend(cbWnd, windowSize);

                // Force features to optimal states
                if (tcpControlCombos.TryGetValue("ScalingHeuristics", out var cbSh))
                    SelectMatchingOrAppend(cbSh, "disabled");

                if (tcpControlCombos.TryGetValue("ReceiveSideScaling", out var cbRss))
                    SelectMatchingOrAppend(cbRss, "enabled");

                if (tcpControlCombos.TryGetValue("ReceiveSegmentCoalescing", out var cbRsc))
                    SelectMatchingOrAppend(cbRsc, "enabled");

                if (tcpControlCombos.TryGetValue("DefaultTTL", out var cbTtl))
                    SelectMatchingOrAppend(cbTtl, "64");

                if (tcpControlCombos.TryGetValue("EcnCapability", out var cbEcn))
                    SelectMatchingOrAppend(cbEcn, "enabled");

                if (tcpControlCombos.TryGetValue("ChecksumOffload", out var cbChk))
                    SelectMatchingOrAppend(cbChk, "enabled");

                if (tcpControlCombos.TryGetValue("LargeSendOffload", out var cbLso))
                    SelectMatchingOrAppend(cbLso, "enabled");

                if (tcpControlCombos.TryGetValue("Timestamps", out var cbTs))
                    SelectMatchingOrAppend(cbTs, "disabled");

                if (tcpControlCombos.TryGetValue("InitialRto", out var cbRtoInit))
                    SelectMatchingOrAppend(cbRtoInit, "2000");

                if (tcpControlCombos.TryGetValue("MinRto", out var cbRtoMin))
                    SelectMatchingOrAppend(cbRtoMin, "300");

                if (tcpControlCombos.TryGetValue("NonSackRttResiliency", out var cbNsr))
                    SelectMatchingOrAppend(cbNsr, "disabled");

                if (tcpControlCombos.TryGetValue("MaxSynRetransmissions", out var cbSyn))
                    SelectMatchingOrAppend(cbSyn, "2");

                // DCA is the only forced feature that depends on speed: enabled from tier 6 up.
                if (tcpControlCombos.TryGetValue("EnableDCA", out var cbDca))
                    SelectMatchingOrAppend(cbDca, val >= 6 ? "enabled" : "disabled");
            }
            finally
            {
                isUpdatingUi = false;
            }

            // Called after the finally block so the flag is already cleared when staging runs.
            StageCurrentTabSelections();
        }

        /// <summary>
        /// Index 0 is reserved for "Default" and is only returned for bytes &lt;= 0. Otherwise the
        /// nearest step from index 1 onward wins, with differences computed in long to avoid int
        /// overflow. Because the comparison is strict, a tie keeps the lower index.
        /// </summary>
        private static int FindClosestRwinStep(int bytes)
        {
            if (bytes <= 0) return 0;
            int best = 1;
            long bestDiff = long.MaxValue;
            for (int i = 1; i < RwinSteps.Length; i++)
            {
                var diff = Math.Abs((long)RwinSteps[i].Value - bytes);
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Uses binary units with up to two decimals: 1536 gives "1.5 KB", 1048576 gives "1 MB",
        /// and 1000 gives "1000 B".
        /// </summary>
        private static string FormatBytesCompact(long bytes)
        {
            if (bytes >= 1024L * 1024L * 1024L)
                return $"{(bytes / (1024.0 * 1024.0 * 1024.0)):0.##} GB";
            if (bytes >= 1024L * 1024L)
                return $"{(bytes / (1024.0 * 1024.0)):0.##} MB";
            if (bytes >= 1024L)
                return $"{(bytes / 1024.0):0.##} KB";
            return $"{bytes} B";
        }

        /// <summary>
        /// Keeps the main and advanced RWIN controls identical. The sliders and labels show the
        /// nearest step, while the byte boxes show the exact value or "Default".
        /// </summary>
        private void SetRwinValue(int bytes)
        {
            var idx = bytes <= 0 ? 0 : FindClosestRwinStep(bytes);
            if (rwinSlider != null) rwinSlider.Value = idx;
            if (advRwinSlider != null) advRwinSlider.Value = idx;

            var step = RwinSteps[idx];
            var disp = step.DisplayText;
            var detail = step.DetailText;
            var bytesStr = bytes <= 0 ? "Default" : bytes.ToString();

            if (rwinValueLabel != null) rwinValueLabel.Text = disp;
            if (rwinDetailLabel != null) rwinDetailLabel.Text = detail;
            if (rwinBytesBox != null) rwinBytesBox.Text = bytesStr;

            if (advRwinValueLabel != null) advRwinValueLabel.Text = disp;
            if (advRwinDetailLabel != null) advRwinDetailLabel.Text = detail;
            if (advRwinBytesBox != null) advRwinBytesBox.Text = bytesStr;

            // Only a user-originated change is staged and mirrored into the combos.
            if (!isUpdatingUi)
            {
                if (radioCustom != null) radioCustom.Checked = true;
                if (advRadioCustom != null) advRadioCustom.Checked = true;

                // "Default (Auto)" is the same text StageSpeedOptimizedSettings selects, so both
                // paths match the same combo item.
                var rwinVal = bytes <= 0 ? "Default (Auto)" : bytes.ToString();
                StageSingleSetting("TcpWindowSize", rwinVal, "TCP Receive Window (RWIN)");

                if (tcpControlCombos.TryGetValue("TcpWindowSize", out var cb))
                    SelectMatchingOrAppend(cb, rwinVal);

                // Auto-tuning follows the window size: 0 gives normal, 65535 gives restricted,
                // 65536 up to 16777216 gives normal, and anything larger gives experimental.
                string targetAutoTune = bytes switch
                {
                    <= 0 => "normal",
                    <= 65535 => "restricted",
                    <= 16777216 => "normal",
                    _ => "experimental"
                };

                if (tcpControlCombos.TryGetValue("AutoTuningLevel", out var cbTune))
                    SelectMatchingOrAppend(cbTune, targetAutoTune);
            }
        }

        /// <summary>
        /// Blank, "default" or "0" resets to Default. Any other text uses its first integer,
        /// clamped to 16384…1073741823 (2^30 − 1). Units are ignored, so "2 MB" becomes 2 and is
        /// clamped to 16384. Text without digits yields -1 and is clamped the same way.
        /// </summary>
        private void ApplyCustomRwinByteInput()
        {
            var txt = rwinBytesBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(txt) || txt.Equals("default", StringComparison.OrdinalIgnoreCase) || txt == "0")
            {
                SetRwinValue(0);
                return;
            }

            var bytes = ExtractFirstInt(txt, -1);
            if (bytes < 16384) bytes = 16384;
            if (bytes > 1073741823) bytes = 1073741823;
            SetRwinValue(bytes);
        }

        /// <summary>
        /// Same parsing and clamping as ApplyCustomRwinByteInput, but for the advanced box, which
        /// may not exist.
        /// </summary>
        private void ApplyCustomAdvRwinByteInput()
        {
            if (advRwinBytesBox == null) return;
            var txt = advRwinBytesBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(txt) || txt.Equals("default", StringComparison.OrdinalIgnoreCase) || txt == "0")
            {
                SetRwinValue(0);
                return;
            }

            var bytes = ExtractFirstInt(txt, -1);
            if (bytes < 16384) bytes = 16384;
            if (bytes > 1073741823) bytes = 1073741823;
            SetRwinValue(bytes);
        }
    }
}
