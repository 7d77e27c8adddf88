/*
 * Defines the JSON shapes exchanged with the import API. An ImportPayload carries characters, each
 * character carries professions, and each profession carries recipes with their reagents.
 * ImportResponse and IgnoredCharacter read the server's reply. Wire names come from the
 * JsonPropertyName strings, not from the C# names, so changing an attribute string changes the
 * format. Properties marked JsonIgnore are filled by the Lua parser but are never serialized.
 * WowAccount has no attributes and groups one detected account folder with its file path,
 * modification time, addon version and parsed characters.
 */
using System.Text.Json.Serialization;

namespace Artisync.Models;

public sealed class ImportPayload
{
    /// <summary>
    /// These defaults apply whenever a payload is built without setting the values; schema version
    /// 1 and this addon version string are sent as they stand unless overwritten.
    /// </summary>
    [JsonPropertyName("schemaVersion")] public int     SchemaVersion { get; set; } = 1;
    [JsonPropertyName("addonVersion")]  public string  AddonVersion  { get; set; } = "0.1.0";
    /// <summary>
    /// Origine du flux. Toujours "Artisync" — Artisync lit la SavedVariables Lua
    /// produite par l'addon et forward à importer.php.
    /// </summary>
    [JsonPropertyName("source")]        public string   Source        { get; set; } = "Artisync";
    /// <summary>
    /// This defaults to an empty string rather than null, so it is still written when the upload
    /// serializer skips null values.
    /// </summary>
    [JsonPropertyName("capturedAt")]    public string  CapturedAt    { get; set; } = "";
    [JsonPropertyName("characters")]    public List<CharacterDto> Characters { get; set; } = new();
}

public sealed class CharacterDto
{
    [JsonPropertyName("region")]     public string  Region      { get; set; } = "";
    [JsonPropertyName("realm")]      public string  Realm       { get; set; } = "";
    [JsonPropertyName("name")]       public string  Name        { get; set; } = "";
    /// <summary>
    /// Nullable members here and below are left out of the upload JSON when null, because the
    /// upload serializer ignores nulls. Non-nullable strings default to empty and are always sent.
    /// </summary>
    [JsonPropertyName("faction")]    public string? Faction     { get; set; }
    [JsonPropertyName("class")]      public string? Class       { get; set; }
    [JsonPropertyName("level")]      public int?    Level       { get; set; }
    [JsonPropertyName("capturedAt")] public string? CapturedAt  { get; set; }
    [JsonPropertyName("professions")]public List<ProfessionDto> Professions { get; set; } = new();
}

public sealed class ProfessionDto
{
    [JsonPropertyName("professionId")]        public int     ProfessionId        { get; set; }
    [JsonPropertyName("skillLineId")]         public int?    SkillLineId         { get; set; }
    [JsonPropertyName("parentSkillLineId")]   public int?    ParentSkillLineId   { get; set; }
    [JsonPropertyName("name")]               public string  Name                { get; set; } = "";
    [JsonPropertyName("skillLevel")]          public int?    SkillLevel          { get; set; }
    [JsonPropertyName("maxSkillLevel")]       public int?    MaxSkillLevel       { get; set; }
    [JsonPropertyName("recipes")]            public List<RecipeDto> Recipes      { get; set; } = new();
}

public sealed class RecipeDto
{
    [JsonPropertyName("recipeId")]      public int     RecipeId      { get; set; }
    [JsonPropertyName("name")]          public string  Name          { get; set; } = "";
    /// <summary>
    /// This defaults to true. The Lua parser sets it explicitly for every recipe it builds, and
    /// reads it from the file only for detailed recipe records.
    /// </summary>
    [JsonPropertyName("known")]         public bool    Known         { get; set; } = true;
    [JsonPropertyName("craftedItemId")]  public int?         CraftedItemId  { get; set; }
    /// <summary>
    /// These five link, category and skill values are read from the SavedVariables file but
    /// excluded from serialization, so they stay available locally without reaching the API.
    /// </summary>
    [JsonIgnore]                         public string?      CraftedItemLink { get; set; }
    [JsonIgnore]                         public string?      RecipeLink      { get; set; }
    [JsonIgnore]                         public int?         CategoryId      { get; set; }
    [JsonIgnore]                         public string?      CategoryName    { get; set; }
    [JsonIgnore]                         public int?         RequiredSkill   { get; set; }
    /// <summary>
    /// The parser fills CraftQuality only for recipes listed by id; detailed recipe records leave
    /// both quality values null.
    /// </summary>
    [JsonPropertyName("craftQuality")]  public int?    CraftQuality  { get; set; }
    [JsonPropertyName("maxQuality")]    public int?    MaxQuality    { get; set; }
    [JsonPropertyName("reagents")]      public List<ReagentDto> Reagents { get; set; } = new();
}

public sealed class ReagentDto
{
    [JsonPropertyName("itemId")]  public int ItemId    { get; set; }
    [JsonPropertyName("quantity")]public int Quantity  { get; set; }
}

public sealed class ImportResponse
{
    /// <summary>
    /// This type is filled by deserializing the server body with default options, which match
    /// property names case-sensitively, so the reply must use these exact attribute strings.
    /// </summary>
    [JsonPropertyName("ok")]                  public bool  Ok                  { get; set; }
    [JsonPropertyName("error")]               public string? Error             { get; set; }
    [JsonPropertyName("importedCharacters")]  public int   ImportedCharacters  { get; set; }
    /// <summary>
    /// This stays null when the reply has no ignoredCharacters field, unlike the list properties of
    /// the payload types, which start empty.
    /// </summary>
    [JsonPropertyName("ignoredCharacters")]   public List<IgnoredCharacter>? IgnoredCharacters { get; set; }
    [JsonPropertyName("importedRecipes")]     public int   ImportedRecipes     { get; set; }
}

public sealed class IgnoredCharacter
{
    [JsonPropertyName("region")] public string  Region  { get; set; } = "";
    [JsonPropertyName("realm")]  public string  Realm   { get; set; } = "";
    [JsonPropertyName("name")]   public string  Name    { get; set; } = "";
    [JsonPropertyName("reason")] public string  Reason  { get; set; } = "";
}

/// <summary>Represents a detected WoW account folder with its SavedVariables.</summary>
public sealed class WowAccount
{
    public string          AccountName       { get; set; } = "";
    public string          SavedVariablesPath { get; set; } = "";
    public DateTime?       LastModified      { get; set; }
    public string?         AddonVersion      { get; set; }
    public List<CharacterDto> Characters     { get; set; } = new();
}
