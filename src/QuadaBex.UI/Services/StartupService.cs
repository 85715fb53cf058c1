/*
 * Adds or removes a per-user Run registry value holding the running executable's path, so Windows
 * starts the program at logon.
 */
using Microsoft.Win32;

namespace QuadaBex.UI.Services;

/// <summary>Registers the program's executable under the current user's Run key.</summary>
public static class StartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "QuadaBex";

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
            key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
        else
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
