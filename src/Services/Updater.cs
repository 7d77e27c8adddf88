using Velopack;
using Velopack.Sources;

namespace Artisync.Services;

/// <summary>
/// Feed d'auto-update (RELEASES.win, VelopackAssets.win.json,
/// Artisync-win-full.nupkg). L'app interroge le feed, telecharge la version
/// plus recente s'il y en a une, puis redemarre pour l'appliquer.
/// </summary>
public static class Updater
{
    public const string FeedUrl = "https://obtevio.org/artisync/releases/";

    /// <summary>
    /// Every failure is passed to log and swallowed. The process only ends when an update is
    /// applied.
    /// </summary>
    public static async Task CheckAndApplyAsync(Action<string> log)
    {
        try
        {
            var mgr = new UpdateManager(new SimpleWebSource(FeedUrl));
            // Outside a Velopack install no check is made, so the feed is never contacted.
            if (!mgr.IsInstalled) return;   // dev/debug : pas installé via Velopack

            var info = await mgr.CheckForUpdatesAsync();
            if (info is null) return;       // déjà à jour

            var ver = info.TargetFullRelease.Version;
            log($"Mise a jour disponible (v{ver}). Telechargement...");
            // A failed download lands in the catch and the current version keeps running.
            await mgr.DownloadUpdatesAsync(info);

            log($"Mise a jour v{ver} prete. Redemarrage de l'application...");
            // ApplyUpdatesAndRestart() relance automatiquement la nouvelle version.
            mgr.ApplyUpdatesAndRestart(info, null);  // ne revient pas
        }
        catch (Exception ex)
        {
            // Non bloquant : on continue sur la version courante si le feed est
            // injoignable, pas de nouvelle version, etc.
            log($"Verification des mises a jour echouee : {ex.Message}");
        }
    }
}
