-- Artisync : enregistre le personnage connecte dans ArtisyncDB (SavedVariables), que
-- l'application Artisync lit dans WTF\Account\<compte>\SavedVariables\Artisync.lua.
local addonName = ...

local frame = CreateFrame("Frame")
frame:RegisterEvent("PLAYER_LOGIN")
frame:SetScript("OnEvent", function()
    ArtisyncDB = ArtisyncDB or {}
    ArtisyncDB.addonVersion = C_AddOns.GetAddOnMetadata(addonName, "Version")
    ArtisyncDB.characters = ArtisyncDB.characters or {}

    local name, realm = UnitName("player"), GetRealmName()
    local key = realm .. "-" .. name
    local character = ArtisyncDB.characters[key] or {}
    ArtisyncDB.characters[key] = character
    character.region = GetCurrentRegionName()
    character.realm = realm
    character.name = name
    character.faction = UnitFactionGroup("player")
    character.class = select(2, UnitClass("player"))
    character.level = UnitLevel("player")
    character.capturedAt = time()
end)
