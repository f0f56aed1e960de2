using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace FennoRio.TcpTweaker;

/// <summary>
/// Stores recovery journals as hashed JSON snapshots and keeps the audit log. Record writes into
/// the journal opened by BeginJournal for the current async flow.
/// </summary>
public static class BackupService
{
    private static readonly AsyncLocal<BackupSnapshot?> CurrentJournal = new();
    // The kind is not a snapshot field; it is kept beside the snapshot and goes into its file name.
    private static readonly ConditionalWeakTable<BackupSnapshot, string> Kinds = new();
    private static readonly object AuditLock = new();
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public static string? TestDirectory { get; set; }

    private static string Root => Path.Combine(TestDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FennoRio", "TcpTweaker");
    public static string BackupDirectory => Path.Combine(Root, "Backups");
    public static string LogDirectory => Path.Combine(Root, "Logs");

    public static BackupSnapshot CreateSnapshot(Dictionary<string, string> settings, string kind)
    {
        var snapshot = new BackupSnapshot { Settings = new Dictionary<string, string>(settings, StringComparer.OrdinalIgnoreCase) };
        Kinds.Add(snapshot, kind);
        snapshot.Sha256 = Hash(snapshot);
        return snapshot;
    }

    /// <summary>
    /// Makes the snapshot the journal of the current async flow until the result is disposed,
    /// which makes the previous journal current again.
    /// </summary>
    public static IDisposable BeginJournal(BackupSnapshot snapshot)
    {
        var previous = CurrentJournal.Value;
        CurrentJournal.Value = snapshot;
        return new JournalScope(previous);
    }

    private sealed class JournalScope(BackupSnapshot? previous) : IDisposable
    {
        public void Dispose() => CurrentJournal.Value = previous;
    }

    /// <summary>
    /// The first recorded value of a setting wins; the journal is saved before this returns, so
    /// the original is on disk before the caller writes.
    /// </summary>
    public static void Record(RecoveryEntry entry)
    {
        RecoveryService.Validate(entry);
        var journal = CurrentJournal.Value;
        if (journal is null) return;
        lock (journal)
        {
            if (!journal.Recovery.Any(e => e.Kind == entry.Kind && e.Target == entry.Target && e.Name == entry.Name))
                journal.Recovery.Add(entry);
            journal.Sha256 = Hash(journal);
            Save(journal);
        }
    }

    public static string Hash(BackupSnapshot snapshot)
    {
        // Settings are ordered so that the hash does not depend on dictionary order after a JSON
        // round-trip.
        var content = JsonSerializer.SerializeToUtf8Bytes(new
        {
            snapshot.SchemaVersion, snapshot.Id, snapshot.Timestamp, snapshot.MachineName, snapshot.OsVersion,
            Settings = snapshot.Settings.OrderBy(p => p.Key, StringComparer.Ordinal).ToArray(), snapshot.Recovery
        });
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "");
    }

    public static void Validate(BackupSnapshot snapshot)
    {
        if (snapshot is null || snapshot.SchemaVersion != 2) throw new InvalidDataException("Unsupported backup schema version.");
        if (snapshot.Settings is null || snapshot.Recovery is null || !string.Equals(snapshot.Sha256, Hash(snapshot), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Backup checksum does not match its contents.");
        foreach (var entry in snapshot.Recovery) RecoveryService.Validate(entry);
    }

    private static void Save(BackupSnapshot snapshot)
    {
        Directory.CreateDirectory(BackupDirectory);
        var kind = Kinds.TryGetValue(snapshot, out var k) ? k : "snapshot";
        ExportSnapshot(snapshot, Path.Combine(BackupDirectory, $"{snapshot.Timestamp:yyyyMMdd-HHmmss}-{kind}-{snapshot.Id}.json"));
    }

    private static BackupSnapshot Load(string path)
    {
        var snapshot = JsonSerializer.Deserialize<BackupSnapshot>(File.ReadAllText(path)) ?? throw new InvalidDataException("Empty backup.");
        Validate(snapshot);
        return snapshot;
    }

    /// <summary>
    /// Every valid stored snapshot, newest first; unreadable or invalid files are skipped.
    /// </summary>
    public static List<(string Path, BackupSnapshot Snapshot)> LoadAllBackups()
    {
        var backups = new List<(string Path, BackupSnapshot Snapshot)>();
        try
        {
            if (!Directory.Exists(BackupDirectory)) return backups;
            foreach (var path in Directory.GetFiles(BackupDirectory, "*.json"))
            {
                try { backups.Add((path, Load(path))); }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
        return backups.OrderByDescending(b => b.Snapshot.Timestamp).ToList();
    }

    public static bool ExportSnapshot(BackupSnapshot snapshot, string path)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(snapshot, Indented));
        return true;
    }

    public static bool ExportBackup(string storedPath, string path)
    {
        File.Copy(storedPath, path, true);
        return true;
    }

    /// <summary>
    /// Returns null unless the file validates; a valid one is stored under a new Id.
    /// </summary>
    public static BackupSnapshot? ImportBackup(string path)
    {
        BackupSnapshot snapshot;
        try { snapshot = Load(path); }
        catch (Exception) { return null; }
        snapshot.Id = new BackupSnapshot().Id;
        snapshot.Sha256 = Hash(snapshot);
        Kinds.Add(snapshot, "imported");
        Save(snapshot);
        LogAudit("Imported backup " + snapshot.Id + " from " + path);
        return snapshot;
    }

    public static void LogAudit(string message)
    {
        try
        {
            lock (AuditLock)
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(Path.Combine(LogDirectory, "audit.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch (Exception) { }
    }

    public static string ReadAuditLogs()
    {
        try
        {
            var path = Path.Combine(LogDirectory, "audit.log");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
        catch (Exception) { return ""; }
    }
}
