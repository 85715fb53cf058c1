/*
 * Watches each existing folder in MonitoredPaths, subfolders included, and sends created, changed
 * or renamed files to the scan engine. It raises ThreatDetected for hits and ActivityLogged for
 * status text. Watcher events start AnalyzeAsync without awaiting it. A set of pending paths and a
 * one-slot semaphore then make the analyses run one after another, each after a half-second pause.
 * Start builds the watcher list, Stop tears it down, and Dispose also frees the semaphore.
 */
using QuadaBex.Core.Models;

namespace QuadaBex.Core.Services;

public sealed class RealTimeMonitor : IDisposable
{
    private readonly ScanEngine _scanEngine;
    private readonly AppSettings _settings;
    private readonly List<FileSystemWatcher> _watchers = new();
    private readonly SemaphoreSlim _analysisLock = new(1, 1);
    private readonly HashSet<string> _pending = new();
    /// <summary>
    /// True only while at least one watcher exists.
    /// </summary>
    private bool _isRunning;

    public event EventHandler<ThreatDetection>? ThreatDetected;
    public event EventHandler<string>? ActivityLogged;

    public RealTimeMonitor(ScanEngine scanEngine, AppSettings settings)
    {
        _scanEngine = scanEngine;
        _settings = settings;
    }

    public bool IsRunning => _isRunning;

    public void Start()
    {
        if (_isRunning) return;
        // Runs even when nothing is running, so a "stopped" message is logged before every start.
        Stop();

        // Missing folders are skipped silently. A folder whose watcher cannot be created is logged
        // and skipped, so the others are still watched.
        foreach (var path in _settings.MonitoredPaths.Where(Directory.Exists))
        {
            try
            {
                var watcher = new FileSystemWatcher(path)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    EnableRaisingEvents = true
                };

                watcher.Created += OnFileEvent;
                watcher.Changed += OnFileEvent;
                watcher.Renamed += OnRenamed;

                _watchers.Add(watcher);
                LogActivity($"Monitoring: {path}");
            }
            catch (Exception ex)
            {
                LogActivity($"Failed to monitor {path}: {ex.Message}");
            }
        }

        // When no folder could be watched, the monitor stays not running, so a later Start tries
        // again.
        _isRunning = _watchers.Count > 0;
        if (_isRunning)
            LogActivity("Real-time protection active");
    }

    public void Stop()
    {
        foreach (var watcher in _watchers)
        {
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }
        _watchers.Clear();
        _isRunning = false;
        LogActivity("Real-time protection stopped");
    }

    /// <summary>
    /// The task is discarded, so nothing on the watcher's callback observes the analysis or its
    /// exceptions.
    /// </summary>
    private void OnFileEvent(object sender, FileSystemEventArgs e) => _ = AnalyzeAsync(e.FullPath);

    /// <summary>
    /// The new name is analyzed, so a file renamed into, for example, an executable name is checked
    /// under that name.
    /// </summary>
    private void OnRenamed(object sender, RenamedEventArgs e) => _ = AnalyzeAsync(e.FullPath);

    private async Task AnalyzeAsync(string filePath)
    {
        // Read per event, so turning RealTimeProtection off stops analysis even while watchers
        // still exist.
        if (!_settings.RealTimeProtection) return;
        // One analysis at a time. Events for a file that is already waiting add none, since the
        // waiting analysis reads it after they fire.
        lock (_pending)
            if (!_pending.Add(filePath)) return;
        await _analysisLock.WaitAsync();
        try
        {
            await Task.Delay(500);
            // Removed only after the pause, so a write that happens after this point queues a
            // fresh analysis.
            lock (_pending) _pending.Remove(filePath);
            // The file may have been deleted or moved, for example into quarantine, during the
            // pause.
            if (!File.Exists(filePath)) return;

            // No cancellation token is passed, so an analysis already under way finishes even
            // after Stop.
            var threat = await _scanEngine.AnalyzeFileAsync(filePath);
            if (threat is not null)
            {
                LogActivity($"Threat blocked: {threat.ThreatName} in {filePath}");
                ThreatDetected?.Invoke(this, threat);
            }
        }
        finally
        {
            _analysisLock.Release();
        }
    }

    private void LogActivity(string message) => ActivityLogged?.Invoke(this, message);

    public void Dispose()
    {
        Stop();
        _analysisLock.Dispose();
    }
}
