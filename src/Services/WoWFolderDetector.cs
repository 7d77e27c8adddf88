/*
 * Locates the retail game folder and the addon's per-account SavedVariables files.
 * DetectRetailFolder walks a lazily produced list of candidate install paths: registry values
 * first, then the Program Files folders, then fixed drive roots. It stops at the first candidate
 * that leads to an existing _retail_ folder, so later candidates are never probed after a match.
 * FindSavedVariablesFiles then scans the account folders below that retail folder.
 */
using System.IO;
using Microsoft.Win32;

namespace Artisync.Services;

public static class WoWFolderDetector
{
    /// <summary>
    /// Returns the WoW retail install folder (contains _retail_), or null if not found.
    /// </summary>
    public static string? DetectRetailFolder()
    {
        foreach (var candidate in CandidatePaths())
        {
            var retail = Path.Combine(candidate, "_retail_");
            if (Directory.Exists(retail)) return retail;
            // This also accepts a candidate that is itself the _retail_ folder. Trimming a
            // trailing separator first makes C:\World of Warcraft\_retail_\ yield the file name
            // _retail_.
            if (Path.GetFileName(Path.TrimEndingDirectorySeparator(candidate)).Equals("_retail_", StringComparison.OrdinalIgnoreCase)
                && Directory.Exists(candidate)) return candidate;
        }
        return null;
    }

    private static IEnumerable<string> CandidatePaths()
    {
        // Registry (Active Game Clients)
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            foreach (var sub in new[]
            {
                @"SOFTWARE\WOW6432Node\Blizzard Entertainment\World of Warcraft",
                @"SOFTWARE\Blizzard Entertainment\World of Warcraft",
            })
            {
                string? val = null;
                // Registry errors are swallowed, so an unreadable or missing key simply yields no
                // candidate. Both hives and both key paths are tried in order.
                try { using var k = hive.OpenSubKey(sub); val = k?.GetValue("InstallPath") as string; }
                catch { }
                if (!string.IsNullOrWhiteSpace(val)) yield return val;
            }
        }

        // Common Battle.net paths
        var progFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        if (!string.IsNullOrWhiteSpace(progFilesX86))
            yield return Path.Combine(progFilesX86, "World of Warcraft");

        var progFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (!string.IsNullOrWhiteSpace(progFiles))
            yield return Path.Combine(progFiles, "World of Warcraft");

        // Any drive root level
        foreach (var drive in DriveInfo.GetDrives())
        {
            // Only fixed drives are probed; removable, network and optical drives are skipped.
            if (drive.DriveType == DriveType.Fixed)
            {
                yield return Path.Combine(drive.RootDirectory.FullName, "World of Warcraft");
                yield return Path.Combine(drive.RootDirectory.FullName, "Games", "World of Warcraft");
            }
        }
    }

    /// <summary>
    /// Returns all "WTF/Account/&lt;ACCOUNT&gt;/SavedVariables/Artisync.lua" files found.
    /// </summary>
    public static IEnumerable<(string accountName, string path)> FindSavedVariablesFiles(string retailFolder)
    {
        var accountRoot = Path.Combine(retailFolder, "WTF", "Account");
        if (!Directory.Exists(accountRoot)) yield break;

        // The account name is the folder name, and folders without the addon file are left out.
        foreach (var dir in Directory.EnumerateDirectories(accountRoot))
        {
            var file = Path.Combine(dir, "SavedVariables", "Artisync.lua");
            if (File.Exists(file))
                yield return (Path.GetFileName(dir), file);
        }
    }
}
