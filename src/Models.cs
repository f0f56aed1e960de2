/*
 * Runs external programs and PowerShell scripts under a timeout and an optional ambient
 * cancellation, and holds the small state types the tool works with: backup list entries, driver
 * property choices, hosts-file edit tracking and adapter-scoped pending changes. PowerShell wraps
 * a script so that failures become exit code 1 with the message on stderr, runs it through
 * ExecuteAsync, and turns the result into trimmed output or an exception. PendingScope.Capture
 * records adapter IDs when a change is staged, and Resolve later maps them back to live adapters,
 * so Resolve needs a change that went through Capture. DriverInspection reads each catalog driver
 * keyword from the registry and derives the values it may take.
 */
namespace FennoRio.TcpTweaker;

public sealed record CommandResult(int ExitCode, string Output, string Error, bool TimedOut)
{
    /// <summary>
    /// A timed-out result carries ExitCode -1, but TimedOut is checked as well so success never
    /// depends on that code alone.
    /// </summary>
    public bool Success => !TimedOut && ExitCode == 0;
    public string RequireSuccess() => Success
        ? Output.Trim()
        : throw new InvalidOperationException(TimedOut
            ? "The operation timed out; inspect current state before retrying."
            : $"Command failed ({ExitCode}): {Error} {Output}");
}

public static class CommandRunner
{
    /// <summary>
    /// Defaults to CancellationToken.None; when a flow sets it, each ExecuteAsync in that flow
    /// checks it before starting and links it into the deadline.
    /// </summary>
    internal static readonly AsyncLocal<CancellationToken> InspectionCancellation = new();

    public static async Task<CommandResult> ExecuteAsync(string executable, string arguments, int timeoutMs = 15000)
    {
        using var process = new System.Diagnostics.Process
        { StartInfo = new System.Diagnostics.ProcessStartInfo(executable, arguments)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } };
        var cancellation = InspectionCancellation.Value;
        cancellation.ThrowIfCancellationRequested();
        process.Start();
        // Both pipes are drained while the process runs; reading them only after exit could stall
        // a child that fills a pipe buffer.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(timeoutMs);
        try
        {
            // The wait starts on the thread pool: its inner awaits would otherwise resume on the
            // caller's WinForms context, which a caller blocked on this task never runs.
            await Task.Run(() => process.WaitForExitAsync(deadline.Token)).ConfigureAwait(false);
            // The stream reads may still be finishing after exit, so they are held to the same
            // deadline.
            await Task.WhenAll(output, error).WaitAsync(deadline.Token).ConfigureAwait(false);
            return new CommandResult(process.ExitCode, await output, await error, false);
        }
        catch (OperationCanceledException)
        {
            // Kills the whole process tree; an InvalidOperationException is ignored, such as when
            // the process has already gone.
            try { process.Kill(true); } catch (InvalidOperationException) { }
            // Tells the two sources apart: a cancelled caller token rethrows, while a plain
            // timeout returns a TimedOut result with whatever output had fully arrived.
            cancellation.ThrowIfCancellationRequested();
            return new CommandResult(-1, output.IsCompletedSuccessfully ? output.Result : "",
                error.IsCompletedSuccessfully ? error.Result : "", true);
        }
    }

    public static string PowerShell(string script, int timeoutMs = 30000)
    {
        // With ErrorActionPreference Stop, non-terminating errors also reach the catch, so any
        // failure ends as exit 1 with its message on stderr for RequireSuccess to report.
        var wrapped = "$ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'; try { " + script + " } catch { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }";
        // EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // script needs no command-line quoting.
        var encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(wrapped));
        var powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
        // Blocks the caller until the script ends or times out, then returns trimmed stdout or
        // throws.
        return ExecuteAsync(powerShell, "-NoProfile -NonInteractive -EncodedCommand " + encoded, timeoutMs)
            .GetAwaiter().GetResult().RequireSuccess();
    }

    /// <summary>
    /// Inside single-quoted PowerShell strings the only escape is a doubled quote, so "it's"
    /// becomes 'it''s'. PowerShell also takes the typographic single quotes as quotes, so those
    /// are doubled the same way.
    /// </summary>
    public static string Literal(string value) => "'" + System.Text.RegularExpressions.Regex.Replace(value, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
}

public sealed record BackupListItem(string FilePath, BackupSnapshot Snapshot)
{
    public override string ToString() => $"{Snapshot.Timestamp:yyyy-MM-dd HH:mm:ss} | {Snapshot.MachineName} | ID: {Snapshot.Id} ({Snapshot.Recovery.Count} values)";
}

public sealed record DriverChoice(string Value, string Label)
{
    public override string ToString() => Value + " (" + Label + ")";
}

public sealed record DriverPropertyState(string Current, IReadOnlyList<DriverChoice> Choices)
{
    public bool CanEdit => Choices.Count > 0;

