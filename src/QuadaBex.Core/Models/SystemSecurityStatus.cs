/*
 * Carries what the system health checks report: whether Defender, real-time protection, the
 * firewall and automatic updates are on, the last scan date, and a protection level with its
 * recommendations. ProcessInfo describes one running process, flagged or not as suspicious, with
 * the reason.
 */
namespace QuadaBex.Core.Models;

public sealed class SystemSecurityStatus
{
    public bool WindowsDefenderEnabled { get; set; }
    public bool RealTimeProtectionEnabled { get; set; }
    public DateTime? LastScanDate { get; set; }
    public bool FirewallEnabled { get; set; }
    public bool AutoUpdatesEnabled { get; set; }
    public string ProtectionLevel { get; set; } = string.Empty;
    public List<string> Recommendations { get; } = [];
}

public sealed class ProcessInfo
{
    public int ProcessId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public long MemoryUsage { get; set; }
    public bool IsSuspicious { get; set; }
    public string? SuspicionReason { get; set; }
}
