using Microsoft.Win32;

namespace Artisync.Services;

// Auto-start Windows au login via la cle Run du
// registre home user : pas besoin d'admin, pas d affecte par l UAC.
// La cle pointe sur l exe Artisync.exe avec --minimized pour ne pas
// pop la fenetre principale au boot.
//
// API :
//   AutoStartManager.IsEnabled()       -> true si la cle Artisync existe
//   AutoStartManager.Enable(minimized) -> ajoute / met a jour la cle
//   AutoStartManager.Disable()         -> retire la cle
public static class AutoStartManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Artisync";

    public static bool IsEnabled()
    {
        using RegistryKey? k = Registry.CurrentUser.OpenSubKey(RunKey, false);
        // Only a string value counts as enabled. A value of another registry type reads as
        // disabled.
        return k?.GetValue(ValueName) is string;
    }

    public static void Enable(bool startMinimized)
    {
        // If the executable path cannot be resolved, nothing is written and no error is raised.
        string? exe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrEmpty(exe))
            return;

        using RegistryKey? k = Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
            ?? Registry.CurrentUser.CreateSubKey(RunKey);

        // Quote l exe (peut contenir des espaces) + flag --minimized pour
        // qu au boot l app lance direct dans le tray sans pop la fenetre.
        string value = startMinimized ? $"\"{exe}\" --minimized" : $"\"{exe}\"";
        if (k is null)
            return;
        k.SetValue(ValueName, value);
    }

    public static void Disable()
    {
        using RegistryKey? k = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // No-op when the Run key or the value is missing.
        if (k?.GetValue(ValueName) is not null)
            k.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
