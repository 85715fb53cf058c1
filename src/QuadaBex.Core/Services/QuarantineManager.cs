/*
 * Moves detected files into a quarantine folder under random ".qfile" names and keeps a JSON
 * manifest of records, so each file can later be restored or deleted. A SemaphoreSlim serializes
 * the async operations that touch files and the manifest. A plain lock on the list guards the
 * in-memory records against readers of Records. LoadAsync replaces the records from manifest.json.
 * QuarantineAsync, RestoreAsync and DeletePermanentlyAsync each change the list and then rewrite
 * the whole manifest.
 */
using System.Text.Json;
using QuadaBex.Core.Models;

namespace QuadaBex.Core.Services;

public sealed class QuarantineManager
{
    private readonly string _quarantineRoot;
    private readonly string _manifestPath;
    private readonly List<QuarantineRecord> _records = new();
    /// <summary>
    /// A semaphore rather than a lock statement, because it is held across awaits and a C# lock
    /// block cannot contain await.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public QuarantineManager(string? dataDirectory = null)
    {
        // With no data directory, the root is the QuadaBex folder under local application data
        // plus "Quarantine". It is created here so later moves and manifest writes have a folder.
        _quarantineRoot = Path.Combine(
            dataDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuadaBex"),
            "Quarantine");
        _manifestPath = Path.Combine(_quarantineRoot, "manifest.json");
        Directory.CreateDirectory(_quarantineRoot);
    }

    /// <summary>
    /// A copy, so callers can enumerate it while quarantine operations change the list.
    /// </summary>
    public IReadOnlyList<QuarantineRecord> Records { get { lock (_records) return _records.ToList(); } }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            // Cleared before the existence check, so a missing manifest, or one holding JSON null,
            // leaves an empty list instead of stale records.
            lock (_records) _records.Clear();
            if (!File.Exists(_manifestPath))
                return;

            await using var stream = File.OpenRead(_manifestPath);
            var records = await JsonSerializer.DeserializeAsync<List<QuarantineRecord>>(stream, cancellationToken: ct);
            if (records is not null)
                lock (_records) _records.AddRange(records);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<bool> QuarantineAsync(ThreatDetection threat, CancellationToken ct = default)
    {
        // Checked before waiting on the semaphore, so a file that is already gone returns false at
        // once.
        if (!File.Exists(threat.FilePath))
            return false;

        await _lock.WaitAsync(ct);
        try
        {
            // The "N" format gives 32 hex digits without hyphens. The same string names the stored
            // file and is the key that RestoreAsync and DeletePermanentlyAsync look up.
            var id = Guid.NewGuid().ToString("N");
            var quarantinePath = Path.Combine(_quarantineRoot, $"{id}.qfile");

            // If the move throws, for example on a locked file, the catch returns false and no
            // record is added.
            File.Move(threat.FilePath, quarantinePath);

            var record = new QuarantineRecord
            {
                Id = id,
                OriginalPath = threat.FilePath,
                QuarantinePath = quarantinePath,
                ThreatName = threat.ThreatName,
                FileHash = threat.FileHash ?? string.Empty,
                QuarantinedAt = DateTime.UtcNow
            };

            lock (_records) _records.Add(record);
            await SaveManifestAsync(ct);
            // Marks the caller's own detection object, so whoever holds it sees the outcome.
            threat.Quarantined = true;
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<bool> RestoreAsync(string recordId, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var record = _records.FirstOrDefault(r => r.Id == recordId);
            // An unknown id, or a stored file removed from outside, returns false.
            if (record is null || !File.Exists(record.QuarantinePath))
                return false;

            // The original folder is recreated in case it was removed meanwhile. A path with no
            // directory part skips this.
            var directory = Path.GetDirectoryName(record.OriginalPath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // Whatever now sits at the original path is deleted first, because File.Move without
            // overwrite throws when the target exists.
            if (File.Exists(record.OriginalPath))
                File.Delete(record.OriginalPath);

            File.Move(record.QuarantinePath, record.OriginalPath);
            lock (_records) _records.Remove(record);
            await SaveManifestAsync(ct);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// There is no catch here, so IO errors reach the caller, while finally still releases the
    /// semaphore.
    /// </summary>
    public async Task<bool> DeletePermanentlyAsync(string recordId, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var record = _records.FirstOrDefault(r => r.Id == recordId);
            if (record is null)
                return false;

            // A record whose stored file is already gone is still removed from the list and the
            // manifest.
            if (File.Exists(record.QuarantinePath))
                File.Delete(record.QuarantinePath);

            lock (_records) _records.Remove(record);
            await SaveManifestAsync(ct);
            return true;
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task SaveManifestAsync(CancellationToken ct)
    {
        // File.Create truncates the old manifest, so each save writes the complete current list.
        await using var stream = File.Create(_manifestPath);
        await JsonSerializer.SerializeAsync(stream, _records, cancellationToken: ct);
    }
}

/// <summary>
/// One manifest entry. Public setters let System.Text.Json rebuild records in LoadAsync, using the
/// property names as JSON keys.
/// </summary>
public sealed class QuarantineRecord
{
    public string Id { get; set; } = string.Empty;
    public string OriginalPath { get; set; } = string.Empty;
    public string QuarantinePath { get; set; } = string.Empty;
    public string ThreatName { get; set; } = string.Empty;
    public string FileHash { get; set; } = string.Empty;
    public DateTime QuarantinedAt { get; set; }
}
