/*
 * Keeps the RWIN sliders on the TCP and Advanced tabs in step with each other and with the current
 * TcpWindowSize value, and stages user edits and preset tweaks into the shared pendingChanges
 * dictionary. Each slider handler maps its index into RwinSteps, copies the step's texts onto both
 * tabs, and, unless isUpdatingUi is set, switches both radios to custom and stages TcpWindowSize
 * plus a suggested AutoTuningLevel tier. Entries in pendingChanges are keyed by setting key, so a
 * later staging for the same key replaces the earlier one. StageCurrentTabSelections and
 * ApplyPreset finish by calling UpdatePendingListUi, which redraws the list and every counter from
 * the dictionary.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Forms;

namespace FennoRio.TcpTweaker;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Handles the TCP tab slider; an index outside RwinSteps is ignored, so labels and staged
    /// values never read past the table.
    /// </summary>
    private void OnRwinSliderChanged()
    {
        if (rwinSlider == null)
            return;

        int idx = rwinSlider.Value;
        if (idx < 0 || idx >= RwinSteps.Length)
            return;

        var step = RwinSteps[idx];

        if (rwinValueLabel != null)
            rwinValueLabel.Text = step.DisplayText;
        if (rwinDetailLabel != null)
            rwinDetailLabel.Text = step.DetailText;
        if (rwinBytesBox != null)
            rwinBytesBox.Text = step.Value != 0 ? step.Value.ToString() : "Default";

        // Synchronize Advanced Tab Slider
        if (advRwinSlider != null && advRwinSlider.Value != idx)
        {
            advRwinSlider.Value = idx;
            if (advRwinValueLabel != null)
                advRwinValueLabel.Text = step.DisplayText;
            if (advRwinDetailLabel != null)
                advRwinDetailLabel.Text = step.DetailText;
            if (advRwinBytesBox != null)
                advRwinBytesBox.Text = step.Value != 0 ? step.Value.ToString() : "Default";
        }

        // When isUpdatingUi is set the slider is being moved by code, and nothing is staged or
        // re-marked as custom.
        if (!isUpdatingUi)
        {
            if (radioCustom != null) radioCustom.Checked = true;
            if (advRadioCustom != null) advRadioCustom.Checked = true;

            // The staged text is "Default (Auto)" while the box shows just "Default"; the combo is
            // matched against the staged text.
            string rwinVal = step.Value != 0 ? step.Value.ToString() : "Default (Auto)";
            StageSingleSetting("TcpWindowSize", rwinVal, "TCP Receive Window (RWIN)");
            // Echo the staged value into the TCP tab's TcpWindowSize combo so the dropdown and the
            // slider show the same choice; SelectMatchingOrAppend appends the value
            // when no item matches.
            if (tcpControlCombos.TryGetValue("TcpWindowSize", out var combo))
                SelectMatchingOrAppend(combo, rwinVal);

            // Dynamically suggest matching Advanced Algorithm/AutoTuning tier
            string suggestedTier = step.Value switch
            {
                0 => "normal",
                <= 65535 => "restricted",
                <= 16777216 => "normal",
                _ => "experimental"
            };
            // Worked tiers: 0 gives normal, 65535 gives restricted, 262144 falls within 16777216
            // and gives normal, and 33554432 gives experimental.
            if (tcpControlCombos.TryGetValue("AutoTuningLevel", out var tierCombo))
                SelectMatchingOrAppend(tierCombo, suggestedTier);
        }
    }

    /// <summary>
    /// Mirrors OnRwinSliderChanged for the Advanced tab, except that the suggested tier is staged
    /// directly instead of being selected in the TCP tab's AutoTuningLevel combo.
    /// </summary>
    private void OnAdvRwinSliderChanged()
    {
        if (advRwinSlider == null)
            return;

        int idx = advRwinSlider.Value;
        if (idx < 0 || idx >= RwinSteps.Length)
            return;

        var step = RwinSteps[idx];

        if (advRwinValueLabel != null)
            advRwinValueLabel.Text = step.DisplayText;
        if (advRwinDetailLabel != null)
            advRwinDetailLabel.Text = step.DetailText;
        if (advRwinBytesBox != null)
            advRwinBytesBox.Text = step.Value != 0 ? step.Value.ToString() : "Default";

        // Synchronize TCP Tab Slider
        if (rwinSlider != null && rwinSlider.Value != idx)
        {
            rwinSlider.Value = idx;
            if (rwinValueLabel != null)
                rwinValueLabel.Text = step.DisplayText;
            if (rwinDetailLabel != null)
                rwinDetailLabel.Text = step.DetailText;
            if (rwinBytesBox != null)
                rwinBytesBox.Text = step.Value != 0 ? step.Value.ToString() : "Default";
        }

        if (!isUpdatingUi)
        {
            if (advRadioCustom != null) advRadioCustom.Checked = true;
            if (radioCustom != null) radioCustom.Checked = true;

            string rwinVal = step.Value != 0 ? step.Value.ToString() : "Default (Auto)";
            StageSingleSetting("TcpWindowSize", rwinVal, "TCP Receive Window (RWIN)");
            if (tcpControlCombos.TryGetValue("TcpWindowSize", out var combo))
                SelectMatchingOrAppend(combo, rwinVal);

            // Dynamically suggest matching Advanced Algorithm/AutoTuning tier
            string suggestedTier = step.Value switch
            {
                0 => "normal",
                <= 65535 => "restricted",
                <= 16777216 => "normal",
                _ => "experimental"
            };
            // Stages the tier as a pending change; the TCP tab's AutoTuningLevel combo is not
            // touched here.
            StageSingleAdvancedSetting("AutoTuningLevel", suggestedTier);
        }
    }

    /// <summary>
    /// Sets both sliders and their texts from the current TcpWindowSize; blank text or text
    /// containing Default or n/a puts both at index 0 with the default texts.
    /// </summary>
    private void SyncRwinSliderWithCurrent()
    {
        string current = GetCurrentValue("TcpWindowSize");
        if (string.IsNullOrWhiteSpace(current) || current.Contains("Default", StringComparison.OrdinalIgnoreCase) || current.Contains("n/a", StringComparison.OrdinalIgnoreCase))
        {
            if (rwinSlider != null)
                rwinSlider.Value = 0;
            if (rwinValueLabel != null)
                rwinValueLabel.Text = "Default (Auto / Dynamic)";
            if (rwinDetailLabel != null)
                rwinDetailLabel.Text = "Windows Auto-Tuning manages RWIN dynamically (No registry override).";
            if (rwinBytesBox != null)
                rwinBytesBox.Text = "Default";

            if (advRwinSlider != null)
                advRwinSlider.Value = 0;
            if (advRwinValueLabel != null)
                advRwinValueLabel.Text = "Default (Auto / Dynamic)";
            if (advRwinDetailLabel != null)
                advRwinDetailLabel.Text = "Windows Auto-Tuning manages RWIN dynamically (No registry override).";
            if (advRwinBytesBox != null)
                advRwinBytesBox.Text = "Default";
        }
        else
        {
            // Parses the first integer in the current text, falling back to 0.
            int val = ExtractFirstInt(current, 0);
            // Values of zero or below go to index 0; positive values snap to the nearest step, but
            // the labels below still show the exact value, not the step's text.
            int closestIdx = val > 0 ? FindClosestRwinStep(val) : 0;

            if (rwinSlider != null)
                rwinSlider.Value = closestIdx;

            // For example, a current value of 64240 is shown with group separators and its compact
            // size, even though the slider sits on the closest step.
            string dispText = val > 0 ? $"{val:N0} Bytes ({FormatBytesCompact(val)})" : "Default (Auto / Dynamic)";
            string detailStr = val > 0 ? $"Active Registry: HKLM\\...\\Tcpip\\Parameters\\TcpWindowSize = {val:N0} bytes" : "Windows Auto-Tuning manages RWIN dynamically.";

            if (rwinValueLabel != null)
                rwinValueLabel.Text = dispText;
            if (rwinDetailLabel != null)
                rwinDetailLabel.Text = detailStr;
            if (rwinBytesBox != null)
                rwinBytesBox.Text = val > 0 ? val.ToString() : "Default";

            if (advRwinSlider != null)
                advRwinSlider.Value = closestIdx;
            if (advRwinValueLabel != null)
                advRwinValueLabel.Text = dispText;
            if (advRwinDetailLabel != null)
                advRwinDetailLabel.Text = detailStr;
            if (advRwinBytesBox != null)
                advRwinBytesBox.Text = val > 0 ? val.ToString() : "Default";
        }
    }

    /// <summary>
    /// Delegates fully, because SyncRwinSliderWithCurrent already updates both sliders.
    /// </summary>
    private void SyncAdvRwinSliderWithCurrent()
    {
        SyncRwinSliderWithCurrent();
    }


    /// <summary>
    /// Stages every TCP tab combo whose key is in Catalog.GlobalSettings and whose selection is
    /// non-empty and differs, ignoring case, from the current value; keys not in the catalog are
    /// skipped.
    /// </summary>
    private void StageCurrentTabSelections()
    {
        foreach (var (key, combo) in tcpControlCombos)
        {
            var settingDef = Catalog.GlobalSettings.FirstOrDefault(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (settingDef == null)
                continue;

            string selected = combo.SelectedItem?.ToString() ?? "";
            string current = GetCurrentValue(key);

            // A selection that now equals the current value does not remove an entry that was
            // staged earlier.
            if (!string.IsNullOrEmpty(selected) && !selected.Equals(current, StringComparison.OrdinalIgnoreCase))
            {
                pendingChanges[key] = CreatePendingChange(key, settingDef.Category, settingDef.DisplayName, "Global", current, selected);
            }
        }

        // MTU is staged only when an adapter is selected and the box parses as an integer
        // different from CurrentMtu; text that does not parse is skipped without a message.
        if (selectedAdapter != null && int.TryParse(mtuBox.Text.Trim(), out int mtuVal) && mtuVal != selectedAdapter.CurrentMtu)
        {
            pendingChanges["MTU"] = CreatePendingChange("MTU", "Adapter MTU", "Maximum Transmission Unit", selectedAdapter.Name, selectedAdapter.CurrentMtu.ToString(), mtuVal.ToString());
        }

        UpdatePendingListUi();
    }

    /// <summary>
    /// An unknown preset id does nothing. Each tweak is shown in whichever of the three tab combos
    /// carry its key and is staged even when it equals the current value.
    /// </summary>
    private void ApplyPreset(string presetId)
    {
        var preset = Catalog.Presets.FirstOrDefault(p => p.Id == presetId);
        if (preset == null)
            return;

        foreach (var (key, valueStr) in preset.Tweaks)
        {
            if (tcpControlCombos.TryGetValue(key, out var combo))
                SelectMatchingOrAppend(combo, valueStr);

            if (advancedControlCombos.TryGetValue(key, out var advCombo))
                SelectMatchingOrAppend(advCombo, valueStr);

            if (gamingControlCombos.TryGetValue(key, out var gameCombo))
                SelectMatchingOrAppend(gameCombo, valueStr);

            // The definition is looked up among global settings first, then adapter settings;
            // tweaks with no definition are staged under their key as the name and "Preset" as the
            // category.
            var def = Catalog.GlobalSettings.FirstOrDefault(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                      ?? Catalog.AdapterSettings.FirstOrDefault(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            string disp = def?.DisplayName ?? key;
            string cat = def?.Category ?? "Preset";
            string curr = GetCurrentValue(key);
            // Scope is the adapter name only for definitions whose RegistryPath starts with
            // "adapter" while an adapter is selected; all other cases use Global.
            string scope = def != null && def.RegistryPath.StartsWith("adapter", StringComparison.OrdinalIgnoreCase) && selectedAdapter != null ? selectedAdapter.Name : "Global";
            pendingChanges[key] = CreatePendingChange(key, cat, disp, scope, curr, valueStr);
        }

        if (preset.Tweaks.TryGetValue("MTU", out string? mtuVal))
        {
            // Strips the default wrapper, for example "Default (1500)" becomes "1500".
            mtuBox.Text = mtuVal.Replace("Default (", "").Replace(")", "");
        }

        if (preset.Tweaks.TryGetValue("TcpWindowSize", out string? rwinVal))
        {
            // Any value containing Default puts the sliders at the default setting; other values
            // pass their first integer, or 0 if none is found.
            if (rwinVal.Contains("Default", StringComparison.OrdinalIgnoreCase))
                SetRwinValue(0);
            else
                SetRwinValue(ExtractFirstInt(rwinVal, 0));
        }

        UpdatePendingListUi();
    }

    /// <summary>
    /// Rebuilds the list from scratch on every call, so it always matches the dictionary, in the
    /// dictionary's enumeration order.
    /// </summary>
    private void UpdatePendingListUi()
    {
        pendingListBox.Items.Clear();
        foreach (var item in pendingChanges.Values)
        {
            pendingListBox.Items.Add(item.ToString());
        }

        pendingCountLabel.Text = $"Pending changes: {pendingChanges.Count}";

        // The Advanced and BDP summary labels may not exist, so each one is checked for null.
        if (advPendingSummaryLabel != null)
            advPendingSummaryLabel.Text = $"Staged Changes: {pendingChanges.Count}";
        if (bdpPendingSummaryLabel != null)
            bdpPendingSummaryLabel.Text = $"Staged Changes: {pendingChanges.Count}";

        statusLabel.Text = pendingChanges.Count > 0
            ? $"{pendingChanges.Count} setting(s) staged. Click 'Apply Changes' to write."
            : "No pending changes.";
    }

    /// <summary>
    /// Discards only the staged entries; combos, sliders and the MTU box keep their current
    /// selections.
    /// </summary>
    private void ClearPendingChanges()
    {
        pendingChanges.Clear();
        UpdatePendingListUi();
    }
}
