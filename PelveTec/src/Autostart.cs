/*
 * Turns start-with-Windows on and off for the current user through a value in the per-user Run
 * registry key that holds the program path in quotes.
 */
using System.Windows.Forms;
using Microsoft.Win32;

namespace PelveTec;

/// <summary>Start z Windows dla bieżącego użytkownika: wpis w HKCU\…\Run ze ścieżką programu.</summary>
public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "PelveTec";

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // Counts as enabled only when the value exists and is a string; when the key is missing,
        // the null from OpenSubKey gives false.
        return key?.GetValue(ValueName) is string;
    }

    public static void Set(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue(ValueName, "\"" + Application.ExecutablePath + "\"");
        else key.DeleteValue(ValueName, false);
    }
}
