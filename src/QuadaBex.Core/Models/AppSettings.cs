namespace QuadaBex.Core.Models;

public sealed class AppSettings
{
    public bool RealTimeProtection { get; set; } = true;
    public bool HeuristicAnalysis { get; set; } = true;
    public bool YaraAnalysis { get; set; } = true;
    public bool AutoQuarantine { get; set; } = true;
    public bool ShowNotifications { get; set; } = true;
    public bool MinimizeToTray { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool ScanOnStartup { get; set; }
    public bool UseDefenderIntegration { get; set; } = true;
    public bool ScheduledScanEnabled { get; set; }
    public ScanType ScheduledScanType { get; set; } = ScanType.Quick;
    public ScanFrequency ScheduledScanFrequency { get; set; } = ScanFrequency.Weekly;
    public DayOfWeek ScheduledScanDay { get; set; } = DayOfWeek.Sunday;
    public int ScheduledScanHour { get; set; } = 2;
    public int ScheduledScanMinute { get; set; }

    /// <summary>
    /// The quarantine folder lies under the user profile that a quick scan walks, so it is
    /// excluded to keep quarantined files from being detected and moved again.
    /// </summary>
    public List<string> ExcludedPaths { get; set; } =
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuadaBex", "Quarantine")
    ];

    public List<string> MonitoredPaths { get; set; } =
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
    ];
}
