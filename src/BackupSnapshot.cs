/*
 * Captures a snapshot stamped with the local time, machine name and OS version, holding setting
 * values by key, a list of recovery entries and a SHA-256 string field.
 */
using System;
using System.Collections.Generic;

namespace FennoRio.TcpTweaker;

public sealed class BackupSnapshot
{
    public int SchemaVersion { get; set; } = 2;
    /// <summary>
    /// The ID is the first 8 of the 32 hex digits from a new GUID in "N" format.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string MachineName { get; set; } = Environment.MachineName;
    public string OsVersion { get; set; } = Environment.OSVersion.ToString();
    
    /// <summary>
    /// Setting keys match regardless of case, so "Foo" and "foo" share one entry.
    /// </summary>
    public Dictionary<string, string> Settings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<RecoveryEntry> Recovery { get; set; } = [];
    public string Sha256 { get; set; } = string.Empty;
}

public sealed record RecoveryEntry(
    string Kind,
    string Target,
    string Name,
    string Value,
    bool Exists = true,
    int ValueKind = 0,
    string AdapterId = ""
);
