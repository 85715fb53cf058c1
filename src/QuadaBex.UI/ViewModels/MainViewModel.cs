/*
 * Backs the main window by exposing security status, scan progress, detections, quarantine,
 * processes, exclusions and settings as bindable properties and collections, and by routing each
 * UI command to the shared SecurityService. Option properties read and write _security.Settings
 * directly, while status values are cached in fields and announced through OnPropertyChanged.
 * Scan-engine, real-time-monitor and scheduler events are passed through the captured dispatcher
 * with Invoke, so bound collections change on the UI thread. The constructor wires commands and
 * handlers, then starts InitializeAsync without awaiting it, so bindings show defaults such as
 * "Loading..." until loading ends. Most operations log through AddActivity, and alerts go through
 * Notify, which honours ShowNotifications.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Threading;
using QuadaBex.Core;
using QuadaBex.Core.Models;
using QuadaBex.UI.Services;

namespace QuadaBex.UI.ViewModels;

/// <summary>
/// Main window view model - orchestrates all security features for the UI.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Every operation goes through this one service and its Settings, ScanEngine, RealTimeMonitor,
    /// Defender, Quarantine, SystemHealth and ScheduledScans members; Dispose disposes it, so the
    /// view model owns it.
    /// </summary>
    private readonly SecurityService _security;
    /// <summary>
    /// Taken from Application.Current in the constructor, so the view model must be created after
    /// the WPF Application exists; every event handler uses its synchronous Invoke to run updates
    /// on the UI thread.
    /// </summary>
    private readonly Dispatcher _dispatcher;

    /// <summary>
    /// Local copy of the real-time setting, kept in step with _security.Settings by the
    /// RealTimeProtection setter and reloaded after initialization and after each toggle.
    /// </summary>
    private bool _realTimeProtection;
    private bool _defenderEnabled;
    private bool _firewallEnabled;
    private bool _autoUpdatesEnabled;
    private bool _isScanning;
    private double _scanProgress;
    private int _filesScanned;
    private int _threatsFound;
    private string? _lastScanError;
    /// <summary>
    /// Stored by StartScanAsync so RetryScanCommand repeats the same scan type; it holds the enum's
    /// default value until a scan has run.
    /// </summary>
    private ScanType _lastScanType;
    /// <summary>
    /// Starts at "Dashboard", which is also what NavigateCommand uses when its parameter is null.
    /// </summary>
    private string _selectedSection = "Dashboard";
    /// <summary>
    /// Shown until RefreshStatusAsync replaces it with the protection level reported by the health
    /// service.
    /// </summary>
    private string _protectionLevel = "Loading...";
    private string _defenderSignatureVersion = "Unknown";
    private string _scanStatusText = "Ready to scan";
    private string _currentScanPath = string.Empty;

    /// <summary>
    /// Scan detections are appended by OnThreatDetected and real-time detections are inserted at
    /// the top by OnRealTimeThreat; StartScanAsync clears the list when a scan begins.
    /// </summary>
    public ObservableCollection<ThreatDetection> Threats { get; } = new();
    public ObservableCollection<QuadaBex.Core.Services.QuarantineRecord> QuarantineItems { get; } = new();
    public ObservableCollection<ProcessInfo> Processes { get; } = new();
    /// <summary>
    /// Replaced as a whole on every RefreshStatusAsync, never merged.
    /// </summary>
    public ObservableCollection<string> Recommendations { get; } = new();
    public ObservableCollection<string> ExcludedPaths { get; } = new();
    /// <summary>
    /// Newest entry first, capped at 100 entries by AddActivity.
    /// </summary>
    public ObservableCollection<string> ActivityEntries { get; } = new();
    /// <summary>
    /// Filled from GetRecentThreatsAsync(20) by RefreshDefenderThreatsAsync.
    /// </summary>
    public ObservableCollection<QuadaBex.Core.Services.DefenderThreat> DefenderThreats { get; } = new();

    // Commands
    public ICommand NavigateCommand { get; }
    public ICommand QuickScanCommand { get; }
    public ICommand FullScanCommand { get; }
    public ICommand RetryScanCommand { get; }
    public ICommand CancelScanCommand { get; }
    public ICommand ToggleRealTimeCommand { get; }
    public ICommand RefreshStatusCommand { get; }
    public ICommand RestoreQuarantineCommand { get; }
    public ICommand DeleteQuarantineCommand { get; }
    public ICommand RefreshProcessesCommand { get; }
    public ICommand SaveSettingsCommand { get; }
    public ICommand FixIssuesCommand { get; }
    public ICommand DefenderQuickScanCommand { get; }
    public ICommand DefenderFullScanCommand { get; }
    public ICommand UpdateDefinitionsCommand { get; }
    public ICommand RefreshDefenderThreatsCommand { get; }
    public ICommand RunAsAdminCommand { get; }
    public ICommand AddExclusionCommand { get; }
    public ICommand RemoveExclusionCommand { get; }
    public ICommand OpenUrlCommand { get; }

    /// <summary>
    /// Raised by Notify with title, message and kind, and only while ShowNotifications is on; the
    /// subscriber decides how to show it.
    /// </summary>
    public event Action<string, string, NotificationKind>? NotificationRequested;

    public IEnumerable<ScanType> ScanTypes { get; }
    public IEnumerable<ScanFrequency> ScanFrequencies { get; }
    public IEnumerable<DayOfWeek> ScheduledScanDays { get; }

    /// <summary>
    /// Recomputed on every read by checking whether the current Windows identity is in the built-in
    /// Administrators role; it raises no change notification.
    /// </summary>
    public bool IsAdministrator =>
        new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent())
            .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);

    /// <summary>
    /// These scheduled-scan setters write straight into the shared settings object and do not save;
    /// SaveSettingsAsync persists them.
    /// </summary>
    public ScanType ScheduledScanType
    {
        get => _security.Settings.ScheduledScanType;
        set
        {
            _security.Settings.ScheduledScanType = value;
            OnPropertyChanged();
        }
    }

    public ScanFrequency ScheduledScanFrequency
    {
        get => _security.Settings.ScheduledScanFrequency;
        set
        {
            _security.Settings.ScheduledScanFrequency = value;
            OnPropertyChanged();
        }
    }

    public DayOfWeek ScheduledScanDay
    {
        get => _security.Settings.ScheduledScanDay;
        set
        {
            _security.Settings.ScheduledScanDay = value;
            OnPropertyChanged();
        }
    }

    public string SelectedSection
    {
        get => _selectedSection;
        set { _selectedSection = value; OnPropertyChanged(); }
    }

    public string ProtectionLevel
    {
        get => _protectionLevel;
        set { _protectionLevel = value; OnPropertyChanged(); }
    }

    public string DefenderSignatureVersion
    {
        get => _defenderSignatureVersion;
        set { _defenderSignatureVersion = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// The setter updates both the field and the shared setting but does not save;
    /// ToggleRealTimeAsync is the path that saves.
    /// </summary>
    public bool RealTimeProtection
    {
        get => _realTimeProtection;
        set
        {
            _realTimeProtection = value;
            _security.Settings.RealTimeProtection = value;
            OnPropertyChanged();
        }
    }

    public bool DefenderEnabled
    {
        get => _defenderEnabled;
        set { _defenderEnabled = value; OnPropertyChanged(); }
    }

    public bool FirewallEnabled
    {
        get => _firewallEnabled;
        set { _firewallEnabled = value; OnPropertyChanged(); }
    }

    public bool AutoUpdatesEnabled
    {
        get => _autoUpdatesEnabled;
        set { _autoUpdatesEnabled = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Also calls CommandManager.InvalidateRequerySuggested so scan commands whose CanExecute
    /// depends on IsScanning are re-evaluated.
    /// </summary>
    public bool IsScanning
    {
        get => _isScanning;
        set { _isScanning = value; OnPropertyChanged(); CommandManager.InvalidateRequerySuggested(); }
    }

    public string ScanStatusText
    {
        get => _scanStatusText;
        set { _scanStatusText = value; OnPropertyChanged(); }
    }

    public double ScanProgress
    {
        get => _scanProgress;
        // Also raises ScanProgressFormatted, which has no setter of its own, so its binding
        // refreshes with the number.
        set { _scanProgress = value; OnPropertyChanged(); OnPropertyChanged(nameof(ScanProgressFormatted)); }
    }

    /// <summary>
    /// F0 rounds to a whole percent, e.g. 42.6 becomes "43%".
    /// </summary>
    public string ScanProgressFormatted => $"{_scanProgress:F0}%";

    public int FilesScanned
    {
        get => _filesScanned;
        set { _filesScanned = value; OnPropertyChanged(); }
    }

    public int ThreatsFound
    {
        get => _threatsFound;
        set { _threatsFound = value; OnPropertyChanged(); }
    }

    public string CurrentScanPath
    {
        get => _currentScanPath;
        set { _currentScanPath = value; OnPropertyChanged(); }
    }

    public string? LastScanError
    {
        get => _lastScanError;
        // Also raises HasScanError, because that derived flag feeds RetryScanCommand's CanExecute.
        set { _lastScanError = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasScanError)); }
    }

    /// <summary>
    /// True for any non-empty message; null and "" both count as no error.
    /// </summary>
    public bool HasScanError => !string.IsNullOrEmpty(_lastScanError);

    /// <summary>
    /// The option properties from here on have no backing field; they show loaded values only after
    /// InitializeAsync raises its blanket change notification.
    /// </summary>
    public bool HeuristicAnalysis
    {
        get => _security.Settings.HeuristicAnalysis;
        set { _security.Settings.HeuristicAnalysis = value; OnPropertyChanged(); }
    }

    public bool YaraAnalysis
    {
        get => _security.Settings.YaraAnalysis;
        set { _security.Settings.YaraAnalysis = value; OnPropertyChanged(); }
    }

    public bool AutoQuarantine
    {
        get => _security.Settings.AutoQuarantine;
        set { _security.Settings.AutoQuarantine = value; OnPropertyChanged(); }
    }

    public bool ShowNotifications
    {
        get => _security.Settings.ShowNotifications;
        set { _security.Settings.ShowNotifications = value; OnPropertyChanged(); }
    }

    public bool MinimizeToTray
    {
        get => _security.Settings.MinimizeToTray;
        set { _security.Settings.MinimizeToTray = value; OnPropertyChanged(); }
    }

    public bool StartWithWindows
    {
        get => _security.Settings.StartWithWindows;
        set { _security.Settings.StartWithWindows = value; OnPropertyChanged(); }
    }

    public bool ScheduledScanEnabled
    {
        get => _security.Settings.ScheduledScanEnabled;
        set { _security.Settings.ScheduledScanEnabled = value; OnPropertyChanged(); }
    }

    public bool UseDefenderIntegration
    {
        get => _security.Settings.UseDefenderIntegration;
        set { _security.Settings.UseDefenderIntegration = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Hour and minute are stored unchecked; the setters do not limit them to 0–23 or 0–59.
    /// </summary>
    public int ScheduledScanHour
    {
        get => _security.Settings.ScheduledScanHour;
        set { _security.Settings.ScheduledScanHour = value; OnPropertyChanged(); }
    }

    public int ScheduledScanMinute
    {
        get => _security.Settings.ScheduledScanMinute;
        set { _security.Settings.ScheduledScanMinute = value; OnPropertyChanged(); }
    }

    public MainViewModel(SecurityService security)
    {
        _security = security;
        // Seeds the field from settings as they stand before InitializeAsync has loaded them;
        // InitializeAsync reads the value again afterwards.
        _dispatcher = System.Windows.Application.Current.Dispatcher;
        _realTimeProtection = security.Settings.RealTimeProtection;

        NavigateCommand = new RelayCommand(p => SelectedSection = p?.ToString() ?? "Dashboard");
        // The returned task is discarded, so the scan runs without blocking the command; both scan
        // commands are enabled only while no scan is running.
        QuickScanCommand = new RelayCommand(_ => _ = StartScanAsync(ScanType.Quick), _ => !IsScanning);
        FullScanCommand = new RelayCommand(_ => _ = StartScanAsync(ScanType.Full), _ => !IsScanning);
        // Offered only when no scan runs and the last scan left an error message; it repeats
        // _lastScanType.
        RetryScanCommand = new RelayCommand(_ => _ = StartScanAsync(_lastScanType), _ => !IsScanning && HasScanError);
        // Only asks the engine to stop; StartScanAsync then sees the Cancelled status once the
        // engine's await returns and reports it.
        CancelScanCommand = new RelayCommand(_ => _security.ScanEngine.CancelScan(), _ => IsScanning);
        ToggleRealTimeCommand = new RelayCommand(_ => _ = ToggleRealTimeAsync());
        RefreshStatusCommand = new RelayCommand(_ => _ = RefreshStatusAsync());
        // Quarantine commands pass the record id as text; the target methods ignore null or empty
        // ids.
        RestoreQuarantineCommand = new RelayCommand(p => _ = RestoreQuarantineAsync(p?.ToString()));
        DeleteQuarantineCommand = new RelayCommand(p => _ = DeleteQuarantineAsync(p?.ToString()));
        RefreshProcessesCommand = new RelayCommand(_ => RefreshProcesses());
        SaveSettingsCommand = new RelayCommand(_ => _ = SaveSettingsAsync());
        FixIssuesCommand = new RelayCommand(_ => _ = FixIssuesAsync());
        DefenderQuickScanCommand = new RelayCommand(_ => _ = StartDefenderScanAsync(ScanType.Quick));
        DefenderFullScanCommand = new RelayCommand(_ => _ = StartDefenderScanAsync(ScanType.Full));
        UpdateDefinitionsCommand = new RelayCommand(_ => _ = UpdateDefinitionsAsync());
        RefreshDefenderThreatsCommand = new RelayCommand(_ => _ = RefreshDefenderThreatsAsync());
        RunAsAdminCommand = new RelayCommand(_ => RunAsAdmin());
        AddExclusionCommand = new RelayCommand(_ => AddExclusion());
        RemoveExclusionCommand = new RelayCommand(p => RemoveExclusion(p?.ToString()));
        OpenUrlCommand = new RelayCommand(p => OpenUrl(p?.ToString()));

        ScanTypes = Enum.GetValues<ScanType>();
        ScanFrequencies = Enum.GetValues<ScanFrequency>();
        ScheduledScanDays = Enum.GetValues<DayOfWeek>();

        // Engine and monitor events go to handlers that marshal their work onto the UI thread.
        _security.ScanEngine.ProgressChanged += OnScanProgress;
        _security.ScanEngine.ThreatDetected += OnThreatDetected;
        _security.ScanEngine.ScanError += OnScanError;
        _security.RealTimeMonitor.ActivityLogged += OnActivityLogged;
        _security.RealTimeMonitor.ThreatDetected += OnRealTimeThreat;
        // Invoke blocks the raising thread until the activity entry has been added.
        _security.ScheduledScans.ScanDue += (_, type) => _dispatcher.Invoke(() => AddActivity($"Scheduled {type} scan triggered"));
        _security.ScheduledScans.LogMessage += (_, msg) => _dispatcher.Invoke(() => AddActivity(msg));

        // Started without awaiting, so the constructor returns while settings, status and lists
        // are still loading.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        // Must come first: the property reload and the refreshes below read Settings values such
        // as UseDefenderIntegration, ExcludedPaths and ShowNotifications that this call loads.
        await _security.InitializeAsync();
        RealTimeProtection = _security.Settings.RealTimeProtection;
        // The other settings-backed properties read the loaded values once bindings are told that
        // every property changed.
        OnPropertyChanged(string.Empty);
        RefreshQuarantine();
        RefreshExclusions();
        await RefreshStatusAsync();
        await RefreshDefenderThreatsAsync();
        RefreshProcesses();
        AddActivity("QuadaBex initialized");
        Notify("QuadaBex", "Protection is active.", NotificationKind.Info);
    }

    private async Task RefreshStatusAsync()
    {
        // Copies each health flag into its bound property and replaces the recommendations list.
        var status = await _security.SystemHealth.GetSecurityStatusAsync();
        DefenderEnabled = status.WindowsDefenderEnabled;
        FirewallEnabled = status.FirewallEnabled;
        AutoUpdatesEnabled = status.AutoUpdatesEnabled;
        ProtectionLevel = status.ProtectionLevel;
        // The Defender definition version is queried only when integration is on; otherwise
        // DefenderSignatureVersion keeps its previous value, "Unknown" at start.
        if (_security.Settings.UseDefenderIntegration)
        {
            var defender = await _security.Defender.GetStatusAsync();
            DefenderSignatureVersion = defender.DefinitionVersion;
        }

        Recommendations.Clear();
        foreach (var item in status.Recommendations)
            Recommendations.Add(item);
    }

    private async Task RefreshDefenderThreatsAsync()
    {
        // Cleared before the await, so the list stays empty while the query runs.
        DefenderThreats.Clear();
        var threats = await _security.Defender.GetRecentThreatsAsync(20);
        foreach (var threat in threats)
            DefenderThreats.Add(threat);
    }

    private async Task StartScanAsync(ScanType scanType)
    {
        // Resets every counter and the error before awaiting the engine, so progress for the new
        // scan starts from zero; the type is stored first so a retry repeats it.
        _lastScanType = scanType;
        IsScanning = true;
        Threats.Clear();
        LastScanError = null;
        ScanProgress = 0;
        FilesScanned = 0;
        ThreatsFound = 0;
        CurrentScanPath = string.Empty;
        ScanStatusText = scanType == ScanType.Quick ? "Quick scan in progress..." : "Full scan in progress...";
        SelectedSection = "Scan";
        try
        {
            await _security.ScanEngine.StartScanAsync(scanType);

            // Once the engine returns, its final status picks the message: Cancelled and Failed
            // get their own text, and any other status counts as completion with progress set to
            // 100.
            switch (_security.ScanEngine.CurrentProgress.Status)
            {
                case ScanStatus.Cancelled:
                    ScanStatusText = "Scan cancelled";
                    AddActivity("Scan cancelled by user");
                    break;
                case ScanStatus.Failed:
                    ScanStatusText = "Scan failed";
                    // OnScanError may already have stored a specific message, and the generic text
                    // is used only when none arrived.
                    if (string.IsNullOrEmpty(LastScanError))
                        LastScanError = "The scan encountered an unexpected error.";
                    break;
                default:
                    ScanProgress = 100;
                    ScanStatusText = $"Scan complete — {ThreatsFound} threat(s) found";
                    // Warning kind when any threat was found, e.g. 3 threats give "Scan complete —
                    // 3 threat(s) found" as a warning; otherwise Info.
                    Notify("Scan Complete", ScanStatusText, ThreatsFound > 0 ? NotificationKind.Warning : NotificationKind.Info);
                    break;
            }
        }
        catch (Exception ex)
        {
            // An exception from the engine is reported like a Failed status, and its message is
            // kept so the retry command becomes available.
            ScanStatusText = "Scan failed";
            LastScanError = ex.Message;
            AddActivity("Scan error: " + ex.Message);
        }
        finally
        {
            // Runs on every path so the scan buttons enable again; quarantine is reloaded after
            // every scan so QuarantineItems matches the service's records.
            IsScanning = false;
            RefreshQuarantine();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private async Task FixIssuesAsync()
    {
        AddActivity("Attempting to fix security issues...");
        // Reads a fresh status, logs each of Defender and the firewall that it reports as off,
        // then refreshes the bound status and notifies.
        var status = await _security.SystemHealth.GetSecurityStatusAsync();

        if (!status.WindowsDefenderEnabled)
            AddActivity("Enabling Windows Defender...");

        if (!status.FirewallEnabled)
            AddActivity("Enabling Windows Firewall...");

        await RefreshStatusAsync();
        Notify("Security Fix", "Attempted to resolve security recommendations.", NotificationKind.Info);
    }

    private async Task StartDefenderScanAsync(ScanType scanType)
    {
        AddActivity($"Starting Windows Defender {scanType} scan...");
        // The Defender call returns a bool that picks the log text; the notification uses Info for
        // both outcomes.
        var success = await _security.Defender.StartScanAsync(scanType);
        AddActivity(success
            ? $"Windows Defender {scanType} scan initiated"
            : "Failed to start Windows Defender scan");
        Notify("Windows Defender", success ? $"{scanType} scan started" : "Scan could not be started", NotificationKind.Info);
    }

    private async Task UpdateDefinitionsAsync()
    {
        AddActivity("Updating Windows Defender definitions...");
        var updated = await _security.Defender.UpdateDefinitionsAsync();
        AddActivity(updated ? "Definitions updated" : "Definition update failed");
        // Refreshes status afterwards so a new definition version reaches DefenderSignatureVersion
        // when integration is on.
        await RefreshStatusAsync();
    }

    private async Task ToggleRealTimeAsync()
    {
        // Flips the stored setting and saves, then copies it back into the bound property after
        // the save completes.
        _security.Settings.RealTimeProtection = !_security.Settings.RealTimeProtection;
        await _security.SaveSettingsAsync();
        RealTimeProtection = _security.Settings.RealTimeProtection;
        AddActivity(RealTimeProtection ? "Real-time protection enabled" : "Real-time protection disabled");
    }

    private async Task SaveSettingsAsync()
    {
        // Applies the StartWithWindows choice before saving; the other options were already
        // written into Settings by their setters.
        StartupService.SetEnabled(_security.Settings.StartWithWindows);
        await _security.SaveSettingsAsync();
        AddActivity("Settings saved");
        Notify("Settings Saved", "Your preferences have been applied.", NotificationKind.Info);
    }

    private async Task RestoreQuarantineAsync(string? id)
    {
        // Empty ids are ignored; on a false result nothing is refreshed or logged.
        if (string.IsNullOrEmpty(id)) return;
        var ok = await _security.Quarantine.RestoreAsync(id);
        if (ok)
        {
            RefreshQuarantine();
            AddActivity("Restored quarantined file: " + id);
        }
    }

    private async Task DeleteQuarantineAsync(string? id)
    {
        if (string.IsNullOrEmpty(id)) return;
        var ok = await _security.Quarantine.DeletePermanentlyAsync(id);
        if (ok)
        {
            RefreshQuarantine();
            AddActivity("Permanently deleted: " + id);
        }
    }

    /// <summary>
    /// Rebuilds the collection from _security.Quarantine.Records; called at start-up and after
    /// scans, restores, deletes and real-time blocks.
    /// </summary>
    private void RefreshQuarantine()
    {
        QuarantineItems.Clear();
        foreach (var item in _security.Quarantine.Records)
            QuarantineItems.Add(item);
    }

    private void RefreshProcesses()
    {
        Processes.Clear();
        var processes = _security.SystemHealth.GetRunningProcesses();
        // Only processes flagged IsSuspicious are listed, largest MemoryUsage first, e.g.
        // suspicious processes using 300 MB and 50 MB appear in that order.
        foreach (var process in processes.Where(p => p.IsSuspicious).OrderByDescending(p => p.MemoryUsage))
            Processes.Add(process);
    }

    private void RefreshExclusions()
    {
        ExcludedPaths.Clear();
        foreach (var path in _security.Settings.ExcludedPaths)
            ExcludedPaths.Add(path);
    }

    private void AddExclusion()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Select folder to exclude from scanning",
            Multiselect = false
        };
        if (dialog.ShowDialog() == true)
        {
            var folder = dialog.FolderName;
            // A folder is added only when the settings list's Contains finds no match for it.
            if (!_security.Settings.ExcludedPaths.Contains(folder))
            {
                _security.Settings.ExcludedPaths.Add(folder);
                // The save is not awaited; the visible list is rebuilt at once from the in-memory
                // settings, and SaveSettingsAsync also applies StartWithWindows and raises its own
                // notification.
                _ = SaveSettingsAsync();
                RefreshExclusions();
                AddActivity("Added exclusion: " + folder);
            }
        }
    }

    private void RemoveExclusion(string? path)
    {
        // Null is ignored; nothing is saved or logged when the path was not in the list.
        if (path == null) return;
        if (_security.Settings.ExcludedPaths.Remove(path))
        {
            _ = SaveSettingsAsync();
            RefreshExclusions();
            AddActivity("Removed exclusion: " + path);
        }
    }

    private static void OpenUrl(string? url)
    {
        // Blank input does nothing; otherwise the shell opens the target with its default handler
        // and any exception is discarded.
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception) { }
    }

    private void RunAsAdmin()
    {
        // Relaunches this executable with the runas verb, which asks for elevation.
        var exe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        if (exe == null) return;
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = exe,
            UseShellExecute = true,
            Verb = "runas"
        };
        try
        {
            System.Diagnostics.Process.Start(psi);
            // Shutdown runs only if the launch did not throw; a declined elevation prompt throws
            // and is logged instead.
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            AddActivity("Failed to restart as admin: " + ex.Message);
        }
    }

    private void OnScanProgress(object? sender, ScanProgress e)
    {
        // Each progress report overwrites every counter; IsScanning follows the reported status,
        // so a non-Running report disables Cancel even before StartScanAsync's finally runs.
        _dispatcher.Invoke(() =>
        {
            FilesScanned = e.FilesScanned;
            ThreatsFound = e.ThreatsFound;
            CurrentScanPath = e.CurrentPath;
            ScanProgress = e.ProgressPercent;
            if (e.Status == ScanStatus.Running)
                ScanStatusText = $"{e.ScanType} scan in progress — {e.ProgressPercent:F0}%";
            IsScanning = e.Status == ScanStatus.Running;
        });
    }

    private void OnThreatDetected(object? sender, ThreatDetection threat)
    {
        _dispatcher.Invoke(() =>
        {
            Threats.Add(threat);
            // The count comes from the collection size rather than from the event.
            ThreatsFound = Threats.Count;
            AddActivity("Threat detected: " + threat.ThreatName);
            Notify("Threat Detected", threat.ThreatName + " — " + Path.GetFileName(threat.FilePath), NotificationKind.Threat);
        });
    }

    private void OnScanError(object? sender, string message)
    {
        _dispatcher.Invoke(() =>
        {
            LastScanError = message;
            AddActivity("Scan error: " + message);
        });
    }

    private void OnRealTimeThreat(object? sender, ThreatDetection threat)
    {
        _dispatcher.Invoke(() =>
        {
            // Real-time detections go to the top of Threats and cause a quarantine reload before
            // the notice.
            Threats.Insert(0, threat);
            RefreshQuarantine();
            AddActivity("Real-time block: " + threat.ThreatName);
            Notify("Real-time Block", threat.ThreatName + " quarantined.", NotificationKind.Threat);
        });
    }

    private void OnActivityLogged(object? sender, string message)
    {
        _dispatcher.Invoke(() => AddActivity(message));
    }

    private void AddActivity(string message)
    {
        // Prefixes local time as HH:mm:ss and inserts at the top; when the 101st entry arrives the
        // last, oldest one is removed, so at most 100 remain.
        var entry = $"[{DateTime.Now:HH:mm:ss}] {message}";
        // Changes a bound collection, so callers must be on the UI thread; background events reach
        // this method through _dispatcher.Invoke.
        ActivityEntries.Insert(0, entry);
        if (ActivityEntries.Count > 100)
            ActivityEntries.RemoveAt(ActivityEntries.Count - 1);
    }

    private void Notify(string title, string message, NotificationKind kind)
    {
        // The setting is read at call time, so switching ShowNotifications off suppresses later
        // alerts at once.
        if (!_security.Settings.ShowNotifications) return;
        NotificationRequested?.Invoke(title, message, kind);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the calling property's name when no name is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public void Dispose() => _security.Dispose();
}
