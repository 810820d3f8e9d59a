/*
 * Registers the named materials that the Level 0 biomes, furniture, props and features use, by
 * calling MaterialLibrary.Register once per key and then handing off to the other texture and
 * piece registries. Each entry pairs a string key with a texture source, usually a lambda that
 * reads a generated texture property, then numeric settings, an optional boolean and an optional
 * color. The keys are plain strings, so the compiler does not catch a typo in one. RegisterAll
 * keeps no state of its own; all it records goes through MaterialLibrary and the registries it
 * calls.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    // Registrations for the five Level 0 motifs, followed by furniture, props and features.
    internal static class BiomeTextures
    {
        /// <summary>
        /// Runs every registration in one pass, in source order. The motif sets come first, each
        /// with wall, floor, ceiling, lit panel, unlit panel and trim entries. Shared furniture,
        /// prop and feature materials follow, and the other registries are called at the end. It
        /// returns nothing; its whole effect is what those calls record.
        /// </summary>
        public static void RegisterAll()
        {
            // Each lambda wraps a texture property read, so the property is evaluated only when
            // the delegate is invoked, not while this line runs. The float after it is the first
            // numeric setting: 0.18 for wallpaper here, against 0.08 for carpet.
            MaterialLibrary.Register("l0_wallpaper", () => TextureFactory.Wallpaper, 0.18f);
            MaterialLibrary.Register("l0_carpet", () => TextureFactory.Carpet, 0.08f);
            MaterialLibrary.Register("l0_ceiling", () => TextureFactory.Ceiling, 0.10f);
            // Within every motif, the panel entry is the one that passes true in the boolean slot,
            // as do furn_lampshade_lit and furn_screen further down. The matching dead panel
            // passes false or leaves the slot out.
            MaterialLibrary.Register("l0_panel", () => TextureFactory.Panel, 0.40f, 0f, true);
            // Reuses the same TextureFactory.Panel source as l0_panel and sets itself apart only
            // by the false flag and the grey color (0.55, 0.55, 0.52). The other motifs use
            // dedicated dead-panel textures from BiomeTextureGen instead.
            MaterialLibrary.Register("l0_panel_dead", () => TextureFactory.Panel, 0.40f, 0f, false, new Color(0.55f, 0.55f, 0.52f));
            MaterialLibrary.Register("l0_trim", () => BiomeTextureGen.L0Trim, 0.30f);
            // The other four motifs follow the l0 pattern but draw every texture from
            // BiomeTextureGen, with key prefixes dark, off, con and til. The tile set uses the
            // highest first values, from 0.20 for its ceiling up to 0.60.
            MaterialLibrary.Register("dark_wallpaper", () => BiomeTextureGen.DarkWallpaper, 0.14f);
            MaterialLibrary.Register("dark_carpet", () => BiomeTextureGen.DarkCarpet, 0.12f);
            MaterialLibrary.Register("dark_ceiling", () => BiomeTextureGen.DarkCeiling, 0.10f);
            MaterialLibrary.Register("dark_panel", () => BiomeTextureGen.DarkPanel, 0.40f, 0f, true);
            MaterialLibrary.Register("dark_panel_dead", () => BiomeTextureGen.DarkPanelDead, 0.35f);
            MaterialLibrary.Register("dark_trim", () => BiomeTextureGen.DarkTrim, 0.20f);
            MaterialLibrary.Register("off_wall", () => BiomeTextureGen.OffWall, 0.18f);
            MaterialLibrary.Register("off_carpettile", () => BiomeTextureGen.OffCarpetTile, 0.06f);
            MaterialLibrary.Register("off_ceiling", () => BiomeTextureGen.OffCeiling, 0.12f);
            MaterialLibrary.Register("off_panel", () => BiomeTextureGen.OffPanel, 0.50f, 0f, true);
            MaterialLibrary.Register("off_panel_dead", () => BiomeTextureGen.OffPanelDead, 0.40f);
            MaterialLibrary.Register("off_trim", () => BiomeTextureGen.OffTrim, 0.35f);
            MaterialLibrary.Register("con_wall", () => BiomeTextureGen.ConWall, 0.15f);
            MaterialLibrary.Register("con_floor", () => BiomeTextureGen.ConFloor, 0.15f);
            MaterialLibrary.Register("con_ceiling", () => BiomeTextureGen.ConCeiling, 0.12f);
            MaterialLibrary.Register("con_panel", () => BiomeTextureGen.ConPanel, 0.30f, 0f, true);
            MaterialLibrary.Register("con_panel_dead", () => BiomeTextureGen.ConPanelDead, 0.30f);
            MaterialLibrary.Register("con_trim", () => BiomeTextureGen.ConTrim, 0.25f);
            MaterialLibrary.Register("til_wall", () => BiomeTextureGen.TilWall, 0.50f);
            MaterialLibrary.Register("til_floor", () => BiomeTextureGen.TilFloor, 0.45f);
            MaterialLibrary.Register("til_ceiling", () => BiomeTextureGen.TilCeiling, 0.20f);
            MaterialLibrary.Register("til_panel", () => BiomeTextureGen.TilPanel, 0.60f, 0f, true);
            MaterialLibrary.Register("til_panel_dead", () => BiomeTextureGen.TilPanelDead, 0.50f);
            MaterialLibrary.Register("til_trim", () => BiomeTextureGen.TilTrim, 0.60f);
            // These three use a different Register overload. GameWood.Maple or MapleAcross is
            // passed without a lambda, the second value comes from GameWood.Smooth, and the tint
            // is given as a named argument.
            MaterialLibrary.Register("furn_wood", GameWood.Maple, GameWood.Smooth(0.5f), tint: GameWood.Tint());
            // The rail shares furn_wood's maple source but passes its own color to GameWood.Tint,
            // with a blue channel of 1.23. Unity's Color does not clamp its channels, so values
            // above 1 are kept as given.
            MaterialLibrary.Register("l0_rail", GameWood.Maple, GameWood.Smooth(0.45f), tint: GameWood.Tint(new Color(0.91f, 1.02f, 1.23f)));
            MaterialLibrary.Register("furn_walnut", GameWood.MapleAcross, GameWood.Smooth(0.6f), tint: GameWood.WalnutTint());
            // The fourth argument is a second numeric setting. It is 0 in most entries and nonzero
            // for metal-like ones: 0.3 here, 0.6 for the cans and 0.95 for the mirror.
            MaterialLibrary.Register("furn_metal", () => FurnitureTextureGen.Metal, 0.45f, 0.3f);
            MaterialLibrary.Register("door_satin", () => FurnitureTextureGen.Metal, 0.72f, 0.25f, false, new Color(1.15f, 1.15f, 1.17f));
            MaterialLibrary.Register("furn_fabric", () => FurnitureTextureGen.Fabric, 0.05f);
            // These entries pass null where the texture delegate goes, so they differ from one
            // another only in their numbers and color, such as the near-black (0.04, 0.04, 0.045)
            // here.
            MaterialLibrary.Register("furn_trashbag", null, 0.75f, 0f, false, new Color(0.04f, 0.04f, 0.045f));
            MaterialLibrary.Register("furn_trashbag_white", null, 0.60f, 0f, false, new Color(0.78f, 0.78f, 0.76f));
            MaterialLibrary.Register("furn_can_red", null, 0.70f, 0.6f, false, new Color(0.62f, 0.10f, 0.08f));
            MaterialLibrary.Register("furn_can_blue", null, 0.70f, 0.6f, false, new Color(0.12f, 0.22f, 0.55f));
            MaterialLibrary.Register("furn_bottle", null, 0.9f, 0f, false, new Color(0.62f, 0.72f, 0.7f));
            // Many furniture keys are recolors of one generated texture. Fabric alone backs
            // furn_fabric, furn_cubicle, furn_fabric_charcoal and the seven furn_cloth colors,
            // each told apart only by its color argument.
            MaterialLibrary.Register("furn_cubicle", () => FurnitureTextureGen.Fabric, 0.05f, 0f, false, new Color(0.48f, 0.52f, 0.56f));
            MaterialLibrary.Register("furn_fabric_charcoal", () => FurnitureTextureGen.Fabric, 0.05f, 0f, false, new Color(0.34f, 0.34f, 0.35f));
            MaterialLibrary.Register("furn_metal_black", () => FurnitureTextureGen.PaintedPipe, 0.5f, 0.7f, false, new Color(0.06f, 0.06f, 0.06f));
            MaterialLibrary.Register("home_fan_grey", () => FurnitureTextureGen.PaintedPipe, 0.45f, 0.55f, false, new Color(0.50f, 0.51f, 0.52f));
            MaterialLibrary.Register("speaker_fan_metal", () => FurnitureTextureGen.Metal, 0.5f, 0.35f, false, new Color(0.92f, 0.93f, 0.94f));
            MaterialLibrary.Register("home_fan_graphite", () => FurnitureTextureGen.PaintedPipe, 0.40f, 0.6f, false, new Color(0.20f, 0.205f, 0.21f));
            MaterialLibrary.Register("home_fan_greywash", () => FurnitureTextureGen.Wood, 0.25f, 0f, false, new Color(0.66f, 0.65f, 0.62f));
            MaterialLibrary.Register("home_fan_slate", () => FurnitureTextureGen.Wood, 0.25f, 0f, false, new Color(0.36f, 0.37f, 0.38f));
            MaterialLibrary.Register("home_bartop", () => FurnitureTextureGen.Worn, 0.75f, 0f, false, new Color(0.14f, 0.14f, 0.13f));
            MaterialLibrary.Register("home_mirror", null, 0.97f, 0.95f, false, new Color(0.62f, 0.64f, 0.65f));
            MaterialLibrary.Register("home_bottle_amber", null, 0.90f, 0f, false, new Color(0.42f, 0.22f, 0.07f));
            MaterialLibrary.Register("furn_plastic_blue", () => FurnitureTextureGen.Worn, 0.4f, 0f, false, new Color(0.2f, 0.36f, 0.6f));
            MaterialLibrary.Register("furn_plastic_grey", () => FurnitureTextureGen.Worn, 0.4f, 0f, false, new Color(0.42f, 0.44f, 0.46f));
            MaterialLibrary.Register("furn_plastic_green", () => FurnitureTextureGen.Worn, 0.4f, 0f, false, new Color(0.24f, 0.42f, 0.3f));
            MaterialLibrary.Register("furn_pegboard", () => FurnitureTextureGen.Pegboard, 0.15f);
            MaterialLibrary.Register("furn_plastic_clear", () => FurnitureTextureGen.Worn, 0.6f, 0f, false, new Color(0.78f, 0.8f, 0.8f));
            MaterialLibrary.Register("furn_cloth_rust", () => FurnitureTextureGen.Fabric, 0.05f, 0f, false, new Color(0.66f, 0.3f, 0.14f));
            MaterialLibrary.Register("furn_cloth_mustard", () => FurnitureTextureGen.Fabric, 0.05f, 0f, false, new Color(0.80f, 0.60f, 0.2f));
            MaterialLibrary.Register("furn_cloth_cream", () => FurnitureTextureGen.Fabric, 0.05f, 0f, false, new Color(0.9f, 0.86f, 0.78f));
            MaterialLibrary.Register("furn_cloth_denim", () => FurnitureTextureGen.Fabric, 0.05f, 0f, false, new Color(0.42f, 0.50f, 0.70f));
            MaterialLibrary.Register("furn_cloth_grey", () => FurnitureTextureGen.Fabric, 0.05f, 0f, false, new Color(0.6f, 0.6f, 0.6f));
            MaterialLibrary.Register("furn_cloth_red", () => FurnitureTextureGen.Fabric, 0.05f, 0f, false, new Color(0.7f, 0.32f, 0.30f));
            MaterialLibrary.Register("furn_cloth_olive", () => FurnitureTextureGen.Fabric, 0.05f, 0f, false, new Color(0.5f, 0.52f, 0.36f));
            MaterialLibrary.Register("furn_fabric_warm", () => FurnitureTextureGen.FabricWarm, 0.05f);
            // The only entry that fills all eight positions. It passes a true flag and null in the
            // color slot, then 0.45 and a warm color (1, 0.72, 0.42) in the two trailing slots.
            MaterialLibrary.Register("furn_lampshade_lit", () => FurnitureTextureGen.FabricWarm, 0.05f, 0f, true, null, 0.45f, new Color(1f, 0.72f, 0.42f));
            MaterialLibrary.Register("furn_plastic", () => FurnitureTextureGen.Plastic, 0.35f);
            MaterialLibrary.Register("furn_cardboard", () => FurnitureTextureGen.Cardboard, 0.10f);
            MaterialLibrary.Register("furn_paper", () => FurnitureTextureGen.Paper, 0.10f);
            // Like the lampshade, the screen passes null for the color and then a trailing 0.25,
            // but stops there and leaves the last slot to its default.
            MaterialLibrary.Register("furn_screen", () => FurnitureTextureGen.Screen, 0.85f, 0f, true, null, 0.25f);
            MaterialLibrary.Register("furn_rubber", () => FurnitureTextureGen.Rubber, 0.25f);
            // The void gets 0 as its first value, the lowest of any entry in this method.
            MaterialLibrary.Register("feat_void", () => FurnitureTextureGen.Hole, 0f);
            // Reuses the ceiling texture from l0_ceiling with a lower first value, 0.05 against
            // 0.10, and a 0.8 grey color.
            MaterialLibrary.Register("ceiling_tbar_shade", () => TextureFactory.Ceiling, 0.05f, 0f, false, new Color(0.8f, 0.8f, 0.8f));
            MaterialLibrary.Register("feat_door", () => FurnitureTextureGen.Door, 0.3f);
            MaterialLibrary.Register("feat_glass_frame", () => FurnitureTextureGen.GlassFrame, 0.55f, 0.7f);
            MaterialLibrary.Register("feat_window_white", null, 0.45f, 0f, false, new Color(0.93f, 0.93f, 0.91f));
            MaterialLibrary.Register("feat_window_darkwood", () => FurnitureTextureGen.Wood, 0.25f, 0f, false, new Color(0.42f, 0.30f, 0.22f));
            MaterialLibrary.Register("feat_sign", null, 0.30f, 0f, false, new Color(0.55f, 0.56f, 0.52f));
            MaterialLibrary.Register("feat_poster", () => FurnitureTextureGen.Paper, 0.15f, 0f, false, new Color(0.8f, 0.76f, 0.66f));
            MaterialLibrary.Register("feat_water", null, 0.92f, 0f, false, new Color(0.16f, 0.15f, 0.12f));
            MaterialLibrary.Register("feat_stain", null, 0.20f, 0f, false, new Color(0.36f, 0.30f, 0.20f));
            MaterialLibrary.Register("feat_diffuser", null, 0.40f, 0.25f, false, new Color(0.86f, 0.855f, 0.83f));
            MaterialLibrary.Register("feat_diffuser_old", null, 0.22f, 0.15f, false, new Color(0.60f, 0.56f, 0.45f));

            // From here control passes to the other registries in a fixed order, each call
            // finishing before the next starts. A registry that needs another's entries must
            // therefore stay below it.
            HomeTextures.Register();
            TeldavexTextures.Register();
            PlasterTextures.Register();
            L0DUtilityPieces.RegisterMaterials();
            PoolTextures.Register();
            PoolroomsTextures.Register();
            PoolroomsLight.Register();
            PoolroomsMural.Register();
            PoolroomsPieces.RegisterMaterials();
            // Some classes expose their material setup through more than one named method instead
            // of a single Register. FeatureFactory is called here and again at the end, and
            // TileFactory is called twice.
            FeatureFactory.RegisterChristmasMaterials();
            TileFactory.RegisterChasmMaterials();
            AsyncTextures.Register();
            // SyncGrime.Apply is the one call here named as an action rather than a registration.
            // It runs after AsyncTextures.Register and before the registries below it.
            SyncGrime.Apply();
            SpeakerRoomTextures.Register();
            HouseRoomTextures.Register();
            PaintingTextures.Register();
            // ModelLibrary.Register sits among the texture registries, so whatever it sets up runs
            // after every material registered above it.
            ModelLibrary.Register();
            TileFactory.RegisterFireExitMaterials();
            OfficeTextures.Register();
            OldPieces.RegisterMaterials();
            L0DMorePieces.RegisterMaterials();
            Level0Pieces.RegisterMaterials();
            RoadSigns.RegisterMaterial();
            OfficeRooms.RegisterMaterials();
            HomeStretched.RegisterMaterials();
            FeatureFactory.RegisterEntranceMaterials();
        }
    }
}
