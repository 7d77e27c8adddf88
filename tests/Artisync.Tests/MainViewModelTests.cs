/*
 * Drives MainViewModel against temporary WoW folders and the real ConfigStore and TokenStore. The
 * tests cover what it reads at start, folder detection from a registry value, deduplication across
 * accounts and an unreadable account file. They also cover saving and clearing the token, saved
 * options and the Run value, pausing, and the updater outside an install. Each test ends with
 * Shutdown so the folder watcher stops.
 */
using System.Text;
using Artisync.Services;
using Artisync.ViewModels;
using Velopack;
using Xunit;
using static Artisync.Tests.TestEnv;

namespace Artisync.Tests;

public class MainViewModelTests
{
    [Fact]
    public void Start_ReadsSavedFolderAccountsAndStoredToken()
    {
        // Character takes a name, realm, capture time and recipe count, as the recipe counts
        // asserted in these tests show.
        var wow = NewWowFolder(("ACC1", SavedVariables(Character("Arthas", "Hyjal", 1000, 2))));
        ConfigStore.DeleteAll();
        ConfigStore.Save(new AppConfig { WowRetailFolder = wow });
        TokenStore.Save("tok");

        var vm = new MainViewModel();

        Assert.Equal(wow, vm.WowFolder);
        // A stored token is not checked at start, so its status stays Unknown rather than Valid.
        Assert.Equal(TokenStatus.Unknown, vm.TokenStatus);
        Assert.Equal("ACC1", Assert.Single(vm.Accounts).AccountName);
        // 1.2.0 is the addonVersion the SavedVariables helper writes into the file.
        Assert.Equal("1.2.0", vm.Accounts[0].AddonVersion);
        Assert.Contains("1 compte(s) lu(s), 1 personnage(s).", vm.Log);
        vm.Shutdown();
    }

    [Fact]
    public void FolderFoundOrChosen_IsSavedAndEachCharacterListedOnceWithItsNewestCapture()
    {
        var wow = NewWowFolder(
            ("ACC1", SavedVariables(Character("Arthas", "Hyjal", 1000, 2), Character("Jaina", "Hyjal", 1000, 1))),
            ("ACC2", SavedVariables(Character("ARTHAS", "hyjal", 2000, 5))));
        // The install path as the registry (here its stand-in, internal to the app) holds it: the
        // _retail_ folder itself, ending with a separator.
        var found = Path.Combine(NewFolder(), "_retail_");
        Directory.CreateDirectory(found);
        // The app's own Registry type is internal, so its LocalMachine key is reached through the
        // app assembly by reflection.
        var hklm = typeof(WoWFolderDetector).Assembly.GetType("Microsoft.Win32.Registry")!.GetField("LocalMachine")!.GetValue(null)!;
        var key = hklm.GetType().GetMethod("CreateSubKey")!.Invoke(hklm, [@"SOFTWARE\Blizzard Entertainment\World of Warcraft"])!;
        key.GetType().GetMethod("SetValue")!.Invoke(key, ["InstallPath", found + Path.DirectorySeparatorChar]);
        MainViewModel vm;
        // The keys live for the whole process, so the value is deleted in finally to keep later
        // tests from detecting this folder.
        try { vm = StartProgram(null); }
        finally { key.GetType().GetMethod("DeleteValue")!.Invoke(key, ["InstallPath", false]); }

        // The registry value ended with a separator, so the saved folder is trimmed before the
        // comparison.
        Assert.Equal(found, Path.TrimEndingDirectorySeparator(ConfigStore.Load().WowRetailFolder ?? ""));

        vm.SetWowFolder(wow);

        Assert.Equal(wow, ConfigStore.Load().WowRetailFolder);
        Assert.Equal(2, vm.Accounts.Count);
        // Arthas in ACC1 (capture 1000) and ARTHAS in ACC2 (capture 2000) share a key ignoring
        // case, so ACC2's newer copy with 5 recipes wins; together with Jaina that makes 2
        // entries.
        var listed = vm.DedupedCharacters();
        Assert.Equal(2, listed.Count);
        var arthas = Assert.Single(listed, v => v.ch.Name.Equals("Arthas", StringComparison.OrdinalIgnoreCase));
        Assert.Equal("ACC2", arthas.account);
        Assert.Equal(5, arthas.ch.Professions[0].Recipes.Count);
        vm.Shutdown();
    }

