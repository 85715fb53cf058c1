/*
 * Describes what a detection produces and what it is matched against. ThreatDetection records the
 * file, threat name, category, severity and detection method, plus hash, size and whether the file
 * was quarantined. SignatureEntry ties a hash to a named threat, and HeuristicRule names a rule
 * with its severity.
 */
namespace QuadaBex.Core.Models;

/// <summary>Ordered from least to most severe: the engine reports the worst by this order.</summary>
public enum ThreatSeverity
{
    Low,
    Medium,
    High,
    Critical
}

public enum ThreatCategory
{
    Malware,
    Spyware,
    Heuristic
}

public sealed class ThreatDetection
{
    public string Id { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string ThreatName { get; set; } = string.Empty;
    public ThreatCategory Category { get; set; }
    public ThreatSeverity Severity { get; set; }
    public string DetectionMethod { get; set; } = string.Empty;
    /// <summary>
    /// Null when the detector computed no hash; the pattern rule engine never sets it.
    /// </summary>
    public string? FileHash { get; set; }
    public long FileSize { get; set; }
    public bool Quarantined { get; set; }
}

public sealed class SignatureEntry
{
    public string Hash { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public ThreatCategory Category { get; set; }
    public ThreatSeverity Severity { get; set; }
}

public sealed class HeuristicRule
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public ThreatSeverity Severity { get; set; }
}
