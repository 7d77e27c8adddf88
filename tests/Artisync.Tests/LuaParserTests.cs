/*
 * Feeds LuaParser small Artisync.lua files, each written to a fresh folder, and checks what it
 * extracts. The tests cover professions with their merged recipes and qualities, the fallback to
 * Latin-1, the refusal of the os library, and the empty result for a missing file or a missing
 * ArtisyncDB global.
 */
using System.Text;
using Artisync.Services;
using Xunit;

namespace Artisync.Tests;

public class LuaParserTests
{
    /// <summary>
    /// Takes raw bytes so a test can choose the encoding; the string overload below writes UTF-8.
    /// </summary>
    private static string WriteFile(byte[] content)
    {
        var path = Path.Combine(TestEnv.NewFolder(), "Artisync.lua");
        File.WriteAllBytes(path, content);
        return path;
    }

    private static string WriteFile(string lua) => WriteFile(Encoding.UTF8.GetBytes(lua));

    [Fact]
    public void Professions_MergeTheRecipeCacheAndQualities_DropParentsAndStubs()
    {
        var path = WriteFile("""
            ArtisyncDB = {
              addonVersion = "1.0.0",
              recipeCache = {
                [100] = { name = "Potion", craftedItemId = 500, maxQuality = 3, reagents = { { itemId = 7, quantity = 2 } } },
              },
              characters = {
                ["Hyjal-Arthas"] = {
                  region = "EU", realm = "Hyjal", name = "Arthas", level = 80, capturedAt = 86400,
                  professions = {
                    { name = "Alchimie", skillLineId = 171, professionId = 3 },
                    { name = "Alchimie de Midnight", skillLineId = 2906, parentSkillLineId = 171, professionId = 3,
                      knownRecipeIds = { 100, 200 }, recipeQualities = { [100] = 2 }, recipeMaxQualities = { [200] = 5 } },
                    { name = "skillLine 999", skillLineId = 999 },
                  },
                },
              },
            }
            """);

        var result = LuaParser.ParseArtisyncDbFull(path);

        Assert.Equal("1.0.0", result.AddonVersion);
        var ch = Assert.Single(result.Characters);
        // capturedAt is read as seconds since the Unix epoch: 86400 s is exactly one day, which
        // gives 1970-01-02T00:00:00Z.
        Assert.Equal("1970-01-02T00:00:00Z", ch.CapturedAt);
        var prof = Assert.Single(ch.Professions);
        Assert.Equal("Alchimie de Midnight", prof.Name);
        var cached = Assert.Single(prof.Recipes, r => r.RecipeId == 100);
        // The name, crafted item and max quality 3 come from recipeCache, and the craft quality 2
        // comes from recipeQualities.
        Assert.Equal(("Potion", 500, 2, 3), (cached.Name, cached.CraftedItemId, cached.CraftQuality, cached.MaxQuality));
        Assert.Equal(2, Assert.Single(cached.Reagents).Quantity);
        var uncached = Assert.Single(prof.Recipes, r => r.RecipeId == 200);
        // Without a cache entry the name is empty and there is no craft quality, while
        // recipeMaxQualities still supplies 5.
        Assert.Equal(("", null, 5), (uncached.Name, uncached.CraftQuality, uncached.MaxQuality));
    }

    [Fact]
    public void FileThatIsNotUtf8_IsReadAsLatin1()
    {
        // As single Latin-1 bytes, é and è are not valid UTF-8. Here characters is a plain list
        // rather than a table keyed by realm and name.
        var path = WriteFile(Encoding.Latin1.GetBytes("ArtisyncDB = { characters = { { name = \"H\u00e9l\u00e8ne\", realm = \"Hyjal\" } } }"));

        var ch = Assert.Single(LuaParser.ParseArtisyncDb(path));

        Assert.Equal("H\u00e9l\u00e8ne", ch.Name);
    }

    [Fact]
    public void FileReachingForTheOsLibrary_Fails()
    {
        var path = WriteFile("os.execute('touch /tmp/artisync-pwned')\nArtisyncDB = {}");

        // Any exception satisfies the test; only the failure itself is required.
        Assert.ThrowsAny<Exception>(() => LuaParser.ParseArtisyncDbFull(path));
    }

    [Fact]
    public void MissingFileOrGlobal_GivesNothing()
    {
        var missing = LuaParser.ParseArtisyncDbFull(Path.Combine(TestEnv.NewFolder(), "absent.lua"));
        var noGlobal = LuaParser.ParseArtisyncDbFull(WriteFile("OtherAddonDB = { characters = { { name = \"X\" } } }"));

        // Neither case throws: a missing file gives the same empty result as a file without
        // ArtisyncDB.
        Assert.Empty(missing.Characters);
        Assert.Empty(noGlobal.Characters);
        Assert.Null(noGlobal.AddonVersion);
    }
}
