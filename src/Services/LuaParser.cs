/*
 * Turns the addon's SavedVariables file into the CharacterDto tree used for upload, by executing
 * the file as Lua and walking the resulting ArtisyncDB table. The file is decoded, run inside a
 * sandboxed NLua state, and then read in one pass. The recipeCache table is loaded first into a
 * dictionary, so that recipe ids listed per profession can be enriched with names, reagents and
 * quality caps. Each character's professions then collect recipes from two sources, id lists and
 * detailed records, and parent professions are pruned at the end. Lua values reach the DTOs only
 * through the small As* converters, which map missing values to empty strings, zeros or nulls.
 */
using System.IO;
using System.Text;
using NLua;
using Artisync.Models;

namespace Artisync.Services;

/// <summary>
/// Reads the WoW SavedVariables file (Lua source on disk, NOT JSON) and
/// converts it to the same ImportPayload structure used by the import API.
///
/// File: WTF\Account\&lt;ACCOUNT&gt;\SavedVariables\Artisync.lua
/// Global: ArtisyncDB (written by /reload in WoW)
/// </summary>
public static class LuaParser
{
    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>
    /// Parses the SavedVariables file and returns ALL characters (no filter).
    /// </summary>
    /// <param name="filePath">Full path to Artisync.lua.</param>
    /// <returns>List of characters with all their professions and recipes.</returns>
    public static List<CharacterDto> ParseArtisyncDb(string filePath)
    {
        // Backward-compatible entry point : retourne juste les personnages,
        // sans les métadonnées addon.
        return ParseArtisyncDbFull(filePath).Characters;
    }

    /// <summary>
    /// Bundles the parsed characters with the addon version found in the file. Both keep their
    /// defaults, an empty list and null, when the file or the ArtisyncDB table is missing.
    /// </summary>
    public sealed class ParseResult
    {
        public List<CharacterDto> Characters { get; set; } = new();
        public string? AddonVersion { get; set; }
    }

