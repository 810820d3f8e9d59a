/*
 * Registers the office materials with MaterialLibrary, most of them backed by textures baked in
 * code the first time a material asks for them. Register first runs the other office registration
 * routines, then passes each key a factory. Most factories store their texture in a static field
 * through ??=, so each texture is baked once and then reused by every material that reads the same
 * field. Each bake method fills a Color32 array row by row, uploads it with SetPixels32, and calls
 * Apply(true, true), which builds mipmaps and drops the CPU-side copy. The map overrides for
 * off_ceiling and the wood floor are set after their keys are registered.
 */
using BepInEx;
using DunGen;
using HarmonyLib;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;
namespace BackroomsLevel0;
internal static class OfficeTextures
{
    /// <summary>
    /// Material keys that are registered below under these constant names.
    /// </summary>
    public const string Mesh = "off_mesh", Board = "off_board", Return = "off_return", DeskTop = "off_desktop", Oxblood = "off_oxblood", WarmPanel = "off_panel_warm", Sprinkler = "off_sprinkler", Seat = "off_seat", CubicleWhite = "off_cubicle_white", DeskWhite = "off_desk_white", Cabinet = "off_cabinet", Upholstery = "off_upholstery", ChairWood = "off_chairwood", Cork = "off_cork", WoodFloor = "off_woodfloor", StrobeRed = "off_strobe_red", FileBox = "off_filebox";
    /// <summary>
    /// Texture caches that stay null until their factory first runs, after which the same instance
    /// is returned.
    /// </summary>
    static Texture2D ceiling, carpet, carpetGray, carpetRed, carpetBlue, carpetGreen, tapedDrywall, drywallBoard, vct, wallWarm, carpetTri, glassGrid, plenum, dusk;
    /// <summary>
    /// walls holds the three tone variants of the plain wall, indexed by the loop below; mesh and
    /// ret cache the mesh weave and return grille.
    /// </summary>
    static readonly Texture2D[] walls = new Texture2D[3]; static Texture2D mesh, ret;
    public static void Register()
    {
        OfficeMore.RegisterMaterials();
        OfficeLobbyPieces.RegisterMaterials();
        OfficeUnfinishedPieces.RegisterMaterials();
        OfficeReferencePieces.RegisterMaterials();
        OfficePhotoTextures.Register();
        // The dusk window is the only material here given an explicit orange emission tint and
        // scale through named arguments.
        MaterialLibrary.Register("off_window_dusk", () => dusk ??= DuskWindow("BR_off_window_dusk"), 0.9f, 0, true, emissionTint: new Color(1f, .55f, .28f), emissionScale: .55f);
        MaterialLibrary.Register("off_plenum", () => plenum ??= Plenum("BR_off_plenum"), .2f, 0, false);
        MaterialLibrary.Register("off_studwood", () => FurnitureTextureGen.Wood, .35f, 0, false, new Color(.62f, .36f, .20f));
        MaterialLibrary.Register("off_drywall_taped", () => tapedDrywall ??= TapedDrywall("BR_off_drywall_taped2"), .06f, 0, false);
        MaterialLibrary.Register("off_drywall_board", () => drywallBoard ??= TapedDrywall("BR_off_drywall_board", seams: false), .06f, 0, false);
        MaterialLibrary.Register("off_studback", () => FurnitureTextureGen.Fabric, .1f, 0, false, new Color(.16f, .15f, .14f));
        MaterialLibrary.Register("off_carpet_tri", () => carpetTri ??= TriCarpet("BR_off_carpet_tri", 690), .04f, 0, false);
        MaterialLibrary.Register("off_glass_grid", () => glassGrid ??= GlassGrid("BR_off_glass_grid"), .92f, 0, false);
        // Per-variant brightness multipliers for the wall base colour, indexed by the variant
        // number.
        float[] tone = { 1f, .975f, 1.02f };
        for (int v = 0; v < 3; v++)
        { int ch = v; string key = v == 0 ? "off_wall" : "off_wall~" + v; MaterialLibrary.Register(key, () => walls[ch] ??= Wall("BR_" + key, new Color(.80f, .78f, .745f) * tone[ch], 610 + ch * 13), .16f); }
        MaterialLibrary.Register("off_door_steel", null, .45f, .15f, false, new Color(.36f, .42f, .47f));
        MaterialLibrary.Register("off_door_steel_dark", null, .40f, .2f, false, new Color(.17f, .18f, .19f));
        MaterialLibrary.Register("off_door_oak", () => FurnitureTextureGen.Wood, .5f, 0, false, new Color(1.05f, .84f, .62f));
        MaterialLibrary.Register("off_door_white", () => FurnitureTextureGen.Plastic, .4f, 0, false, new Color(.88f, .88f, .86f));
        MaterialLibrary.Register("off_alu", null, .62f, .55f, false, new Color(.68f, .70f, .72f));
        // Every paint reuses walls[0], the same cache, name and seed as off_wall, so all paints
        // share one baked texture and differ only by tint.
        foreach ((string name, Color color) in FeatureFactory.OfficePaints)
            MaterialLibrary.Register(name, () => walls[0] ??= Wall("BR_off_wall", new Color(.8f, .78f, .745f) * tone[0], 610), .16f, tint: color);
        foreach ((string name, Color color) in FeatureFactory.OfficeFabrics)
            MaterialLibrary.Register(name, () => FurnitureTextureGen.Fabric, .05f, tint: color);
        MaterialLibrary.Register("off_wall_veneer", () => FurnitureTextureGen.Walnut, .45f, 0, false, new Color(1.1f, 1f, .9f));
        MaterialLibrary.Register("off_ceiling_wood", () => FurnitureTextureGen.Wood, .4f, 0, false, new Color(1f, .74f, .50f));
        MaterialLibrary.Register("off_carpettile", () => carpet ??= Carpet("BR_off_carpet", new Color(.22f, .23f, .21f), 620), .04f);
        // The GameWood members are passed directly as the texture factory, not wrapped in a
        // lambda.
        MaterialLibrary.Register("off_walnut", GameWood.MapleAcross, GameWood.Smooth(.55f), 0, false, GameWood.WalnutTint(new Color(.95f, .90f, .85f)));
        MaterialLibrary.Register("off_carpet_red", () => carpetRed ??= Carpet("BR_off_carpet_red", new Color(.30f, .12f, .11f), 650), .04f);
        MaterialLibrary.Register("off_carpet_gray", () => carpetGray ??= Carpet("BR_off_carpet_gray", new Color(.40f, .41f, .42f), 640), .04f);
        MaterialLibrary.Register("off_carpet_blue", () => carpetBlue ??= Carpet("BR_off_carpet_blue", new Color(.30f, .34f, .42f), 660), .04f);
        MaterialLibrary.Register("off_carpet_green", () => carpetGreen ??= Carpet("BR_off_carpet_green", new Color(.29f, .33f, .26f), 700), .04f);
        MaterialLibrary.Register("off_vct", () => vct ??= Vct("BR_off_vct", 670), .45f, 0, false);
        MaterialLibrary.Register("off_wall_warm", () => wallWarm ??= Wall("BR_off_wall_warm", new Color(.82f, .77f, .68f), 680), .16f);
        MaterialLibrary.Register("off_redglow", null, .6f, 0, true, new Color(.47f, .07f, .06f), .68f, new Color(.88f, .15f, .11f));
        MaterialLibrary.Register("off_ceiling", () => ceiling ??= Ceiling("BR_off_ceiling2", new Color(.80f, .80f, .78f), 630), .10f, 0, false);
        {
            (Texture2D, Texture2D)? grid = null;
            // grid is captured by both lambdas, so GridShine runs once and serves both maps: Item1
            // is the normal map and Item2 the mask. Spec is read after off_ceiling is registered
            // just above.
            MaterialLibrary.Spec("off_ceiling").NormalMap = () => (grid ??= TextureFactory.GridShine("BR_off_ceiling2")).Item1;
            MaterialLibrary.Spec("off_ceiling").MaskMap = () => (grid ??= TextureFactory.GridShine("BR_off_ceiling2")).Item2;
        }
        MaterialLibrary.Register("off_trim", null, .68f, 0, false, new Color(.085f, .085f, .09f));
        MaterialLibrary.Register(WarmPanel, () => BiomeTextureGen.OffPanel, .5f, 0, true, null, .75f, new Color(1f, .8f, .55f));
        MaterialLibrary.Register(Mesh, () => mesh ??= MeshWeave("BR_off_mesh"), .2f);
        MaterialLibrary.Register(Board, null, .8f, tint: new Color(.13f, .14f, .155f));
        MaterialLibrary.Register(Return, () => ret ??= ReturnGrille("BR_off_return"), .3f);
        MaterialLibrary.Register(DeskTop, GameWood.Maple, GameWood.Smooth(.45f), 0, false, GameWood.Tint(new Color(.95f, .85f, .72f)));
        MaterialLibrary.Register(Oxblood, GameWood.MapleDark, GameWood.Smooth(.6f), 0, false, GameWood.Tint(new Color(.42f, .13f, .11f)));
        MaterialLibrary.Register(Sprinkler, null, .55f, .6f, false, new Color(.13f, .12f, .11f));
        MaterialLibrary.Register(Seat, () => FurnitureTextureGen.Fabric, .06f, tint: new Color(.10f, .10f, .105f));
        MaterialLibrary.Register("feat_glass", null, .95f, tint: new Color(.30f, .36f, .38f));
        MaterialLibrary.Register(CubicleWhite, () => FurnitureTextureGen.Fabric, .05f, tint: new Color(.84f, .85f, .86f));
        MaterialLibrary.Register(DeskWhite, () => FurnitureTextureGen.Plastic, .35f, tint: new Color(.9f, .9f, .88f));
        MaterialLibrary.Register(Cabinet, () => FurnitureTextureGen.Metal, .4f, .05f, false, new Color(.52f, .55f, .48f));
        MaterialLibrary.Register(Upholstery, () => FurnitureTextureGen.Fabric, .06f, 0, false, new Color(.42f, .46f, .55f));
        MaterialLibrary.Register(ChairWood, GameWood.MapleDark, GameWood.Smooth(.45f), 0, false, GameWood.Tint(new Color(.45f, .24f, .14f)));
        MaterialLibrary.Register(Cork, () => FurnitureTextureGen.Cardboard, .05f, 0, false, new Color(.85f, .68f, .48f));
        MaterialLibrary.Register(WoodFloor, HouseRoomTextures.MansionFloor, .35f, 0, false, HouseRoomTextures.MansionFloorTint);
        { var ms = MaterialLibrary.Spec(WoodFloor); if (ms != null) ms.NormalMap = HouseRoomTextures.MansionFloorNormal; }
        MaterialLibrary.Register(StrobeRed, null, .4f, 0, false, new Color(.62f, .07f, .06f));
        MaterialLibrary.Register(FileBox, () => FurnitureTextureGen.Cardboard, .1f, 0, false, new Color(1.15f, 1.15f, 1.12f));
    }
    /// <summary>
    /// Bakes a 256x512 painted-wall texture, where u and v are pixel-centre coordinates in 0..1.
    /// Large noise, mottle, stain and per-pixel grain scale the base colour by j. For example, n =
    /// .2 and mottle = .1 give j = 1 + .012 + .003 = 1.015. warmth takes from blue, and 0.3 times
    /// as much from green, which slightly warms mottled areas.
    /// </summary>
    static Texture2D Wall(string name, Color c, int seed)
    {
        var t = TextureFactory.NewTex(256, 512, name); var px = new Color32[256 * 512];
        TexBake.Rows(512, y =>
        {
            float v = (y + .5f) / 512f;
            for (int x = 0; x < 256; x++)
            {
                float u = (x + .5f) / 256f;
                float n = TextureFactory.Fbm(u, v, 2, 3, 3, seed) - .5f;
                float g = TextureFactory.Hash(x, y, seed + 3) - .5f;
                float mottle = TextureFactory.Fbm(u, v, 6, 12, 4, seed + 7) - .5f;
                float stain = TextureFactory.Fbm(u, v, 24, 48, 3, seed + 11) - .5f;
                float oily = 0f;
                float j = 1f + n * .06f + mottle * .03f + stain * .02f + g * .015f - oily * .05f;
                float warmth = mottle * .006f + oily * .012f;
                var col = c * j;
                px[y * 256 + x] = TextureFactory.ToC32(new Color(col.r, col.g - warmth * .3f, col.b - warmth));
            }
        });
        t.SetPixels32(px); t.Apply(true, true); return t;
    }
    /// <summary>
    /// Bakes a triangle-patterned carpet, where u and v span 0..2 so the texture holds 2x2 cells of
    /// 256 pixels. For pixel (100, 300), u ≈ .393 and v ≈ 1.174, so the cell is (0, 1) with fu ≈
    /// .393 and fv ≈ .174.
    /// </summary>
    static Texture2D TriCarpet(string name, int seed)
    {
        var t = TextureFactory.NewTex(512, 512, name); var px = new Color32[512 * 512];
        var lat = new Color(.36f, .40f, .46f);
        TexBake.Rows(512, y =>
        {
            for (int x = 0; x < 512; x++)
            {
                float u = (x + .5f) / 512f * 2f, v = (y + .5f) / 512f * 2f;
                int cx = (int)u, cy = (int)v; float fu = u - cx, fv = v - cy;
                // A per-cell hash chooses which diagonal splits the cell into fragment 0 or 1.
                bool diag = TextureFactory.Hash(cx, cy, seed) > .5f;
                int frag = (diag ? fu > fv : fu + fv > 1f) ? 1 : 0;
                // When a second hash exceeds .6, the other diagonal splits the cell again, giving
                // fragments 0 to 3, each with its own brightness.
                if (TextureFactory.Hash(cx, cy, seed + 1) > .6f) frag = frag * 2 + (((diag ? fu + fv > 1f : fu > fv)) ? 1 : 0);
                // Cell brightness is .86 plus .3 times the hash, so each triangle gets a flat
                // shade; thread grain and broad noise then vary it per pixel.
                float cell = .86f + TextureFactory.Hash(cx * 7 + frag, cy * 5 + frag, seed + 2) * .3f;
                float thread = TextureFactory.Hash(x, y, seed + 4) - .5f;
                float breaks = TextureFactory.Fbm((x + .5f) / 512f, (y + .5f) / 512f, 2, 2, 3, seed + 6) - .5f;
                px[y * 512 + x] = TextureFactory.ToC32(lat * (cell + thread * .16f + breaks * .05f));
            }
        });
        t.SetPixels32(px); t.Apply(true, true); return t;
    }
    /// <summary>
    /// Bakes drywall with light joint-compound bands along the seams, or a plain board when seams
    /// is false. The noise seeds are fixed, so both variants share the same surface noise.
    /// </summary>
    static Texture2D TapedDrywall(string name, bool seams = true)
    {
        var t = TextureFactory.NewTex(512, 512, name); var px = new Color32[512 * 512];
        TexBake.Rows(512, y =>
        {
            float v = (y + .5f) / 512f;
            for (int x = 0; x < 512; x++)
            {
                float u = (x + .5f) / 512f;
                float g = TextureFactory.Fbm(u, v, 4, 6, 4, 931) - .5f;
                var c = new Color(.76f, .755f, .735f) * (1f + g * .06f);
                // The vertical seams sit at u = 0, .5 and 1, and distances are scaled by 2.4.
                float dx = Mathf.Min(Mathf.Abs(u - 0f), Mathf.Abs(u - .5f), Mathf.Abs(u - 1f)) * 2.4f;
                // The horizontal seam at v = .62 exists only on the left half. The right half uses
                // 9 so that dy never becomes the nearest edge.
                float dy = u < .5f ? Mathf.Abs(v - .62f) * 2.4f : 9f;
                float edge = Mathf.Min(dx, dy);
                float vary = TextureFactory.Fbm(u * 3f, v * .4f, 3, 10, 3, 977) - .5f;
                // Tape is fully opaque within .045 of a seam and fades linearly to nothing at .11;
                // for example, edge = .0775 gives 1 - .0325 / .065 = .5.
                float tape = edge < .045f ? 1f : edge < .11f ? 1f - (edge - .045f) / .065f : 0f;
                tape *= .85f + vary * .4f;
                float nu = u * 2.4f % .3f - .15f, nv = (v * 2.4f + .07f) % .3f - .15f;
                float lump = TextureFactory.Fbm(u * 8f, v * 8f, 2, 30, 2, 991) - .5f;
                float nd = Mathf.Sqrt(nu * nu + nv * nv) / (.028f * (1f + lump));
                float smooth = seams ? Mathf.Clamp01(tape) : 0f;
                // Lerps toward the lighter compound colour by the clamped tape weight.
                c = Color.Lerp(c, new Color(.88f, .875f, .86f), smooth);
                px[y * 512 + x] = TextureFactory.ToC32(c);
            }
        });
        t.SetPixels32(px); t.Apply(true, true); return t;
    }
    /// <summary>
    /// Bakes the dark above-ceiling void: five horizontal bands with a dark strut line, a thin
    /// round pipe, and a large duct. Brightness ramps from .75 at u = 0 to about 1.15 at u = 1.
    /// </summary>
    static Texture2D Plenum(string name)
    {
        var t = TextureFactory.NewTex(256, 256, name); var px = new Color32[256 * 256];
        TexBake.Rows(256, y =>
        {
            float v = (y + .5f) / 256f;
            for (int x = 0; x < 256; x++)
            {
                float u = (x + .5f) / 256f;
                float strut = v * 5f % 1f;
                // Each fifth of the height adds its band index to the seed, so the bands get
                // different grain.
                float g = TextureFactory.Fbm(u * .3f, v, 2, 24, 3, 811 + (int)(v * 5f)) - .5f;
                var c = new Color(.17f, .11f, .07f) * (.75f + .4f * u) * (1f + g * .35f);
                // The bottom 4 percent of each band, about two rows, is darkened to draw a strut.
                if (strut < .04f) c *= .45f;
                float d1 = (v - .78f) / .035f;
                // A pipe centred at v = .78 with half-width .035 is shaded by sqrt(1 - d²), a
                // cylinder profile that is brightest on its centre line.
                if (Mathf.Abs(d1) < 1f) c = new Color(.3f, .29f, .27f) * (.3f + .7f * Mathf.Sqrt(1f - d1 * d1));
                float d2 = (v - .28f) / .17f;
                // The duct centred at v = .28 with half-width .17 is drawn the same way, with dark
                // seams where u crosses each third.
                if (Mathf.Abs(d2) < 1f)
                {
                    float sh = Mathf.Sqrt(1f - d2 * d2);
                    var duct = new Color(.32f, .33f, .34f) * (.25f + .75f * sh);
                    if (Mathf.Abs(u * 3f % 1f - .5f) < .02f) duct *= .6f;
                    c = duct;
                }
                px[y * 256 + x] = TextureFactory.ToC32(c);
            }
        });
        t.SetPixels32(px); t.Apply(true, true); return t;
    }
    /// <summary>
    /// Bakes a dusk sky that fades from .95 brightness at the bottom row to .35 at the top. Unity
    /// treats row 0 as the bottom of the texture.
    /// </summary>
    static Texture2D DuskWindow(string name)
    {
        var t = TextureFactory.NewTex(256, 256, name); var px = new Color32[256 * 256];
        TexBake.Rows(256, y =>
        {
            float v = (y + .5f) / 256f;
            for (int x = 0; x < 256; x++)
            {
                float u = (x + .5f) / 256f;
                float depth = Mathf.Lerp(.95f, .35f, v);
                float g = TextureFactory.Fbm(u, v, 3, 2, 3, 901) * .2f;
                var c = new Color(.62f, .27f, .11f) * (depth + g);
                // The skyline height varies with u around .32 to .44. Rows below it are darkened
                // to a silhouette.
                float horizon = .32f + .12f * TextureFactory.Fbm(u, .5f, 6, 1, 2, 903);
                if (v < horizon) c *= .45f;
                // Some 6x6-pixel blocks below the skyline, those whose hash exceeds .93, are set
                // to a lit-window colour.
                if (v < horizon && TextureFactory.Hash(x / 6, y / 6, 905) > .93f) c = new Color(.95f, .7f, .4f);
                px[y * 256 + x] = TextureFactory.ToC32(c);
            }
        });
        t.SetPixels32(px); t.Apply(true, true); return t;
    }
    /// <summary>
    /// Bakes a glazed partition of 5 columns by 8 rows of panes.
    /// </summary>
    static Texture2D GlassGrid(string name)
    {
        var t = TextureFactory.NewTex(256, 512, name); var px = new Color32[256 * 512];
        TexBake.Rows(512, y =>
        {
            float v = (y + .5f) / 512f;
            for (int x = 0; x < 256; x++)
            {
                float u = (x + .5f) / 256f;
                // dv and dh measure distance from each pane's centre. Values past .485 or .48 mark
                // mullion pixels, about 1.5 pixels wide between columns and 2.5 pixels between
                // rows.
                float dv = Mathf.Abs(u * 5f % 1f - .5f), dh = Mathf.Abs(v * 8f % 1f - .5f);
                // The glass gets up to 25 percent extra brightness in a diagonal streak along u =
                // .6v + .2.
                var c = dv > .485f || dh > .48f ? new Color(.78f, .79f, .78f) : new Color(.06f, .075f, .075f) * (1f + .25f * Mathf.Clamp01(1f - Mathf.Abs(u - v * .6f - .2f) * 3f));
                px[y * 256 + x] = TextureFactory.ToC32(c);
            }
        });
        t.SetPixels32(px); t.Apply(true, true); return t;
    }
    /// <summary>
    /// Bakes vinyl composition tile as a 4x4 grid of 128-pixel tiles. The tile index cx, cy uses
    /// the same boundaries as the x % 128 grout test.
    /// </summary>
    static Texture2D Vct(string name, int seed)
    {
        var t = TextureFactory.NewTex(512, 512, name); var px = new Color32[512 * 512];
        var baseCol = new Color(.74f, .74f, .71f);
        TexBake.Rows(512, y =>
        {
            for (int x = 0; x < 512; x++)
            {
                int cx = x * 4 / 512, cy = y * 4 / 512;
                // A per-tile hash shifts that tile's brightness by up to ±3.5 percent.
                float batch = 1f + (TextureFactory.Hash(cx, cy, seed) - .5f) * .07f;
                float grain = TextureFactory.Hash(x, y, seed + 3) - .5f;
                var c = baseCol * (batch + grain * .06f);
                // Pixels whose hash exceeds .985 are darkened to .82 to form specks.
                if (TextureFactory.Hash(x, y, seed + 7) > .985f) c *= .82f;
                int tx = x % 128, ty = y % 128;
                // The first two pixels of each tile row and column form grout lines at .8
                // brightness.
                if (tx < 2 || ty < 2) c *= .80f;
                px[y * 512 + x] = TextureFactory.ToC32(c);
            }
        });
        t.SetPixels32(px); t.Apply(true, true); return t;
    }
    /// <summary>
    /// Bakes a carpet of the given colour with per-pixel grain, broad patches, and rare flecks.
    /// </summary>
    static Texture2D Carpet(string name, Color c, int seed)
    {
        var t = TextureFactory.NewTex(512, 512, name); var px = new Color32[512 * 512];
        TexBake.Rows(512, y =>
        {
            float v = (y + .5f) / 512f;
            for (int x = 0; x < 512; x++)
            {
                float u = (x + .5f) / 512f;
                float n = TextureFactory.Hash(x, y, seed) - .5f;
                // Every fourth row is darkened by .03 to suggest tufted rows.
                float row = (y & 3) == 0 ? -.03f : 0f;
                float patch = TextureFactory.Fbm(u, v, 2, 2, 3, seed + 5) - .5f;
                var col = c * (1f + n * .16f + row + patch * .06f);
                // Pixels whose hash exceeds .992 blend 60 percent toward a grey-green fleck
                // colour.
                if (TextureFactory.Hash(x, y, seed + 9) > .992f) col = Color.Lerp(col, new Color(.34f, .36f, .30f), .6f);
                px[y * 512 + x] = TextureFactory.ToC32(col);
            }
        });
        t.SetPixels32(px); t.Apply(true, true); return t;
    }
    /// <summary>
    /// Bakes a 1024 texture holding 2x2 ceiling tiles of 512 pixels. edge is a pixel's distance to
    /// the nearest tile border.
    /// </summary>
    static Texture2D Ceiling(string name, Color c, int seed)
    {
        var t = TextureFactory.NewTex(1024, 1024, name); var px = new Color32[1024 * 1024];
        var bar = new Color(c.r * .8f, c.g * .81f, c.b * .82f);
        var hole = c * .38f;
        TexBake.Rows(1024, y =>
        {
            for (int x = 0; x < 1024; x++)
            {
                int m = x % 512, n = y % 512;
                int edge = Mathf.Min(Mathf.Min(m, 511 - m), Mathf.Min(n, 511 - n));
                Color col;
                if (edge < 3)
                {
                    // The border bar is three pixels wide. Its innermost row, where edge == 2, is
                    // 8 percent brighter as a highlight.
                    col = bar * (edge == 2 ? 1.08f : 1f);
                }
                else
                {
                    // panel numbers the four tiles 0 to 3, so each tile gets a fixed tint within
                    // ±2 percent.
                    int panel = (x / 512) + 2 * (y / 512);
                    col = c * (1f + (TextureFactory.Hash(panel, 5, seed) - .5f) * .04f);
                    if (edge < 6) col *= .94f;
                    // Perforations are placed only more than ten pixels from the border, on a
                    // 14-pixel grid. Each hole is jittered by up to ±2.5 pixels, and the panel
                    // multipliers make each tile's jitter differ.
                    if (edge > 10)
                    {
                        int gx = m / 14, gy = n / 14;
                        float ox = (TextureFactory.Hash(gx + panel * 97, gy, seed + 1) - .5f) * 5f;
                        float oy = (TextureFactory.Hash(gx, gy + panel * 89, seed + 2) - .5f) * 5f;
                        float dx = m - (gx * 14 + 7 + ox), dy = n - (gy * 14 + 7 + oy);
                        // Holes whose hash falls below .1 get radius 0 and are left out.
                        float radius = TextureFactory.Hash(gx, gy, seed + panel * 7 + 3) < .1f ? 0f : 2.3f;
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        // The outer pixel of each hole is anti-aliased; for example, d = 1.8 with
                        // radius 2.3 gives clamp(1.8 - 1.3) = .5, a half blend.
                        if (d < radius) col = Color.Lerp(hole, col, Mathf.Clamp01(d - (radius - 1f)));
                    }
                }
                px[y * 1024 + x] = TextureFactory.ToC32(col);
            }
        });
        t.SetPixels32(px); t.Apply(true, true); return t;
    }
    /// <summary>
    /// Bakes a diagonal wire lattice with a period of 8 pixels. The size 128 is a multiple of 8, so
    /// the pattern tiles.
    /// </summary>
    static Texture2D MeshWeave(string name)
    {
        var t = TextureFactory.NewTex(128, 128, name); var px = new Color32[128 * 128];
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                // Adding 128 keeps x - y non-negative (it is at least -127) before the modulo.
                int a = (x + y) % 8, b = (x - y + 128) % 8;
                bool wire = a < 2 || b < 2;
                px[y * 128 + x] = TextureFactory.ToC32(wire ? new Color(.17f, .17f, .18f) : new Color(.03f, .03f, .035f));
            }
        t.SetPixels32(px); t.Apply(true, true); return t;
    }
    /// <summary>
    /// Bakes a return-air grille: a 10-pixel frame around a grid of 2-pixel bars spaced 16 pixels
    /// apart.
    /// </summary>
    static Texture2D ReturnGrille(string name)
    {
        var t = TextureFactory.NewTex(256, 256, name); var px = new Color32[256 * 256];
        for (int y = 0; y < 256; y++)
            for (int x = 0; x < 256; x++)
            {
                bool frame = Mathf.Min(Mathf.Min(x, 255 - x), Mathf.Min(y, 255 - y)) < 10;
                Color c = frame ? new Color(.44f, .45f, .46f) : ((x % 16 < 2 || y % 16 < 2) ? new Color(.30f, .31f, .32f) : new Color(.12f, .125f, .13f));
                px[y * 256 + x] = TextureFactory.ToC32(c);
            }
        t.SetPixels32(px); t.Apply(true, true); return t;
    }
}
