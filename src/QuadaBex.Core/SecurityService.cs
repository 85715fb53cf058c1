/*
 * Builds the protection components around one settings service and wires them together. The scan
 * engine, real-time monitor and scheduled scans each receive the settings object the service holds
 * when the constructor runs. The constructor only creates objects. InitializeAsync must follow: it
 * loads settings, the quarantine manifest and the signature and rule files, routes detections from
 * both the engine and the monitor to quarantine, and starts the monitor and the scheduler.
 * SaveSettingsAsync persists the settings and brings both background services in line with them.
 */
using QuadaBex.Core.Models;
using QuadaBex.Core.Services;

namespace QuadaBex.Core;

/// <summary>Facade coordinating all security components.</summary>
public sealed class SecurityService : IDisposable
{
    private readonly SettingsService _settingsService;
    private readonly QuarantineManager _quarantine;
    private readonly SignatureDatabase _signatures = new();
    private readonly YaraRuleEngine _yara = new();
    private readonly SystemHealthService _systemHealth = new();
    private readonly WindowsDefenderService _defender = new();

    public string InstallDirectory { get; }
    public AppSettings Settings => _settingsService.Settings;
    public ScanEngine ScanEngine { get; }
    public RealTimeMonitor RealTimeMonitor { get; }
    public QuarantineManager Quarantine => _quarantine;
    public ScheduledScanService ScheduledScans { get; }
    public SystemHealthService SystemHealth => _systemHealth;
    public WindowsDefenderService Defender => _defender;

    public SecurityService(string? installDirectory = null)
    {
        _settingsService = new SettingsService(null);
        // The quarantine folder comes from the settings service's data directory, while signature
        // and rule files come from the "data" folder under InstallDirectory.
        _quarantine = new QuarantineManager(_settingsService.GetDataDirectory());
        ScanEngine = new ScanEngine(_signatures, _settingsService.Settings, _yara);
        RealTimeMonitor = new RealTimeMonitor(ScanEngine, _settingsService.Settings);
        ScheduledScans = new ScheduledScanService(ScanEngine, _settingsService.Settings);
        // Without an argument, the running app's base directory is used, so the data files are
        // read from beside the executable.
        InstallDirectory = installDirectory ?? AppContext.BaseDirectory;
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // Settings load first because the AutoQuarantine, RealTimeProtection and ScanOnStartup
        // checks below read them.
        await _settingsService.LoadAsync(ct);
        await _quarantine.LoadAsync(ct);

        var dataDir = Path.Combine(InstallDirectory, "data");
        await _signatures.LoadAsync(
            Path.Combine(dataDir, "signatures.json"),
            Path.Combine(dataDir, "heuristics.json"), ct);
        await _yara.LoadAsync(Path.Combine(dataDir, "yara_rules.json"), ct);

        // AutoQuarantine is read when each threat arrives, not when the handler is subscribed, so
        // changing it later takes effect without resubscribing.
        ScanEngine.ThreatDetected += async (_, threat) =>
        {
            if (_settingsService.Settings.AutoQuarantine)
                await _quarantine.QuarantineAsync(threat, ct);
        };

        RealTimeMonitor.ThreatDetected += async (_, threat) =>
        {
            if (_settingsService.Settings.AutoQuarantine)
                await _quarantine.QuarantineAsync(threat, ct);
        };

        if (_settingsService.Settings.RealTimeProtection)
            RealTimeMonitor.Start();

        // The scheduler starts whatever the real-time setting says.
        ScheduledScans.Start();

        // The startup quick scan is not awaited, so InitializeAsync returns while it runs and the
        // returned task is not observed here.
        if (_settingsService.Settings.ScanOnStartup && !ScanEngine.IsScanning)
            _ = ScanEngine.StartScanAsync(ScanType.Quick, null, ct);
    }

    public async Task SaveSettingsAsync(CancellationToken ct = default)
    {
        await _settingsService.SaveAsync(ct);

        // Start returns at once when the monitor is already running, so watched paths are rebuilt
        // only after a stop.
        if (_settingsService.Settings.RealTimeProtection)
            RealTimeMonitor.Start();
        else
            RealTimeMonitor.Stop();

        // Stopping before starting restarts the scheduler even when it was already running.
        ScheduledScans.Stop();
        ScheduledScans.Start();
    }

    public void Dispose()
    {
        ScheduledScans.Dispose();
        RealTimeMonitor.Dispose();
    }
}
