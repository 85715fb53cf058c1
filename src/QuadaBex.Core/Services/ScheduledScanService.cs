/*
 * Runs the configured scan type at most once per calendar date, at the set hour and minute, every
 * day or on one weekday. Start creates a timer that checks each minute, and a due check goes
 * through RunIfDueAsync, which records the run, raises ScanDue and starts the engine unless it is
 * already scanning. _lastScheduledRun is the state shared between checks that stops a second run
 * on the same date.
 */
using QuadaBex.Core.Models;

namespace QuadaBex.Core.Services;

public sealed class ScheduledScanService : IDisposable
{
    private readonly ScanEngine _scanEngine;
    private readonly AppSettings _settings;
    private System.Threading.Timer? _timer;
    private DateTime? _lastScheduledRun;

    public event EventHandler<ScanType>? ScanDue;
    public event EventHandler<string>? LogMessage;

    public ScheduledScanService(ScanEngine scanEngine, AppSettings settings)
    {
        _scanEngine = scanEngine;
        _settings = settings;
    }

    public void Start()
    {
        // Stopping first means a second Start replaces the timer rather than adding another, and a
        // disabled schedule leaves the service stopped.
        Stop();
        if (!_settings.ScheduledScanEnabled)
        {
            return;
        }

        // The first check comes one minute after Start and then once a minute, matching IsDue's
        // test on whole hours and minutes.
        _timer = new System.Threading.Timer(CheckSchedule, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        Log("Scheduled scan service started");
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public async Task RunIfDueAsync(CancellationToken ct = default)
    {
        if (!IsDue())
        {
            return;
        }

        // Recorded before the scan starts, so any later check in the same minute sees today's date
        // and returns false.
        _lastScheduledRun = DateTime.Now;
        var scanType = _settings.ScheduledScanType;
        Log($"Scheduled {scanType} scan starting");
        ScanDue?.Invoke(this, scanType);

        if (!_scanEngine.IsScanning)
        {
            await _scanEngine.StartScanAsync(scanType, null, ct);
        }
    }

    public bool IsDue()
    {
        if (!_settings.ScheduledScanEnabled)
        {
            return false;
        }

        var now = DateTime.Now;
        if (now.TimeOfDay.Hours != _settings.ScheduledScanHour || now.TimeOfDay.Minutes != _settings.ScheduledScanMinute)
        {
            return false;
        }

        // A null last run compares unequal, so the first matching minute ever runs; e.g. after a
        // run at 02:00 on a Monday, the 02:00 check that Monday returns false.
        if (_lastScheduledRun?.Date == now.Date)
        {
            return false;
        }

        // Weekly example: with day Sunday, a matching minute on a Saturday returns false;
        // frequencies other than the two listed are never due.
        return _settings.ScheduledScanFrequency switch
        {
            ScanFrequency.Daily => true,
            ScanFrequency.Weekly => now.DayOfWeek == _settings.ScheduledScanDay,
            _ => false
        };
    }

    private void CheckSchedule(object? state)
    {
        if (IsDue())
        {
            // The task is discarded, so the timer callback returns without waiting for the scan.
            _ = RunIfDueAsync();
        }
    }

    private void Log(string message) => LogMessage?.Invoke(this, message);

    public void Dispose() => Stop();
}
