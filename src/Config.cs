/*
 * Plain settable-property classes hold the service's settings: a list of monitored locations, each
 * with a credential and a rescan interval, plus service-wide timing defaults, and a per-location
 * status record with entry counts and scan progress. Path lookup goes through
 * ServiceStore.PathsEqual rather than plain string equality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DiskClaimerExplorer {
public class MonitoredLocation {
    public string Path { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>Interval between rescans (enumerations), in minutes.</summary>
    public int IntervalMinutes { get; set; }
    /// <summary>Credential this entry scans under.</summary>
    public string Username { get; set; } = "";
    /// <summary>Protected blob of the password.</summary>
    public string PasswordProtected { get; set; } = "";
}

public class ServiceConfig {
    public int Version { get; set; } = 1;
    public List<MonitoredLocation> Locations { get; set; } = new List<MonitoredLocation>();
    /// <summary>
    /// 240 minutes means a four-hour rescan interval.
    /// </summary>
    public int DefaultNetworkIntervalMinutes { get; set; } = 240;
    public int UsnPollSeconds { get; set; } = 30;
    public int SnapshotSaveSeconds { get; set; } = 120;

    /// <summary>
    /// Returns the first matching entry, so if two entries compare equal only the earlier one is
    /// found; returns null when none match.
    /// </summary>
    public MonitoredLocation? Find(string path) => Locations.FirstOrDefault(l => ServiceStore.PathsEqual(l.Path, path));
}

public class LocationStatus {
    public string Path { get; set; } = "";
    public string State { get; set; } = "";
    public DateTime LastScanUtc { get; set; }
    public DateTime LastSaveUtc { get; set; }
    public ulong Entries { get; set; }
    public ulong TotalSize { get; set; }
    public uint ScanPhase { get; set; }
    public ulong ScanProcessed { get; set; }
    public ulong ScanTotal { get; set; }
}
}
