/*
 * Regression checks that run through a test callback and an assertion callback supplied by the
 * caller, so the caller's runner counts their passes and failures. Each check builds its own
 * inputs, calls one part of the application, and asserts the behaviour named in its title. The
 * parts covered are pending-change scoping, driver choices, QoS ownership, recovery validation,
 * TCP parsing, backup export, hosts editing, WLAN decoding, command cancellation and theme
 * contrast. The only shared inputs are the two adapters built at the start of Run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;

namespace FennoRio.TcpTweaker;

internal static class RepairRegressionTests
{
    /// <summary>
    /// test receives a check's name and body, and assert receives a condition and its failure
    /// message; Run only hands each check to test, so the caller decides how a failure is reported.
    /// </summary>
    internal static void Run(Action<string, Action> test, Action<bool, string> assert)
    {
        var first = new NetworkAdapterInfo("adapter-a", "Adapter A", "", "", "", "", "", "", "", 100, 1500, true);
        // second copies every other field of first, so only Id and Name tell the two adapters
        // apart in the scoping checks.
        var second = first with { Id = "adapter-b", Name = "Adapter B" };
        // Only InvalidOperationException counts as a rejection; any other exception leaves Unsafe
        // and reaches the runner as a failure, and a call that returns normally fails the assert.
        void Unsafe(Action operation)
        {
            bool rejected = false;
            try { operation(); }
            catch (InvalidOperationException) { rejected = true; }
            assert(rejected, "Unsafe operation was accepted");
        }
        test("Staged adapter identity survives selection and list-order changes", () =>
        {
            // Capture sees both adapters with first selected; Resolve then gets them in reverse
            // order and must still return first by Id, while the stored Target keeps the display
            // name.
            var change = PendingScope.Capture(new PendingChange("MTU", "", "MTU", first.Name, "1500", "1400"),
                new List<NetworkAdapterInfo> { first, second }, first, false, false);
            assert(PendingScope.Resolve(change, new List<NetworkAdapterInfo> { second, first }).Single().Id == first.Id, "Repair regression failed");
            assert(change.Target == first.Name, "Repair regression failed");
        });
        test("Missing staged adapter fails instead of falling back", () =>
        {
            var change = PendingScope.Capture(new PendingChange("MTU", "", "MTU", first.Name, "1500", "1400"),
                new List<NetworkAdapterInfo> { first, second }, first, false, false);
            // first is missing from the list given to Resolve, and the check requires an
            // InvalidOperationException rather than second being chosen.
            Unsafe(() => PendingScope.Resolve(change, new List<NetworkAdapterInfo> { second }));
        });
        test("All-adapter scope excludes adapters added after review", () =>
        {
            // Only first exists at capture time with the last flag true; second appears only at
            // resolve time and must not be included.
            var change = PendingScope.Capture(new PendingChange("ChecksumOffload", "", "Offload", "", "enabled", "disabled"),
                new List<NetworkAdapterInfo> { first }, first, false, true);
            assert(PendingScope.Resolve(change, new List<NetworkAdapterInfo> { first, second }).Single().Id == first.Id, "Repair regression failed");
        });
        test("Adapter exclusion is captured without changing global RWIN scope", () =>
        {
            // With both trailing flags true, AdapterIds stays empty and the Target only notes the
            // exclusion on the global setting rather than narrowing it.
            var change = PendingScope.Capture(new PendingChange("TcpWindowSize", "", "RWIN", "", "0", "65535"),
                new List<NetworkAdapterInfo> { first, second }, first, true, true);
            assert(change.AdapterIds.Length == 0 && change.Target.StartsWith("Global; Adapters excluded"), "Repair regression failed");
        });
        test("Unlisted driver values are not automatically changed", () =>
        {
            var choices = new List<DriverChoice> { new DriverChoice("128", "supported"), new DriverChoice("512", "supported") };
            // The current value 4096 is not among the listed choices, so reapplying it, passing
            // null or picking the unlisted 1024 is not a change; only the listed 512 is.
            var state = new DriverPropertyState("4096", choices);
            assert(!state.IsChange("4096") && !state.IsChange(null) && !state.IsChange("1024") && state.IsChange("512"), "Repair regression failed");
            // A property reading Unavailable with no choices cannot be edited.
            assert(!new DriverPropertyState("Unavailable", Array.Empty<DriverChoice>()).CanEdit, "Repair regression failed");
        });
        test("QoS refuses every unsupported external policy modification", () =>
        {
            var profile = Catalog.QosProfiles[0];
            // Expected gives the property map Validate accepts for the profile; the loop alters
            // one key at a time, so each property is checked on its own.
            var expected = QosOwnership.Expected(profile);
            QosOwnership.Validate(profile, JsonSerializer.Serialize(expected));
            foreach (var key in expected.Keys)
            {
                var changed = new Dictionary<string, string>(expected);
                changed[key] = "unexpected";
                Unsafe(() => QosOwnership.Validate(profile, JsonSerializer.Serialize(changed)));
            }
        });
        test("QoS missing properties cannot imply ownership", () =>
        {
            var profile = Catalog.QosProfiles[0];
            var properties = QosOwnership.Expected(profile);
            // Dropping a single expected property must also be refused.
            properties.Remove("IPDstPortEndMatchCondition");
            Unsafe(() => QosOwnership.Validate(profile, JsonSerializer.Serialize(properties)));
        });
        test("QoS backup cannot restore a different DSCP value silently", () =>
        {
            bool invalid = false;
            // Only InvalidDataException counts here; the entry names the policy as FennoRio- plus
            // the profile Id and carries the value 0, which Validate must refuse.
            try { RecoveryService.Validate(new RecoveryEntry("qos", "FennoRio-" + Catalog.QosProfiles[0].Id, "policy-complete", "0", true, 0, "")); }
            catch (InvalidDataException) { invalid = true; }
            assert(invalid, "Repair regression failed");
        });
        test("TCP display uses Internet template and ignores localized display text", () =>
        {
            // The heading line must be ignored, and although the supplemental line sets minrto=50
            // under another template, minrto must come from the template JSON as 200. CUBIC comes
            // back lowercased, rss comes from the global line, and rsc, found in neither source,
            // reads Unavailable.
            var dump = "localized heading\nset global rss=enabled initialrto=2000\nset supplemental template=datacenter minrto=50";
            var templateJson = "{\"minrto\":\"200\",\"congestionprovider\":\"CUBIC\",\"heuristics\":\"Disabled\"}";
            var values = TcpInspection.Parse(dump, templateJson);
            assert(values["minrto"] == "200" && values["congestionprovider"] == "cubic"
                && values["rss"] == "enabled" && values["rsc"] == "Unavailable", "Repair regression failed");
        });
        test("TCP numeric choices cannot match by substring", () =>
        {
            // "optimal: 1" yields the token "1", and "1" must not equal the token of "optimal:
            // 10", so tokens compare as whole values; "default: n/a" must match neither a number
            // nor Unavailable.
            assert(TcpInspection.ChoiceToken("1") != TcpInspection.ChoiceToken("optimal: 10"), "Repair regression failed");
            assert(TcpInspection.ChoiceToken("optimal: 1") == "1", "Repair regression failed");
            assert(TcpInspection.ChoiceToken("2") != TcpInspection.ChoiceToken("default: n/a"), "Repair regression failed");
            assert(TcpInspection.ChoiceToken("default: n/a") != TcpInspection.ChoiceToken("Unavailable"), "Repair regression failed");
        });
        test("Export preserves the selected older snapshot", () =>
        {
            // Two snapshots of the same kind are created; exporting the older one must write that
            // snapshot, which is checked by Id and settings value after Validate accepts the
            // re-read file.
            var selected = BackupService.CreateSnapshot(new Dictionary<string, string> { ["selected"] = "older" }, "automatic");
            var newer = BackupService.CreateSnapshot(new Dictionary<string, string> { ["selected"] = "newer" }, "automatic");
            // The null-forgiving operator depends on the caller setting TestDirectory before Run.
            string path = Path.Combine(BackupService.TestDirectory!, "selected-export.json");
            BackupService.ExportSnapshot(selected, path);
            var imported = JsonSerializer.Deserialize<BackupSnapshot>(File.ReadAllText(path))!;
            BackupService.Validate(imported);
            assert(imported.Id == selected.Id && imported.Id != newer.Id && imported.Settings["selected"] == "older", "Repair regression failed");
        });
        test("Hosts refresh preserves dirty edits and save clears dirty state", () =>
        {
            var state = new HostsEditState();
            // After original is accepted, the text edited differs from it, so reload is refused
            // unless the second argument is true; accepting edited makes it the baseline and
            // reload is allowed again.
            state.Accept("original");
            assert(!state.CanReload("edited", false) && state.CanReload("edited", true), "Repair regression failed");
            state.Accept("edited");
            assert(!state.IsDirty("edited") && state.CanReload("edited", false), "Repair regression failed");
        });
        test("Native WLAN decoding preserves two BSSIDs for one SSID", () =>
        {
            const int entrySize = WifiInspection.BssEntrySize;
            // The finally frees the block even when ReadEntry or an assert throws.
            IntPtr entry = Marshal.AllocHGlobal(entrySize);
            try
            {
                // AllocHGlobal does not clear memory, so the whole entry is zeroed before any
                // field is written.
                Marshal.Copy(new byte[entrySize], 0, entry, entrySize);
                var ssid = Encoding.UTF8.GetBytes("Same network");
                // The first Int32 holds the SSID length, and the SSID bytes follow at offset 4.
                Marshal.WriteInt32(entry, ssid.Length);
                Marshal.Copy(ssid, 0, IntPtr.Add(entry, 4), ssid.Length);
                Marshal.WriteInt32(entry, 60, 85);
                // 2412000 must read as channel 1 in 2.4 GHz, which matches the value being in kHz:
                // 2412 MHz is channel 1.
                Marshal.WriteInt32(entry, 92, 2412000);
                Marshal.WriteInt32(entry, 52, 7);
                Marshal.WriteByte(entry, 45, 1);
                var firstNetwork = WifiInspection.ReadEntry(entry);
                // Only the byte at offset 45 changes between the two reads; the Bssid values must
                // differ while the Ssid stays the same.
                Marshal.WriteByte(entry, 45, 2);
                var otherNetwork = WifiInspection.ReadEntry(entry);
                assert(firstNetwork.Ssid == otherNetwork.Ssid && firstNetwork.Bssid != otherNetwork.Bssid && firstNetwork.SignalPercent == 85
                    && firstNetwork.Channel == "1 (2.4 GHz)", "Repair regression failed");
            }
            finally { Marshal.FreeHGlobal(entry); }
        });
        test("WLAN channels distinguish 5 GHz and 6 GHz", () =>
        {
            // Labels follow 802.11 numbering from a kHz frequency: (5180 − 5000) / 5 = 36 and
            // (5955 − 5950) / 5 = 1 in 6 GHz, while 2484 MHz is channel 14, which the 5 MHz step
            // from 2407 would not give ((2484 − 2407) / 5 = 15.4).
            assert(WifiInspection.Channel(5180000) == "36 (5 GHz)", "Repair regression failed");
            assert(WifiInspection.Channel(5955000) == "1 (6 GHz)", "Repair regression failed");
            assert(WifiInspection.Channel(2484000) == "14 (2.4 GHz)", "Repair regression failed");
        });
        test("Inspection process cancellation is observable and bounded", () =>
        {
            // The token cancels itself after 150 ms. It is installed before the call, and the
            // finally puts back None so that later commands are not cancelled by an expired token.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(150));
            CommandRunner.InspectionCancellation.Value = cancellation.Token;
            bool cancelled = false;
            var stopwatch = Stopwatch.StartNew();
            try { CommandRunner.PowerShell("Start-Sleep -Seconds 30", 30000); }
            catch (OperationCanceledException) { cancelled = true; }
            finally { CommandRunner.InspectionCancellation.Value = CancellationToken.None; }
            // The five-second bound, against a 30-second sleep and timeout, shows that the process
            // was stopped on cancellation rather than waited out.
            assert(cancelled && stopwatch.Elapsed < TimeSpan.FromSeconds(5), "Repair regression failed");
        });
        test("Small branded button text has at least 4.5 contrast", () =>
        {
            foreach (var color in new[] { Theme.Orange, Theme.Turquoise, Theme.Cobalt, Theme.Blue, Theme.Surface })
            {
                // For each colour, LegibleForeground is given white as its second argument, and
                // the colour it returns must reach a contrast ratio of at least 4.5 against the
                // background.
                assert(Theme.Contrast(color, Theme.LegibleForeground(color, Color.White)) >= 4.5, "Repair regression failed");
            }
        });
    }
}