    /// <summary>
    /// Same as <see cref="ParseArtisyncDb"/> but also returns metadata
    /// (notamment la version de l'addon Artisync ayant produit le fichier).
    /// </summary>
    public static ParseResult ParseArtisyncDbFull(string filePath)
    {
        var result = new ParseResult();

        // A missing file yields an empty result instead of an exception, so callers can treat an
        // absent file like an account with no data.
        if (!File.Exists(filePath)) return result;

        // 1. Lecture en UTF-8 strict (le fichier SavedVariables est toujours UTF-8)
        //    avec fallback Latin-1 si UTF-8 échoue (ancien client à CP1252)
        byte[] rawBytes = File.ReadAllBytes(filePath);
        // The size cap is checked only after the whole file has been read. Integer division
        // reports the size in whole megabytes, so a 75.9 MiB file is reported as 75 Mo.
        if (rawBytes.Length > 50 * 1024 * 1024)
            throw new InvalidDataException(
                $"SavedVariables trop volumineux ({rawBytes.Length / (1024*1024)} Mo, max 50 Mo).");

        string luaCode;
        try
        {
            // Strict decoding throws on the first invalid UTF-8 sequence instead of inserting
            // replacement characters, which is what lets the catch below switch encodings.
            luaCode = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(rawBytes);
        }
        catch (DecoderFallbackException)
        {
            // Latin-1 maps each byte to one character, so this fallback cannot fail and always
            // yields a string.
            luaCode = Encoding.Latin1.GetString(rawBytes);
        }

        // 2. Exécution du Lua
        using var lua = new NLua.Lua(true);
        // Sets the encoding NLua uses when moving strings between .NET and Lua, so strings passed
        // in and read back keep non-ASCII characters as UTF-8.
        lua.State.Encoding = Encoding.UTF8;  // Output strings en UTF-8
        // The file is run as a text-only chunk inside an empty environment:
        // it can only assign its own globals and sees no library or CLR bridge.
        lua["ArtisyncSource"] = luaCode;
        // The source travels through a temporary global that is cleared before execution. Mode 't'
        // rejects precompiled binary chunks, and error level 0 keeps the load message without a
        // position prefix. Any load or runtime error surfaces as an exception from DoString.
        // rawget then copies only ArtisyncDB from the sandbox table to the real globals.
        lua.DoString(@"
local src = ArtisyncSource
ArtisyncSource = nil
local env = {}
local fn, err = load(src, '=chunk', 't', env)
if not fn then error(err, 0) end
fn()
ArtisyncDB = rawget(env, 'ArtisyncDB')
", "loader");

        // 3. Lire le global ArtisyncDB
        var db = lua["ArtisyncDB"] as LuaTable;
        // If the chunk never assigned ArtisyncDB, or assigned a non-table value, the result is
        // returned with no characters and no version.
        if (db is null) return result;

        // ── addonVersion ─────────────────────────────────────────────────
        result.AddonVersion = AsString(db["addonVersion"]);
        // AsString turns a missing value into an empty string; this line turns that back into
        // null, so callers see no version rather than a blank one.
        if (string.IsNullOrEmpty(result.AddonVersion)) result.AddonVersion = null;

        // ── recipeCache ──────────────────────────────────────────────────
        // Map<recipeId, RecipeDto> utilisée pour compléter les recettes
        // listées dans knownRecipeIds.
        var recipeCache = new Dictionary<int, RecipeDto>();
        var cacheTable = db["recipeCache"] as LuaTable;
        if (cacheTable is not null)
        {
            // Keys of recipeCache are recipe ids converted by AsInt. An entry whose key converts
            // to 0, or whose value is not a table, is skipped. A later key that converts to the
            // same id overwrites the earlier entry.
            foreach (var key in cacheTable.Keys)
            {
                var entry = cacheTable[key] as LuaTable;
                if (entry is null) continue;
                var recipeId = AsInt(key);
                if (recipeId == 0) continue;
                // Cache entries carry no CraftQuality. That value is known only per profession and
                // is added when the entry is merged below.
                recipeCache[recipeId] = new RecipeDto
                {
                    RecipeId       = recipeId,
                    Name           = AsString(entry["name"]),
                    Known          = true,
                    CraftedItemId  = AsIntNullable(entry["craftedItemId"]),
                    RecipeLink     = AsString(entry["recipeLink"]),
                    CategoryId     = AsIntNullable(entry["categoryId"]),
                    RequiredSkill  = AsIntNullable(entry["requiredSkill"]),
                    Reagents       = ParseReagents(entry["reagents"] as LuaTable),
                    MaxQuality     = AsIntNullable(entry["maxQuality"]),
                };
            }
        }

        // 4. Personnages
        var charsTable = db["characters"] as LuaTable;
        if (charsTable is null) return result;

        // Character table keys are not used; identity comes from the region, realm and name fields
        // inside each entry.
        foreach (var charKey in charsTable.Keys)
        {
            var charTable = charsTable[charKey] as LuaTable;
            if (charTable is null) continue;

            var character = new CharacterDto
            {
                Region     = AsString(charTable["region"]),
                Realm      = AsString(charTable["realm"]),
                Name       = AsString(charTable["name"]),
                Faction    = AsString(charTable["faction"]),
                Class      = AsString(charTable["class"]),
                Level      = AsIntNullable(charTable["level"]),
                CapturedAt = ConvertUnixToIso(charTable["capturedAt"]),
            };

            // Professions
            var profsTable = charTable["professions"] as LuaTable;
            if (profsTable is not null)
            {
                foreach (var profKey in profsTable.Keys)
                {
                    var profTable = profsTable[profKey] as LuaTable;
                    if (profTable is null) continue;

                    // A profession named, for example, "skillLine 123" or "SKILLLINE 123" is
                    // dropped before it enters the list, so it also takes no part in the parent
                    // pruning further down.
                    var profName = AsString(profTable["name"]);
                    // Skip "skillLine NNN" — stub ajouté par l'addon Artisync
                    // pour les professions identifiées via id uniquement.
                    if (profName.StartsWith("skillLine ", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var profession = new ProfessionDto
                    {
                        ProfessionId          = AsInt(profTable["professionId"]),
                        SkillLineId           = AsIntNullable(profTable["skillLineId"]),
                        ParentSkillLineId     = AsIntNullable(profTable["parentSkillLineId"]),
                        Name                  = profName,
                        SkillLevel            = AsIntNullable(profTable["skillLevel"]),
                        MaxSkillLevel         = AsIntNullable(profTable["maxSkillLevel"]),
                    };

                    // In recipeQualities and recipeMaxQualities the recipe id is the table key and
                    // the quality is the value. Keys that convert to 0 are skipped.
                    var recipeQualities = new Dictionary<int, int>();
                    var qualitiesTable  = profTable["recipeQualities"] as LuaTable;
                    if (qualitiesTable is not null)
                    {
                        foreach (var qk in qualitiesTable.Keys)
                        {
                            var recipeId = AsInt(qk);
                            if (recipeId != 0)
                                recipeQualities[recipeId] = AsInt(qualitiesTable[qk]);
                        }
                    }

                    var recipeMaxQualities = new Dictionary<int, int>();
                    var maxTable = profTable["recipeMaxQualities"] as LuaTable;
                    if (maxTable is not null)
                    {
                        foreach (var mk in maxTable.Keys)
                        {
                            var recipeId = AsInt(mk);
                            if (recipeId != 0)
                                recipeMaxQualities[recipeId] = AsInt(maxTable[mk]);
                        }
                    }

                    // Recettes connues du perso (liste d'ids).
                    var knownTable = profTable["knownRecipeIds"] as LuaTable;
                    if (knownTable is not null)
                    {
                        foreach (var kk in knownTable.Keys)
                        {
                            // In knownRecipeIds the id is the value, not the key, because the
                            // table is used as a list. Entries that convert to 0 are skipped.
                            var recipeId = AsInt(knownTable[kk]);
                            if (recipeId == 0) continue;

                            // Per-profession qualities are looked up by id. A recipe with no entry
                            // gets null, which the upload then omits.
                            int? craftQuality = recipeQualities.TryGetValue(recipeId, out var q) ? q : null;
                            int? maxQuality   = recipeMaxQualities.TryGetValue(recipeId, out var mq) ? mq : null;

                            // Merge avec recipeCache pour avoir nom/reagents.
                            if (recipeCache.TryGetValue(recipeId, out var cached))
                            {
                                // MaxQuality prefers the profession's own value over the cache.
                                // With 3 in recipeMaxQualities and 5 cached, the recipe gets 3;
                                // with no profession entry, it gets 5. Reagents is the cached list
                                // instance itself, so every profession that knows this recipe
                                // shares the same list object.
                                profession.Recipes.Add(new RecipeDto
                                {
                                    RecipeId      = cached.RecipeId,
                                    Name          = cached.Name,
                                    Known         = true,
                                    CraftedItemId = cached.CraftedItemId,
                                    RecipeLink    = cached.RecipeLink,
                                    CategoryId    = cached.CategoryId,
                                    RequiredSkill = cached.RequiredSkill,
                                    Reagents      = cached.Reagents,
                                    MaxQuality    = maxQuality ?? cached.MaxQuality,
                                    CraftQuality  = craftQuality,
                                });
                            }
                            else
                            {
                                // An id that is absent from recipeCache still produces a recipe,
                                // with an empty name and no reagents, so known ids are never
                                // dropped for lack of cached details.
                                profession.Recipes.Add(new RecipeDto
                                {
                                    RecipeId     = recipeId,
                                    Name         = "",
                                    Known        = true,
                                    CraftQuality = craftQuality,
                                    MaxQuality   = maxQuality,
                                });
                            }
                        }
                    }

                    // ── Recipes détaillées enregistrées par l'addon.
                    var recipesTable = profTable["recipes"] as LuaTable;
                    if (recipesTable is not null)
                    {
                        foreach (var rk in recipesTable.Keys)
                        {
                            var recordTable = recipesTable[rk] as LuaTable;
                            if (recordTable is null) continue;

                            // Detailed records are appended after the id-based entries without any
                            // duplicate check, so an id present in both sources produces two
                            // recipes. These records never get quality values, and Known falls
                            // back to true unless the field is a Lua boolean.
                            profession.Recipes.Add(new RecipeDto
                            {
                                RecipeId       = AsInt(recordTable["recipeId"]),
                                Name           = AsString(recordTable["name"]),
                                Known          = AsBool(recordTable["known"], true),
                                CraftedItemId  = AsIntNullable(recordTable["craftedItemId"]),
                                CraftedItemLink = AsString(recordTable["craftedItemLink"]),
                                RecipeLink     = AsString(recordTable["recipeLink"]),
                                CategoryId     = AsIntNullable(recordTable["categoryId"]),
                                CategoryName   = AsString(recordTable["categoryName"]),
                                RequiredSkill  = AsIntNullable(recordTable["requiredSkill"]),
                                Reagents       = ParseReagents(recordTable["reagents"] as LuaTable),
                            });
                        }
                    }

                    // Professions are added even when they end up with no recipes.
                    character.Professions.Add(profession);
                }

                // Skip parent professions: drop every profession whose
                // skillLineId is referenced as parentSkillLineId by another one.
                var parentSkillLineIds = new HashSet<int>(
                    character.Professions.Where(p => p.ParentSkillLineId is not null and not 0)
                                         .Select(p => p.ParentSkillLineId!.Value));
                // For example, if one profession has skillLineId 10 and another has
                // parentSkillLineId 10, the set holds 10, so the first is removed and the second
                // kept. A parentSkillLineId of 0 or null adds nothing, and professions without a
                // skillLineId are never removed.
                character.Professions.RemoveAll(
                    p => p.SkillLineId is { } slid && parentSkillLineIds.Contains(slid));
            }

            // Every character table is kept, including those with no professions table and those
            // whose professions were all skipped.
            result.Characters.Add(character);
        }

        return result;
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    /// <summary>Parse the reagents sub-table from a LuaTable.</summary>
    private static List<ReagentDto> ParseReagents(LuaTable? reagsTable)
    {
        var list = new List<ReagentDto>();
        // A missing reagents table gives an empty list rather than null, so the serialized recipe
        // always carries a reagents array.
        if (reagsTable is null) return list;

        // Keys are ignored and non-table entries are skipped. A reagent missing itemId or quantity
        // gets 0 for that field.
        foreach (var key in reagsTable.Keys)
        {
            var reagTable = reagsTable[key] as LuaTable;
            if (reagTable is null) continue;

            list.Add(new ReagentDto
            {
                ItemId   = AsInt(reagTable["itemId"]),
                Quantity = AsInt(reagTable["quantity"]),
            });
        }

        return list;
    }

    private static string AsString(object? v)
        => v?.ToString() ?? "";

    /// <summary>
    /// Convert.ToInt32 throws on values it cannot convert, such as non-numeric strings or numbers
    /// beyond the int range. Nothing here catches the exception, so such a value aborts the whole
    /// parse.
    /// </summary>
    private static int AsInt(object? v)
        => v is null ? 0 : Convert.ToInt32(v);

    /// <summary>
    /// Uses the same conversion as AsInt, but a missing value stays null instead of becoming 0,
    /// which lets the upload omit the field.
    /// </summary>
    private static int? AsIntNullable(object? v)
        => v is null ? null : Convert.ToInt32(v);

    /// <summary>
    /// Only a real Lua boolean is honoured; numbers, strings and missing values all give the
    /// default.
    /// </summary>
    private static bool AsBool(object? v, bool dflt)
        => v is bool b ? b : dflt;

    /// <summary>
    /// Converts a Unix epoch (seconds) stored by the addon to an ISO 8601 string.
    /// The API expects "capturedAt" as an ISO date; the addon stores it as time().
    /// </summary>
    private static string? ConvertUnixToIso(object? v)
    {
        // A missing timestamp leaves CapturedAt null, so the field is left out of the upload.
        if (v is null) return null;
        // Any conversion failure, including an epoch outside the range DateTimeOffset accepts, is
        // caught and gives null rather than stopping the parse.
        try
        {
            long epoch = Convert.ToInt64(v);
            var dt = DateTimeOffset.FromUnixTimeSeconds(epoch).UtcDateTime;
            // Formats in UTC with the invariant culture, so the text does not depend on the
            // machine's locale; an epoch of 90 gives a time part of 00:01:30.
            return dt.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }
}
