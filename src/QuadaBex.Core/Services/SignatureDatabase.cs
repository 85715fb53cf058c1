/*
 * Checks files against known-bad SHA-256 hashes loaded from one JSON file and against fixed name,
 * location and size tests. LoadAsync fills a hash index and a heuristic rule list, adding three
 * default rules when none load. A caller computes a hash with ComputeFileHashAsync and passes it
 * to CheckHash, and calls CheckHeuristics with the path and size. Both checks produce
 * ThreatDetection objects with a fresh id each time. The heuristic tests are written in code here,
 * while the rule list is exposed through HeuristicRules.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuadaBex.Core.Models;

namespace QuadaBex.Core.Services;

public sealed class SignatureDatabase
{
    /// <summary>
    /// Case-insensitive so the upper-case hex from ComputeFileHashAsync matches hashes stored in
    /// any case.
    /// </summary>
    private readonly Dictionary<string, SignatureEntry> _hashIndex = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<HeuristicRule> _heuristicRules = [];

    /// <summary>
    /// Enum values in both files are read as camel-case names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    /// <summary>
    /// Compared against lower-cased extensions; a listed or empty extension makes a file eligible
    /// for the later checks.
    /// </summary>
    private static readonly string[] SuspiciousExtensions = [".exe", ".dll", ".scr", ".bat", ".cmd", ".ps1", ".vbs", ".js", ".msi", ".com", ".pif"];
    /// <summary>
    /// Matched as substrings of the lower-cased file name, so "report.pdf.exe" matches ".pdf.exe".
    /// </summary>
    private static readonly string[] DoubleExtensionPatterns = [".pdf.exe", ".doc.exe", ".jpg.exe", ".txt.exe", ".png.scr"];

    public IReadOnlyList<HeuristicRule> HeuristicRules => _heuristicRules;

    public async Task LoadAsync(string signaturesPath, string heuristicsPath, CancellationToken ct = default)
    {
        // Cleared first so a reload replaces earlier data; a missing file leaves its part empty.
        _hashIndex.Clear();
        _heuristicRules.Clear();

        if (File.Exists(signaturesPath))
        {
            await using var signaturesStream = File.OpenRead(signaturesPath);
            var entries = await JsonSerializer.DeserializeAsync<List<SignatureEntry>>(signaturesStream, JsonOptions, ct);
            if (entries is not null)
            {
                foreach (var entry in entries)
                {
                    // Indexer assignment means a repeated hash keeps the last entry instead of
                    // throwing.
                    _hashIndex[entry.Hash] = entry;
                }
            }
        }

        if (File.Exists(heuristicsPath))
        {
            await using var heuristicsStream = File.OpenRead(heuristicsPath);
            var rules = await JsonSerializer.DeserializeAsync<List<HeuristicRule>>(heuristicsStream, JsonOptions, ct);
            if (rules is not null)
            {
                _heuristicRules.AddRange(rules);
            }
        }

        // Runs after both files, so the defaults appear only when no rules were loaded.
        EnsureDefaultHeuristics();
    }

    public ThreatDetection? CheckHash(string filePath, string hash)
    {
        // Returns null when the hash is not indexed.
        if (!_hashIndex.TryGetValue(hash, out var entry))
        {
            return null;
        }

        return new ThreatDetection
        {
            Id = Guid.NewGuid().ToString("N"),
            FilePath = filePath,
            ThreatName = entry.Name,
            Category = entry.Category,
            Severity = entry.Severity,
            DetectionMethod = "Signature",
            FileHash = hash
        };
    }

    /// <summary>
    /// An iterator, so no test runs until enumerated, and one file can yield several results; e.g.
    /// ".invoice.pdf.exe" of 4 KB gives double extension, small executable and hidden executable.
    /// </summary>
    public IEnumerable<ThreatDetection> CheckHeuristics(string filePath, long fileSize)
    {
        var fileName = Path.GetFileName(filePath).ToLowerInvariant();
        var extension = Path.GetExtension(filePath).ToLowerInvariant();

        // "is .txt or .doc or .pdf" is one pattern, so the test is name contains "password" and
        // extension is one of the three.
        if (fileName.Contains("password") && extension is ".txt" or ".doc" or ".pdf")
        {
            yield return CreateHeuristicDetection(filePath, "Credential Lure Document", "Filename suggests credential harvesting", ThreatSeverity.Medium);
        }

        // Beyond the credential-lure check above, only files with a listed extension or no
        // extension are examined.
        if (!ShouldAnalyze(filePath))
        {
            yield break;
        }

        foreach (var pattern in DoubleExtensionPatterns)
        {
            if (fileName.Contains(pattern, StringComparison.Ordinal))
            {
                yield return CreateHeuristicDetection(filePath, "Double Extension Masquerade", "File uses a double extension to disguise executable content", ThreatSeverity.High);
                // The break reports a file once even when several patterns match.
                break;
            }
        }

        if (fileName is "svchost.exe" or "csrss.exe" or "lsass.exe")
        {
            // A lower-cased prefix test: "c:\windows\system32\lsass.exe" passes, while
            // "c:\temp\lsass.exe" is flagged.
            var systemDir = Environment.GetFolderPath(Environment.SpecialFolder.System).ToLowerInvariant();
            if (!filePath.ToLowerInvariant().StartsWith(systemDir))
            {
                yield return CreateHeuristicDetection(filePath, "System Process Impersonation", "Critical system process name found outside System32", ThreatSeverity.Critical);
            }
        }

        // The limit is 10 * 1024 = 10,240 bytes, so a 4,096-byte or empty .dll is flagged.
        if (extension is ".exe" or ".dll" && fileSize < 10 * 1024)
        {
            yield return CreateHeuristicDetection(filePath, "Abnormally Small Executable", "Executable file is unusually small and may be a dropper", ThreatSeverity.Medium);
        }

        // Names such as ".update.exe" match, since the name starts with a dot and ".exe" is
        // listed.
        if (fileName.StartsWith('.') && SuspiciousExtensions.Contains(extension))
        {
            yield return CreateHeuristicDetection(filePath, "Hidden Executable", "Executable file uses hidden naming convention", ThreatSeverity.High);
        }
    }

    /// <summary>
    /// Reads the whole file and returns 64 upper-case hex characters for the 32-byte digest.
    /// </summary>
    public static async Task<string> ComputeFileHashAsync(string filePath, CancellationToken ct = default)
    {
        await using var stream = File.OpenRead(filePath);
        var hashBytes = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(hashBytes);
    }

    private static bool ShouldAnalyze(string filePath)
    {
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        // A name like "setup" has an empty extension and is analyzed.
        return SuspiciousExtensions.Contains(extension) || extension.Length == 0;
    }

    /// <summary>
    /// The description travels inside DetectionMethod, and FileHash is left unset.
    /// </summary>
    private static ThreatDetection CreateHeuristicDetection(string filePath, string name, string description, ThreatSeverity severity) => new()
    {
        Id = Guid.NewGuid().ToString("N"),
        FilePath = filePath,
        ThreatName = name,
        Category = ThreatCategory.Heuristic,
        Severity = severity,
        DetectionMethod = $"Heuristic: {description}"
    };

    private void EnsureDefaultHeuristics()
    {
        // Loaded rules replace the defaults entirely; the defaults are added only to an empty
        // list.
        if (_heuristicRules.Count > 0)
        {
            return;
        }

        _heuristicRules.AddRange(
        [
            new HeuristicRule { Id = "dbl-ext", Name = "Double Extension Detection", Description = "Detects files masquerading as documents", Severity = ThreatSeverity.High },
            new HeuristicRule { Id = "sys-impersonate", Name = "System Process Impersonation", Description = "Detects fake system process names", Severity = ThreatSeverity.Critical },
            new HeuristicRule { Id = "hidden-exe", Name = "Hidden Executable", Description = "Detects executables with hidden names", Severity = ThreatSeverity.High }
        ]);
    }
}
