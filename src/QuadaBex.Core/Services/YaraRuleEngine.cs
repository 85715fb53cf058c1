/*
 * Loads pattern rules from a JSON file into memory and checks a file's bytes against them in file
 * order. Each hex pattern is decoded once at load time. Until LoadAsync has run, ScanFileAsync
 * finds nothing, and each later load replaces the whole list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using QuadaBex.Core.Models;

namespace QuadaBex.Core.Services;

/// <summary>
/// Pattern rules read from yara_rules.json: a rule matches a file that holds all of its patterns,
/// each written in the file as hex bytes so that the rules file never matches its own rules.
/// </summary>
public sealed class YaraRuleEngine
{
    /// <summary>
    /// Each rule is kept with its patterns already decoded to bytes, so scans never reparse hex.
    /// </summary>
    private readonly List<(YaraRule Rule, byte[][] Patterns)> _rules = [];

    /// <summary>
    /// Severity and category are read as JSON strings, not numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    public async Task LoadAsync(string rulesPath, CancellationToken ct = default)
    {
        _rules.Clear();
        // A missing rules file leaves the list empty, so every scan returns null.
        if (!File.Exists(rulesPath))
            return;

        await using var stream = File.OpenRead(rulesPath);
        var rules = await JsonSerializer.DeserializeAsync<List<YaraRule>>(stream, JsonOptions, ct);
        // A JSON null gives no rules. A pattern that isn't valid hex makes Convert.FromHexString
        // throw, which keeps only the rules added before it.
        foreach (var rule in rules ?? [])
            _rules.Add((rule, rule.Patterns.Select(Convert.FromHexString).ToArray()));
    }

    public async Task<ThreatDetection?> ScanFileAsync(string filePath, CancellationToken ct = default)
    {
        // The whole file is read into memory and searched as one span.
        var content = await File.ReadAllBytesAsync(filePath, ct);
        foreach (var (rule, patterns) in _rules)
        {
            // Without the length check, All would be true for a rule with no patterns, and that
            // rule would match every file. Patterns may sit anywhere and in any order. The first
            // matching rule wins, even when a later rule is more severe.
            if (patterns.Length > 0 && patterns.All(p => content.AsSpan().IndexOf(p) >= 0))
            {
                return new ThreatDetection
                {
                    Id = Guid.NewGuid().ToString("N"),
                    FilePath = filePath,
                    ThreatName = rule.Name,
                    Category = rule.Category,
                    Severity = rule.Severity,
                    DetectionMethod = $"Pattern rule: {rule.Description}"
                };
            }
        }

        return null;
    }

    private sealed class YaraRule
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public ThreatCategory Category { get; set; }
        public ThreatSeverity Severity { get; set; }
        public List<string> Patterns { get; set; } = [];
    }
}
