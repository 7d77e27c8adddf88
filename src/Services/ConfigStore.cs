using System;
using System.IO;
using System.Text.Json;

namespace Artisync.Services;

public sealed class AppConfig
{
    public string? WowRetailFolder { get; set; }
    // API artisanat. Valeurs canoniques centralisees dans ConfigStore.
    // Defauts = canoniques pour installs fraiches ;
    // les valeurs PERSISTEES dans config.json differentes des canoniques
    // sont forcees vers canoniques au Load via ConfigStore.Load.
    public string Endpoint { get; set; } = ConfigStore.CanonicalEndpoint;
    public string PingEndpoint { get; set; } = ConfigStore.CanonicalPingEndpoint;
    public bool StartMinimized { get; set; }
    // Auto-start Windows login : ecrit un valeur nommee
    // Artisync dans HKCU\Software\Microsoft\Windows\CurrentVersion\Run quand
    // activee. Le persistent flag suit la cle, mais on stocke aussi ici pour
    // afficher l etat dans Settings sans relire le registre a chaque fois.
    public bool StartWithWindows { get; set; }
    // La fermeture de la fenetre (X) minimise dans la
    // barre des taches plutot que de quitter.
    public bool MinimizeToTray { get; set; }
    // Sync auto quand le scan WoW detecte des metiers modifies.
    // Debounce minimum entre 2 syncs auto consecutifs (anti-spam SV writes).
    public bool AutoSync { get; set; } = true;
    /// <summary>
    /// Keys missing from config.json keep these initializer values after deserialization, e.g.
    /// AutoSync true and a 10-second debounce.
    /// </summary>
    public int AutoSyncDebounceSeconds { get; set; } = 10;
}

public static class ConfigStore
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artisync");
    private static readonly string FilePath = Path.Combine(Dir, "config.json");

    // Source unique de verite pour les URLs API artisanat. Aucun
    // autre fichier ne doit hardcoder ces valeurs ; si besoin d en recuperer
    // une autre part, passer par AppConfig ou un param de methode.
    public const string CanonicalEndpoint = "https://sync.example/artisanat/api-sync.php";
    public const string CanonicalPingEndpoint = "https://sync.example/artisanat/api-sync-ping.php";

    public static AppConfig Load()
    {
        AppConfig cfg;
        if (!File.Exists(FilePath))
        {
            cfg = new AppConfig();
        }
        else
        {
            try
            {
                string json = File.ReadAllText(FilePath);
                // A file containing JSON null also falls back to defaults.
                cfg = JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
            }
            catch
            {
                // A corrupt file yields defaults. It is not rewritten here, because the defaults
                // already hold the canonical URLs and the save below is skipped.
                cfg = new AppConfig();
            }
        }

        // Migration silencieuse des anciennes URL persistees :
        // forcer vers canonique si jamais on detecte une valeur legacy. Save
        // immediat pour que les prochains launch lisent direct le canonique.
        if (cfg.Endpoint != CanonicalEndpoint || cfg.PingEndpoint != CanonicalPingEndpoint)
        {
            cfg.Endpoint = CanonicalEndpoint;
            cfg.PingEndpoint = CanonicalPingEndpoint;
            // If the save fails, the returned config still carries the canonical URLs. The file
            // keeps the old ones, and the reset repeats on the next Load.
            try { Save(cfg); } catch { /* best-effort */ }
        }

        return cfg;
    }

    public static void Save(AppConfig cfg)
    {
        Directory.CreateDirectory(Dir);
        string json = JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(FilePath, json);
    }

    // Wipe complet %APPDATA%\Artisync (config + backups + logs). Utilise par
    // le bouton "Effacer donnees" Settings de l app.
    // Aucun risque sur les SV WoW : seule l AppData locale est deletee.
    public static void DeleteAll()
    {
        try
        {
            // A failure partway can leave some of the folder behind, and no error reaches the
            // caller.
            if (Directory.Exists(Dir))
                Directory.Delete(Dir, recursive: true);
        }
        catch
        {
            // best-effort
        }
    }
}
