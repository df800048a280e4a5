/*
 * Starts the program with Windows through the per-user Run key, whose value starts the exe with
 * --background. A portable copy never counts as registered.
 */
using Microsoft.Win32;

namespace TelreNo;

internal sealed class StartupRegistration(bool portable)
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "FenbeNix";

    internal bool Enabled
    {
        get
        {
            if (portable) return false;
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(Name) is string command && command == Command;
        }
    }

    private static string Command => $"\"{Application.ExecutablePath}\" --background";

    /// <summary>A portable copy writes nothing; registry errors propagate to the caller.</summary>
    internal void SetEnabled(bool enabled)
    {
        if (portable) return;
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue(Name, Command);
        else key.DeleteValue(Name, throwOnMissingValue: false);
    }
}
