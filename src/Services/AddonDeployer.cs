using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Artisync.Services;

// Deploiement du companion addon Artisync dans Interface\AddOns\Artisync.
// L'app detecte si l'addon installe
// est plus ancien que son payload empaquete et le re-deploie silencieusement.
//
// Le payload est copie au build dans <bin>/AddonPayload/Artisync/ (cf .csproj).
// Comparaison de version via la ligne "## Version:" du .toc.
//
// Si WoW tourne, on deploie quand meme et on le signale dans le message.
public static class AddonDeployer
{
    public const string AddonFolderName = "Artisync";

    public sealed record Result(
        bool Deployed,
        string? FromVersion,
        string? ToVersion,
        string Message,
        bool WowRunning);

    private static string BundledAddonDir =>
        Path.Combine(AppContext.BaseDirectory, "AddonPayload", AddonFolderName);

    private static string TargetAddonDir(string retailFolder) =>
        Path.Combine(retailFolder, "Interface", "AddOns", AddonFolderName);

    /// <summary>
    /// Copies only when no Artisync.toc is installed or the bundled version is strictly newer. A
    /// missing or unreadable bundled payload or version stops the deploy before anything is
    /// touched.
    /// </summary>
    public static Result Deploy(string retailFolder)
    {
        if (string.IsNullOrWhiteSpace(retailFolder) || !Directory.Exists(retailFolder))
            return new Result(false, null, null, "Dossier WoW inconnu, addon non deploye.", false);

        string bundled = BundledAddonDir;
        if (!Directory.Exists(bundled))
            return new Result(false, null, null, "Addon empaquete introuvable (build incomplet ?).", false);

        string? toVersion = ReadTocVersion(Path.Combine(bundled, "Artisync.toc"));
        if (toVersion is null)
            return new Result(false, null, null, "Version de l'addon empaquete illisible.", false);

        string target = TargetAddonDir(retailFolder);
        string? fromVersion = ReadTocVersion(Path.Combine(target, "Artisync.toc"));

        // An equal version returns early, and so does a downgrade when both versions parse. That
        // path never checks for the game, so WowRunning is false there.
        if (fromVersion is not null && CompareVersions(toVersion, fromVersion) <= 0)
            return new Result(false, fromVersion, toVersion, $"Addon a jour (v{fromVersion}).", false);

        bool wowRunning = IsWowRunning();

        try
        {
            // On IOException or UnauthorizedAccessException, files copied before the failure stay
            // replaced, so the folder can be left with mixed versions.
            CopyDirectory(bundled, target);
        }
        catch (IOException ex)
        {
            return new Result(false, fromVersion, toVersion,
                $"Echec deploiement addon (WoW ouvert ?) : {ex.Message}. Ferme WoW et relance.", wowRunning);
        }
        catch (UnauthorizedAccessException ex)
        {
            return new Result(false, fromVersion, toVersion,
                $"Acces refuse au dossier addon : {ex.Message}.", wowRunning);
        }

        string from = fromVersion is null ? "(absent)" : $"v{fromVersion}";
        string msg = $"Addon deploye {from} -> v{toVersion}.";
        if (wowRunning)
            msg += " WoW est ouvert : tape /reload en jeu pour charger la nouvelle version.";

        return new Result(true, fromVersion, toVersion, msg, wowRunning);
    }

    // Desinstalle l'addon Artisync du dossier retail (Interface\AddOns\Artisync).
    // Best-effort : si le dossier est verrouille par WoW, retourne false.
    public static bool RemoveAddon(string retailFolder)
    {
        if (string.IsNullOrWhiteSpace(retailFolder))
            return false;
        try
        {
            string target = TargetAddonDir(retailFolder);
            if (Directory.Exists(target))
            {
                // Returns false both when the folder was absent and when the delete threw. Callers
                // cannot tell these apart.
                Directory.Delete(target, true);
                return true;
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Null means absent, unreadable or without a version line. Deploy treats null on the installed
    /// side as "not installed".
    /// </summary>
    private static string? ReadTocVersion(string tocPath)
    {
        if (!File.Exists(tocPath))
            return null;
        try
        {
            foreach (var line in File.ReadLines(tocPath))
            {
                // The first matching line wins. The lazy capture plus \s*$ drops trailing spaces,
                // so "## Version: 1.2  " yields "1.2".
                Match m = Regex.Match(line, @"^\s*##\s*Version\s*:\s*(.+?)\s*$", RegexOptions.IgnoreCase);
                if (m.Success)
                    return m.Groups[1].Value.Trim();
            }
        }
        catch
        {
        }
        return null;
    }

    // Compare deux versions numeriques via Version.TryParse, suffixe
    // (ex. "-alpha.2") ignore ; si l'une des deux n'est pas parsable ou si
    // les nombres sont egaux, comparaison lexicographique insensible a la casse.
    private static int CompareVersions(string a, string b)
    {
        // Both numeric parts must parse and differ, or the ordinal fallback applies. So
        // "1.10-beta" is newer than "1.9-beta", and "1.0" sorts before "1.0-beta".
        if (Version.TryParse(Normalize(a), out var va) && Version.TryParse(Normalize(b), out var vb) && va != vb)
            return va.CompareTo(vb);
        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drops a "-" or "+" suffix, and adds ".0" to a bare major, which Version.TryParse rejects:
    /// "3" and "3-beta" both become "3.0".
    /// </summary>
    private static string Normalize(string v)
    {
        v = v.Split('-', '+')[0];
        // Ajoute ".0" a une version sans point pour que Version.TryParse
        // l'accepte.
        return v.Contains('.') ? v : v + ".0";
    }

    private static bool IsWowRunning()
    {
        try
        {
            return Process.GetProcessesByName("Wow").Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Merges into the target and overwrites same-named files. Files present only in the installed
    /// copy are left in place.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);

        foreach (string file in Directory.EnumerateFiles(sourceDir))
        {
            string target = Path.Combine(destDir, Path.GetFileName(file));
            File.Copy(file, target, overwrite: true);
        }

        foreach (string sub in Directory.EnumerateDirectories(sourceDir))
        {
            string target = Path.Combine(destDir, Path.GetFileName(sub));
            CopyDirectory(sub, target);
        }
    }
}
