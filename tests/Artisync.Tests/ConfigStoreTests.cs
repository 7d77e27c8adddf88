/*
 * Checks that ConfigStore.Load brings both endpoints back to their canonical values whatever was
 * saved, and that it falls back to defaults when config.json is not valid JSON.
 */
using Artisync.Services;
using Xunit;
using static Artisync.Tests.TestEnv;

namespace Artisync.Tests;

public class ConfigStoreTests
{
    [Fact]
    public void EndpointsChangedInTheBoxes_AreCanonicalAgainAtTheNextStart()
    {
        var vm = StartProgram(null);
        vm.SetEndpoint("http://127.0.0.1:1/artisanat/api-sync.php");
        vm.SetPingEndpoint("http://127.0.0.1:1/artisanat/api-sync-ping.php");
        Assert.Equal("http://127.0.0.1:1/artisanat/api-sync.php", vm.Endpoint);
        vm.Shutdown();

        // The view model showed the changed endpoint while running, yet a fresh Load gives the
        // canonical ones.
        var cfg = ConfigStore.Load();

        Assert.Equal(ConfigStore.CanonicalEndpoint, cfg.Endpoint);
        Assert.Equal(ConfigStore.CanonicalPingEndpoint, cfg.PingEndpoint);
    }

    [Fact]
    public void CorruptFile_GivesDefaults()
    {
        ConfigStore.DeleteAll();
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artisync");
        Directory.CreateDirectory(dir);
        // Written where Load reads config.json, after DeleteAll removed any earlier file.
        File.WriteAllText(Path.Combine(dir, "config.json"), "{ not json");

        var cfg = ConfigStore.Load();

        Assert.Null(cfg.WowRetailFolder);
        Assert.True(cfg.AutoSync);
        Assert.Equal(10, cfg.AutoSyncDebounceSeconds);
    }
}
