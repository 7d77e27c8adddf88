using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Artisync.Models;
using Artisync.Services;

namespace Artisync.ViewModels;

/// <summary>
/// State and actions behind MainWindow. Holds no WPF type: PropertyChanged may be raised from any
/// thread (watcher, HTTP continuations), and the window dispatches it.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    private readonly AppConfig _cfg;
    private readonly SavedVarsWatcher _watcher;
    private readonly UploadClient _client = new();
    private readonly object _logLock = new();
    private TokenStatus _tokenStatus;
    private bool _isPaused;
    private List<WowAccount> _accounts = new();
    private string _log = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    public MainViewModel()
    {
        _cfg = ConfigStore.Load();
        // The folder is only detected at first start; a saved folder is kept even if it is gone.
        if (string.IsNullOrEmpty(_cfg.WowRetailFolder))
        {
            _cfg.WowRetailFolder = WoWFolderDetector.DetectRetailFolder();
            if (_cfg.WowRetailFolder is not null) ConfigStore.Save(_cfg);
        }
        _tokenStatus = string.IsNullOrEmpty(TokenStore.Load()) ? TokenStatus.Absent : TokenStatus.Unknown;
        RefreshAccounts();

        _watcher = new SavedVarsWatcher(_cfg.AutoSyncDebounceSeconds);
        _watcher.RawEvent += AppendLog;
        _watcher.Changed += OnSavedVariablesChanged;
        if (WowFolder != "") _watcher.Start(WowFolder);
    }

    public string WowFolder => _cfg.WowRetailFolder ?? "";
    public string Endpoint => _cfg.Endpoint;
    public string PingEndpoint => _cfg.PingEndpoint;
    public bool StartMinimized => _cfg.StartMinimized;
    public bool StartWithWindows => _cfg.StartWithWindows;
    public bool MinimizeToTray => _cfg.MinimizeToTray;
    public bool AutoSync => _cfg.AutoSync;

    public TokenStatus TokenStatus
    {
        get => _tokenStatus;
        private set { _tokenStatus = value; Raise(); }
    }

    /// <summary>Pauses the automatic sync only; a manual sync still runs.</summary>
    public bool IsPaused
    {
        get => _isPaused;
        private set { _isPaused = value; Raise(); }
    }

    /// <summary>Replaced as a whole on each read, never changed in place.</summary>
    public List<WowAccount> Accounts
    {
        get => _accounts;
        private set { _accounts = value; Raise(); }
    }

    public string Log
    {
        get => _log;
        set { lock (_logLock) _log = value; Raise(); }
    }

    public void SetStartMinimized(bool value) => SaveConfig(c => c.StartMinimized = value);
    public void SetMinimizeToTray(bool value) => SaveConfig(c => c.MinimizeToTray = value);
    public void SetAutoSync(bool value) => SaveConfig(c => c.AutoSync = value);
    public void SetEndpoint(string value) => SaveConfig(c => c.Endpoint = value);
    public void SetPingEndpoint(string value) => SaveConfig(c => c.PingEndpoint = value);

    public void SetStartWithWindows(bool value)
    {
        SaveConfig(c => c.StartWithWindows = value);
        if (value) AutoStartManager.Enable(startMinimized: true);
        else AutoStartManager.Disable();
    }

    public void SetWowFolder(string folder)
    {
        SaveConfig(c => c.WowRetailFolder = folder);
        AppendLog("Dossier WoW : " + folder);
        RefreshAccounts();
        _watcher.Start(folder);
    }

    /// <summary>
    /// Reads every account's Artisync.lua again. A file that cannot be read is logged and left out,
    /// and the other accounts are still listed.
    /// </summary>
    public void RefreshAccounts()
    {
        var accounts = new List<WowAccount>();
        // An empty folder would make FindSavedVariablesFiles search relative to the working folder.
        if (WowFolder != "")
        {
            foreach (var (accountName, path) in WoWFolderDetector.FindSavedVariablesFiles(WowFolder))
            {
                try
                {
                    var parsed = LuaParser.ParseArtisyncDbFull(path);
                    accounts.Add(new WowAccount
                    {
                        AccountName = accountName,
                        SavedVariablesPath = path,
                        LastModified = File.GetLastWriteTime(path),
                        AddonVersion = parsed.AddonVersion,
                        Characters = parsed.Characters,
                    });
                }
                catch (Exception ex)
                {
                    AppendLog($"Lecture impossible pour le compte {accountName} : {ex.Message}");
                }
            }
        }
        Accounts = accounts;
        AppendLog($"{accounts.Count} compte(s) lu(s), {accounts.Sum(a => a.Characters.Count)} personnage(s).");
    }

    /// <summary>
    /// One entry per region + realm + name (ignoring case) across all accounts. The newest
    /// capturedAt wins; the ISO format sorts as text and a missing date sorts last.
    /// </summary>
    public List<(string account, CharacterDto ch)> DedupedCharacters() =>
        Accounts.SelectMany(a => a.Characters.Select(ch => (account: a.AccountName, ch)))
            .GroupBy(v => $"{v.ch.Region}|{v.ch.Realm}|{v.ch.Name}", StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(v => v.ch.CapturedAt, StringComparer.Ordinal).First())
            .ToList();

    public void AppendLog(string message)
    {
        // Raised outside the lock, so a window dispatch never waits while holding it.
        lock (_logLock) _log += $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}";
        Raise(nameof(Log));
    }

    public async Task CheckTokenAsync()
    {
        var token = TokenStore.Load();
        if (string.IsNullOrEmpty(token))
        {
            TokenStatus = TokenStatus.Absent;
            AppendLog("Aucun token enregistre.");
            return;
        }

        var (ok, statusCode) = await _client.PingAsync(PingEndpoint, token);
        // Status 0 means no response at all, which is not a rejection of the token.
        TokenStatus = ok ? TokenStatus.Valid : statusCode == 0 ? TokenStatus.Offline : TokenStatus.Invalid;
        AppendLog(TokenStatus switch
        {
            TokenStatus.Valid => "Token valide.",
            TokenStatus.Offline => "Serveur injoignable, token non verifie.",
            _ => $"Token rejete par le serveur (HTTP {statusCode}).",
        });
    }

    /// <summary>An empty token clears the stored one, which is what the "Effacer" button relies on.</summary>
    public async Task SaveTokenAsync(string token)
    {
        token = token.Trim();
        if (token == "")
        {
            TokenStore.Clear();
            TokenStatus = TokenStatus.Absent;
            AppendLog("Token efface.");
            return;
        }

        TokenStore.Save(token);
        AppendLog("Token sauvegarde (chiffre DPAPI).");
        await CheckTokenAsync();
    }

    /// <summary>
    /// Reads the accounts again and posts every character once. Nothing is sent without a token, a
    /// WoW folder or a character.
    /// </summary>
    public async Task SynchronizeAsync()
    {
        RefreshAccounts();
        var token = TokenStore.Load();
        if (string.IsNullOrEmpty(token)) { AppendLog("Synchronisation impossible : aucun token."); return; }
        if (WowFolder == "") { AppendLog("Synchronisation impossible : dossier WoW non defini."); return; }
        var characters = DedupedCharacters().Select(v => v.ch).ToList();
        if (characters.Count == 0) { AppendLog("Synchronisation impossible : aucun personnage."); return; }

        var payload = new ImportPayload
        {
            CapturedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
            Characters = characters,
        };
        // Without a known version, the payload keeps its default.
        if (Accounts.Select(a => a.AddonVersion).FirstOrDefault(v => v is not null) is { } addonVersion)
            payload.AddonVersion = addonVersion;

        AppendLog($"Synchronisation de {characters.Count} personnage(s)...");
        try
        {
            var (resp, rawBody, statusCode) = await _client.UploadAsync(Endpoint, token, payload);
            if (statusCode is >= 200 and < 300 && resp is { Ok: true })
            {
                AppendLog($"Synchronisation reussie : {resp.ImportedCharacters} personnage(s) et {resp.ImportedRecipes} recette(s) importe(s).");
                foreach (var ignored in resp.IgnoredCharacters ?? new())
                    AppendLog($"Personnage ignore : {ignored.Name}-{ignored.Realm} ({ignored.Region}) : {ignored.Reason}");
                TokenStatus = TokenStatus.Valid;
            }
            else if (statusCode == 401)
            {
                TokenStatus = TokenStatus.Invalid;
                AppendLog("Token rejete par le serveur (401). Regenere-le.");
            }
            else
            {
                AppendLog($"Echec de la synchronisation (HTTP {statusCode}) : {resp?.Error ?? rawBody}");
            }
        }
        catch (Exception ex)
        {
            // Network errors and timeouts come out of UploadAsync as exceptions.
            TokenStatus = TokenStatus.Offline;
            AppendLog($"Serveur injoignable, synchronisation echouee : {ex.Message}");
        }
    }

    public void TogglePause()
    {
        IsPaused = !IsPaused;
        AppendLog(IsPaused ? "Synchronisation automatique en pause." : "Synchronisation automatique reprise.");
    }

    public void Shutdown() => _watcher.Stop();

    /// <summary>Runs on a pool thread, after the watcher's debounce.</summary>
    private async void OnSavedVariablesChanged()
    {
        // SynchronizeAsync reads the accounts itself, so they are read once either way.
        if (AutoSync && !IsPaused) await SynchronizeAsync();
        else RefreshAccounts();
    }

    private void SaveConfig(Action<AppConfig> change)
    {
        change(_cfg);
        ConfigStore.Save(_cfg);
    }

    private void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
