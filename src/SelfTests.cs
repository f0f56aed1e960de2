using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text;
using Microsoft.Win32;

namespace FennoRio.TcpTweaker;

public static class SelfTests
{
    public static int Run()
    {
        int passed = 0, failed = 0;
        // Each run gets its own folder under test-artifacts, so backups left by an earlier run
        // cannot satisfy the write-before-backup check or the LoadAllBackups lookups.
        var directory = Path.Combine(Environment.CurrentDirectory, "test-artifacts", "run-" + Guid.NewGuid().ToString("N"));
        BackupService.TestDirectory = directory;
        var registry = new Dictionary<(string Path, string Name), RecoveryEntry>();
        // A value not yet in the dictionary reads back as an entry with Exists false, which is
        // what lets a restore put back "absent" rather than an empty value.
        RecoveryService.RegistryReader = (p, n) => registry.TryGetValue((p, n), out var e) ? e : new RecoveryEntry("registry", p, n, "", false, 0, "");
        // The fake writer fails the run if no stored backup already holds a recovery entry for
        // this path and name, enforcing that the original is journaled before the write.
        RecoveryService.RegistryWriter = (p, n, v, k) =>
        {
            Assert(BackupService.LoadAllBackups().Any(b => b.Item2.Recovery.Any(e => e.Target == p && e.Name == n)), "Write occurred before backup");
            // Values are stored JSON-serialized with their kind as an int, so a DWORD 65535 is
            // kept as "65535" and a string as a quoted JSON string.
            registry[(p, n)] = new RecoveryEntry("registry", p, n, v == null ? "" : System.Text.Json.JsonSerializer.Serialize(v), v != null, (int)k, "");
        };
        // Catches every exception, so one failing test is counted and reported without stopping
        // the rest of the run.
        void Test(string name, Action test)
        {
            try { test(); Console.WriteLine("PASS " + name); passed++; }
            catch (Exception e) { Console.WriteLine("FAIL " + name + ": " + e.Message); failed++; }
        }
        Test("Missing registry value restored as absent", () =>
        {
            var snapshot = BackupService.CreateSnapshot(new Dictionary<string, string>(), "automatic");
            using (BackupService.BeginJournal(snapshot))
                RecoveryService.WriteRegistry(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize", 65535, RegistryValueKind.DWord);
            Assert(registry[(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize")].Exists);
            RecoveryService.Restore(snapshot);
            Assert(!registry[(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize")].Exists);
        });
        // The seed value "-1" stands for the original; after two writes only one recovery entry
        // may exist and it must still hold that first value, not 123.
        Test("DWORD original value preserved across repeated writes", () =>
        {
            registry[(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize")] = new RecoveryEntry("registry", @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize", "-1", true, (int)RegistryValueKind.DWord, "");
            var snapshot = BackupService.CreateSnapshot(new Dictionary<string, string>(), "automatic");
            using (BackupService.BeginJournal(snapshot))
            {
                RecoveryService.WriteRegistry(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize", 123, RegistryValueKind.DWord);
                RecoveryService.WriteRegistry(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize", 456, RegistryValueKind.DWord);
            }
            Assert(snapshot.Recovery.Count == 1);
            RecoveryService.Restore(snapshot);
            Assert(registry[(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize")].Value == "-1");
        });
        // The original is seeded as a String and overwritten as a DWORD; the restore must bring
        // back the String kind, not just the text.
        Test("Original registry type survives rollback", () =>
        {
            registry[(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize")] = new RecoveryEntry("registry", @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize", "\"original\"", true, (int)RegistryValueKind.String, "");
            var snapshot = BackupService.CreateSnapshot(new Dictionary<string, string>(), "automatic");
            using (BackupService.BeginJournal(snapshot))
                RecoveryService.WriteRegistry(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize", 65535, RegistryValueKind.DWord);
            RecoveryService.Restore(snapshot);
            Assert(registry[(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize")].ValueKind == (int)RegistryValueKind.String);
        });
        // The no-op writer leaves the stored value unchanged, so the readback after the write
        // differs from what was requested and WriteRegistry is expected to throw.
        Test("Readback mismatch is a failure", () =>
        {
            var oldWriter = RecoveryService.RegistryWriter;
            try
            {
                RecoveryService.RegistryWriter = (_, _, _, _) => { };
                ExpectException(() => RecoveryService.WriteRegistry(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize", 123, RegistryValueKind.DWord));
            }
            finally { RecoveryService.RegistryWriter = oldWriter; }
        });
        // The settings are changed after the hash was computed and the hash is not recomputed, so
        // only the checksum can reject this snapshot.
        Test("Checksum rejects modified backup", () =>
        {
            var s = BackupService.CreateSnapshot(new Dictionary<string, string>(), "automatic");
            s.Settings["injected"] = "value";
            ExpectException(() => BackupService.Validate(s));
        });
        // The hash is recomputed after the version change, so the rejection must come from the
        // version check and not from the checksum.
        Test("Schema version rejected", () =>
        {
            var s = BackupService.CreateSnapshot(new Dictionary<string, string>(), "automatic");
            s.SchemaVersion = 1;
            s.Sha256 = BackupService.Hash(s);
            ExpectException(() => BackupService.Validate(s));
        });
        Test("Unknown registry path rejected", () => ExpectException(() =>
            RecoveryService.Validate(new RecoveryEntry("registry", @"SOFTWARE\Unknown", "Command", "\"bad\"", true, 1, ""))));
        Test("Command injection rejected", () => ExpectException(() =>
            RecoveryService.Validate(new RecoveryEntry("tcp", "global", "rss", "enabled & calc", true, 0, ""))));
        Test("Unknown operation rejected", () => ExpectException(() =>
            RecoveryService.Validate(new RecoveryEntry("script", "", "", "calc", true, 0, ""))));
        Test("Invalid adapter identity rejected", () => ExpectException(() =>
            RecoveryService.Validate(new RecoveryEntry("ipv6", "unknown", "binding", "True", true, 0, ""))));
        Test("MTU policy store injection rejected", () => ExpectException(() =>
            RecoveryService.Validate(new RecoveryEntry("mtu", Guid.NewGuid().ToString(), "ActiveStore; calc", "1500", true, 0, ""))));
        // The hash is recomputed here as well, so Restore must refuse on the machine name alone.
        Test("Cross-computer recovery rejected", () =>
        {
            var s = BackupService.CreateSnapshot(new Dictionary<string, string>(), "automatic");
            s.MachineName = "different-computer"; s.Sha256 = BackupService.Hash(s);
            ExpectException(() => RecoveryService.Restore(s));
        });
        // A snapshot whose hash is sixty-four 'A' characters does not match its contents, so
        // ImportBackup is expected to return null.
        Test("Import validates hash before copying", () =>
        {
            var path = Path.Combine(directory, "bad.json");
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(new BackupSnapshot { Sha256 = new string('A', 64) }));
            Assert(BackupService.ImportBackup(path) == null);
        });
        Test("Valid export and import preserve recovery", () =>
        {
            var s = BackupService.CreateSnapshot(new Dictionary<string, string>(), "automatic");
            using (BackupService.BeginJournal(s)) BackupService.Record(new RecoveryEntry("tcp", "global", "rss", "enabled", true, 0, ""));
            var record = BackupService.LoadAllBackups().Single(b => b.Item2.Id == s.Id);
            var path = Path.Combine(directory, "export.json");
            Assert(BackupService.ExportBackup(record.Item1, path));
            var imported = BackupService.ImportBackup(path);
            // An import must keep the one recorded entry but get a new Id, so it never collides
            // with the snapshot it came from.
            Assert(imported?.Recovery.Count == 1 && imported.Id != s.Id);
        });
        Test("MTU 1500 path", () => Assert(NetworkService.ProbeMtuAsync(_ => Task.FromResult(IPStatus.Success)).GetAwaiter().GetResult() == 1500));
        // The 28 added to the payload is the IPv4 and ICMP header size, so a 1252-byte payload
        // gives a 1280-byte MTU.
        Test("MTU 1280 path below old search floor", () => Assert(NetworkService.ProbeMtuAsync(n => Task.FromResult(n + 28 <= 1280 ? IPStatus.Success : IPStatus.PacketTooBig)).GetAwaiter().GetResult() == 1280));
        Test("All timeout MTU is inconclusive", () => ExpectException(() => NetworkService.ProbeMtuAsync(_ => Task.FromResult(IPStatus.TimedOut)).GetAwaiter().GetResult()));
        // Only the 548-byte payload succeeds and every other size times out; a timeout is not
        // taken as "too big", so the probe must throw rather than report 576.
        Test("Timeout after success is inconclusive", () => ExpectException(() => NetworkService.ProbeMtuAsync(n => Task.FromResult(n == 548 ? IPStatus.Success : IPStatus.TimedOut)).GetAwaiter().GetResult()));
        Test("No successful MTU packet is inconclusive", () => ExpectException(() => NetworkService.ProbeMtuAsync(_ => Task.FromResult(IPStatus.PacketTooBig)).GetAwaiter().GetResult()));
        // The absolute path under the System folder keeps cmd.exe from being looked up in the
        // current directory or on PATH.
        var cmd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
        Test("Nonzero exit is not success", () =>
        {
            var result = CommandRunner.ExecuteAsync(cmd, "/d /c exit 7", 15000).GetAwaiter().GetResult();
            Assert(!result.Success && result.ExitCode == 7);
            ExpectException(() => result.RequireSuccess());
        });
        // Five thousand lines on each stream are enough to fill a pipe buffer, so this hangs or
        // times out unless both streams are drained at the same time.
        Test("Concurrent stdout and stderr cannot deadlock", () =>
        {
            const string script = "1..5000 | ForEach-Object { [Console]::Out.WriteLine('stdout'); [Console]::Error.WriteLine('stderr') }";
            var ps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
            // EncodedCommand takes Base64 of UTF-16LE text, which is why Encoding.Unicode is used
            // and why the script's quotes need no escaping.
            var result = CommandRunner.ExecuteAsync(ps, "-NoProfile -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)), 15000).GetAwaiter().GetResult();
            Assert(result.Success && result.Output.Contains("stdout") && result.Error.Contains("stderr"));
        });
        // Timing out at 300 ms against a 30 s sleep must end within 5 s, which shows the child
        // process is stopped and not waited for.
        Test("Timeout returns within a bounded interval", () =>
        {
            var ps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
            var timer = Stopwatch.StartNew();
            Assert(CommandRunner.ExecuteAsync(ps, "-NoProfile -Command \"Start-Sleep -Seconds 30\"", 300).GetAwaiter().GetResult().TimedOut && timer.ElapsedMilliseconds < 5000);
        });
        Test("PowerShell error becomes failure", () => ExpectException(() => CommandRunner.PowerShell("Write-Error 'intentional regression fixture'", 30000)));
        // Neither any preset nor the gaming value of the global setting may set
        // SystemResponsiveness to "0".
        Test("Gaming preset uses documented scheduling value", () =>
        {
            Assert(Catalog.Presets.All(p => !p.Tweaks.TryGetValue("SystemResponsiveness", out var value) || value != "0"));
            Assert(Catalog.GlobalSettings.Single(s => s.Key == "SystemResponsiveness").GamingValue != "0");
        });
        Test("Navigation controls are keyboard accessible", () =>
        {
            using var menu = new HorizontalTabMenu();
            using var tab = new TabItemButton("Diagnostics", menu, 0);
            Assert(tab != null && tab.TabStop && tab.AccessibleName == "Diagnostics");
        });
        // Exclusion beats "all adapters", and with no selected adapter and no "all" flag nothing
        // is targeted.
        Test("Adapter exclusion wins over all-adapters option", () =>
        {
            var first = new NetworkAdapterInfo("one", "one", "", "", "", "", "", "", "", 100, 1500, true);
            var second = first with { Id = "two", Name = "two" };
            Assert(NetworkService.SelectTargets(new[] { first, second }, first, true, true).Count == 0);
            Assert(NetworkService.SelectTargets(new[] { first, second }, first, false, false).Single().Id == "one");
            Assert(NetworkService.SelectTargets(new[] { first, second }, first, false, true).Count == 2);
            Assert(NetworkService.SelectTargets(new[] { first, second }, null, false, false).Count == 0);
        });
        // Runs inside the same registry and backup fakes set up above, so it must come before they
        // are cleared.
        RepairRegressionTests.Run(Test, Assert);
        // Clears the static hooks so later code in the same process cannot reach the in-memory
        // fakes.
        RecoveryService.RegistryReader = null; RecoveryService.RegistryWriter = null;
        BackupService.TestDirectory = null;
        Console.WriteLine($"{passed} passed, {failed} failed. No live registry or network writes were performed.");
        // A nonzero exit code lets a script or CI step detect any failure.
        return failed != 0 ? 1 : 0;
    }

    internal static void Assert(bool condition, string message = "Assertion failed")
    {
        if (!condition) throw new Exception(message);
    }

    internal static void ExpectException(Action action)
    {
        // Any exception type counts as rejection here, unlike the InvalidOperationException-only
        // check in the regression tests.
        bool failed = false;
        try { action(); }
        catch { failed = true; }
        Assert(failed, "Invalid input was accepted");
    }
}
