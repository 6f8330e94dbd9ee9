using Microsoft.Win32;

namespace WpfApp1;

/// <summary>
/// "Run at startup" is one value in the current user's Run key, so it needs no administrator rights.
/// </summary>
public static class StartupHelper
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "WpfApp1";

    /// <summary>
    /// Quoted because the executable's path may contain spaces.
    /// </summary>
    private static string Command => $"\"{Environment.ProcessPath}\"";

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(ValueName) is not null;
    }

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
            key.SetValue(ValueName, Command);
        else
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    /// <summary>
    /// Points an existing entry back at this executable after the program was moved or updated;
    /// leaves a missing entry missing.
    /// </summary>
    public static void RepairIfEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        if (key?.GetValue(ValueName) is { } value && !Equals(value, Command))
            key.SetValue(ValueName, Command);
    }
}
