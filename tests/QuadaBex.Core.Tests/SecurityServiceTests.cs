/*
 * The tests start real SecurityService instances through StartAsync and write files under a
 * throwaway home folder with Write. They check scans, quarantine, saved settings, real-time
 * monitoring, scheduling, health checks and process flagging. Background effects such as
 * quarantining are polled with WaitUntil. Dispose disposes every started service, then deletes the
 * test's root folder.
 */
using System.Diagnostics;
using QuadaBex.Core;
using QuadaBex.Core.Models;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuadaBex.Core.Tests;

/// <summary>
/// Runs the jobs through SecurityService as the window joins it, with HOME, XDG_DATA_HOME and
/// TMPDIR pointed at a fresh folder, so the quick scan walks only files these tests make.
/// </summary>
public sealed class SecurityServiceTests : IDisposable
{
    /// <summary>
    /// The standard EICAR test string, which the signature check reports as "EICAR-Test-File".
    /// </summary>
    private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
    /// <summary>
    /// These two lines together trip the "Credential-Dumper-Commands" pattern rule; either line
    /// alone doesn't.
    /// </summary>
    private const string DumperCommands = "privilege::debug\nsekurlsa::logonpasswords\n";
    /// <summary>
    /// Read once, before any constructor sets TMPDIR, so every root lands in the real temp folder
    /// and not inside an earlier test's folder.
    /// </summary>
    private static readonly string BaseTemp = Path.GetTempPath();

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own GUID-named root.
    /// </summary>
    private readonly string _root = Path.Combine(BaseTemp, "quadabex-" + Guid.NewGuid().ToString("N"));
    private readonly string _home;
    private readonly string _dataHome;
    private readonly List<SecurityService> _services = [];

