/*
 * Hosts the main window and keeps it in step with a MainViewModel. The constructor subscribes to
 * the view model's property changes. Bootstrap runs on Loaded: it fills the form from the view
 * model, deploys the addon, creates the tray icon and starts the token and update checks. Click
 * handlers push edited text fields into the view model before calling its commands. When a token
 * is stored, the token box shows a fixed mask, and _tokenIsPlaceholder stops that mask from being
 * saved as a token. When MinimizeToTray is set, minimizing and closing hide the window to the
 * tray, and only the tray's quit item sets the flag that lets the window really close.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Artisync.Models;
using Artisync.Services;
using Artisync.ViewModels;

namespace Artisync;

/// <summary>
/// Flat, init-only row bound to AccountsList; RefreshAccountsList builds one per deduplicated
/// character.
/// </summary>
public sealed class CharacterRow
{
    public string AccountName { get; init; } = "";
    public string Name { get; init; } = "";
    public string Realm { get; init; } = "";
    public int? Level { get; init; }
    public string ProfessionsSummary { get; init; } = "";
}

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm = new();
    /// <summary>
    /// Mask written into the PasswordBox instead of the stored token; comparing Password against it
    /// tells whether the user has typed something.
    /// </summary>
    private const string TokenPlaceholder = "••••••••••••••••";
    private System.Windows.Forms.NotifyIcon? _tray;
    /// <summary>
    /// Set only by the tray's "Quitter" item, so MainWindow_Closing shuts down instead of hiding to
    /// the tray.
    /// </summary>
    private bool _reallyClose;
    /// <summary>
    /// True while TokenBox holds the mask rather than user input; SaveToken_Click refuses to save
    /// in that state.
    /// </summary>
    private bool _tokenIsPlaceholder;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => Bootstrap();
        Closing += MainWindow_Closing;
        StateChanged += MainWindow_StateChanged;

        // Dispatcher.Invoke runs each update on the window's thread whichever thread raises the
        // event; properties not listed here are ignored.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.Log))
                Dispatcher.Invoke(() => { LogText.Text = _vm.Log; LogText.ScrollToEnd(); });
            else if (e.PropertyName == nameof(MainViewModel.Accounts))
                Dispatcher.Invoke(RefreshAccountsList);
            else if (e.PropertyName == nameof(MainViewModel.TokenStatus))
                Dispatcher.Invoke(UpdateTokenBadge);
            else if (e.PropertyName == nameof(MainViewModel.IsPaused))
                Dispatcher.Invoke(UpdatePauseButton);
        };
    }

    /// <summary>
    /// Runs on Loaded, once the named controls from the XAML exist.
    /// </summary>
    private void Bootstrap()
    {
        VersionLabel.Text = $"  v{AppVersion()}";
        WowFolderBox.Text = _vm.WowFolder;
        EndpointBox.Text = _vm.Endpoint;
        PingEndpointBox.Text = _vm.PingEndpoint;
        OptStartMinimized.IsChecked = _vm.StartMinimized;
        OptStartWithWindows.IsChecked = AutoStartManager.IsEnabled();
        OptMinimizeToTray.IsChecked = _vm.MinimizeToTray;
        OptAutoSync.IsChecked = _vm.AutoSync;
        // The autostart state reported by AutoStartManager wins: if the stored setting disagrees,
        // it is overwritten with the real state.
        if (_vm.StartWithWindows != AutoStartManager.IsEnabled())
            _vm.SetStartWithWindows(AutoStartManager.IsEnabled());

        UpdateTokenBadge();
        UpdatePauseButton();
        UpdateActiveBadge();
        UpdateTokenPlaceholder();
        RefreshAccountsList();
        LogText.Text = _vm.Log;

        // Any edit that moves the text away from the mask clears the flag, so the content now
        // counts as a new token.
        TokenBox.PasswordChanged += (_, _) =>
        {
            if (_tokenIsPlaceholder && TokenBox.Password != TokenPlaceholder)
                _tokenIsPlaceholder = false;
        };

        // Focusing the box while the mask is shown empties it, so the user types a fresh token
        // instead of editing the mask.
        TokenBox.GotFocus += (_, _) =>
        {
            if (_tokenIsPlaceholder) { TokenBox.Clear(); _tokenIsPlaceholder = false; }
        };

        // Leaving the box empty restores the mask whenever the status is anything but Absent,
        // showing that a token is still stored.
        TokenBox.LostFocus += (_, _) =>
        {
            if (string.IsNullOrEmpty(TokenBox.Password) && _vm.TokenStatus != TokenStatus.Absent)
                ShowTokenPlaceholder();
        };

        if (string.IsNullOrEmpty(_vm.WowFolder))
            _vm.AppendLog("Dossier WoW non detecte. Clique 'Parcourir...'.");
        else
            _vm.AppendLog("Dossier WoW : " + _vm.WowFolder);
        DeployAddon();
        SetupTrayIcon();
        // Both calls are fire-and-forget; the token check shows up through TokenStatus
        // notifications and the updater reports through AppendLog.
        _ = _vm.CheckTokenAsync();
        _ = Updater.CheckAndApplyAsync(_vm.AppendLog);

        var args = Environment.GetCommandLineArgs();
        // Either a case-insensitive --minimized argument or the StartMinimized setting starts the
        // window minimized; with MinimizeToTray also set, it is hidden to the tray.
        if (args.Any(a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase)) || _vm.StartMinimized)
        {
            WindowState = WindowState.Minimized;
            if (_vm.MinimizeToTray) HideToTray();
        }
    }

    /// <summary>
    /// Loads the icon from the application's resources; any exception, such as an unreadable icon,
    /// falls back to the generic system application icon.
    /// </summary>
    private void SetupTrayIcon()
    {
        try
        {
            var streamInfo = Application.GetResourceStream(new Uri("pack://application:,,,/Icone/guild_icon.ico"));
            _tray = new System.Windows.Forms.NotifyIcon
            {
                Visible = true, Text = "Artisync",
                Icon = streamInfo != null ? new System.Drawing.Icon(streamInfo.Stream) : System.Drawing.SystemIcons.Application,
            };
        }
        catch
        {
            _tray = new System.Windows.Forms.NotifyIcon { Visible = true, Text = "Artisync", Icon = System.Drawing.SystemIcons.Application };
        }

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Ouvrir", null, (_, _) => ShowFromTray());
        // Like Sync_Click, reads the endpoint box first, so an edited but unsaved endpoint is
        // used.
        menu.Items.Add("Synchroniser maintenant", null, async (_, _) => { _vm.SetEndpoint(EndpointBox.Text.Trim()); await _vm.SynchronizeAsync(); });
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        // Setting _reallyClose before Close makes MainWindow_Closing dispose the tray icon and
        // shut down the view model instead of cancelling.
        menu.Items.Add("Quitter", null, (_, _) => { _reallyClose = true; Dispatcher.Invoke(Close); });
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowFromTray();
    }

    private void HideToTray() { Hide(); ShowInTaskbar = false; }

    private void ShowFromTray()
    {
        Show(); WindowState = WindowState.Normal; ShowInTaskbar = true; Activate();
        // Toggling Topmost on then off brings the window to the front without leaving it pinned
        // above other windows.
        Topmost = true; Topmost = false;
    }

    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized && _vm.MinimizeToTray) HideToTray();
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // With MinimizeToTray set, a close that did not come from the quit item is cancelled and
        // the window is hidden; otherwise the tray icon is disposed and the view model is shut
        // down.
        if (!_reallyClose && _vm.MinimizeToTray) { e.Cancel = true; HideToTray(); return; }
        _tray?.Dispose();
        _vm.Shutdown();
    }

    private void ShowTokenPlaceholder() { _tokenIsPlaceholder = true; TokenBox.Password = TokenPlaceholder; }
    /// <summary>
    /// Shows the mask only when TokenStore holds a non-empty token and the box is empty, so text
    /// the user typed is never overwritten.
    /// </summary>
    private void UpdateTokenPlaceholder()
    {
        if (!string.IsNullOrEmpty(TokenStore.Load()) && string.IsNullOrEmpty(TokenBox.Password))
            ShowTokenPlaceholder();
    }

    private void UpdateTokenBadge()
    {
        // Maps each TokenStatus to badge text, a hex colour and a hint; any other value falls back
        // to a grey "?" with no hint.
        var (text, color, hint) = _vm.TokenStatus switch
        {
            TokenStatus.Absent => ("ABSENT", "#555555", "Aucun token. Genere-le sur /profile/edit.php?page=artisync puis colle-le ici."),
            TokenStatus.Unknown => ("?", "#B58900", "Token present (non verifie)."),
            TokenStatus.Valid => ("VALIDE", "#2E7D32", "Token actif et valide (chiffre DPAPI)."),
            TokenStatus.Invalid => ("INVALIDE", "#C62828", "Token rejete par le serveur (401). Regenere-le."),
            TokenStatus.Offline => ("OFFLINE", "#757575", "Serveur injoignable. Token non verifie."),
            _ => ("?", "#555555", ""),
        };
        TokenBadgeText.Text = text;
        // ConvertFromString returns object, so the cast to Color is needed before building the
        // brush.
        TokenBadge.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
        TokenStatusLabel.Text = hint;
    }

    private void UpdatePauseButton()
    {
        PauseButton.Content = _vm.IsPaused ? "Reprendre" : "Pause";
        UpdateActiveBadge();
    }

    /// <summary>
    /// Paused takes priority; otherwise the badge shows WAITING when the WoW folder is empty or
    /// there are no accounts, and ACTIVE in every other case.
    /// </summary>
    private void UpdateActiveBadge()
    {
        if (_vm.IsPaused)
        {
            ActiveBadgeText.Text = "PAUSE";
            ActiveBadge.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xB5, 0x83, 0x00));
        }
        else if (string.IsNullOrEmpty(_vm.WowFolder) || _vm.Accounts.Count == 0)
        {
            ActiveBadgeText.Text = "WAITING";
            ActiveBadge.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x75, 0x75, 0x75));
        }
        else
        {
            ActiveBadgeText.Text = "ACTIVE";
            ActiveBadge.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2E, 0x7D, 0x32));
        }
    }

    private void RefreshAccountsList()
    {
        var rows = _vm.DedupedCharacters().Select(v =>
        {
            // Keeps a profession only if it has a non-zero ParentSkillLineId or its name contains
            // "Midnight" in any case; an entry with a null parent and no such name is left out of
            // the summary.
            var profs = v.ch.Professions.Where(p => (p.ParentSkillLineId.HasValue && p.ParentSkillLineId.Value != 0) || p.Name.Contains("Midnight", StringComparison.OrdinalIgnoreCase)).ToList();
            return new CharacterRow
            {
                AccountName = v.account, Name = v.ch.Name, Realm = v.ch.Realm, Level = v.ch.Level,
                ProfessionsSummary = string.Join(", ", profs.Select(p => $"{p.Name} ({p.Recipes.Count})")),
            };
        }).ToList();
        // A new list is assigned on each refresh, since these rows carry no change notifications.
        AccountsList.ItemsSource = rows;
        StatusText.Text = $"{rows.Count} personnage(s).";
        UpdateActiveBadge();
    }

    /// <summary>
    /// IsChecked is bool?, so "== true" turns null into false.
    /// </summary>
    private void OptStartMinimized_Click(object s, RoutedEventArgs e) => _vm.SetStartMinimized(OptStartMinimized.IsChecked == true);
    private void OptStartWithWindows_Click(object s, RoutedEventArgs e) => _vm.SetStartWithWindows(OptStartWithWindows.IsChecked == true);
    private void OptMinimizeToTray_Click(object s, RoutedEventArgs e) => _vm.SetMinimizeToTray(OptMinimizeToTray.IsChecked == true);
    private void OptAutoSync_Click(object s, RoutedEventArgs e) => _vm.SetAutoSync(OptAutoSync.IsChecked == true);

    private void BrowseWowFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Selectionne le dossier _retail_ de World of Warcraft",
            InitialDirectory = _vm.WowFolder,
        };
        if (dlg.ShowDialog() == true)
        {
            _vm.SetWowFolder(dlg.FolderName);
            // Shows the value the view model stored rather than the raw dialog result, then
            // deploys the addon into the new folder.
            WowFolderBox.Text = _vm.WowFolder;
            DeployAddon();
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => _vm.RefreshAccounts();

    private static string AppVersion()
    {
        var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return v?.ToString(3) ?? "?";
    }

    private void DeployAddon()
    {
        var result = AddonDeployer.Deploy(_vm.WowFolder);
        _vm.AppendLog(result.Message);
    }

    private async void SaveToken_Click(object sender, RoutedEventArgs e)
    {
        // The ping endpoint is stored before the placeholder check, so it is kept even when the
        // token is unchanged.
        _vm.SetPingEndpoint(PingEndpointBox.Text.Trim());
        if (_tokenIsPlaceholder) { _vm.AppendLog("Aucun token a sauvegarder (champ inchange)."); return; }
        await _vm.SaveTokenAsync(TokenBox.Password);
        // Clears the typed token, then shows the mask if TokenStore now holds a token.
        TokenBox.Clear();
        UpdateTokenPlaceholder();
    }

    private async void CheckToken_Click(object sender, RoutedEventArgs e)
    {
        _vm.SetPingEndpoint(PingEndpointBox.Text.Trim());
        await _vm.CheckTokenAsync();
    }

    private async void ClearToken_Click(object sender, RoutedEventArgs e)
    {
        // Drops the mask flag and passes an empty token to SaveTokenAsync; the box is left empty
        // rather than masked.
        _tokenIsPlaceholder = false;
        await _vm.SaveTokenAsync("");
        TokenBox.Clear();
    }

    private async void Sync_Click(object sender, RoutedEventArgs e)
    {
        _vm.SetEndpoint(EndpointBox.Text.Trim());
        await _vm.SynchronizeAsync();
    }

    private void Pause_Click(object sender, RoutedEventArgs e) => _vm.TogglePause();

    private void CopyLog_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard exceptions are swallowed, so a failed copy does nothing.
        try { Clipboard.SetText(LogText.Text); } catch { }
    }

    /// <summary>
    /// Clears both the view model's log and the text box.
    /// </summary>
    private void ClearLog_Click(object sender, RoutedEventArgs e) { _vm.Log = ""; LogText.Text = ""; }
}