    [Fact]
    public void UnreadableAccountFile_IsLoggedAndTheOtherAccountStillListed()
    {
        // The unclosed table makes parsing fail for BROKEN only.
        var wow = NewWowFolder(
            ("BROKEN", "ArtisyncDB = {"),
            ("GOOD", SavedVariables(Character("Jaina", "Hyjal", 1000, 1))));

        var vm = StartProgram(wow);

        Assert.Equal("GOOD", Assert.Single(vm.Accounts).AccountName);
        Assert.Contains("Lecture impossible pour le compte BROKEN", vm.Log);
        vm.Shutdown();
    }

    [Fact]
    public async Task Token_IsStoredEncryptedThenCleared()
    {
        var vm = StartProgram(null);
        // Nothing listens there, so the check after saving finds the server offline.
        vm.SetPingEndpoint($"http://127.0.0.1:{FreePort()}/artisanat/api-sync-ping.php");

        // The spaces are trimmed before storing. No server replies on the free port, so the ping
        // reports status 0, which maps to Offline rather than Invalid.
        await vm.SaveTokenAsync("  secret-token  ");

        Assert.Equal("secret-token", TokenStore.Load());
        var tokenFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artisync", "token.dat");
        // The file on disk must not contain the token as readable UTF-8 text.
        Assert.DoesNotContain("secret-token", Encoding.UTF8.GetString(File.ReadAllBytes(tokenFile)));
        Assert.Equal(TokenStatus.Offline, vm.TokenStatus);

        // An empty string clears the stored token instead of saving it.
        await vm.SaveTokenAsync("");

        Assert.Null(TokenStore.Load());
        Assert.Equal(TokenStatus.Absent, vm.TokenStatus);
        vm.Shutdown();
    }

    [Fact]
    public void Options_AreSavedAndStartWithWindowsSetsTheRunValue()
    {
        var vm = StartProgram(null);

        vm.SetStartMinimized(true);
        vm.SetMinimizeToTray(true);
        vm.SetAutoSync(false);
        // Besides saving the option, this writes the Run value through AutoStartManager, which
        // IsEnabled reads back.
        vm.SetStartWithWindows(true);

        var saved = ConfigStore.Load();
        Assert.True(saved.StartMinimized && saved.MinimizeToTray && saved.StartWithWindows);
        Assert.False(saved.AutoSync);
        Assert.True(AutoStartManager.IsEnabled());

        vm.SetStartWithWindows(false);

        Assert.False(AutoStartManager.IsEnabled());
        Assert.False(ConfigStore.Load().StartWithWindows);
        vm.Shutdown();
    }

    [Fact]
    public void Pause_TogglesAndIsLoggedWithItsTime()
    {
        var vm = StartProgram(null);
        var raised = new List<string?>();
        // Records each raised property name so the test can see that IsPaused was announced.
        vm.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        vm.TogglePause();

        Assert.True(vm.IsPaused);
        Assert.Contains(nameof(MainViewModel.IsPaused), raised);
        // AppendLog prefixes each line with the time as HH:mm:ss in brackets.
        Assert.Matches(@"\[\d\d:\d\d:\d\d\] Synchronisation automatique en pause\.", vm.Log);

        vm.TogglePause();

        Assert.False(vm.IsPaused);
        vm.Shutdown();
    }

    [Fact]
    public async Task Updates_AreNotCheckedOutsideAnInstall()
    {
        var log = new List<string>();
        // As Program.Main does before anything else.
        VelopackApp.Build().Run();

        // Outside an installed copy the updater is expected to return without logging anything;
        // the assertion message lists any line it did log.
        await Updater.CheckAndApplyAsync(log.Add);

        Assert.True(log.Count == 0, string.Join("|", log));
    }
}