    /// <summary>
    /// With Current "1" and choices "0" and "1", "0" is a change, while "1" and an unlisted "5" are
    /// not.
    /// </summary>
    public bool IsChange(string value) =>
        value is not null && value != Current && Choices.Any(c => c.Value == value);
}

public sealed class HostsEditState
{
    public string SavedText { get; private set; } = "";

    public bool IsDirty(string text) => text != SavedText;

    /// <summary>
    /// Reloading is allowed when the user chose to discard edits or the text matches what was last
    /// accepted.
    /// </summary>
    public bool CanReload(string text, bool discard) => discard || !IsDirty(text);

    public void Accept(string text) => SavedText = text;
}

public static class PendingScope
{
    public static bool UsesAdapters(string key) =>
        Catalog.AdapterSettings.Any(s => s.Key == key) ||
        key is "MTU" or "TcpWindowSize" or "GlobalMaxTcpWindowSize" or "ChecksumOffload" or "LargeSendOffload";

    public static PendingChange Capture(PendingChange change, IEnumerable<NetworkAdapterInfo> adapters, NetworkAdapterInfo? selected, bool skip, bool all)
    {
        // Changes that do not touch adapters are returned as they are, without captured scope.
        if (!UsesAdapters(change.Key)) return change;
        var targets = NetworkService.SelectTargets(adapters, selected, skip, all);
        // Skip takes precedence, so excluded adapters report that text even when targets were
        // found.
        var text = skip ? "Adapters excluded" : targets.Count == 0 ? "No adapter selected" : string.Join(", ", targets.Select(a => a.Name));
        if (change.Key is "TcpWindowSize" or "GlobalMaxTcpWindowSize") text = "Global; " + text;
        return change with
        {
            Target = text,
            AdapterIds = targets.Select(a => a.Id).ToArray(),
            AdapterScopeCaptured = true
        };
    }

    public static List<NetworkAdapterInfo> Resolve(PendingChange change, IEnumerable<NetworkAdapterInfo> available)
    {
        if (!change.AdapterScopeCaptured)
            throw new InvalidOperationException("Restage this change to capture adapter scope.");
        var live = available.ToList();
        // Each stored ID must match exactly one live adapter, ignoring case; a missing ID throws
        // the restage error, and an empty ID list gives an empty result.
        return change.AdapterIds.Select(id => live.SingleOrDefault(a => a.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("A staged adapter is missing. Review and restage the change.")).ToList();
    }
}

public static class DriverInspection
{
    public static Dictionary<string, DriverPropertyState> Read(string path)
    {
        var result = new Dictionary<string, DriverPropertyState>();
        // A null path leaves driverKey null, so every keyword reads "Unavailable" with no choices.
        using var driverKey = path is null ? null : Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path);
        foreach (var tweak in Catalog.DriverTweaks)
        {
            var current = driverKey?.GetValue(tweak.Keyword)?.ToString() ?? "Unavailable";
            var choices = new List<DriverChoice>();
            using var descriptor = driverKey?.OpenSubKey(@"Ndi\Params\" + tweak.Keyword);
            using var enumeration = descriptor?.OpenSubKey(@"enum");
            if (current != "Unavailable" && enumeration is not null)
            {
                // Value names under enum become the choices, sorted ordinally, each labelled with
                // its data or with its own name when the data is null.
                choices.AddRange(enumeration.GetValueNames().OrderBy(v => v, StringComparer.Ordinal)
                    .Select(v => new DriverChoice(v, enumeration.GetValue(v)?.ToString() ?? v)));
            }
            else if (current != "Unavailable" && descriptor is not null &&
                int.TryParse(descriptor.GetValue("min")?.ToString(), out var min) &&
                int.TryParse(descriptor.GetValue("max")?.ToString(), out var max))
            {
                // Step falls back to 1 when it is missing, non-numeric, zero or negative.
                var step = int.TryParse(descriptor.GetValue("step")?.ToString(), out var declared) && declared > 0 ? declared : 1;
                var values = tweak.Options.Select(v => v.Split(' ')[0]).Append(current).Append(min.ToString()).Append(max.ToString());
                // The range is listed only up to 512 steps, computed in long to avoid overflow;
                // min 0, max 1000, step 2 adds 0 to 1000, but min 0, max 9000, step 1 adds
                // nothing.
                if (max >= min && (max - (long)min) / step <= 512)
                    values = values.Concat(Enumerable.Range(0, (int)((max - (long)min) / step) + 1)
                        .Select(i => (min + (long)i * step).ToString()));
                // Candidates must be integers inside min..max on the step grid; with min 64, max
                // 9014, step 2, "1500" stays and "1501" is dropped.
                choices.AddRange(values.Distinct()
                    .Where(v => int.TryParse(v, out var n) && n >= min && n <= max && ((long)n - min) % step == 0)
                    .Select(v => new DriverChoice(v, "Driver-supported")));
            }
            result[tweak.Keyword] = new(current, choices);
        }
        return result;
    }
}
