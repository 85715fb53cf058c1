/*
 * Checks files for threats, either one at a time through AnalyzeFileAsync or as a quick, full or
 * custom run through StartScanAsync. A run resolves its root folders and counts their files first,
 * so progress can show a percentage. It then walks each root with an explicit stack, analyzing
 * files and recording hits in CurrentProgress. One CurrentProgress object is reset for each run
 * and passed to every ProgressChanged call. Each file goes through the hash check, then the rule
 * engine when enabled, then heuristics, and the first match decides the result.
 */
using QuadaBex.Core.Models;

namespace QuadaBex.Core.Services;

public sealed class ScanEngine
{
    private readonly SignatureDatabase _signatures;
    private readonly YaraRuleEngine? _yara;
    private readonly AppSettings _settings;
    /// <summary>
    /// Linked to the caller's token, so either that token or CancelScan stops the run. A new source
    /// is made for each run.
    /// </summary>
    private CancellationTokenSource? _scanCts;

    public event EventHandler<ScanProgress>? ProgressChanged;
    public event EventHandler<ThreatDetection>? ThreatDetected;
    public event EventHandler<string>? ScanError;

    public ScanProgress CurrentProgress { get; } = new();

    /// <summary>
    /// Derived from the status, so it turns false once a run is Completed, Cancelled or Failed.
    /// </summary>
    public bool IsScanning => CurrentProgress.Status == ScanStatus.Running;

    public ScanEngine(SignatureDatabase signatures, AppSettings settings, YaraRuleEngine? yara = null)
    {
        _signatures = signatures;
        _settings = settings;
        _yara = yara;
    }

    public async Task StartScanAsync(ScanType scanType, IEnumerable<string>? customPaths = null, CancellationToken ct = default)
    {
        if (IsScanning) return;

        _scanCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _scanCts.Token;
        // Trailing separators are trimmed and case-insensitive duplicates dropped, so "C:\Data\"
        // and "c:\data" become one root.
        var roots = GetScanPaths(scanType, customPaths).Select(Path.TrimEndingDirectorySeparator)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // A root inside another one, as Startup and Temp lie in the profile, is left to the outer
        // root, so no file is counted, scanned or reported twice.
        var paths = roots.Where(p => !roots.Any(root => root != p && IsWithin(p, root))).ToList();
        var startTime = DateTime.UtcNow;

        ResetProgress(scanType);

        CurrentProgress.CurrentPath = "Preparing scan...";
        NotifyProgress();

        try
        {
            // Counting runs on a thread-pool thread and reports progress every 250 folders.
            CurrentProgress.TotalFiles = await Task.Run(() => CalculateTotalFiles(paths, token), token);
            CurrentProgress.CurrentPath = string.Empty;
            NotifyProgress();

            // Roots that do not exist count as zero files and are skipped here.
            foreach (var path in paths)
            {
                token.ThrowIfCancellationRequested();
                if (Directory.Exists(path))
                    await ScanDirectoryAsync(path, token, startTime);
            }

            CurrentProgress.Status = ScanStatus.Completed;
            // Set to 100 on completion, since the files met can differ from the count: files may
            // change in between, and the total is floored at 1.
            CurrentProgress.ProgressPercent = 100;
            NotifyProgress();
        }
        catch (OperationCanceledException)
        {
            CurrentProgress.Status = ScanStatus.Cancelled;
            NotifyProgress();
        }
        catch
        {
            CurrentProgress.Status = ScanStatus.Failed;
            NotifyProgress();
            throw;
        }
    }

    /// <summary>
    /// Does nothing before the first run. After a run ends, it cancels that finished run's source.
    /// </summary>
    public void CancelScan() => _scanCts?.Cancel();

