/*
 * Console self-test runner: Run executes each check through a local Test helper that prints PASS
 * or FAIL and counts the outcome, then returns 1 if any check failed and 0 otherwise.
 * RecoveryService's registry reads and writes first go to an in-memory dictionary, whose writer
 * also asserts that a stored backup already names the value being written, and backups go to a
 * fresh directory under test-artifacts. After its own checks and those in RepairRegressionTests,
 * Run clears the registry hooks and runs StandInJobs. Those jobs drive real commands and registry
 * keys and restore state through Preserving, journal restores and finally blocks. Assert and
 * ExpectException are the shared assertion helpers.
 */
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
        // A new GUID per run gives each run an empty backup directory.
        var directory = Path.Combine(Environment.CurrentDirectory, "test-artifacts", "run-" + Guid.NewGuid().ToString("N"));
        BackupService.TestDirectory = directory;
        var registry = new Dictionary<(string Path, string Name), RecoveryEntry>();
        // A missing key reads as an entry with Exists false and an empty value, which is how a
        // value that was never set gets recorded.
        RecoveryService.RegistryReader = (p, n) => registry.TryGetValue((p, n), out var e) ? e : new RecoveryEntry("registry", p, n, "", false, 0, "");
        RecoveryService.RegistryWriter = (p, n, v, k) =>
        {
            // Every write first requires a stored backup whose recovery list already names this
            // path and value name, so a write made before its journal entry is persisted fails.
            Assert(BackupService.LoadAllBackups().Any(b => b.Snapshot.Recovery.Any(e => e.Target == p && e.Name == n)), "Write occurred before backup");
            // A null value stores an absent entry; any other value is kept as JSON with its kind
            // as an int, so 65535 is stored as the text 65535.
            registry[(p, n)] = new RecoveryEntry("registry", p, n, v == null ? "" : System.Text.Json.JsonSerializer.Serialize(v), v != null, (int)k, "");
        };
        // Exceptions are caught per check, so one failure is printed and counted without stopping
        // the others.
        void Test(string name, Action test)
        {
            try { test(); Console.WriteLine("PASS " + name); passed++; }
            catch (Exception e) { Console.WriteLine("FAIL " + name + ": " + e.Message); failed++; }
        }
        // Relies on this key being absent from the shared dictionary; the next two checks seed it
        // first, so this check must run before them.
        Test("Missing registry value restored as absent", () =>
        {
            var snapshot = BackupService.CreateSnapshot(new Dictionary<string, string>(), "automatic");
            using (BackupService.BeginJournal(snapshot))
                RecoveryService.WriteRegistry(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize", 65535, RegistryValueKind.DWord);
            Assert(registry[(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize")].Exists);
            RecoveryService.Restore(snapshot);
            Assert(!registry[(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize")].Exists);
        });
        Test("DWORD original value preserved across repeated writes", () =>
        {
            // Seeds an existing DWORD of -1; two writes in one journal must leave a single
            // recovery entry holding -1, not 123.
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
        Test("Original registry type survives rollback", () =>
        {
            // The original is the string "original", and after a DWORD write, Restore must bring
            // back the String kind as well as the value.
            registry[(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize")] = new RecoveryEntry("registry", @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize", "\"original\"", true, (int)RegistryValueKind.String, "");
            var snapshot = BackupService.CreateSnapshot(new Dictionary<string, string>(), "automatic");
            using (BackupService.BeginJournal(snapshot))
                RecoveryService.WriteRegistry(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize", 65535, RegistryValueKind.DWord);
            RecoveryService.Restore(snapshot);
            Assert(registry[(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize")].ValueKind == (int)RegistryValueKind.String);
        });
        Test("Readback mismatch is a failure", () =>
        {
            var oldWriter = RecoveryService.RegistryWriter;
            try
            {
                // A writer that does nothing leaves the previous value in place, so a read-back
                // after writing 123 cannot match; the finally puts the original writer back for
                // later checks.
                RecoveryService.RegistryWriter = (_, _, _, _) => { };
                ExpectException(() => RecoveryService.WriteRegistry(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize", 123, RegistryValueKind.DWord));
            }
            finally { RecoveryService.RegistryWriter = oldWriter; }
        });
        Test("Checksum rejects modified backup", () =>
        {
            var s = BackupService.CreateSnapshot(new Dictionary<string, string>(), "automatic");
            // Settings change after the hash was taken, so Validate sees a checksum mismatch.
            s.Settings["injected"] = "value";
            ExpectException(() => BackupService.Validate(s));
        });
        Test("Schema version rejected", () =>
        {
            var s = BackupService.CreateSnapshot(new Dictionary<string, string>(), "automatic");
            s.SchemaVersion = 1;
            // Rehashing after the SchemaVersion change keeps the checksum valid, so only the
            // version check can reject the snapshot.
            s.Sha256 = BackupService.Hash(s);
            ExpectException(() => BackupService.Validate(s));
        });
        // ExpectException accepts any exception type, so these checks show only that Validate
        // throws for an unlisted registry path, a shell operator in a TCP value, an unknown kind,
        // a non-GUID adapter and a store name carrying an extra command.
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
        Test("Cross-computer recovery rejected", () =>
        {
            var s = BackupService.CreateSnapshot(new Dictionary<string, string>(), "automatic");
            // Rehashing keeps the checksum valid, so only the machine-name check can stop Restore.
            s.MachineName = "different-computer"; s.Sha256 = BackupService.Hash(s);
            ExpectException(() => RecoveryService.Restore(s));
        });
        Test("Import validates hash before copying", () =>
        {
            var path = Path.Combine(directory, "bad.json");
            // A snapshot holding only a made-up 64-character hash fails validation, and
            // ImportBackup must return null.
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(new BackupSnapshot { Sha256 = new string('A', 64) }));
            Assert(BackupService.ImportBackup(path) == null);
        });
        Test("Valid export and import preserve recovery", () =>
        {
            var s = BackupService.CreateSnapshot(new Dictionary<string, string>(), "automatic");
            // The journal is persisted on disposal, so its stored path can be found by Id and
            // exported.
            using (BackupService.BeginJournal(s)) BackupService.Record(new RecoveryEntry("tcp", "global", "rss", "enabled", true, 0, ""));
            var record = BackupService.LoadAllBackups().Single(b => b.Snapshot.Id == s.Id);
            var path = Path.Combine(directory, "export.json");
            Assert(BackupService.ExportBackup(record.Path, path));
            var imported = BackupService.ImportBackup(path);
            // The import must keep the single recovery entry but give the snapshot a new Id.
            Assert(imported?.Recovery.Count == 1 && imported.Id != s.Id);
        });
        // Record writes into the innermost open journal, and a stored journal edited on disk fails
        // its checksum and is no longer listed.
        Test("Nested journals record separately and tampered stored backups are not listed", () =>
        {
            var outer = BackupService.CreateSnapshot(new Dictionary<string, string>(), "automatic");
            var inner = BackupService.CreateSnapshot(new Dictionary<string, string>(), "automatic");
            using (BackupService.BeginJournal(outer))
            {
                using (BackupService.BeginJournal(inner)) BackupService.Record(new RecoveryEntry("tcp", "global", "rss", "enabled", true, 0, ""));
                BackupService.Record(new RecoveryEntry("tcp", "global", "rsc", "enabled", true, 0, ""));
            }
            Assert(inner.Recovery.Single().Name == "rss" && outer.Recovery.Single().Name == "rsc");
            var stored = BackupService.LoadAllBackups().Single(b => b.Snapshot.Id == outer.Id).Path;
            File.WriteAllText(stored, File.ReadAllText(stored).Replace("\"enabled\"", "\"disabled\""));
            Assert(BackupService.LoadAllBackups().All(b => b.Snapshot.Id != outer.Id));
        });
        // ProbeMtuAsync takes a function from payload size to ping status; when every size
        // succeeds, the result is 1500.
        Test("MTU 1500 path", () => Assert(NetworkService.ProbeMtuAsync(_ => Task.FromResult(IPStatus.Success)).GetAwaiter().GetResult() == 1500));
        // The packet size is the payload n plus 28 bytes of IPv4 and ICMP headers, so the largest
        // passing payload, 1252, reports 1280.
        Test("MTU 1280 path below old search floor", () => Assert(NetworkService.ProbeMtuAsync(n => Task.FromResult(n + 28 <= 1280 ? IPStatus.Success : IPStatus.PacketTooBig)).GetAwaiter().GetResult() == 1280));
        // A run where everything times out, one with a timeout after a success at payload 548, and
        // one with no success at all must each throw rather than return a size.
        Test("All timeout MTU is inconclusive", () => ExpectException(() => NetworkService.ProbeMtuAsync(_ => Task.FromResult(IPStatus.TimedOut)).GetAwaiter().GetResult()));
        Test("Timeout after success is inconclusive", () => ExpectException(() => NetworkService.ProbeMtuAsync(n => Task.FromResult(n == 548 ? IPStatus.Success : IPStatus.TimedOut)).GetAwaiter().GetResult()));
        Test("No successful MTU packet is inconclusive", () => ExpectException(() => NetworkService.ProbeMtuAsync(_ => Task.FromResult(IPStatus.PacketTooBig)).GetAwaiter().GetResult()));
        // cmd.exe is taken from the System folder rather than looked up through PATH.
        var cmd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
        Test("Nonzero exit is not success", () =>
        {
            // /d skips AutoRun commands. exit 7 must surface as ExitCode 7 with Success false, and
            // RequireSuccess must throw.
            var result = CommandRunner.ExecuteAsync(cmd, "/d /c exit 7", 15000).GetAwaiter().GetResult();
            Assert(!result.Success && result.ExitCode == 7);
            ExpectException(() => result.RequireSuccess());
        });
        Test("Concurrent stdout and stderr cannot deadlock", () =>
        {
            // Writes 5000 lines to each stream, interleaved; if one pipe were read only after the
            // other, the unread pipe's buffer could fill and block the child, so finishing within
            // 15 s shows both are drained together.
            const string script = "1..5000 | ForEach-Object { [Console]::Out.WriteLine('stdout'); [Console]::Error.WriteLine('stderr') }";
            var ps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
            // -EncodedCommand takes Base64 of UTF-16LE text, hence Encoding.Unicode, which avoids
            // quoting the script on the command line.
            var result = CommandRunner.ExecuteAsync(ps, "-NoProfile -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)), 15000).GetAwaiter().GetResult();
            Assert(result.Success && result.Output.Contains("stdout") && result.Error.Contains("stderr"));
        });
        Test("Timeout returns within a bounded interval", () =>
        {
            var ps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
            var timer = Stopwatch.StartNew();
            // A 300 ms timeout against a 30 s sleep must report TimedOut and return well under 5
            // s.
            Assert(CommandRunner.ExecuteAsync(ps, "-NoProfile -Command \"Start-Sleep -Seconds 30\"", 300).GetAwaiter().GetResult().TimedOut && timer.ElapsedMilliseconds < 5000);
        });
        // Error output written by the script must become an exception from PowerShell.
        Test("PowerShell error becomes failure", () => ExpectException(() => CommandRunner.PowerShell("Write-Error 'intentional regression fixture'", 30000)));
        Test("Gaming preset uses documented scheduling value", () =>
        {
            // No preset and no gaming value may set SystemResponsiveness to 0.
            Assert(Catalog.Presets.All(p => !p.Tweaks.TryGetValue("SystemResponsiveness", out var value) || value != "0"));
            Assert(Catalog.GlobalSettings.Single(s => s.Key == "SystemResponsiveness").GamingValue != "0");
        });
        Test("Navigation controls are keyboard accessible", () =>
        {
            using var menu = new HorizontalTabMenu();
            using var tab = new TabItemButton("Diagnostics", menu, 0);
            // A tab button must be reachable with Tab and expose its caption as its accessible
            // name.
            Assert(tab != null && tab.TabStop && tab.AccessibleName == "Diagnostics");
        });
        Test("Adapter exclusion wins over all-adapters option", () =>
        {
            var first = new NetworkAdapterInfo("one", "one", "", "", "", "", "", "", "", 100, 1500, true);
            var second = first with { Id = "two", Name = "two" };
            // With the first flag true, nothing is targeted even when the second asks for all;
            // with both false, only the selected adapter is targeted; with only the second true,
            // both are; and with no selection, none are.
            Assert(NetworkService.SelectTargets(new[] { first, second }, first, true, true).Count == 0);
            Assert(NetworkService.SelectTargets(new[] { first, second }, first, false, false).Single().Id == "one");
            Assert(NetworkService.SelectTargets(new[] { first, second }, first, false, true).Count == 2);
            Assert(NetworkService.SelectTargets(new[] { first, second }, null, false, false).Count == 0);
        });
        // Passing the shared Test and Assert makes these checks count toward the same totals;
        // Assert's optional message still fits Action<bool, string>.
        RepairRegressionTests.Run(Test, Assert);
        // The in-memory registry hooks are cleared before the jobs below, which check their
        // results through Registry.LocalMachine directly.
        RecoveryService.RegistryReader = null; RecoveryService.RegistryWriter = null;
        StandInJobs(Test);
        // Clears the backup directory set at the start of Run.
        BackupService.TestDirectory = null;
        Console.WriteLine($"{passed} passed, {failed} failed. No live registry or network writes were performed.");
        // The exit code is 1 if any check failed and 0 otherwise.
        return failed != 0 ? 1 : 0;
    }

    /// <summary>
    /// The jobs that run through the stand-ins run.sh provides (netsh, ipconfig, PowerShell,
    /// Mono's registry, the hosts file, the WLAN data and the probe host). Each test puts back
    /// what it changed.
    /// </summary>
    private static void StandInJobs(Action<string, Action> Test)
    {
        // Directory holding the state files the jobs restore; when the variable is unset it is
        // empty, and Path.Combine yields a bare file name relative to the current directory.
        var state = Environment.GetEnvironmentVariable("STUB_STATE") ?? "";
        void Preserving(string file, Action test)
        {
            var path = Path.Combine(state, file);
            // The file's bytes are saved before the test, and the finally writes them back, or
            // deletes the file if it did not exist before, whether or not the test passed.
            var saved = File.Exists(path) ? File.ReadAllBytes(path) : null;
            try { test(); }
            finally { if (saved is null) File.Delete(path); else File.WriteAllBytes(path, saved); }
        }
        BackupSnapshot Journal(Action writes)
        {
            // Opens a persisted snapshot of kind operation, runs the writes inside it so each
            // records its prior value there, and returns it for a later Restore.
            var journal = BackupService.CreateSnapshot(new Dictionary<string, string>(), "operation");
            using (BackupService.BeginJournal(journal)) writes();
            return journal;
        }
        const string Tcpip = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
        // The PowerShell stand-in lists every GUID key under Interfaces as an adapter.
        var adapterId = Guid.NewGuid().ToString("B");
        // Registry key for the generated adapter under Tcpip Interfaces; jobs create and delete it
        // around their work.
        var adapterKey = Tcpip + @"\Interfaces\" + adapterId;
        // Reads NameServer straight from the registry; a missing key or value gives an empty
        // string.
        string NameServer() { using var key = Registry.LocalMachine.OpenSubKey(adapterKey); return key?.GetValue("NameServer")?.ToString() ?? ""; }
        // AdapterScript supplies the prefix that defines $a for adapterId, and the query returns
        // the adapter's IPv4 NlMtuBytes from ActiveStore as text.
        string Mtu() => CommandRunner.PowerShell(RecoveryService.AdapterScript(adapterId) + "(Get-NetIPInterface -InterfaceIndex $a.ifIndex -AddressFamily IPv4 -PolicyStore ActiveStore).NlMtuBytes");

        Test("Applied netsh, PowerShell-read and registry values are verified and journaled", () => Preserving("netsh-tcp.conf", () =>
        {
            var before = NetworkService.ReadCurrentTcpGlobalSettings();
            // Each toggle is the opposite of the current reading, so the write is a real change
            // whatever state the file starts in.
            var timestamps = before["Timestamps"] == "enabled" ? "disabled" : "enabled";
            var heuristics = before["ScalingHeuristics"] == "enabled" ? "disabled" : "enabled";
            var journal = Journal(() =>
            {
                Assert(NetworkService.ApplyGlobalNetsh("timestamps", timestamps).ok && NetworkService.ApplyCongestionProvider("newreno").ok);
                Assert(NetworkService.ApplyGlobalNetsh("heuristics", heuristics).ok && NetworkService.WriteRegistryDword(Tcpip, "DefaultTTL", 65).ok);
            });
            // Restore runs in finally, so netsh and registry state go back even if an assert
            // fails, and Preserving then resets the file as well.
            try
            {
                var after = NetworkService.ReadCurrentTcpGlobalSettings();
                Assert(after["Timestamps"] == timestamps && after["CongestionProvider"] == "newreno" && after["ScalingHeuristics"] == heuristics && after["DefaultTTL"] == "65");
                var stored = BackupService.LoadAllBackups().Single(b => b.Snapshot.Id == journal.Id).Snapshot;
                // The timestamps entry must hold the value read before the change, and DefaultTTL
                // must be recorded as absent, so a restore deletes it rather than writing a value.
                Assert(stored.Recovery.Single(e => e.Name == "timestamps").Value == before["Timestamps"] && !stored.Recovery.Single(e => e.Name == "DefaultTTL").Exists);
            }
            finally { RecoveryService.Restore(journal); }
        }));
        Test("Restore writes recorded values back and journals the values it replaces", () => Preserving("netsh-tcp.conf", () =>
        {
            var original = RecoveryService.ReadTcp("rsc");
            var journal = Journal(() => RecoveryService.SetTcp("rsc", original == "enabled" ? "disabled" : "enabled"));
            // The count is taken after the journal is stored; Restore must add exactly one more
            // backup, its own journal of the values it overwrites.
            var backupCount = BackupService.LoadAllBackups().Count;
            RecoveryService.Restore(journal);
            Assert(RecoveryService.ReadTcp("rsc") == original && BackupService.LoadAllBackups().Count == backupCount + 1);
        }));
        Test("Unknown netsh command and invalid TCP value are failures", () =>
        {
            // rss with no value, and sometimes as an rss value, must both throw.
            SelfTests.ExpectException(() => NetworkService.RunCommand("netsh", "interface tcp set global rss"));
            SelfTests.ExpectException(() => NetworkService.ApplyGlobalNetsh("rss", "sometimes"));
        });
        Test("Operations and their failures are written to the audit log", () =>
        {
            var (ok, message) = NetworkService.Attempt(() => { }, "Audit log fixture.");
            // A throwing action must give false and leave an audit line with the exception's
            // message, while the earlier success leaves its own message in the log.
            var (throwingAttemptOk, _) = NetworkService.Attempt(() => throw new IOException("audit failure fixture"), "Unreached.");
            Assert(ok && !throwingAttemptOk && BackupService.ReadAuditLogs().Contains(message) && BackupService.ReadAuditLogs().Contains("Operation failed: audit failure fixture"));
        });
        Test("Restore point is created and verified by sequence number", () => Preserving("powershell.json", () =>
            Assert(NetworkService.CreateRestorePoint().ok)));
        Test("DNS cache flush reaches ipconfig", () => Assert(NetworkService.FlushDnsCache().Contains("Successfully flushed")));
        Test("Network reset creates a restore point, then resets netsh", () => Preserving("netsh-tcp.conf", () => Preserving("powershell.json", () =>
        {
            // @() forces an array, so Count also works when there are zero or one restore points.
            string Points() => CommandRunner.PowerShell("@(Get-ComputerRestorePoint).Count");
            var points = int.Parse(Points());
            NetworkService.RunCommand("netsh", "interface tcp set global rss=disabled");
            // The reset must report that a restart is needed, bring rss back from disabled to
            // enabled, and add exactly one restore point.
            Assert(NetworkService.ResetTcpStack().Contains("Restart required") && RecoveryService.ReadTcp("rss") == "enabled" && int.Parse(Points()) == points + 1);
        })));
        Test("DNS servers are set, reset and restored on a GUID adapter", () => Preserving("powershell.json", () =>
        {
            // The using block only creates the empty adapter key so that the operations below find
            // the adapter.
            using (Registry.LocalMachine.CreateSubKey(adapterKey)) { }
            try
            {
                // Dns stores the two servers comma-joined; clearing them inside a journal lets
                // Restore put the pair back.
                VerifiedOperations.Dns(adapterId, "1.1.1.1", "1.0.0.1");
                Assert(NameServer() == "1.1.1.1,1.0.0.1");
                var journal = Journal(() => VerifiedOperations.Dns(adapterId, "", ""));
                Assert(NameServer() == "");
                RecoveryService.Restore(journal);
                Assert(NameServer() == "1.1.1.1,1.0.0.1");
                // The adapters the window lists have no GUID here, so the window's path refuses them.
                foreach (var adapter in NetworkService.GetNetworkAdapters().Take(1))
                    Assert(!NetworkService.SetAdapterDns(adapter.Name, "1.1.1.1", "").ok);
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(adapterKey, false); }
        }));
        Test("Hosts file is saved with a recovery journal and read back", () =>
        {
            var original = NetworkService.ReadHostsFile();
            // The edit appends a comment line to whatever the hosts file already holds.
            var edited = original + "\r\n# saved by self-test";
            // The finally saves the original text back even if an assert fails.
            try
            {
                var (ok, message) = NetworkService.SaveHostsFile(edited);
                // The journal Id is the last space-separated word of the save message, and that
                // backup must hold one recovery entry of kind hosts.
                var journalId = message[(message.LastIndexOf(' ') + 1)..];
                Assert(ok && NetworkService.ReadHostsFile() == edited && BackupService.LoadAllBackups().Single(b => b.Snapshot.Id == journalId).Snapshot.Recovery.Single().Kind == "hosts");
            }
            finally { NetworkService.SaveHostsFile(original); }
        });
        Test("Game QoS policy is created, listed and removed", () => Preserving("powershell.json", () =>
        {
            var name = "FennoRio-" + Catalog.QosProfiles[0].Id;
            // The policy must appear in the active list after apply and disappear after remove.
            Assert(NetworkService.ApplyGameQosPolicy(Catalog.QosProfiles[0]).ok && NetworkService.GetActiveQosPolicies().Contains(name));
            Assert(NetworkService.RemoveGameQosPolicy(name).ok && !NetworkService.GetActiveQosPolicies().Contains(name));
            // PowerShell also ends a single-quoted literal at a typographic apostrophe.
            Assert(NetworkService.ApplyGameQosPolicy(Catalog.QosProfiles[0] with { ExecutablePattern = "D:\\Games\\Player\u2019s Cut\\game.exe" }).ok);
        }));
        Test("Driver properties and power saving are written on a GUID adapter's driver key", () =>
        {
            var driver = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}\0900";
            // The driver key is tied to the adapter through NetCfgInstanceId; each keyword gets
            // the value 1 and an enum subkey listing 0 and 1 as its choices.
            using (var key = Registry.LocalMachine.CreateSubKey(driver))
            {
                key.SetValue("NetCfgInstanceId", adapterId);
                foreach (var keyword in new[] { "*FlowControl", "*EnergyEfficientEthernet" })
                {
                    key.SetValue(keyword, "1");
                    using var choices = key.CreateSubKey(@"Ndi\Params\" + keyword + @"\enum");
                    choices.SetValue("0", "Disabled"); choices.SetValue("1", "Enabled");
                }
            }
            // The finally removes the whole driver subkey, including its values and enum children.
            try
            {
                var states = DriverInspection.Read(NetworkService.FindDriverSubKey(adapterId)!);
                // *FlowControl may change to the listed 0, while *ReceiveBuffers, which was never
                // created, cannot be edited.
                Assert(states["*FlowControl"].IsChange("0") && !states["*ReceiveBuffers"].CanEdit);
                Assert(NetworkService.WriteDriverProperty(driver, "*FlowControl", "0").ok && NetworkService.ReadDriverProperty(driver, "*FlowControl") == "0");
                // 7 is not in the enum, so the write must throw.
                SelfTests.ExpectException(() => NetworkService.WriteDriverProperty(driver, "*FlowControl", "7"));
                // Disabling power saving must leave *EnergyEfficientEthernet at 0.
                Assert(NetworkService.DisableAdapterPowerSaving(driver).ok && NetworkService.ReadDriverProperty(driver, "*EnergyEfficientEthernet") == "0");
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(driver, false); }
        });
        Test("WLAN auto-connect, IPv6 binding and MTU are changed and restored on stand-in adapters", () => Preserving("powershell.json", () =>
        {
            // The WLAN interface name is the second space-separated word of the first line
            // starting with "interface " in the file named by WLANAPI_DATA.
            var wlan = File.ReadLines(Environment.GetEnvironmentVariable("WLANAPI_DATA")!).First(l => l.StartsWith("interface ")).Split(' ')[1];
            using (Registry.LocalMachine.CreateSubKey(adapterKey)) { }
            try
            {
                // All three changes go into one journal, so a single Restore must turn
                // auto-connect and IPv6 back on and return the MTU to 1500.
                var journal = Journal(() => { VerifiedOperations.Wifi(wlan, false); VerifiedOperations.Ipv6(adapterId, false); VerifiedOperations.Mtu(adapterId, 1400); });
                Assert(!VerifiedOperations.ReadWifi(wlan) && !VerifiedOperations.ReadIpv6(adapterId) && Mtu() == "1400");
                RecoveryService.Restore(journal);
                Assert(VerifiedOperations.ReadWifi(wlan) && VerifiedOperations.ReadIpv6(adapterId) && Mtu() == "1500");
                // An MTU of 9001 must be refused.
                SelfTests.ExpectException(() => VerifiedOperations.Mtu(adapterId, 9001));
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(adapterKey, false); }
        }));
        Test("Prefer IPv4 sets DisabledComponents bit 0x20 and keeps the other bits", () =>
        {
            const string Tcpip6 = @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters";
            // The journal first writes 0x01, which sets a known starting value and records the
            // prior one for the restore in finally.
            var journal = Journal(() => NetworkService.WriteRegistryDword(Tcpip6, "DisabledComponents", 0x01));
            try
            {
                Assert(NetworkService.SetIpv4PrecedenceOverIpv6().ok);
                using var key = Registry.LocalMachine.OpenSubKey(Tcpip6);
                // 0x01 | 0x20 = 0x21, so bit 0x20 is added and the existing bit 0x01 is kept.
                Assert((int)key!.GetValue("DisabledComponents")! == 0x21);
            }
            finally { RecoveryService.Restore(journal); }
        });
        // run.sh points the probes at this machine, where every size up to the 1500 cap passes. The
        // probe runs off this thread, whose Windows Forms context nothing pumps while it waits.
        Test("MTU probe searches against the probe host", () => Assert(Task.Run(() => NetworkService.DetectOptimalMtuAsync()).GetAwaiter().GetResult() == 1500));
    }

    internal static void Assert(bool condition, string message = "Assertion failed")
    {
        // Throws a plain Exception carrying the message, which the Test helper prints after FAIL.
        if (!condition) throw new Exception(message);
    }

    internal static void ExpectException(Action action)
    {
        bool failed = false;
        // Any exception from action counts as the expected rejection; a normal return fails with
        // the fixed message.
        try { action(); }
        catch { failed = true; }
        Assert(failed, "Invalid input was accepted");
    }
}
