/*
 * Checks AddonDeployer against a throwaway WoW folder. A first Deploy installs the bundled addon,
 * and a second one finds it current. An older installed version is replaced, and versions are
 * compared by their numbers. An empty folder is refused. RemoveAddon deletes only the Artisync
 * addon folder, and ConfigStore.DeleteAll then wipes the stored config and token.
 */
using Artisync.Services;
using Xunit;
using static Artisync.Tests.TestEnv;

namespace Artisync.Tests;

/// <summary>The addon payload the build copied next to the program (here, next to the tests).</summary>
public class AddonDeployerTests
{
    /// <summary>
    /// The installed addon's .toc file, whose "## Version:" line is the version Deploy reports and
    /// compares with the bundled one.
    /// </summary>
    private static string InstalledToc(string retail) => Path.Combine(retail, "Interface", "AddOns", "Artisync", "Artisync.toc");

    [Fact]
    public void Deploy_CopiesTheAddonOnce()
    {
        var retail = NewFolder();

        var first = AddonDeployer.Deploy(retail);
        var second = AddonDeployer.Deploy(retail);

        Assert.True(first.Deployed);
        Assert.Equal("Addon deploye (absent) -> v1.0.0.", first.Message);
        Assert.True(File.Exists(Path.Combine(retail, "Interface", "AddOns", "Artisync", "Artisync.lua")));
        Assert.False(second.Deployed);
        Assert.Equal("Addon a jour (v1.0.0).", second.Message);
    }

    [Fact]
    public void Deploy_ReplacesAnOlderAddon_AndNeedsAFolder()
    {
        var retail = NewFolder();
        Directory.CreateDirectory(Path.GetDirectoryName(InstalledToc(retail))!);
        File.WriteAllText(InstalledToc(retail), "## Title: Artisync\n## Version: 0.9.0\n");

        var result = AddonDeployer.Deploy(retail);

        Assert.Equal("Addon deploye v0.9.0 -> v1.0.0.", result.Message);
        Assert.Contains("## Version: 1.0.0", File.ReadAllText(InstalledToc(retail)));

        // Pre-release versions on both sides are still ranked by their numbers.
        File.WriteAllText(InstalledToc(retail), "## Version: 1.9.0-beta\n");
        var bundledToc = Path.Combine(AppContext.BaseDirectory, "AddonPayload", "Artisync", "Artisync.toc");
        var bundled = File.ReadAllText(bundledToc);
        // Compared as text, 1.9.0-beta would rank above 1.10.0-beta, but the expected message
        // ranks 10 above 9. The bundled file is shared by every test, so the finally block puts
        // its 1.0.0 line back whatever the outcome.
        File.WriteAllText(bundledToc, bundled.Replace("## Version: 1.0.0", "## Version: 1.10.0-beta"));
        try { Assert.Equal("Addon deploye v1.9.0-beta -> v1.10.0-beta.", AddonDeployer.Deploy(retail).Message); }
        finally { File.WriteAllText(bundledToc, bundled); }
        Assert.Equal("Dossier WoW inconnu, addon non deploye.", AddonDeployer.Deploy("").Message);
    }

    [Fact]
    public void Uninstall_RemovesTheAddonAndLocalData_AndNothingElse()
    {
        var retail = NewWowFolder(("ACC1", "ArtisyncDB = {}"));
        // Starting and stopping the program once leaves this folder in the saved config, which
        // RemoveAddon is given below.
        StartProgram(retail).Shutdown();
        TokenStore.Save("tok");
        AddonDeployer.Deploy(retail);
        Directory.CreateDirectory(Path.Combine(retail, "Interface", "AddOns", "OtherAddon"));

        // As the uninstall hook does once the user says Yes.
        Assert.True(AddonDeployer.RemoveAddon(ConfigStore.Load().WowRetailFolder!));
        ConfigStore.DeleteAll();

        Assert.False(Directory.Exists(Path.Combine(retail, "Interface", "AddOns", "Artisync")));
        // Another addon and the account's SavedVariables file must both survive the uninstall.
        Assert.True(Directory.Exists(Path.Combine(retail, "Interface", "AddOns", "OtherAddon")));
        Assert.True(File.Exists(Path.Combine(retail, "WTF", "Account", "ACC1", "SavedVariables", "Artisync.lua")));
        Assert.Null(TokenStore.Load());
        Assert.Null(ConfigStore.Load().WowRetailFolder);
    }
}