    public SecurityServiceTests()
    {
        _home = Path.Combine(_root, "home");
        // LocalApplicationData resolves to XDG_DATA_HOME here, so settings and quarantine live
        // under _dataHome/QuadaBex.
        _dataHome = Path.Combine(_home, ".local", "share");
        Directory.CreateDirectory(_dataHome);
        // The temp folder sits outside home; the second test moves it inside the profile.
        Directory.CreateDirectory(Path.Combine(_root, "tmp"));
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(_root, "tmp"));
    }

    [Fact]
    public async Task QuickScan_FindsEachKindOfHit_QuarantinesThem_AndSkipsExcludedFolder()
    {
        // The eicar file is found by signature, the dumper file by pattern rule and the masquerade
        // file by heuristic. clean.exe has the same 20,000 bytes with a single extension, showing
        // that size alone is not flagged.
        var eicar = Write("Documents/eicar.com", Eicar);
        var dumper = Write("Documents/notes.txt", DumperCommands);
        var masquerade = Write("Documents/invoice.pdf.exe", new string('A', 20_000));
        var clean = Write("Documents/clean.exe", new string('A', 20_000));
        var excluded = Write("Projects/eicar.com", Eicar);
        var security = await StartAsync();
        // Changed after InitializeAsync, as the Settings page does.
        security.Settings.ExcludedPaths.Add(Path.Combine(_home, "Projects"));

        // Awaiting it waits for the whole scan, so the status can be asserted straight after.
        await security.ScanEngine.StartScanAsync(ScanType.Quick);

        var progress = security.ScanEngine.CurrentProgress;
        Assert.Equal(ScanStatus.Completed, progress.Status);
        // Order() sorts the names, so the check doesn't depend on the order the folders are
        // walked.
        Assert.Equal(
            ["Credential-Dumper-Commands", "Double Extension Masquerade", "EICAR-Test-File"],
            progress.Threats.Select(t => t.ThreatName).Order());
        Assert.Equal("Signature", progress.Threats.Single(t => t.FilePath == eicar).DetectionMethod);
        // Quarantining follows detection asynchronously, so the test polls for it.
        await WaitUntil(() => progress.Threats.All(t => t.Quarantined));
        // Exactly three records, because the clean and excluded files were left alone.
        Assert.Equal(3, security.Quarantine.Records.Count);
        Assert.False(File.Exists(eicar) || File.Exists(dumper) || File.Exists(masquerade));
        Assert.True(File.Exists(excluded) && File.Exists(clean));

        // The quarantine folder is excluded, so a second scan finds nothing to move again.
        await security.ScanEngine.StartScanAsync(ScanType.Quick);
        // Zero means the three files moved into the quarantine folder were not scanned.
        Assert.Equal(0, security.ScanEngine.CurrentProgress.ThreatsFound);
        Assert.Equal(3, security.Quarantine.Records.Count);
    }

    [Fact]
    public async Task QuickScan_TempInsideProfile_ReportsItsFilesOnce()
    {
        // As on Windows, where the temp folder lies in the profile.
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(_home, "AppData", "Local", "Temp"));
        // This file lies in both the profile and the temp folder; Single fails if it is reported
        // twice.
        var eicar = Write("AppData/Local/Temp/eicar.com", Eicar);
        var security = await StartAsync();
        // With AutoQuarantine off, the file stays in place.
        security.Settings.AutoQuarantine = false;

        await security.ScanEngine.StartScanAsync(ScanType.Quick);

        Assert.Equal(eicar, security.ScanEngine.CurrentProgress.Threats.Single().FilePath);
    }

    [Fact]
    public async Task FullScan_Cancelled_ReportsCancelled()
    {
        var security = await StartAsync();
        security.Settings.AutoQuarantine = false;

        // Left unawaited so the scan can be cancelled. IsScanning is already true when the task
        // comes back.
        var scan = security.ScanEngine.StartScanAsync(ScanType.Full);
        Assert.True(security.ScanEngine.IsScanning);
        security.ScanEngine.CancelScan();
        await scan;

        Assert.Equal(ScanStatus.Cancelled, security.ScanEngine.CurrentProgress.Status);
        // Cancellation comes before any detection, so no threats are recorded.
        Assert.Empty(security.ScanEngine.CurrentProgress.Threats);
    }

    [Fact]
    public async Task Quarantine_RestoreAndDelete_SurviveRestart_AndRefuseUnknownIds()
    {
        var first = Write("a/eicar.com", Eicar);
        var second = Write("b/eicar.com", Eicar);
        var security = await StartAsync();
        await security.ScanEngine.StartScanAsync(ScanType.Quick);
        // Marked only once the manifest is saved, so the restart below reads both records.
        await WaitUntil(() => security.ScanEngine.CurrentProgress.Threats.All(t => t.Quarantined));
        // The first service is disposed before a second one reads the same data folder.
        security.Dispose();

        security = await StartAsync();
        var records = security.Quarantine.Records.ToList();
        // Both records come back from the manifest saved on disk.
        Assert.Equal(2, records.Count);
        var restored = records.Single(r => r.OriginalPath == first);
        var deleted = records.Single(r => r.OriginalPath == second);

        // Restoring puts the file back at its original path with its original content.
        Assert.True(await security.Quarantine.RestoreAsync(restored.Id));
        Assert.Equal(Eicar, File.ReadAllText(first));
        Assert.True(await security.Quarantine.DeletePermanentlyAsync(deleted.Id));
        // Deleting removes the quarantined copy and leaves the original absent.
        Assert.False(File.Exists(deleted.QuarantinePath) || File.Exists(second));
        Assert.Empty(security.Quarantine.Records);
        // Unknown ids give false instead of throwing.
        Assert.False(await security.Quarantine.RestoreAsync("unknown"));
        Assert.False(await security.Quarantine.DeletePermanentlyAsync("unknown"));
    }

    [Fact]
    public async Task Settings_SavedAndReadBack_ReachTheEngine()
    {
        var security = await StartAsync();
        security.Settings.HeuristicAnalysis = false;
        security.Settings.ScheduledScanFrequency = ScanFrequency.Daily;
        security.Settings.ScheduledScanDay = DayOfWeek.Friday;
        security.Settings.ExcludedPaths.Add("/nowhere");
        // Changes reach disk only through SaveSettingsAsync.
        await security.SaveSettingsAsync();
        security.Dispose();

        security = await StartAsync();
        Assert.False(security.Settings.HeuristicAnalysis);
        Assert.Equal(ScanFrequency.Daily, security.Settings.ScheduledScanFrequency);
        Assert.Equal(DayOfWeek.Friday, security.Settings.ScheduledScanDay);
        Assert.Contains("/nowhere", security.Settings.ExcludedPaths);
        // With HeuristicAnalysis off, a one-byte "invoice.pdf.exe" gives null, though the theory
        // below shows a double extension is flagged.
        Assert.Null(await security.ScanEngine.AnalyzeFileAsync(Write("invoice.pdf.exe", "x")));
    }

    [Fact]
    public async Task ScanOnStartup_FromSettingsFile_RunsQuickScan()
    {
        // The file is written before start. It sets one key, so every other setting keeps its
        // default.
        Write(".local/share/QuadaBex/settings.json", """{ "ScanOnStartup": true }""");
        var eicar = Write("eicar.com", Eicar);

        var security = await StartAsync();

        // Polled because the startup scan may still be running when InitializeAsync returns.
        await WaitUntil(() => security.ScanEngine.CurrentProgress.Status == ScanStatus.Completed);
        Assert.Equal(eicar, security.ScanEngine.CurrentProgress.Threats.Single().FilePath);
    }

    [Fact]
    public async Task RealTimeMonitor_DetectsAndQuarantinesDroppedFile()
    {
        // Created before start so the default monitored Downloads folder exists when the monitor
        // begins.
        Directory.CreateDirectory(Path.Combine(_home, "Downloads"));
        var security = await StartAsync();
        var blocked = new List<string>();
        security.RealTimeMonitor.ThreatDetected += (_, threat) => blocked.Add(threat.ThreatName);
        Assert.True(security.RealTimeMonitor.IsRunning);

        var dropped = Write("Downloads/dropped.com", Eicar);

        // Waits for both the event and the quarantine record, which can arrive at different times.
        await WaitUntil(() => blocked.Count == 1 && security.Quarantine.Records.Count == 1);
        Assert.Equal("EICAR-Test-File", blocked[0]);
        Assert.Equal(dropped, security.Quarantine.Records[0].OriginalPath);
        Assert.False(File.Exists(dropped));
    }

    [Fact]
    public async Task ScheduledScan_IsDueDailyAndOnTheWeeklyDay_RunsOncePerDay()
    {
        // Within the last ten seconds of a minute, the test waits past it so the hour and minute
        // set below stay current. For example, at 12:00:55 it waits until 12:01:06.
        if (DateTime.Now.Second > 50)
            await Task.Delay(TimeSpan.FromSeconds(11));
        Write("eicar.com", Eicar);
        var security = await StartAsync();
        var settings = security.Settings;
        var now = DateTime.Now;
        settings.ScheduledScanHour = now.Hour;
        settings.ScheduledScanMinute = now.Minute;
        settings.ScheduledScanFrequency = ScanFrequency.Weekly;
        // A weekly scan set for tomorrow is not due today.
        settings.ScheduledScanDay = now.AddDays(1).DayOfWeek;
        // Not due while ScheduledScanEnabled is still false.
        Assert.False(security.ScheduledScans.IsDue());

        settings.ScheduledScanEnabled = true;
        Assert.False(security.ScheduledScans.IsDue());
        settings.ScheduledScanDay = now.DayOfWeek;
        // Due once the weekly day is today.
        Assert.True(security.ScheduledScans.IsDue());
        settings.ScheduledScanFrequency = ScanFrequency.Daily;
        settings.ScheduledScanDay = now.AddDays(1).DayOfWeek;
        // A daily frequency ignores ScheduledScanDay.
        Assert.True(security.ScheduledScans.IsDue());

        await security.ScheduledScans.RunIfDueAsync();

        Assert.Equal(ScanStatus.Completed, security.ScanEngine.CurrentProgress.Status);
        // The single EICAR file in home shows that the scheduled scan ran.
        Assert.Equal(1, security.ScanEngine.CurrentProgress.ThreatsFound);
        // The completed run is recorded, so it isn't due again the same day.
        Assert.False(security.ScheduledScans.IsDue());
    }

    [Fact]
    public async Task HealthAndDefender_WithoutWmi_FallBack()
    {
        var security = await StartAsync();

        var status = await security.SystemHealth.GetSecurityStatusAsync();

        // Only automatic updates count as on when WMI can't be asked.
        Assert.Equal("Weak", status.ProtectionLevel);
        // Four recommendations are expected when only automatic updates count as on.
        Assert.Equal(4, status.Recommendations.Count);
        Assert.Contains("Enable Windows Firewall for all network profiles", status.Recommendations);
        // Without Defender, each call returns false or an empty list instead of throwing.
        Assert.False((await security.Defender.GetStatusAsync()).IsAvailable);
        Assert.Empty(await security.Defender.GetRecentThreatsAsync());
        Assert.False(await security.Defender.StartScanAsync(ScanType.Quick));
        Assert.False(await security.Defender.UpdateDefinitionsAsync());
    }

    [Fact]
    public async Task RunningProcesses_FlagProcessNamedNc()
    {
        var nc = Path.Combine(_root, "nc");
        // A copy of sleep named nc, so the running process is listed under that name; "30" keeps
        // it alive for 30 seconds.
        File.Copy("/bin/sleep", nc);
        var security = await StartAsync();
        using var process = Process.Start(nc, "30");
        try
        {
            var processes = security.SystemHealth.GetRunningProcesses().ToList();

            var flagged = processes.Single(p => p.ProcessId == process.Id);
            Assert.True(flagged.IsSuspicious);
            Assert.Equal("Known offensive security tool name", flagged.SuspicionReason);
            // The test runner's own process must not be flagged.
            Assert.False(processes.Single(p => p.ProcessId == Environment.ProcessId).IsSuspicious);
        }
        finally
        {
            // Killed in finally so the process doesn't outlive a failed assertion.
            process.Kill();
        }
    }

    /// <summary>
    /// Each row writes size bytes of 'A' under the given name. setup.exe is flagged at 10,239 bytes
    /// but not at 10,240, which pins the small-executable limit between them. A 0-byte .exe and a
    /// plain .txt are not flagged.
    /// </summary>
    [Theory]
    [InlineData("report.pdf.exe", 100, "Double Extension Masquerade")]
    [InlineData("my passwords.txt", 100, "Credential Lure Document")]
    [InlineData("setup.exe", 10_239, "Abnormally Small Executable")]
    [InlineData("setup.exe", 10_240, null)]
    [InlineData(".update.exe", 20_000, "Hidden Executable")]
    [InlineData("notes.txt", 100, null)]
    [InlineData("empty.exe", 0, null)]
    public async Task Heuristics_ReportTheWorstMatchingRule(string name, int size, string? expected)
    {
        var security = await StartAsync();

        // ASCII 'A' is one byte in UTF-8, so the file is exactly size bytes.
        var threat = await security.ScanEngine.AnalyzeFileAsync(Write(name, new string('A', size)));

        Assert.Equal(expected, threat?.ThreatName);
    }

    [Fact]
    public async Task PatternRule_NeedsAllOfItsPatterns()
    {
        var security = await StartAsync();

        // One of the two lines alone gives no hit.
        Assert.Null(await security.ScanEngine.AnalyzeFileAsync(Write("one.txt", "sekurlsa::logonpasswords")));
        var hit = await security.ScanEngine.AnalyzeFileAsync(Write("both.txt", DumperCommands));
        // Both lines together match, at the rule's High severity.
        Assert.Equal(ThreatSeverity.High, hit?.Severity);
    }

    /// <summary>
    /// Each service is added to _services before InitializeAsync, so Dispose cleans it up even if
    /// initialization throws.
    /// </summary>
    private async Task<SecurityService> StartAsync()
    {
        var security = new SecurityService();
        _services.Add(security);
        await security.InitializeAsync();
        return security;
    }

    /// <summary>
    /// Creates the parent folders, writes the text as UTF-8 and returns the full path that
    /// assertions compare against.
    /// </summary>
    private string Write(string relativePath, string content)
    {
        var path = Path.Combine(_home, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Checks up to 100 times, 100 ms apart (about ten seconds), then asserts once more so a
    /// timeout fails the test.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }

    /// <summary>
    /// Services are disposed first so no watcher or open file holds the root folder while it is
    /// deleted.
    /// </summary>
    public void Dispose()
    {
        foreach (var security in _services)
            security.Dispose();
        Directory.Delete(_root, true);
    }
}
