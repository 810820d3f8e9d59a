/*
 * Fills the shared MaterialLibrary with named materials, one Register call per name, then hands
 * off to the other texture and piece classes so they add their own entries to the same library.
 * Each entry pairs a name with a getter for a generated texture, or null, plus numeric settings,
 * an on/off flag and an optional colour. Because the textures are passed as lambdas, properties
 * such as TextureFactory.Wallpaper are not read here, only when MaterialLibrary invokes the
 * getter. RegisterAll has to run before any lookup of these names.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    // Registers every biome's materials by name into the shared MaterialLibrary,
    // so any level can use "<biome>_<element>" and have it resolve automatically.
    static class BiomeTextures
    {
        /// <summary>
        /// Each of the five biome groups registers a wall, floor, ceiling, panel, dead panel and
        /// trim entry under its own prefix (l0_, dark_, off_, con_, til_), though the wall and
        /// floor element names differ between groups (wallpaper, wall, carpet, carpettile, floor).
        /// </summary>
        public static void RegisterAll()
        {
            // --- Level 0: yellowed office wallpaper, moist carpet, fluorescent ---
            MaterialLibrary.Register("l0_wallpaper", () => TextureFactory.Wallpaper, 0.18f);
            MaterialLibrary.Register("l0_carpet", () => TextureFactory.Carpet, 0.08f);
            MaterialLibrary.Register("l0_ceiling", () => TextureFactory.Ceiling, 0.10f);
            MaterialLibrary.Register("l0_panel", () => TextureFactory.Panel, 0.4f, 0f, true);
            // Both panel entries reuse the same TextureFactory.Panel getter; the live one passes
            // true in the flag slot, while the dead one passes false plus a grey colour, so these
            // arguments are the only difference between them.
            MaterialLibrary.Register("l0_panel_dead", () => TextureFactory.Panel, 0.4f, 0f, false, new Color(0.55f, 0.55f, 0.52f));
            MaterialLibrary.Register("l0_trim", () => BiomeTextureGen.L0Trim, 0.3f);

            // --- Dark office ---
            MaterialLibrary.Register("dark_wallpaper", () => BiomeTextureGen.DarkWallpaper, 0.14f);
            MaterialLibrary.Register("dark_carpet", () => BiomeTextureGen.DarkCarpet, 0.12f);
            MaterialLibrary.Register("dark_ceiling", () => BiomeTextureGen.DarkCeiling, 0.10f);
            // Unlike Level 0, the dark office's live panel and dead panel each get their own
            // generated texture (DarkPanel, DarkPanelDead), so the dead variant needs no flag or
            // colour argument.
            MaterialLibrary.Register("dark_panel", () => BiomeTextureGen.DarkPanel, 0.4f, 0f, true);
            MaterialLibrary.Register("dark_panel_dead", () => BiomeTextureGen.DarkPanelDead, 0.35f);
            MaterialLibrary.Register("dark_trim", () => BiomeTextureGen.DarkTrim, 0.2f);

            // --- Offices ---
            MaterialLibrary.Register("off_wall", () => BiomeTextureGen.OffWall, 0.18f);
            MaterialLibrary.Register("off_carpettile", () => BiomeTextureGen.OffCarpetTile, 0.06f);
            MaterialLibrary.Register("off_ceiling", () => BiomeTextureGen.OffCeiling, 0.12f);
            MaterialLibrary.Register("off_panel", () => BiomeTextureGen.OffPanel, 0.5f, 0f, true);
            MaterialLibrary.Register("off_panel_dead", () => BiomeTextureGen.OffPanelDead, 0.4f);
            MaterialLibrary.Register("off_trim", () => BiomeTextureGen.OffTrim, 0.35f);

            // --- Con biome ---
            MaterialLibrary.Register("con_wall", () => BiomeTextureGen.ConWall, 0.15f);
            MaterialLibrary.Register("con_floor", () => BiomeTextureGen.ConFloor, 0.15f);
            MaterialLibrary.Register("con_ceiling", () => BiomeTextureGen.ConCeiling, 0.12f);
            MaterialLibrary.Register("con_panel", () => BiomeTextureGen.ConPanel, 0.3f, 0f, true);
            MaterialLibrary.Register("con_panel_dead", () => BiomeTextureGen.ConPanelDead, 0.3f);
            MaterialLibrary.Register("con_trim", () => BiomeTextureGen.ConTrim, 0.25f);

            // --- Tileroom ---
            MaterialLibrary.Register("til_wall", () => BiomeTextureGen.TilWall, 0.5f);
            MaterialLibrary.Register("til_floor", () => BiomeTextureGen.TilFloor, 0.45f);
            MaterialLibrary.Register("til_ceiling", () => BiomeTextureGen.TilCeiling, 0.2f);
            MaterialLibrary.Register("til_panel", () => BiomeTextureGen.TilPanel, 0.6f, 0f, true);
            MaterialLibrary.Register("til_panel_dead", () => BiomeTextureGen.TilPanelDead, 0.5f);
            MaterialLibrary.Register("til_trim", () => BiomeTextureGen.TilTrim, 0.6f);

            // --- Furniture & clutter (props) ---
            MaterialLibrary.Register("furn_wood", () => FurnitureTextureGen.Wood, 0.5f);
            MaterialLibrary.Register("furn_walnut", () => FurnitureTextureGen.Walnut, 0.6f);
            // furn_metal passes a second number, 0.3f, where the wood, walnut and fabric entries
            // around it give only one.
            MaterialLibrary.Register("furn_metal", () => FurnitureTextureGen.Metal, 0.45f, 0.3f);
            MaterialLibrary.Register("furn_fabric", () => FurnitureTextureGen.Fabric, 0.05f);
            // Office trash - very dark
            MaterialLibrary.Register("furn_trashbag", null, 0.75f, 0f, false, new Color(0.04f, 0.04f, 0.045f));
            // Like the black bag above, these pass null instead of a texture getter, so the colour
            // and the numbers are what distinguish the white bag, the two cans and the bottle.
            MaterialLibrary.Register("furn_trashbag_white", null, 0.6f, 0f, false, new Color(0.78f, 0.78f, 0.76f));
            MaterialLibrary.Register("furn_can_red", null, 0.7f, 0.6f, false, new Color(0.62f, 0.10f, 0.08f));
            MaterialLibrary.Register("furn_can_blue", null, 0.7f, 0.6f, false, new Color(0.12f, 0.22f, 0.55f));
            MaterialLibrary.Register("furn_bottle", null, 0.9f, 0f, false, new Color(0.62f, 0.72f, 0.7f));
            // Office cubicle material - grey-blue acoustic fabric
            MaterialLibrary.Register("furn_cubicle", () => FurnitureTextureGen.Fabric, 0.05f, 0f, false,
                                     new Color(0.48f, 0.52f, 0.56f));
            // Charcoal fabric
            MaterialLibrary.Register("furn_fabric_charcoal", () => FurnitureTextureGen.Fabric, 0.05f, 0f, false,
                                     new Color(0.34f, 0.34f, 0.35f));

            // Black painted metal
            MaterialLibrary.Register("furn_metal_black", () => FurnitureTextureGen.PaintedPipe, 0.5f, 0.7f,
                                     false, new Color(0.06f, 0.06f, 0.06f));

            // Plastics on the worn texture
            MaterialLibrary.Register("furn_plastic_blue", () => FurnitureTextureGen.Worn, 0.4f, 0f, false,
                                     new Color(0.20f, 0.36f, 0.6f));
            // The three coloured plastics share the Worn texture and the same settings, and differ
            // only in their colour.
            MaterialLibrary.Register("furn_plastic_grey", () => FurnitureTextureGen.Worn, 0.4f, 0f, false,
                                     new Color(0.42f, 0.44f, 0.46f));
            MaterialLibrary.Register("furn_plastic_green", () => FurnitureTextureGen.Worn, 0.4f, 0f, false,
                                     new Color(0.24f, 0.42f, 0.3f));
            MaterialLibrary.Register("furn_pegboard", () => FurnitureTextureGen.Pegboard, 0.15f);
            // Clear plastic - cool grey-white
            MaterialLibrary.Register("furn_plastic_clear", () => FurnitureTextureGen.Worn, 0.6f, 0f, false,
                                     new Color(0.78f, 0.80f, 0.80f));

            // Coloured cloth
            MaterialLibrary.Register("furn_cloth_rust",    () => FurnitureTextureGen.Fabric, 0.05f, 0f, false, new Color(0.66f, 0.30f, 0.14f));
            // Every cloth colour reuses the Fabric getter with identical settings, so a new cloth
            // colour needs only a new name and a Color value.
            MaterialLibrary.Register("furn_cloth_mustard", () => FurnitureTextureGen.Fabric, 0.05f, 0f, false, new Color(0.80f, 0.60f, 0.20f));
            MaterialLibrary.Register("furn_cloth_cream",   () => FurnitureTextureGen.Fabric, 0.05f, 0f, false, new Color(0.90f, 0.86f, 0.78f));
            MaterialLibrary.Register("furn_cloth_denim",   () => FurnitureTextureGen.Fabric, 0.05f, 0f, false, new Color(0.42f, 0.50f, 0.70f));
            MaterialLibrary.Register("furn_cloth_grey",    () => FurnitureTextureGen.Fabric, 0.05f, 0f, false, new Color(0.60f, 0.60f, 0.60f));
            MaterialLibrary.Register("furn_cloth_red",     () => FurnitureTextureGen.Fabric, 0.05f, 0f, false, new Color(0.70f, 0.32f, 0.30f));
            MaterialLibrary.Register("furn_cloth_olive",   () => FurnitureTextureGen.Fabric, 0.05f, 0f, false, new Color(0.50f, 0.52f, 0.36f));
            // furn_fabric_warm takes its own FabricWarm texture rather than a tint on Fabric.
            MaterialLibrary.Register("furn_fabric_warm", () => FurnitureTextureGen.FabricWarm, 0.05f);
            MaterialLibrary.Register("furn_plastic", () => FurnitureTextureGen.Plastic, 0.35f);
            MaterialLibrary.Register("furn_cardboard", () => FurnitureTextureGen.Cardboard, 0.1f);
            MaterialLibrary.Register("furn_paper", () => FurnitureTextureGen.Paper, 0.1f);
            // furn_screen is the only entry here with a seventh argument; it passes null in the
            // colour slot, which means that parameter accepts null, so that 0.25f can reach the
            // final position.
            MaterialLibrary.Register("furn_screen", () => FurnitureTextureGen.Screen, 0.85f, 0f, true,
                                     null, 0.25f);
            MaterialLibrary.Register("furn_rubber", () => FurnitureTextureGen.Rubber, 0.25f);

            // Features: void opening, doors, windows
            MaterialLibrary.Register("feat_void", () => FurnitureTextureGen.Hole, 0f);
            MaterialLibrary.Register("feat_door", () => FurnitureTextureGen.Door, 0.3f);
            MaterialLibrary.Register("feat_glass_frame", () => FurnitureTextureGen.GlassFrame, 0.55f, 0.7f);
            // Office windows: white frame
            MaterialLibrary.Register("feat_window_white", null, 0.45f, 0f, false, new Color(0.93f, 0.93f, 0.91f));
            MaterialLibrary.Register("feat_sign", null, 0.3f, 0f, false, new Color(0.55f, 0.56f, 0.52f));
            // feat_poster reuses the Paper getter from furn_paper but has its own first number and
            // a warm colour, so the two render as separate materials.
            MaterialLibrary.Register("feat_poster", () => FurnitureTextureGen.Paper, 0.15f, 0f, false, new Color(0.80f, 0.76f, 0.66f));
            MaterialLibrary.Register("feat_water", null, 0.92f, 0f, false, new Color(0.16f, 0.15f, 0.12f));
            MaterialLibrary.Register("feat_stain", null, 0.2f, 0f, false, new Color(0.36f, 0.30f, 0.20f));
            // Both diffusers have no texture getter but do pass a non-zero second number, 0.25f
            // and 0.15f; the old variant also has a darker, yellower colour and a lower first
            // number.
            MaterialLibrary.Register("feat_diffuser", null, 0.4f, 0.25f, false, new Color(0.86f, 0.855f, 0.83f));
            MaterialLibrary.Register("feat_diffuser_old", null, 0.22f, 0.15f, false, new Color(0.60f, 0.56f, 0.45f));

            // Additional biomes + bespoke piece textures
            HomeTextures.Register();
            TeldavexTextures.Register();
            PoolTextures.Register();
            PoolroomsTextures.Register();
            PoolroomsPieces.RegisterMaterials();
            FeatureFactory.RegisterChristmasMaterials();
            TileFactory.RegisterChasmMaterials();
            AsyncTextures.Register();
            SpeakerRoomTextures.Register();
            PaintingTextures.Register();
            // ModelLibrary.Register runs in the middle of this sequence, so the registrars before
            // it have already added their entries and the ones after it have not yet run.
            ModelLibrary.Register();
            TileFactory.RegisterFireExitMaterials();
            OfficeTextures.Register();
            OldPieces.RegisterMaterials();
            Level0Pieces.RegisterMaterials();
            // This is the last registrar, so any names it adds are registered only once
            // RegisterAll returns.
            FeatureFactory.RegisterEntranceMaterials();
        }
    }
}
