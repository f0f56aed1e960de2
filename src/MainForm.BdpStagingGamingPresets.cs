/*
 * Stages receive-window and auto-tuning recommendations from the bandwidth and latency typed into
 * the BDP calculator, can fill that latency from a live probe, and builds the form's Gaming &
 * Latency and Presets tabs. Both stagers read the same two boxes, turn speed into bits per second
 * and latency into seconds, and divide by eight to get bytes in flight. StageAllBdpRecommendations
 * runs the window stager before the auto-tuning one. The live probe writes a measured round trip
 * into the latency box and recalculates, but stages nothing itself. Both tabs hand their staging
 * to ApplyPreset, keyed by a preset id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FennoRio.TcpTweaker
{
    public sealed partial class MainForm : Form
    {
        #region BDP Calculator Quick Stage

        /// <summary>
        /// Computes the BDP and stages an AutoTuningLevel pending change whose level follows the
        /// BDP size. It also moves the matching combo, so the on-screen selection agrees with the
        /// pending list.
        /// </summary>
        private void StageBdpAutoTuningRecommendation()
        {
            // Without both boxes there is nothing to read, so the method returns without touching
            // the status text or the pending changes.
            if (bdpSpeedBox == null || bdpLatencyBox == null) return;

            // A comma is turned into a dot, so a decimal comma typed as 1,5 parses as 1.5 under
            // the invariant culture used below.
            string speedText = bdpSpeedBox.Text.Trim().Replace(',', '.');
            string latencyText = bdpLatencyBox.Text.Trim().Replace(',', '.');

            // Unparseable text, zero or a negative speed ends the method silently, and the status
            // label keeps whatever it showed before.
            if (!double.TryParse(speedText, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double speedVal) || speedVal <= 0.0)
            {
                return;
            }

            if (!double.TryParse(latencyText, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double latencyVal) || latencyVal <= 0.0)
            {
                return;
            }

            // Only the exact strings Gbps and kbps change the multiplier. No combo, no selection
            // or any other item falls through to Mbps, so 100 in Mbps gives 100,000,000 bits per
            // second.
            string speedUnit = bdpSpeedUnitCombo?.SelectedItem?.ToString() ?? "Mbps";
            double bps;
            if (speedUnit == "Gbps")
            {
                bps = speedVal * 1000000000.0;
            }
            else if (speedUnit == "kbps")
            {
                bps = speedVal * 1000.0;
            }
            else
            {
                bps = speedVal * 1000000.0;
            }

            // Latency is entered in milliseconds, so 40 ms becomes 0.04 s. With 100 Mbps that
            // gives 100,000,000 × 0.04 / 8 = 500,000 bytes in flight, the amount the window must
            // cover to keep the link busy.
            double latencySeconds = latencyVal / 1000.0;
            double bdpBytes = (bps * latencySeconds) / 8.0;

            string targetTuningVal;
            // Same thresholds, in the same order, as the level the BDP tab shows: above 16 MiB
            // (16777216) picks "experimental", below 64 KiB (65536) "highlyrestricted", below 1 MiB
            // (1048576) "restricted", and everything between, both bounds included, picks "normal".
            // The 500,000-byte example above lands on "restricted".
            if (bdpBytes > 16777216.0) targetTuningVal = "experimental";
            else if (bdpBytes < 65536.0) targetTuningVal = "highlyrestricted";
            else if (bdpBytes < 1048576.0) targetTuningVal = "restricted";
            else targetTuningVal = "normal";

            // If tcpControlCombos has no tuning combo, the change is still staged; only the
            // on-screen selection is skipped.
            if (tcpControlCombos.TryGetValue("AutoTuningLevel", out ComboBox tuningCombo))
            {
                SelectMatchingOrAppend(tuningCombo, targetTuningVal);
            }

            // The entry is keyed by setting name, so staging again replaces the earlier entry
            // instead of adding a second. The current value is read at this point so the pending
            // list can show the old value against the new one.
            pendingChanges["AutoTuningLevel"] = CreatePendingChange(
                "AutoTuningLevel",
                "Core TCP/IP Stack",
                "TCP Window Auto-Tuning Level",
                "Global",
                GetCurrentValue("AutoTuningLevel"),
                targetTuningVal);

            // The list is refreshed before the status text, so both reflect the entry just
            // written.
            UpdatePendingListUi();
            statusLabel.Text = $"Staged AutoTuningLevel = '{targetTuningVal}' ({pendingChanges.Count} pending). Click 'Apply Changes' to write.";
        }

        /// <summary>
        /// Same input parsing and BDP math as StageBdpAutoTuningRecommendation, but it stages a
        /// receive window size. Both methods must stay in step if the unit handling changes.
        /// </summary>
        private void StageBdpRwinRecommendation()
        {
            if (bdpSpeedBox == null || bdpLatencyBox == null) return;

            string speedText = bdpSpeedBox.Text.Trim().Replace(',', '.');
            string latencyText = bdpLatencyBox.Text.Trim().Replace(',', '.');

            if (!double.TryParse(speedText, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double speedVal) || speedVal <= 0.0)
            {
                return;
            }

            if (!double.TryParse(latencyText, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double latencyVal) || latencyVal <= 0.0)
            {
                return;
            }

            string speedUnit = bdpSpeedUnitCombo?.SelectedItem?.ToString() ?? "Mbps";
            double bps;
            if (speedUnit == "Gbps")
            {
                bps = speedVal * 1000000000.0;
            }
            else if (speedUnit == "kbps")
            {
                bps = speedVal * 1000.0;
            }
            else
            {
                bps = speedVal * 1000000.0;
            }

            double latencySeconds = latencyVal / 1000.0;
            double bdpBytes = (bps * latencySeconds) / 8.0;

            // The BDP is rounded to whole bytes and clamped to 16,384 .. 1,073,741,823 before the
            // cast, which also keeps the cast inside int range. For example, 10 Mbps at 5 ms gives
            // 6,250 bytes and is raised to 16,384, while 1 Gbps at 40 ms gives 5,000,000.
            // Math.Round rounds half to even, so 6,250.5 would become 6,250.
            int targetRwinVal = (int)Math.Clamp(Math.Round(bdpBytes), 16384.0, 1073741823.0);

            // The staging happens through SetRwinValue; this method writes no pendingChanges entry
            // directly.
            SetRwinValue(targetRwinVal);
            UpdatePendingListUi();
            statusLabel.Text = $"Staged TCP Receive Window (RWIN) = {targetRwinVal:N0} bytes ({pendingChanges.Count} pending). Click 'Apply Changes' to write.";
        }

        /// <summary>
        /// Runs both stagers and then replaces the status text they set with a combined summary. If
        /// either input is invalid, the inner methods return silently and the summary still reports
        /// the pending count. The window goes first because SetRwinValue picks an auto-tuning level
        /// of its own; the BDP auto-tuning recommendation staged last is the one that stays.
        /// </summary>
        private void StageAllBdpRecommendations()
        {
            StageBdpRwinRecommendation();
            StageBdpAutoTuningRecommendation();
            statusLabel.Text = $"All BDP recommendations staged ({pendingChanges.Count} pending). Click 'Apply Changes' to write.";
        }

        /// <summary>
        /// Measures a round trip to public hosts and writes it into the latency box. ICMP is tried
        /// first, host by host, and TCP connect timing runs only when every ping has failed. The
        /// timeouts alone add up to 4 × 1.2 s plus 4 × 1.5 s, about 10.8 s, before the probe gives
        /// up.
        /// </summary>
        private async System.Threading.Tasks.Task MeasureLivePingForBdpAsync()
        {
            // The button stays disabled across the awaits so a second click cannot start an
            // overlapping probe; the finally block restores it.
            if (bdpTestPingButton != null)
            {
                bdpTestPingButton.Enabled = false;
                bdpTestPingButton.Text = "Measuring...";
            }

            if (bdpLatencyStatusLabel != null)
            {
                bdpLatencyStatusLabel.Text = "Testing live network latency...";
                bdpLatencyStatusLabel.ForeColor = Theme.Cobalt;
            }

            try
            {
                this.UseWaitCursor = true;
                (long Ms, string Source, string Target)? result = null;

                // 1. Try ICMP via System.Net.NetworkInformation.Ping
                string[] icmpTargets = { "1.1.1.1", "8.8.8.8", "9.9.9.9", "www.google.com" };
                // Hosts are tried in order and the first successful reply wins. An exception for
                // one host is swallowed so the next host is still tried.
                foreach (var host in icmpTargets)
                {
                    try
                    {
                        using var ping = new System.Net.NetworkInformation.Ping();
                        var reply = await ping.SendPingAsync(NetworkService.ProbeTarget(host), 1200);
                        if (reply.Status == System.Net.NetworkInformation.IPStatus.Success && reply.RoundtripTime >= 0)
                        {
                            // A 0 ms reply is raised to 1 ms, because both stagers reject a
                            // latency of zero or below.
                            result = (Math.Max(1L, reply.RoundtripTime), "ICMP Ping", host);
                            break;
                        }
                    }
                    catch { }
                }

                // 2. Fallback: TCP Handshake RTT on port 443 or 53
                if (!result.HasValue)
                {
                    (string Host, int Port)[] tcpTargets =
                    {
                        ("1.1.1.1", 443),
                        ("8.8.8.8", 53),
                        ("www.google.com", 443),
                        ("www.cloudflare.com", 443)
                    };

                    // Runs only after every ICMP host has failed, trying each host and port pair
                    // in order.
                    foreach (var (host, port) in tcpTargets)
                    {
                        try
                        {
                            using var tcp = new System.Net.Sockets.TcpClient();
                            var sw = System.Diagnostics.Stopwatch.StartNew();
                            var connectTask = tcp.ConnectAsync(NetworkService.ProbeTarget(host), port);
                            // WhenAny races the connect against a 1.5 s delay. On timeout the
                            // connect is left running and the client is disposed at the end of the
                            // iteration. A refused or failed connect can finish first, but it
                            // throws on the await below and lands in the empty catch.
                            if (await System.Threading.Tasks.Task.WhenAny(connectTask, System.Threading.Tasks.Task.Delay(1500)) == connectTask)
                            {
                                await connectTask;
                                sw.Stop();
                                // The stopwatch spans the whole connect, so the handshake time
                                // stands in for the round trip. As with ICMP, the result is
                                // floored at 1 ms.
                                result = (Math.Max(1L, sw.ElapsedMilliseconds), "TCP Handshake", host);
                                break;
                            }
                        }
                        catch { }
                    }
                }

                if (result.HasValue)
                {
                    // Only the latency box is filled here; nothing is staged. CalculateBdp then
                    // refreshes the BDP results from the new value.
                    bdpLatencyBox.Text = result.Value.Ms.ToString();
                    if (bdpLatencyStatusLabel != null)
                    {
                        bdpLatencyStatusLabel.Text = $"Measured RTT: {result.Value.Ms} ms via {result.Value.Source} ({result.Value.Target})";
                        bdpLatencyStatusLabel.ForeColor = Theme.SuccessGreen;
                    }
                    CalculateBdp();
                }
                else
                {
                    if (bdpLatencyStatusLabel != null)
                    {
                        bdpLatencyStatusLabel.Text = "Live probe timed out (ICMP/TCP blocked). Enter latency manually or select a preset.";
                        bdpLatencyStatusLabel.ForeColor = Theme.DangerRed;
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached by failures outside the per-host catches, such as the UI updates in the
                // success branch.
                if (bdpLatencyStatusLabel != null)
                {
                    bdpLatencyStatusLabel.Text = $"Probe error: {ex.Message}. Select a preset or enter manually.";
                    bdpLatencyStatusLabel.ForeColor = Theme.DangerRed;
                }
            }
            finally
            {
                // Runs on success, timeout and error alike, so the cursor and the button never
                // stay in the busy state.
                this.UseWaitCursor = false;
                if (bdpTestPingButton != null)
                {
                    bdpTestPingButton.Enabled = true;
                    bdpTestPingButton.Text = "Test Live Ping";
                }
            }
        }

        #endregion

        #region Gaming & Latency Tab Builder

        /// <summary>
        /// Builds the Gaming &amp; Latency page. The top row holds a banner sized to its content,
        /// and below it a 60/40 split puts the setting rows on the left and the help text plus a
        /// stage-all button on the right.
        /// </summary>
        private TabPage BuildGamingLatencyTab()
        {
            TabPage page = new TabPage("Gaming & Latency")
            {
                BackColor = Theme.Canvas,
                Padding = new Padding(14)
            };

            TableLayoutPanel outerLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1
            };
            outerLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            outerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            InstructionCard instructions = Theme.CreateInstructionBanner(
                "Gaming & Anti-Lag Latency Optimization Guidance",
                "1. Review legacy TCP ACK and buffering overrides; effects depend on Windows and application behavior.  " +
                "2. Disable Windows Network Throttling and use a documented System Responsiveness value such as 10 or 20; effects vary by workload.  " +
                "3. Use 'Stage All Gaming Tweaks' or tune parameters individually.",
                Theme.Orange);
            outerLayout.Controls.Add(instructions, 0, 0);

            TableLayoutPanel splitLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1
            };
            splitLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
            splitLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));

            FennoRioCard gamingCard = new FennoRioCard
            {
                Dock = DockStyle.Fill,
                AccentColor = Theme.Orange,
                Padding = new Padding(18, 14, 18, 14)
            };
            FlowLayoutPanel gamingFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false
            };
            // AutoScroll lets the single, non-wrapping column of rows scroll when it is taller
            // than the card.
            gamingFlow.AutoScroll = true;

            gamingFlow.Controls.Add(new Label
            {
                Text = "Anti-Lag & Gaming Latency Tweaks",
                Font = Theme.CardTitleFont,
                ForeColor = Theme.Navy,
                AutoSize = true,
                UseMnemonic = false,
                Margin = new Padding(0, 0, 0, 10)
            });

            // Every adapter setting except MTU gets a row, in catalog order. All rows share
            // gamingControlCombos and the same hover handler.
            foreach (var setting in Catalog.AdapterSettings)
            {
                if (setting.Key == "MTU") continue;
                gamingFlow.Controls.Add(BuildSettingRow(setting, gamingControlCombos, OnGamingSettingHover));
            }

            // Rows for these global settings follow the adapter rows, in this array's order rather
            // than the catalog's.
            string[] gamingGlobalKeys =
            {
                "NetworkThrottlingIndex", "SystemResponsiveness", "MaxUserPort", "TcpTimedWaitDelay",
                "LargeSystemCache", "LanmanServerSize", "DnsPriority", "LocalPriority", "HostsPriority",
                "NetbtPriority", "NegativeCacheTime", "MaxConnectionsPerServer", "MaxConnectionsPer1_0Server", "SynAttackProtect"
            };

            foreach (var key in gamingGlobalKeys)
            {
                // Keys are matched ignoring case. A key with no catalog entry is skipped without
                // error, so the tab can show fewer rows than there are keys.
                var setting = Catalog.GlobalSettings.FirstOrDefault(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
                if (setting != null)
                {
                    gamingFlow.Controls.Add(BuildSettingRow(setting, gamingControlCombos, OnGamingSettingHover));
                }
            }

            gamingCard.Controls.Add(gamingFlow);
            splitLayout.Controls.Add(gamingCard, 0, 0);

            FennoRioCard helpCard = new FennoRioCard
            {
                Dock = DockStyle.Fill,
                AccentColor = Theme.Cobalt,
                Padding = new Padding(18, 14, 18, 14)
            };
            FlowLayoutPanel helpFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false
            };
            helpFlow.Controls.Add(new Label
            {
                Text = "How Gaming Tweaks Work",
                Font = Theme.CardTitleFont,
                ForeColor = Theme.Navy,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 10)
            });

            // The label is kept in a field rather than a local, so other members of the form can
            // rewrite the help text later. A MaximumSize of 600 by 0 wraps the text at 600 pixels
            // with no height limit.
            gamingSettingHelpLabel = new Label
            {
                Text = "Select or hover over any tweak on the left to inspect its registry path, default behavior, and latency benefits.\r\n\r\n" +
                       "• Nagle's Algorithm (TCPNoDelay): When enabled by default, Windows bundles small packets together before sending. Legacy overrides may not affect modern applications. Measure behavior before and after a change.\r\n\r\n" +
                       "• TCP Ack Frequency: Setting to 1 forces Windows to ACK every received packet immediately without waiting for a 200ms delayed timer.\r\n\r\n" +
                       "• System Responsiveness: MMCSS uses this value for scheduling background work. Values below 10 are treated as 20; this is not a foreground CPU guarantee.",
                Font = Theme.BodyFont,
                ForeColor = Theme.DarkText,
                AutoSize = true,
                MaximumSize = new Size(600, 0),
                Margin = new Padding(0, 0, 0, 20)
            };
            helpFlow.Controls.Add(gamingSettingHelpLabel);

            Button stageGamingButton = Theme.CreateButton("Stage All Gaming Tweaks", Theme.Orange, Color.White, false, 34);
            stageGamingButton.Click += (_, _) =>
            {
                // Stages through the same preset path the Presets tab uses, with the gaming id.
                // Unlike that tab, this leaves the selected tab as it is.
                ApplyPreset("gaming");
                MessageBox.Show(this, "All Gaming & Low Latency tweaks staged into pending list!\r\nClick 'Apply Changes' when ready.", "FennoRio.com TCP Tweaker", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            helpFlow.Controls.Add(stageGamingButton);

            helpCard.Controls.Add(helpFlow);
            splitLayout.Controls.Add(helpCard, 1, 0);

            outerLayout.Controls.Add(splitLayout, 0, 1);
            page.Controls.Add(outerLayout);

            return page;
        }

        #endregion

        #region Presets Tab

        /// <summary>
        /// Builds the Presets page, with one card and one Review &amp; Stage button for each
        /// catalog preset.
        /// </summary>
        private TabPage BuildPresetsTab()
        {
            TabPage page = new TabPage("Presets")
            {
                BackColor = Theme.Canvas,
                Padding = new Padding(14)
            };

            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            InstructionCard instructions = Theme.CreateInstructionBanner(
                "Tuning Presets & Optimization Profiles",
                "1. Choose a preset tailored to your workload (Competitive Gaming, Gigabit Fiber, Balanced Daily, or Windows Defaults).  " +
                "2. Click 'Review & Stage' to inspect all changes before writing to Registry.  " +
                "3. All presets can be reverted at any time.",
                Theme.Turquoise);
            layout.Controls.Add(instructions, 0, 0);

            Panel presetScroll = new Panel
            {
                Dock = DockStyle.Fill
            };
            presetScroll.AutoScroll = true;
            presetScroll.BackColor = Theme.Canvas;

            // The list docks to the top and sizes itself, so adding cards makes it taller and the
            // surrounding panel scrolls. Docking it to fill would hold it to the panel's height
            // instead.
            TableLayoutPanel presetList = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 1,
                AutoSize = true,
                BackColor = Color.Transparent
            };
            presetList.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            presetList.Controls.Add(new Label
            {
                Text = "One-Click Optimization Presets",
                Font = Theme.CardTitleFont,
                ForeColor = Theme.Navy,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 10)
            });

            foreach (PresetProfile preset in Catalog.Presets)
            {
                Color cardColor;
                // Three known ids get their own accent colour; any other id gets Muted. The same
                // colour is reused for the card's button.
                switch (preset.Id)
                {
                    case "gaming":
                        cardColor = Theme.Orange;
                        break;
                    case "broadband":
                        cardColor = Theme.Turquoise;
                        break;
                    case "balanced":
                        cardColor = Theme.Blue;
                        break;
                    default:
                        cardColor = Theme.Muted;
                        break;
                }

                // Each card has a fixed height of 118, so a long description has only that much
                // room.
                FennoRioCard card = new FennoRioCard
                {
                    Dock = DockStyle.Fill,
                    Height = 118,
                    AccentColor = cardColor,
                    Margin = new Padding(0, 0, 0, 12),
                    Padding = new Padding(16, 10, 16, 10)
                };

                TableLayoutPanel inner = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 2
                };
                // A 78/22 split puts the text on the left and the button on the right.
                inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 78));
                inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22));

                FlowLayoutPanel textFlow = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.TopDown,
                    WrapContents = false
                };
                textFlow.Controls.Add(new Label
                {
                    Text = preset.Title,
                    Font = Theme.SectionFont,
                    ForeColor = Theme.Navy,
                    AutoSize = true,
                    UseMnemonic = false
                });
                textFlow.Controls.Add(new Label
                {
                    Text = preset.Subtitle,
                    Font = Theme.BodyBoldFont,
                    ForeColor = Theme.Cobalt,
                    AutoSize = true,
                    Margin = new Padding(0, 2, 0, 3)
                });
                textFlow.Controls.Add(new Label
                {
                    Text = preset.Description,
                    Font = Theme.SmallFont,
                    ForeColor = Theme.DarkText,
                    AutoSize = true
                });
                inner.Controls.Add(textFlow, 0, 0);

                // The RightToLeft flow keeps the button against the right edge, and the top
                // padding moves it down by 12.
                FlowLayoutPanel actionFlow = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.RightToLeft,
                    Padding = new Padding(0, 12, 0, 0)
                };

                Button selectButton = Theme.CreateButton("Review & Stage", cardColor, Color.White, false, 34);
                // The lambda captures the loop variable. Since C# 5, each foreach iteration has
                // its own copy, so every button stages its own preset.
                selectButton.Click += (_, _) =>
                {
                    ApplyPreset(preset.Id);
                    // Switches to the first tab before the message box appears.
                    mainTabs.SelectedIndex = 0;
                    MessageBox.Show(this, $"Preset '{preset.Title}' staged!\r\nReview changes in the pending list and click 'Apply Changes'.", "FennoRio.com TCP Tweaker", MessageBoxButtons.OK, MessageBoxIcon.Information);
                };
                actionFlow.Controls.Add(selectButton);
                inner.Controls.Add(actionFlow, 1, 0);

                card.Controls.Add(inner);
                presetList.Controls.Add(card);
            }

            presetScroll.Controls.Add(presetList);
            layout.Controls.Add(presetScroll, 0, 1);
            page.Controls.Add(layout);

            return page;
        }

        #endregion
    }
}
