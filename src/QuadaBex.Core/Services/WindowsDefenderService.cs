/*
 * Reads Microsoft Defender's status and threat history through WMI and starts scans and signature
 * updates with MpCmdRun.exe, falling back to WMI for scans. Each public method runs a synchronous
 * worker on a pool thread, and the workers catch failures and return false, an empty list or
 * "Unknown" values. DefenderStatus and DefenderThreat carry the results.
 */
using System.Diagnostics;
using System.Management;
using QuadaBex.Core.Models;

namespace QuadaBex.Core.Services;

public sealed class WindowsDefenderService
{
    public async Task<DefenderStatus> GetStatusAsync(CancellationToken ct = default)
    {
        // As with the other wrappers, the token only stops the work before it starts.
        return await Task.Run(GetStatusInternal, ct);
    }

    public async Task<bool> StartScanAsync(ScanType scanType, CancellationToken ct = default)
    {
        return await Task.Run(() => StartScanInternal(scanType), ct);
    }

    public async Task<IReadOnlyList<DefenderThreat>> GetRecentThreatsAsync(int maxResults = 20, CancellationToken ct = default)
    {
        return await Task.Run(() => GetRecentThreatsInternal(maxResults), ct);
    }

    public async Task<bool> UpdateDefinitionsAsync(CancellationToken ct = default)
    {
        return await Task.Run(UpdateDefinitionsInternal, ct);
    }

    private static DefenderStatus GetStatusInternal()
    {
        var status = new DefenderStatus();

        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender", "SELECT * FROM MSFT_MpComputerStatus");
            // Only the first instance is read; with none, the defaults remain and IsAvailable
            // stays true, since only an exception clears it.
            foreach (ManagementObject obj in searcher.Get())
            {
                status.IsEnabled = Convert.ToBoolean(obj["AntivirusEnabled"] ?? false);
                status.RealTimeProtection = Convert.ToBoolean(obj["RealTimeProtectionEnabled"] ?? false);
                status.DefinitionVersion = obj["AntivirusSignatureVersion"]?.ToString() ?? "Unknown";
                status.LastQuickScan = ParseWmiDate(obj["QuickScanEndTime"]);
                status.LastFullScan = ParseWmiDate(obj["FullScanEndTime"]);
                status.EngineVersion = obj["AMEngineVersion"]?.ToString() ?? "Unknown";
                break;
            }
        }
        catch
        {
            status.IsAvailable = false;
        }

        return status;
    }

    private static bool StartScanInternal(ScanType scanType)
    {
        // Every type other than Full maps to a quick scan.
        var scanTypeValue = scanType == ScanType.Full ? "FullScan" : "QuickScan";
        var mpCmdRunPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Windows Defender", "MpCmdRun.exe");

        if (!File.Exists(mpCmdRunPath))
        {
            // A fixed path is tried when the one built from the Program Files folder has no tool.
            mpCmdRunPath = @"C:\Program Files\Windows Defender\MpCmdRun.exe";
            if (!File.Exists(mpCmdRunPath))
            {
                // WMI is used when neither path has the tool, and also when starting the process
                // throws.
                return StartScanViaWmi(scanTypeValue);
            }
        }

        try
        {
            var processInfo = new ProcessStartInfo
            {
                FileName = mpCmdRunPath,
                Arguments = $"-Scan -ScanType {scanTypeValue}",
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(processInfo);
            // True means the process started; the method does not wait for the scan to finish.
            return process is not null;
        }
        catch
        {
            return StartScanViaWmi(scanTypeValue);
        }
    }

    private static bool StartScanViaWmi(string scanType)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender", "SELECT * FROM MSFT_MpScan");
            foreach (ManagementObject obj in searcher.Get())
            {
                var inParams = obj.GetMethodParameters("Scan");
                // The string from StartScanInternal is mapped back to a number: "FullScan" gives 2
                // and anything else 1.
                inParams["ScanType"] = scanType == "FullScan" ? 2u : 1u;
                // Only the first instance is used, and the method's return value is not inspected.
                obj.InvokeMethod("Scan", inParams, null);
                return true;
            }
        }
        catch
        {
            // Fall back to considering scan unavailable
        }

        return false;
    }

    private static List<DefenderThreat> GetRecentThreatsInternal(int maxResults)
    {
        var threats = new List<DefenderThreat>();

        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender", "SELECT * FROM MSFT_MpThreatDetection");
            foreach (ManagementObject obj in searcher.Get())
            {
                // Threats are taken in the order WMI returns them.
                threats.Add(new DefenderThreat
                {
                    ThreatName = obj["ThreatName"]?.ToString() ?? "Unknown",
                    ResourcePath = (obj["Resources"] as string[])?.FirstOrDefault() ?? obj["ProcessName"]?.ToString() ?? string.Empty,
                    DetectedAt = ParseWmiDate(obj["InitialDetectionTime"]) ?? DateTime.MinValue,
                    ActionTaken = obj["ActionSuccess"] is true ? "Removed" : "Detected"
                });

                // Checked after adding, so a maxResults of 20 stops at 20 entries and a maxResults
                // of 0 still yields one.
                if (threats.Count >= maxResults)
                {
                    break;
                }
            }
        }
        catch
        {
            // Defender threat history unavailable
        }

        return threats;
    }

    private static bool UpdateDefinitionsInternal()
    {
        var mpCmdRunPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Windows Defender", "MpCmdRun.exe");

        // Unlike scanning, no fixed path or WMI route is tried here.
        if (!File.Exists(mpCmdRunPath))
        {
            return false;
        }

        try
        {
            var processInfo = new ProcessStartInfo
            {
                FileName = mpCmdRunPath,
                Arguments = "-SignatureUpdate",
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(processInfo);
            // Waits at most 120,000 ms, two minutes; if it is still running, reading ExitCode
            // throws and the catch returns false.
            process?.WaitForExit(120000);
            // A null process compares unequal to 0, giving false.
            return process?.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null for a missing value or text that does not convert.
    /// </summary>
    private static DateTime? ParseWmiDate(object? value)
    {
        if (value is null)
        {
            return null;
        }

        try
        {
            return ManagementDateTimeConverter.ToDateTime(value.ToString());
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// IsAvailable starts true and is cleared only when the status query throws.
/// </summary>
public sealed class DefenderStatus
{
    public bool IsEnabled { get; set; }
    public bool IsAvailable { get; set; } = true;
    public bool RealTimeProtection { get; set; }
    public string DefinitionVersion { get; set; } = "Unknown";
    public string EngineVersion { get; set; } = "Unknown";
    public DateTime? LastQuickScan { get; set; }
    public DateTime? LastFullScan { get; set; }
}

/// <summary>
/// The name, path and action must be set when a threat is created; DetectedAt may be left at its
/// default.
/// </summary>
public sealed class DefenderThreat
{
    public required string ThreatName { get; init; }
    public required string ResourcePath { get; init; }
    public DateTime DetectedAt { get; init; }
    public required string ActionTaken { get; init; }
}