    public async Task<ThreatDetection?> AnalyzeFileAsync(string filePath, CancellationToken ct = default)
    {
        if (!File.Exists(filePath) || IsExcluded(filePath))
            return null;

        try
        {
            var fileInfo = new FileInfo(filePath);
            // Empty files are never flagged.
            if (fileInfo.Length == 0)
                return null;

            // The hash is computed once. It feeds the hash check and is also copied onto rule and
            // heuristic hits.
            var hash = await SignatureDatabase.ComputeFileHashAsync(filePath, ct);
            var hashHit = _signatures.CheckHash(filePath, hash);
            if (hashHit is not null)
            {
                hashHit.FileSize = fileInfo.Length;
                return hashHit;
            }

            // The rule engine runs only when the setting is on and an engine was supplied, since
            // the constructor accepts null.
            if (_settings.YaraAnalysis && _yara is not null)
            {
                var yaraHit = await _yara.ScanFileAsync(filePath, ct);
                if (yaraHit is not null)
                {
                    yaraHit.FileHash = hash;
                    yaraHit.FileSize = fileInfo.Length;
                    return yaraHit;
                }
            }

            if (!_settings.HeuristicAnalysis)
                return null;

            var heuristicHits = _signatures.CheckHeuristics(filePath, fileInfo.Length).ToList();
            if (heuristicHits.Count == 0)
                return null;

            // When several heuristics match, only the most severe is reported; for example,
            // High and Critical report the Critical.
            var worst = heuristicHits.OrderByDescending(h => h.Severity).First();
            worst.FileHash = hash;
            worst.FileSize = fileInfo.Length;
            return worst;
        }
        catch
        {
            // Any failure, such as a locked file or a cancelled hash, returns null, so the file is
            // treated as having no threat.
            return null;
        }
    }

    private async Task ScanDirectoryAsync(string rootPath, CancellationToken ct, DateTime startTime)
    {
        // Depth-first over an explicit stack instead of recursion. Subfolders are pushed after a
        // folder's files are done, and the last one listed is visited first.
        var directoryStack = new Stack<string>();
        directoryStack.Push(rootPath);

        while (directoryStack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var currentDir = directoryStack.Pop();

            try
            {
                string[] files;
                try
                {
                    files = Directory.GetFiles(currentDir);
                }
                catch (UnauthorizedAccessException)
                {
                    // The continue skips pushing this folder's subfolders, so its whole subtree
                    // goes unscanned.
                    var errorPath = $"Access denied: {currentDir}";
                    ScanError?.Invoke(this, errorPath);
                    CurrentProgress.CurrentPath = errorPath;
                    NotifyProgress();
                    continue;
                }
                catch (Exception ex)
                {
                    ScanError?.Invoke(this, $"Error reading {currentDir}: {ex.Message}");
                    continue;
                }

                foreach (var file in files)
                {
                    ct.ThrowIfCancellationRequested();
                    CurrentProgress.CurrentPath = file;
                    // Counted before the exclusion check, so excluded files still advance
                    // progress, matching the total, which counts every file.
                    CurrentProgress.FilesScanned++;
                    CurrentProgress.Elapsed = DateTime.UtcNow - startTime;
                    // For example, 150 of 600 files gives 25.0. Extra files found after counting
                    // are capped at 100.
                    CurrentProgress.ProgressPercent = CurrentProgress.TotalFiles > 0
                        ? Math.Min(100.0, (double)CurrentProgress.FilesScanned / CurrentProgress.TotalFiles * 100.0)
                        : 0;
                    // Fires on the first file and then on every third, e.g. files 1, 3, 6, 9, to
                    // limit event traffic.
                    if (CurrentProgress.FilesScanned == 1 || CurrentProgress.FilesScanned % 3 == 0)
                        NotifyProgress();

                    if (IsExcluded(file))
                        continue;

                    var threat = await AnalyzeFileAsync(file, ct);
                    if (threat is not null)
                    {
                        // Hits are stored, counted and raised as they are found, not at the end of
                        // the run.
                        CurrentProgress.Threats.Add(threat);
                        CurrentProgress.ThreatsFound++;
                        ThreatDetected?.Invoke(this, threat);
                    }
                }

                try
                {
                    foreach (var subDir in Directory.GetDirectories(currentDir))
                        directoryStack.Push(subDir);
                }
                catch (UnauthorizedAccessException)
                {
                    // Skip subdirectories we cannot enumerate; siblings still get scanned.
                }
            }
            catch (Exception ex)
            {
                // A cancellation thrown inside the file loop also lands here and is reported as an
                // error. The check at the top of the loop then ends the walk.
                ScanError?.Invoke(this, $"Unexpected error in {currentDir}: {ex.Message}");
            }
        }
    }

