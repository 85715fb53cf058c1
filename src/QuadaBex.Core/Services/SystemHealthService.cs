/*
 * Reports the machine's protection state and lists running processes with a suspicion flag.
 * GetSecurityStatusAsync queries WMI on a pool thread for Defender, firewall and auto-update
 * settings, then scores the filled-in status and derives recommendations from it, so those two
 * steps must come after the queries. Each query catches its own errors and falls back to a
 * default: false for Defender and firewall, true for auto-updates. GetRunningProcesses tests each
 * process name against a short list and its executable path against location rules.
 */
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using QuadaBex.Core.Models;

namespace QuadaBex.Core.Services;

public sealed class SystemHealthService
{
    /// <summary>
    /// Matched against Process.ProcessName, which has no ".exe".
    /// </summary>
    private static readonly HashSet<string> SuspiciousProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "mimikatz", "pwdump", "wce", "procdump", "nc", "ncat", "nmap"
    };

    public async Task<SystemSecurityStatus> GetSecurityStatusAsync(CancellationToken ct = default)
    {
        var status = new SystemSecurityStatus();

        // The token can only stop the work before it starts; the WMI queries themselves are not
        // cancelled.
        await Task.Run(() =>
        {
            status.WindowsDefenderEnabled = GetDefenderStatus(out var rtpEnabled, out var lastScan);
            status.RealTimeProtectionEnabled = rtpEnabled;
            status.LastScanDate = lastScan;
            status.FirewallEnabled = GetFirewallStatus();
            status.AutoUpdatesEnabled = GetAutoUpdateStatus();
            // Reads the four flags set above, so it must stay after them.
            status.ProtectionLevel = CalculateProtectionLevel(status);
            status.Recommendations.AddRange(GetRecommendations(status));
        }, ct);

        return status;
    }

    public IEnumerable<ProcessInfo> GetRunningProcesses()
    {
        // Lazy; each process is examined only when the caller enumerates, and released after.
        foreach (var process in Process.GetProcesses())
        {
            // ProcessInfo receives plain copies, so nothing refers to the Process once it is
            // disposed.
            using var handle = process;
            string filePath;
            try
            {
                // MainModule can throw for processes this one cannot open, and the path is then
                // empty.
                filePath = process.MainModule?.FileName ?? string.Empty;
            }
            catch
            {
                filePath = string.Empty;
            }

            var isSuspicious = IsSuspiciousProcess(process.ProcessName, filePath, out var reason);
            yield return new ProcessInfo
            {
                ProcessId = process.Id,
                Name = process.ProcessName,
                FilePath = filePath,
                MemoryUsage = SafeMemory(process),
                IsSuspicious = isSuspicious,
                SuspicionReason = reason
            };
        }
    }

    private static bool GetDefenderStatus(out bool rtpEnabled, out DateTime? lastScan)
    {
        rtpEnabled = false;
        lastScan = null;

        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender", "SELECT * FROM MSFT_MpComputerStatus");
            // Only the first instance is read, since the loop returns on it.
            foreach (ManagementObject obj in searcher.Get())
            {
                rtpEnabled = Convert.ToBoolean(obj["RealTimeProtectionEnabled"] ?? false);
                if (obj["QuickScanEndTime"] is not null)
                {
                    // Converts the WMI datetime string to a DateTime.
                    lastScan = ManagementDateTimeConverter.ToDateTime(obj["QuickScanEndTime"].ToString());
                }

                return Convert.ToBoolean(obj["AntivirusEnabled"] ?? false);
            }
        }
        catch
        {
            // WMI not available or Defender not installed
        }

        // With no instance or a failed query, all three results stay false or null.
        return false;
    }

    private static bool GetFirewallStatus()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\StandardCimv2", "SELECT * FROM MSFT_NetFirewallProfile WHERE Enabled=1");
            // True when at least one profile reports Enabled=1.
            return searcher.Get().Count > 0;
        }
        catch
        {
            return false;
        }
    }

    private static bool GetAutoUpdateStatus()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\WindowsUpdate", "SELECT AutoUpdateEnabled FROM MSFT_WUSettings");
            foreach (ManagementObject obj in searcher.Get())
            {
                return Convert.ToBoolean(obj["AutoUpdateEnabled"] ?? false);
            }
        }
        catch
        {
            // Assume enabled when unable to query
        }

        // Also reached when the query returns no instance, which likewise counts as enabled.
        return true;
    }

    private static string CalculateProtectionLevel(SystemSecurityStatus status)
    {
        // Each flag adds 25; e.g. Defender and firewall on with the other two off gives 50,
        // "Moderate", and all off gives 0, "At Risk".
        var score = 0;
        if (status.WindowsDefenderEnabled) score += 25;
        if (status.RealTimeProtectionEnabled) score += 25;
        if (status.FirewallEnabled) score += 25;
        if (status.AutoUpdatesEnabled) score += 25;

        return score switch
        {
            >= 100 => "Maximum",
            >= 75 => "Strong",
            >= 50 => "Moderate",
            >= 25 => "Weak",
            _ => "At Risk"
        };
    }

    private static IEnumerable<string> GetRecommendations(SystemSecurityStatus status)
    {
        if (!status.WindowsDefenderEnabled)
        {
            yield return "Enable Windows Defender antivirus protection";
        }

        if (!status.RealTimeProtectionEnabled)
        {
            yield return "Turn on real-time protection in Windows Security";
        }

        if (!status.FirewallEnabled)
        {
            yield return "Enable Windows Firewall for all network profiles";
        }

        if (!status.AutoUpdatesEnabled)
        {
            yield return "Enable automatic Windows updates";
        }

        // A null date also triggers it; e.g. a scan ten days ago is older than now minus seven
        // days.
        if (status.LastScanDate is null || status.LastScanDate < DateTime.Now.AddDays(-7))
        {
            yield return "Run a full system scan — last scan was over 7 days ago";
        }
    }

    private static bool IsSuspiciousProcess(string name, string path, out string? reason)
    {
        reason = null;

        // Names carry no ".exe" and compare ignoring case, so "NMAP" matches.
        if (SuspiciousProcessNames.Contains(name))
        {
            reason = "Known offensive security tool name";
            return true;
        }

        // Without a path only the name test applies.
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        var normalizedPath = path.ToLowerInvariant();
        var systemDir = Environment.GetFolderPath(Environment.SpecialFolder.System).ToLowerInvariant();

        if (name.Equals("svchost", StringComparison.OrdinalIgnoreCase) && !normalizedPath.StartsWith(systemDir))
        {
            reason = "svchost.exe running outside System32";
            return true;
        }

        // ProcessName carries no extension, so the executable is recognised by its file path.
        if (normalizedPath.EndsWith(".exe") && normalizedPath.Contains(@"\temp\") && !normalizedPath.Contains(@"\windows\"))
        {
            reason = "Executable running from temp directory";
            return true;
        }

        return false;
    }

    private static long SafeMemory(Process process)
    {
        try
        {
            // Reading the working set can throw, for example when the process has exited, and 0 is
            // reported then.
            return process.WorkingSet64;
        }
        catch
        {
            return 0;
        }
    }
}
