/*
 * Starts the program when the current user signs in, through a value under the user's Run key in
 * the registry that holds the quoted executable path.
 */
using Microsoft.Win32;

namespace MemoryForgeUltimate;

public static class StartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "MemoryForgeUltimate";
    /// <summary>
    /// Quoted, so a path with spaces stays one command.
    /// </summary>
    private static string Command => $"\"{Environment.ProcessPath}\"";

    /// <summary>
    /// True only when the value points at this executable, so a program that was moved registers
    /// its new path again.
    /// </summary>
    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return string.Equals(key?.GetValue(ValueName) as string, Command, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static bool SetEnabled(bool enable, out string message)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (enable) key.SetValue(ValueName, Command);
            else key.DeleteValue(ValueName, false);
            message = enable ? "MemoryForge Ultimate will start with Windows." : "MemoryForge Ultimate will no longer start with Windows.";
            return true;
        }
        catch (Exception ex)
        {
            message = "Windows startup setting could not be changed: " + ex.Message;
            return false;
        }
    }
}