    private long CalculateTotalFiles(IEnumerable<string> paths, CancellationToken ct)
    {
        long total = 0;
        // Shared by reference across roots, so the counting message appears every 250 folders in
        // total, not per root.
        long foldersVisited = 0;
        foreach (var path in paths)
        {
            ct.ThrowIfCancellationRequested();
            total += CountFilesRecursive(path, ct, ref foldersVisited);
        }
        // At least 1 is returned, so roots holding no files still give a nonzero total.
        return Math.Max(total, 1);
    }

    private long CountFilesRecursive(string path, CancellationToken ct, ref long foldersVisited)
    {
        if (!Directory.Exists(path))
            return 0;

        long count = 0;
        var stack = new Stack<string>();
        stack.Push(path);

        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var dir = stack.Pop();

            // A folder that fails is skipped along with its subtree. A failure while listing
            // subfolders keeps the files already counted for that folder.
            try
            {
                count += Directory.GetFiles(dir).Length;
                foldersVisited++;

                if (foldersVisited % 250 == 0)
                {
                    // This message takes over CurrentPath until StartScanAsync clears it once
                    // counting ends.
                    CurrentProgress.CurrentPath = $"Counting files... ({count:N0} found)";
                    NotifyProgress();
                }

                foreach (var subDir in Directory.GetDirectories(dir))
                    stack.Push(subDir);
            }
            catch (UnauthorizedAccessException)
            {
                // Skip inaccessible folders when counting, same as scan.
            }
            catch (Exception)
            {
                // Skip any other traversal errors.
            }
        }

        return count;
    }

    /// <summary>
    /// Unknown scan types fall back to quick. A custom scan with null paths has no roots and
    /// completes at once.
    /// </summary>
    private IEnumerable<string> GetScanPaths(ScanType scanType, IEnumerable<string>? customPaths) => scanType switch
    {
        ScanType.Quick => GetQuickScanPaths(),
        ScanType.Full => GetFullScanPaths(),
        ScanType.Custom => customPaths ?? [],
        _ => GetQuickScanPaths()
    };

    private static IEnumerable<string> GetQuickScanPaths()
    {
        // A folder that cannot be resolved yields an empty string, which Directory.Exists rejects,
        // so it is skipped.
        yield return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.Startup);
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Start Menu", "Programs", "Startup");
        yield return Path.GetTempPath();
    }

    private static IEnumerable<string> GetFullScanPaths()
    {
        // Only ready fixed drives are used. Removable, network and optical drives are skipped.
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
            yield return drive.RootDirectory.FullName;
    }

    /// <summary>
    /// An empty exclusion entry matches nothing, because IsWithin requires a non-empty folder.
    /// </summary>
    private bool IsExcluded(string path) => _settings.ExcludedPaths.Any(ex => IsWithin(path, ex));

    /// <summary>
    /// The folder itself or anything below it, ignoring case; "C:\Tools" does not hold "C:\Tools2".
    /// </summary>
    private static bool IsWithin(string path, string folder) =>
        folder.Length > 0 && (path.Equals(folder, StringComparison.OrdinalIgnoreCase) || path.StartsWith(
            Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// TotalFiles and Elapsed are not reset. They keep the last run's values until counting and the
    /// first file replace them.
    /// </summary>
    private void ResetProgress(ScanType scanType)
    {
        CurrentProgress.Status = ScanStatus.Running;
        CurrentProgress.ScanType = scanType;
        CurrentProgress.FilesScanned = 0;
        CurrentProgress.ThreatsFound = 0;
        CurrentProgress.CurrentPath = string.Empty;
        CurrentProgress.ProgressPercent = 0;
        CurrentProgress.Threats.Clear();
        NotifyProgress();
    }

    /// <summary>
    /// Handlers receive the shared instance, which keeps changing after the call returns.
    /// </summary>
    private void NotifyProgress() => ProgressChanged?.Invoke(this, CurrentProgress);
}
