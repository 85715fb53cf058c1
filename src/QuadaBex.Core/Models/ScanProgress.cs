/*
 * Holds the enums that pick a scan's kind, schedule and state, and the snapshot of a scan in
 * progress or finished: counts, current path, percent done, elapsed time and the threats found.
 */
namespace QuadaBex.Core.Models;

public enum ScanType
{
    Quick,
    Full,
    Custom
}

public enum ScanFrequency
{
    Daily,
    Weekly
}

public enum ScanStatus
{
    Idle,
    Running,
    Completed,
    Cancelled,
    Failed
}

public sealed class ScanProgress
{
    public ScanStatus Status { get; set; }
    public ScanType ScanType { get; set; }
    public long TotalFiles { get; set; }
    public int FilesScanned { get; set; }
    public int ThreatsFound { get; set; }
    public string CurrentPath { get; set; } = string.Empty;
    public double ProgressPercent { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<ThreatDetection> Threats { get; } = [];
}
