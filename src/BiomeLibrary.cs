/*
 * Holds the fixed roster of Backrooms looks, built on the first read of All and kept in a static
 * list for the rest of the session. Find searches that roster by Id. The roster has four entries
 * written inline, and the poolrooms entry comes from PoolroomsLayouts.Biome(). The Ambient lambdas
 * only call AmbientFactory when a caller invokes them, so building the roster makes no audio
 * clips.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Every visual look the Backrooms can roll, as plain data.
/// </summary>
internal static class BiomeLibrary
{
    /// <summary>
    /// Null until All is first read. After that it holds the one list that every later read
    /// returns.
    /// </summary>
    static List<BiomeDef> all;
    /// <summary>
    /// The ??= builds the list with Create on the first read only, so every entry is constructed
    /// once. Callers get it through IReadOnlyList, which exposes no Add or Remove.
    /// </summary>
    public static IReadOnlyList<BiomeDef> All => all ??= Create();
    /// <summary>
    /// Scans the roster in declaration order, so lookup time grows with the number of entries. If
    /// two entries shared an Id, the earlier one would always win.
    /// </summary>
    public static BiomeDef Find(string id)
    {
        // String == compares ordinally and is case-sensitive, so "l0" does not match "L0". A null
        // id matches only an entry whose Id is null.
        foreach (var b in All) if (b.Id == id) return b;
        // Null means no entry has that Id, so callers must check the result before reading any
        // field from it.
        return null;
    }

    // ---------------- the roster ----------------
    static List<BiomeDef> Create() => new()
    {
        new BiomeDef {
            // Of the four inline entries, only this one sets CanStart to true. Its Weight of 3 is
            // also the largest of the four, since the other three all use 1.2.
            Id = "L0", DisplayName = "Level 0",
            WallKey = "l0_wallpaper", FloorKey = "l0_carpet", CeilingKey = "l0_ceiling",
            PanelKey = "l0_panel", DeadPanelKey = "l0_panel_dead", TrimKey = "l0_trim",
            FloorTag = "Carpet", CeilingHeight = 4.2f, Panels = PanelShape.Rect, PanelSize = 1.1f,
            Arches = true, ArchChance = 0.06f,
            CeilingTile = 0.81f, FloorUvScale = 6,
            Pilasters = true,
            PanelSpacing = 4.86f, LightEvery = 2, DeadPanelChance = 0.04f,
            LightIntensity = 0.45f, LightRange = 13, LightTint = new(0.97f, 0.985f, 1f),
            PanelEmission = 0.55f,
            Ambient = () => AmbientFactory.Get("L0"), AmbientVolume = 0.25f, HumVolume = 0.81f,
            FurnitureDensity = 0.18f, FeatureChance = 0.15f, Weight = 3,
            FurnitureThemes = { "empty", "blocks" }, CanStart = true,
        },
        new BiomeDef {
            Id = "L0D", DisplayName = "Level 0 (Lights Out)",
            WallKey = "dark_wallpaper", FloorKey = "dark_carpet", CeilingKey = "dark_ceiling",
            PanelKey = "dark_panel", DeadPanelKey = "dark_panel_dead", TrimKey = "dark_trim",
            FloorTag = "Carpet", CeilingHeight = 4.2f, Panels = PanelShape.Rect, PanelSize = 1.1f,
            Arches = true, ArchChance = 0.06f, CeilingTile = 0.81f, FloorUvScale = 6,
            NoVoids = true,
            SpeakerChance = 0.06f, FixedTrack = "Still Life Pt. 2",
            CrtTvChance = 0.012f,
            Pilasters = true,
            PanelSpacing = 4.86f, LightEvery = 2, DeadPanelChance = 0.55f,
            LightTint = new(1f, 0.95f, 0.86f), LightIntensity = 0.5f, LightRange = 9f,
            PanelEmission = 0.35f,
            Ambient = () => AmbientFactory.Get("L0D"), AmbientVolume = 0.35f, HumVolume = 0.6f,
            HumPitch = 0.92f,
            FurnitureDensity = 0.25f, FeatureChance = 0.2f, Weight = 1.2f,
            FurnitureThemes = { "debris", "lounge" }, CanStart = false,
        },
        new BiomeDef {
            Id = "OFF", DisplayName = "Abandoned Offices",
            WallKey = "off_wall", FloorKey = "off_carpettile", CeilingKey = "off_ceiling",
            PanelKey = "off_panel", DeadPanelKey = "off_panel_dead", TrimKey = "off_trim",
            FloorTag = "Carpet", CeilingHeight = 4.6f,
            PanelSpacing = 5.6f, CeilingTile = 0.81f,
            Pilasters = true, LightEvery = 2, DeadPanelChance = 0.25f,
            LightIntensity = 0.55f, LightRange = 11f, LightTint = new(0.96f, 0.98f, 1f),
            PanelEmission = 0.5f,
            Ambient = () => AmbientFactory.Get("OFF"), AmbientVolume = 0.22f, HumVolume = 1.15f,
            HumPitch = 1.08f,
            FurnitureDensity = 0.38f, FeatureChance = 0.2f, Weight = 1.2f,
            FurnitureThemes = { "office", "lounge" }, CanStart = false,
        },
        new BiomeDef {
            Id = "HOME", FloorUvScale = 4, DisplayName = "Liminal Home",
            FixedTrack = "OldHome",
            WallKey = "home_wall", FloorKey = "home_carpet", CeilingKey = "home_ceiling",
            PanelKey = "home_can", DeadPanelKey = "home_can_dead", TrimKey = "home_trim",
            FloorTag = "Carpet", CeilingHeight = 4.6f,
            // Domestic: archways, round can lights, and poles for pillars.
            Arches = true, ArchChance = 23f/100f, Pillars = PillarStyle.Pole, NoVoids = true,
            Panels = PanelShape.Round, PanelSize = 0.42f,
            PanelSpacing = 3.6f,
            // Every other can on, ~30% unlit: a house, not a office lattice.
            LightEvery = 2, DeadPanelChance = 0.3f,
            LightIntensity = 0.6f, LightRange = 9f, LightTint = new(1f, 0.965f, 0.91f),
            PanelEmission = 0.6f,
            Ambient = () => AmbientFactory.Get("HOME"), AmbientVolume = 0.2f, HumVolume = 0.495f,
            HumPitch = 1.1f, AirHum = true,
            FurnitureDensity = 0.3f, FeatureChance = 0.5f, Weight = 1.2f,
            FurnitureThemes = { "home", "home", "home", "play", "gym", "workshop" },
            CanStart = false,
        },
        // The poolrooms.
        PoolroomsLayouts.Biome(),
    };
}
