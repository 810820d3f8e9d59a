/*
 * Registers a set of tinted materials and builds procedural office furniture: a water cooler, a
 * lined wastebasket, an L-shaped desk, boardroom and conference tables, and a steel desk. Each
 * builder creates a FurniturePiece and adds primitive parts to it (boxes, rods, cylinders, lathed
 * profiles, swept tubes, hand-built meshes), along with collision boxes and, for some pieces, a
 * tabletop scrap spot. Builders refer to materials by string key, mixing the constants declared
 * here with literal keys. Larger pieces merge sub-pieces such as chairs and the wastebasket at an
 * offset and angle. All random variation comes from the ctx argument through Range, RangeInt,
 * Chance and Pick.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Holds the material key constants and one static builder method per piece; nothing here keeps
/// state between calls.
/// </summary>
internal static class OfficeMore
{
    /// <summary>
    /// Keys for the materials that RegisterMaterials sets up; the builders pass these same strings,
    /// so renaming one here renames it everywhere it is used.
    /// </summary>
    public const string WaterBlue = "off_water_blue";
    public const string TapRed = "off_tap_red";
    public const string TapBlue = "off_tap_blue";
    public const string Steel = "off_steel";
    public const string Linoleum = "off_linoleum";
    public const string FireRed = "off_fire_red";
    public const string Beige = "off_beige";
    public const string CabinetGrey = "off_cabinet_grey";
    public const string BinGrey = "off_bin_grey";
    public const string Liner = "off_bin_liner";

    /// <summary>
    /// Each call passes a key, an optional texture factory, two numeric parameters and a tint. The
    /// texture is passed as a lambda rather than as a value, so FurnitureTextureGen is only read
    /// when the library invokes the lambda.
    /// </summary>
    public static void RegisterMaterials()
    {
        // The water, tap and liner materials pass null for the texture and rely on the tint alone.
        MaterialLibrary.Register(WaterBlue, null, 0.92f, 0f, tint: new Color(0.32f, 0.58f, 0.86f));
        MaterialLibrary.Register(TapRed, null, 0.6f, 0f, tint: new Color(0.75f, 0.08f, 0.07f));
        MaterialLibrary.Register(TapBlue, null, 0.6f, 0f, tint: new Color(0.1f, 0.3f, 0.8f));
        MaterialLibrary.Register(Steel, () => FurnitureTextureGen.Metal, 0.35f, 0.05f,
            tint: new Color(0.55f, 0.57f, 0.56f));
        MaterialLibrary.Register(Linoleum, () => FurnitureTextureGen.Worn, 0.3f, 0f,
            tint: new Color(0.36f, 0.42f, 0.38f));
        MaterialLibrary.Register(FireRed, () => FurnitureTextureGen.Worn, 0.55f, 0f,
            tint: new Color(0.72f, 0.06f, 0.05f));
        MaterialLibrary.Register(Beige, () => FurnitureTextureGen.Worn, 0.3f, 0f,
            tint: new Color(0.84f, 0.8f, 0.7f));
        MaterialLibrary.Register(CabinetGrey, () => FurnitureTextureGen.Metal, 0.45f, 0.05f,
            tint: new Color(0.68f, 0.68f, 0.67f));
        MaterialLibrary.Register(BinGrey, () => FurnitureTextureGen.Plastic, 0.35f, 0f,
            tint: new Color(0.72f, 0.76f, 0.78f));
        MaterialLibrary.Register(Liner, null, 0.6f, 0f, tint: new Color(0.9f, 0.9f, 0.88f));
    }

    /// <summary>Office water cooler: white column, blue jug, red/blue tap handles.</summary>
    public static FurniturePiece WaterDispenser(TileBuildContext ctx)
    {
        // Column front face is at z 0.17 (half of 0.34 depth); the front parts below are placed
        // relative to that face.
        var p = new FurniturePiece("water_dispenser");

        // column body 0.96 tall; top is a cap set into the column
        p.Top("off_desk_white", new Vector3(0f, 0.48f, 0f), new Vector3(0.32f, 0.96f, 0.34f), 0.025f);
        // The column spans y 0 to 0.96. The cap, centred at 0.972 with height 0.024, spans 0.96 to
        // 0.984 and is 6 mm wider and deeper, so it overhangs the column edges slightly.
        p.Top("furn_metal_black", new Vector3(0f, 0.972f, 0f), new Vector3(0.326f, 0.024f, 0.346f), 0.008f);
        // drip tray backing (front)
        p.Top("furn_rubber", new Vector3(0f, 0.72f, 0.166f), new Vector3(0.22f, 0.22f, 0.02f), 0.01f);
        // tap platform (front)
        p.Top("furn_metal", new Vector3(0f, 0.62f, 0.22f), new Vector3(0.2f, 0.012f, 0.08f), 0.008f);
        // Slat x = -0.08 + i*0.032 gives -0.08, -0.048, -0.016, 0.016, 0.048, 0.08, which is
        // symmetric about the centre and spans the 0.2-wide platform.
        for (int i = 0; i < 6; i++)
            p.Top("furn_metal_black", new Vector3(-0.08f + i * 0.032f, 0.63f, 0.22f), new Vector3(0.012f, 0.008f, 0.07f), 0.008f);

        // two taps: metal pipe stalks coming off the column (handles sit above it)
        // red = hot, blue = cold
        foreach ((float x, string h) in new (float, string)[] { (-0.055f, TapRed), (0.055f, TapBlue) })
        {
            // The pipe starts at z 0.165, just inside the column face at 0.17, so there is no
            // visible gap. Red is on the left (x -0.055) and blue on the right (x +0.055).
            p.Rod("furn_metal", new Vector3(x, 0.77f, 0.165f), new Vector3(x, 0.77f, 0.22f), 0.012f); // pipe
            p.Top(h, new Vector3(x, 0.79f, 0.215f), new Vector3(0.035f, 0.05f, 0.03f), 0.006f); // knob
            // The spout runs downward from y 0.765 to 0.735, below the pipe at 0.77.
            p.Rod("furn_plastic", new Vector3(x, 0.765f, 0.21f), new Vector3(x, 0.735f, 0.21f), 0.008f); // plastic spout
        }

        // The label is 0.01 thick and centred at z 0.181, so it spans 0.176 to 0.186 and sits just
        // proud of the column face.
        p.Top("off_desk_white", new Vector3(0f, 0.30f, 0.181f), new Vector3(0.26f, 0.42f, 0.01f), 0.004f); // label
        // At x 0.205 with radius 0.04, this spans x 0.165 to 0.245, just outside the column's
        // right face at 0.16.
        p.Cylinder("off_desk_white", new Vector3(0.205f, 0.50f, 0.05f), 0.040f, 0.32f, 12, true, true); // cap nub
        p.Cylinder("furn_paper", new Vector3(0.205f, 0.47f, 0.05f), 0.034f, 0.04f, 12, false, true); // wax seal
        // The collar is centred on 0.984, which is the cap's top surface, under the jug that
        // starts at 0.99.
        p.Cylinder("furn_metal_black", new Vector3(0f, 0.984f, 0f), 0.070f, 0.04f, 14); // mounting collar
        // jug on top of the column
        p.Lathe(WaterBlue, new Vector3(0f, 0.99f, 0f), new[]
        {
            new Vector2(0.001f, 0f), new Vector2(0.030f, 0f), new Vector2(0.032f, 0.05f),
            new Vector2(0.090f, 0.09f), new Vector2(0.130f, 0.12f),
            new Vector2(0.137f, 0.16f), new Vector2(0.130f, 0.20f), new Vector2(0.137f, 0.24f),
            new Vector2(0.130f, 0.28f), new Vector2(0.137f, 0.32f),
            new Vector2(0.137f, 0.40f), new Vector2(0.120f, 0.45f),
            new Vector2(0.060f, 0.475f), new Vector2(0.001f, 0.480f),
        }, 20, 0f);

        // This box matches the column body exactly.
        p.Collide(new Vector3(0f, 0.48f, 0f), new Vector3(0.32f, 0.96f, 0.34f)); // column base
        // The jug profile runs from height 0 to 0.48 above its base at 0.99, so it occupies 0.99
        // to 1.47 with a widest radius of 0.137 (ribs alternate 0.137/0.130). This box covers 0.98
        // to 1.48 and is 0.27 wide.
        p.Collide(new Vector3(0f, 1.23f, 0f), new Vector3(0.27f, 0.50f, 0.27f)); // jug
        return p;
    }

    /// <summary>Office wastebasket: flared tub fitted with a liner.</summary>
    public static FurniturePiece TrashCan(TileBuildContext ctx)
    {
        // The tub profile is lathed and then stretched by s, so a radius of r becomes r*1.18 in X
        // and r*0.92 in Z. For example, the rim radius of 0.143 becomes about 0.169 by 0.132.
        var p = new FurniturePiece("trash_can");

        // 1.18 x 1.0 x 0.92: notably wider in X than Z
        var s = new Vector3(1.18f, 1f, 0.92f);
        // Profile points are (radius, height). The floor sits at y 0.008 and steps down to 0 at r
        // 0.092, forming a raised foot ring. The walls then flare from r 0.110 up to 0.137 at y
        // 0.36.
        p.LatheStretched(BinGrey, Vector3.zero, new[]
        {
            new Vector2(0.001f, 0.008f), new Vector2(0.088f, 0.008f), new Vector2(0.092f, 0f),
            new Vector2(0.100f, 0f), new Vector2(0.106f, 0.012f),
            new Vector2(0.110f, 0.030f), new Vector2(0.122f, 0.180f), new Vector2(0.134f, 0.340f),
            new Vector2(0.137f, 0.360f),
        }, s, 28, 0.004f);
        // open rim: inner wall ring inside the top, separate so the base stays solid
        p.LatheStretched(BinGrey, new Vector3(0f, 0.348f, 0f),
            new[] { new Vector2(0.133f, 0f), new Vector2(0.141f, 0.004f),
                    new Vector2(0.143f, 0.012f), new Vector2(0.139f, 0.018f), new Vector2(0.133f, 0.017f) }, s, 28);

        // liner plastic: paper-thin shell seated inside, the inner profile scaled just less
        float liner = ctx.Range(0.06f, 0.09f); // varies the fold-over depth
        // The liner climbs just inside the tub wall to a lip at y 0.372, then turns outward past
        // the rim (r 0.148–0.150 against the rim's 0.143) and hangs down outside to y 0.36 -
        // liner. With liner in 0.06–0.09, the hem ends between 0.27 and 0.30.
        p.LatheStretched(Liner, Vector3.zero, new[]
        {
            new Vector2(0.001f, 0.014f), new Vector2(0.094f, 0.016f), new Vector2(0.103f, 0.060f),
            new Vector2(0.114f, 0.200f), new Vector2(0.127f, 0.348f),
            new Vector2(0.134f, 0.369f), new Vector2(0.142f, 0.372f), new Vector2(0.148f, 0.364f),
            new Vector2(0.150f, 0.34f), new Vector2(0.149f, 0.36f - liner),
        }, s, 28, 0.0015f);
        // a few soft liner folds draped over the rim
        for (int i = ctx.RangeInt(2, 4), k = 0; k < i; k++)
        {
            // The random angle is turned into a direction scaled by s, so the fold lands on the
            // same stretched ellipse as the tub. At 0.152 it sits just outside the liner's 0.150
            // radius.
            float a = ctx.Range(0f, Mathf.PI * 2f);
            // For a=0, dir is (1.18, 0, 0), placing the fold centre at x 0.179.
            var dir = new Vector3(Mathf.Cos(a) * s.x, 0f, Mathf.Sin(a) * s.z);
            // For liner 0.08, the fold is centred at y 0.316 and is 0.072 tall, so it spans 0.28
            // to 0.352 over the hem. LookRotation faces local Z outward, and the 90° yaw turns the
            // thin 0.012 X side radial and the 0.03 side tangential, so the fold lies flat against
            // the rim. Z gets a random tilt of up to ±8°.
            p.Soft(Liner, dir * 0.152f + Vector3.up * (0.36f - liner * 0.55f),
                new Vector3(0.012f, liner * 0.9f, 0.03f),
                rotation: Quaternion.LookRotation(dir.normalized) * Quaternion.Euler(0, 90, ctx.Range(-8f, 8f)));
        }
        // hand-crumpled clump
        p.Blob(Liner, new Vector3(ctx.Range(-0.06f, 0.06f), 0.33f, 0.1f),
            new Vector3(0.05f, 0.020f, 0.020f), ctx.RangeInt(0, 999), 0.25f, 0.30f);
        // crumpled paper balls inside the tub
        if (ctx.Chance(0.55f))
            for (int i = ctx.RangeInt(1, 4), k = 0; k < i; k++)
                p.Blob("furn_paper", new Vector3(ctx.Range(-0.06f, 0.06f), ctx.Range(0.05f, 0.16f),
                    ctx.Range(-0.04f, 0.04f)), Vector3.one * ctx.Range(0.030f, 0.045f), ctx.RangeInt(0, 999), 0.30f, 0.30f);

        // The box is 0.34 × 0.36 × 0.28, which is half-extents of 0.17 × 0.18 × 0.14. That
        // encloses the stretched rim (about 0.169 by 0.132) and the full height up to 0.36.
        p.Collide(new Vector3(0f, 0.18f, 0f), new Vector3(0.34f, 0.36f, 0.28f));
        return p;
    }

    /// <summary>Bigger desk: L-shape, two desktops, cabinetry, screen, paperwork.</summary>
    public static FurniturePiece LDesk(TileBuildContext ctx)
    {
        // The main top sits over the origin and the return extends toward +Z along the right side.
        // Later parts are positioned against these two tops.
        var p = new FurniturePiece("l_desk");

        // Main top 1.6 x 0.75 and return top 0.5 x 0.87 meeting at the main top's front edge.
        p.Top("off_desktop", new Vector3(0f, 0.725f, 0f), new Vector3(1.6f, 0.03f, 0.75f), 0.006f);
        // The return spans x 0.3–0.8 and z 0.375–1.245. The main top ends at z 0.375 and x 0.8, so
        // the two meet flush along the main top's front edge and share a right edge.
        p.Top("off_desktop", new Vector3(0.55f, 0.725f, 0.81f), new Vector3(0.5f, 0.03f, 0.87f), 0.006f);
        // cabinetry: back panel + verticals + recess; the right flank and the front go to the return
        p.Top("off_cabinet", new Vector3(0f, 0.407f, -0.36f), new Vector3(1.5f, 0.444f, 0.02f), 0.008f);
        // The array has a single value, so this adds only the left flank at x -0.78.
        foreach (float x in new[] { -0.78f })
            p.Top("off_cabinet", new Vector3(x, 0.355f, 0f), new Vector3(0.03f, 0.71f, 0.72f), 0.008f);
        // The right flank is 1.60 long, centred at z 0.40, so it spans z -0.40 to 1.20 and runs
        // under both tops.
        p.Top("off_cabinet", new Vector3(0.78f, 0.355f, 0.40f), new Vector3(0.03f, 0.71f, 1.60f), 0.008f);
        // This end panel closes the far end of the return at z 1.235, near the return top's edge
        // at 1.245.
        p.Top("off_cabinet", new Vector3(0.55f, 0.355f, 1.235f), new Vector3(0.47f, 0.71f, 0.03f), 0.008f);
        // recessed drawer bank
        p.Top("off_cabinet", new Vector3(-0.55f, 0.33f, 0.02f), new Vector3(0.42f, 0.66f, 0.62f), 0.008f);
        // The drawer bank's front face is at z 0.33 (centre 0.02 + 0.31). Fronts are centred at y
        // 0.13, 0.33 and 0.53 with height 0.19, and each handle sits 0.05 above its front's
        // centre, at z 0.345 on the front's outer face.
        for (int i = 0; i < 3; i++)
        {
            p.Top("off_cabinet", new Vector3(-0.55f, 0.13f + i * 0.20f, 0.337f), new Vector3(0.40f, 0.19f, 0.016f), 0.004f);
            Kit.BarHandle(p, "furn_metal", new Vector3(-0.55f, 0.18f + i * 0.20f, 0.345f), 0.12f);
        }

        // monitor + stand + keyboard on the main top
        p.Top("furn_metal_black", new Vector3(-0.15f, 0.75f, -0.18f), new Vector3(0.20f, 0.02f, 0.16f), 0.008f);
        // The parts that follow are the neck, bezel, back housing and screen. The screen is
        // centred at z -0.156 and is 0.002 thick, placing it just in front of the bezel's front
        // face at about -0.1575.
        p.Top("furn_metal_black", new Vector3(-0.15f, 0.89f, -0.20f), new Vector3(0.04f, 0.28f, 0.03f), 0.008f);
        p.Top("furn_metal_black", new Vector3(-0.15f, 1.07f, -0.17f), new Vector3(0.58f, 0.34f, 0.025f), 0.006f);
        p.Top("furn_metal_black", new Vector3(-0.15f, 1.05f, -0.19f), new Vector3(0.40f, 0.22f, 0.03f), 0.015f);
        p.Top("furn_screen", new Vector3(-0.15f, 1.078f, -0.156f), new Vector3(0.55f, 0.30f, 0.002f), 0.001f);
        p.Top("furn_plastic", new Vector3(-0.15f, 0.752f, 0.10f), new Vector3(0.44f, 0.02f, 0.14f), 0.005f);
        // Key rows are at z 0.06, 0.086, 0.112 and 0.138, all inside the keyboard base, which
        // spans z 0.03 to 0.17.
        for (int k = 0; k < 4; k++)
            p.Top("furn_plastic", new Vector3(-0.15f, 0.764f, 0.06f + k * 0.026f), new Vector3(0.40f, 0.006f, 0.02f), 0.002f);
        p.Top("furn_plastic", new Vector3(0.18f, 0.752f, 0.12f), new Vector3(0.06f, 0.02f, 0.1f), 0.008f); // mouse
        // phone on the return, plus a small spill of paperclips near it
        p.Top("furn_metal_black", new Vector3(0.6f, 0.775f, 0.7f), new Vector3(0.2f, 0.07f, 0.18f), 0.015f);
        // The handset bar runs along Z across the phone's left side at x 0.53.
        p.Top("furn_metal_black", new Vector3(0.53f, 0.82f, 0.7f), new Vector3(0.05f, 0.04f, 0.2f), 0.012f);
        // k%3 picks one of 3 columns (x 0.6, 0.625, 0.65) and k/3 picks one of 4 rows (z 0.65 to
        // 0.716), giving a 3×4 grid of 12 clips.
        for (int k = 0; k < 12; k++)
            p.Top("furn_plastic", new Vector3(0.6f + (k % 3) * 0.025f, 0.812f, 0.65f + (k / 3) * 0.022f),
                new Vector3(0.016f, 0.006f, 0.016f), 0.002f);

        // handset cord swept along four points
        p.Sweep("furn_metal_black", new[]
        {
            new Vector3(0.53f, 0.81f, 0.6f), new Vector3(0.50f, 0.76f, 0.58f),
            new Vector3(0.52f, 0.745f, 0.62f), new Vector3(0.56f, 0.76f, 0.62f),
        }, 0.004f);

        // a few sheets of paper on the return
        for (int i = 0; i < ctx.RangeInt(1, 4); i++)
            p.Top("furn_paper", new Vector3(ctx.Range(0.4f, 0.7f), 0.742f + i * 0.002f, ctx.Range(0.95f, 1.1f)),
                  new Vector3(0.21f, 0.002f, 0.29f), 0.008f, Quaternion.Euler(0, ctx.Range(-25f, 25f), 0));

        // One collision box per desktop, each matching that top's footprint and reaching up to y
        // 0.74.
        p.Collide(new Vector3(0f, 0.37f, 0f), new Vector3(1.6f, 0.74f, 0.75f));
        p.Collide(new Vector3(0.55f, 0.37f, 0.81f), new Vector3(0.5f, 0.74f, 0.87f));

        // scrap spot on the return
        p.AddSpot(new Vector3(0.55f, 0.74f, 0.9f), ScrapKind.Tabletop);

        // a mesh chair pulled up to the desk
        p.Merge(OpenOfficePieces.MeshChair(ctx), new Vector3(-0.15f, 0, 0.8f), 180f + ctx.Range(-25f, 25f));

        // The wastebasket is built with the same ctx and placed at x -1, just beyond the desk's
        // left edge at -0.8.
        if (ctx.Chance(0.4f))
            p.Merge(TrashCan(ctx), new Vector3(-1f, 0, 0.15f), ctx.Range(-20f, 20f));
        return p;
    }

    /// <summary>Boardroom set: a bean-shaped walnut table with a metal edge trim and
    /// mesh chairs.</summary>
    public static FurniturePiece BoardroomSet(TileBuildContext ctx)
    {
        // halfX and halfZ are the table's half-length and half-width. Later parts derive leg,
        // stretcher, chair and collider positions from them.
        var p = new FurniturePiece("boardroom_set");
        float halfX = 2.8f, halfZ = 0.95f;
        // bean: superellipse closed at the ends (round, not stadium) with a 22% narrower waist
        var profile = new List<Vector3>();
        const int segs = 72;
        // There are 72 outline points, one every 5°.
        for (int i = 0; i < segs; i++)
        {
            float a = i * Mathf.PI * 2f / segs;
            float c = Mathf.Cos(a), s = Mathf.Sin(a);
            // The 0.4 exponent pushes points outward from an ellipse toward a squarer shape. At
            // a=0 this gives x = 2.8, z = 0; near a=π/2 it gives x ≈ 0, z = 0.95.
            float x = halfX * Mathf.Sign(c) * Mathf.Pow(Mathf.Abs(c), 0.4f);
            // The factor 1 - 0.22*(x/halfX)² is 1 at x=0 and 0.78 at x=±halfX. This means z is
            // full halfZ in the middle and shrinks by up to 22% toward the ends.
            float z = halfZ * Mathf.Sign(s) * Mathf.Pow(Mathf.Abs(s), 0.4f) * (1f - 0.22f * (x / halfX) * (x / halfX));
            profile.Add(new Vector3(x, 0f, z));
        }

        float top = 0.75f, thick = 0.055f;
        // walnut top: upper and lower faces fanned around the outline
        var top_mesh = new MeshBuilder();
        // Top surface at 0.75 and underside at 0.695.
        Vector3 tu = Vector3.up * top, bu = Vector3.up * (top - thick);
        for (int i = 0; i < segs; i++)
        {
            // (i + 1) % segs wraps the last point back to the first, closing the outline.
            Vector3 a = profile[i], b = profile[(i + 1) % segs];
            // Repeating b makes each quad a triangle fanned from the centre. The upper face uses
            // order (centre, a, b) and the lower face (centre, b, a), so the two faces wind in
            // opposite directions. Top UVs are position divided by 1.5, consistent with the
            // centre's (0,0).
            top_mesh.Quad(tu, a + tu, b + tu, b + tu, Vector3.up,
                new(0, 0), new Vector2(a.x, a.z) / 1.5f, new Vector2(b.x, b.z) / 1.5f, new Vector2(b.x, b.z) / 1.5f);
            top_mesh.Quad(bu, b + bu, a + bu, a + bu, Vector3.down,
                Vector2.zero, Vector2.one, Vector2.one, Vector2.one);
        }
        p.Model("off_walnut", top_mesh);
        var edge = new List<Vector3>();
        foreach (var pt in profile)
            edge.Add(pt + Vector3.up * (top - thick / 2f));
        // Appending the first point again closes the tube into a loop.
        edge.Add(edge[0]);
        var trim = new MeshBuilder();
        // A tube radius of 0.0315 exceeds the slab's half thickness of 0.0275, so the trim fully
        // covers the slab edge.
        trim.SweepTube(edge, 0.0315f, 12, false);
        p.Model("furn_metal_black", trim);
        // Two legs at x = ±1.54.
        foreach (float x in new[] { -halfX * 0.55f, halfX * 0.55f })
        {
            // The leg height top - thick = 0.695, centred at half that, so each leg spans from the
            // floor to the underside. Its depth is 1.045 (55% of the table width).
            p.Top("furn_metal_black", new Vector3(x, (top - thick) / 2f, 0f), new Vector3(0.08f, top - thick, halfZ * 2f * 0.55f), 0.012f);
            p.Top("furn_metal_black", new Vector3(x, 0.02f, 0f), new Vector3(0.22f, 0.04f, halfZ * 2f * 0.62f), 0.012f);
        }
        // A length of halfX*1.1 = 3.08 runs exactly from leg centre to leg centre (±1.54).
        p.Top("furn_metal_black", new Vector3(0f, 0.16f, 0f), new Vector3(halfX * 1.1f, 0.06f, 0.06f), 0.01f); // stretcher
        p.Top("furn_metal_black", new Vector3(0f, top + 0.003f, 0f), new Vector3(0.5f, 0.006f, 0.16f), 0.002f);
        p.Cylinder("furn_metal_black", new Vector3(halfX * 0.3f, top, 0f), 0.13f, 0.035f, 12);
        p.Cylinder("furn_screen", new Vector3(halfX * 0.3f, top + 0.035f, 0f), 0.05f, 0.003f, 10);

        // 5.5 long, 0.75 high and 1.71 deep: slightly inside the 5.6 × 1.9 outline.
        p.Collide(new Vector3(0f, top / 2f, 0f), new Vector3(halfX * 2f - 0.1f, top, halfZ * 1.8f));
        int chairs = 5;
        foreach (float side in new[] { -1f, 1f })
        {
            for (int i = 0; i < chairs; i++)
            {
                // With five chairs, x takes the values -2.016, -1.008, 0, 1.008 and 2.016. The
                // chairs - 1 divisor relies on chairs being above 1.
                float x = Mathf.Lerp(-halfX * 0.72f, halfX * 0.72f, (float)i / (chairs - 1));
                // This repeats the narrowing from the outline. At x=±2.016, zw ≈ 0.842, putting
                // chairs at z ±1.242 and papers at ±0.542; at x=0, zw = 0.95 and chairs sit at
                // ±1.35.
                float zw = halfZ * (1f - 0.22f * (x / halfX) * (x / halfX)); // waist
                var bld = ctx;
                if (bld.Chance(0.92f))
                    p.Merge(OpenOfficePieces.MeshChair(ctx),
                        new Vector3(x + bld.Range(-0.05f, 0.05f), 0, side * (zw + 0.4f)), (side > 0 ? 180f : 0f) + bld.Range(-8f, 8f));
                if (bld.Chance(0.5f))
                    p.Box("furn_paper", new Vector3(x, top + 0.004f, side * (zw - 0.3f)), new Vector3(0.21f, 0.008f, 0.29f),
                          Quaternion.Euler(0, bld.Range(-12f, 12f), 0));
            }
        }
        // End chairs sit at x ±3.18, 0.38 beyond each tip, with angles of 270 on the +X end and 90
        // on the -X end.
        foreach (float side in new[] { -1f, 1f })
            if (ctx.Chance(0.85f))
                p.Merge(OpenOfficePieces.MeshChair(ctx),
                    new Vector3(side * (halfX + 0.38f), 0, 0), (side > 0 ? 270f : 90f) + ctx.Range(-8f, 8f)); // ends

        p.AddSpot(new Vector3(-0.5f, top, 0.2f), ScrapKind.Tabletop);
        return p;
    }

    /// <summary>Meeting-room conference table: stadium-shaped oxblood top on two steel
    /// columns, ringed with mesh chairs.</summary>
    public static FurniturePiece ConferenceSet(TileBuildContext ctx)
    {
        var p = new FurniturePiece("conference_set");
        // length is 4.6 or 5.2, so flat (the straight half-length) is 1.45 or 1.75 with rad 0.85.
        float length = ctx.Pick(4.6f, 5.2f);
        float width = 1.7f;
        const float h = 0.74f;
        const float skirt = 0.05f;
        // stadium: rectangle with semicircular ends
        float rad = width / 2f, flat = length / 2f - rad;
        var profile = new List<Vector3>();
        const int arcSegs = 28;
        for (int i = 0; i <= arcSegs; i++)
        {
            // The first arc sweeps -π/2 to π/2 around x=+flat, and the second sweeps π/2 to 3π/2
            // around x=-flat, for 29 points each. The straight long sides come from the segment
            // joining the two arcs and the wrap-around segment.
            float a = -Mathf.PI / 2 + i * Mathf.PI / arcSegs;
            profile.Add(new Vector3(flat + Mathf.Cos(a) * rad, 0f, Mathf.Sin(a) * rad));
        }
        for (int i = 0; i <= arcSegs; i++)
        {
            float a = Mathf.PI / 2 + i * Mathf.PI / arcSegs;
            profile.Add(new Vector3(-flat + Mathf.Cos(a) * rad, 0f, Mathf.Sin(a) * rad));
        }
        var top_mesh = new MeshBuilder();
        // The slab is 0.05 thick, spanning y 0.69 to 0.74.
        Vector3 tu = Vector3.up * h, bu = Vector3.up * (h - skirt);
        for (int i = 0; i < profile.Count; i++)
        {
            Vector3 a = profile[i], b = profile[(i + 1) % profile.Count];
            top_mesh.Quad(tu, a + tu, b + tu, b + tu, Vector3.up,
                new(0, 0), new Vector2(a.x, a.z) / 1.5f, new Vector2(b.x, b.z) / 1.5f, new Vector2(b.x, b.z) / 1.5f);
            top_mesh.Quad(bu, b + bu, a + bu, a + bu, Vector3.down,
                Vector2.zero, Vector2.one, Vector2.one, Vector2.one);
        }
        p.Model("off_oxblood", top_mesh);
        var underside_edge = new List<Vector3>();
        foreach (var pt in profile)
            underside_edge.Add(pt + Vector3.up * (h - skirt / 2f));
        underside_edge.Add(underside_edge[0]);
        var skirt_mesh = new MeshBuilder();
        // Tube radius is skirt/2 + 0.004 = 0.029, which exceeds the slab's 0.025 half thickness,
        // so the edge is fully rounded over.
        skirt_mesh.SweepTube(underside_edge, skirt / 2f + 0.004f, 12, false);
        p.Model("off_oxblood", skirt_mesh);
        // Columns sit at 70% of the straight half-length: x ±1.015 or ±1.225.
        foreach (float x in new[] { -flat * 0.7f, flat * 0.7f })
        {
            p.Top("furn_metal_black", new Vector3(x, (h - skirt) / 2f, 0f), new Vector3(0.14f, h - skirt, 0.14f), 0.01f);
            p.Top("furn_metal_black", new Vector3(x, 0.02f, 0f), new Vector3(0.7f, 0.04f, 0.9f), 0.01f);
        }
        // The collider is 0.2 shorter and 0.1 narrower than the top.
        p.Collide(new Vector3(0f, h / 2f, 0f), new Vector3(length - 0.2f, h, width - 0.1f));

        // one mesh chair per ~0.85 m along each long side; one at each end
        int count = Mathf.RoundToInt(2f * flat / 0.85f) + 1;
        foreach (float side in new[] { -1f, 1f })
        {
            for (int i = 0; i < count; i++)
            {
                // Each seat is skipped independently whenever Chance returns false, so a side can
                // have gaps.
                if (!ctx.Chance(0.9f)) continue;
                // The count == 1 branch avoids dividing by zero in count - 1. Otherwise seats are
                // spread evenly from -flat to +flat at z ±1.27.
                float x = count == 1 ? 0f : Mathf.Lerp(-flat, flat, (float)i / (count - 1));
                p.Merge(OpenOfficePieces.MeshChair(ctx), new Vector3(x + ctx.Range(-0.08f, 0.08f), 0,
                    side * (width / 2f + 0.42f)), (side > 0 ? 180f : 0f) + ctx.Range(-14f, 14f));
            }
        }
        foreach (float side in new[] { -1f, 1f })
            if (ctx.Chance(0.8f))
                p.Merge(OpenOfficePieces.MeshChair(ctx), new Vector3(side * (length / 2f + 0.4f), 0, 0),
                    (side > 0 ? 270f : 90f) + ctx.Range(-12f, 12f));

        // One tabletop scrap spot, slightly off-centre toward +X.
        p.AddSpot(new Vector3(0.4f, h, 0f), ScrapKind.Tabletop);
        return p;
    }

    /// <summary>Double-pedestal steel desk with a linoleum top, a desk lamp, papers
    /// and a chair.</summary>
    public static FurniturePiece TankerDesk(TileBuildContext ctx)
    {
        // The top's upper surface is at 0.75 (0.738 + 0.012), which the lamp, papers, spot and
        // collider all use.
        var p = new FurniturePiece("tanker_desk");
        // linoleum top with a metal front strip
        p.Top(Linoleum, new Vector3(0f, 0.738f, 0f), new Vector3(1.5f, 0.024f, 0.76f), 0.008f);
        // The strip is centred at z 0.384, just in front of the top's front edge at 0.38.
        p.Top("furn_metal", new Vector3(0f, 0.730f, 0.384f), new Vector3(1.5f, 0.030f, 0.008f), 0.008f);
        foreach (float s in new[] { -1f, 1f })
        {
            // Pedestals at x ±0.53 with width 0.42 span 0.32 to 0.74 on each side, inside the
            // top's 0.75 half-width and leaving a 0.64 knee gap.
            float cx = s * 0.53f;
            // pedestal, ~0.72 tall
            p.Top(Steel, new Vector3(cx, 0.36f, 0f), new Vector3(0.42f, 0.72f, 0.74f), 0.01f);
            // drawer fronts and pulls
            foreach ((float y, float h) in new[] { (0.2f, 0.30f), (0.45f, 0.14f), (0.60f, 0.14f) })
            {
                // Each front is 0.02 shorter than its slot. The bottom drawer spans 0.06 to 0.34,
                // and the two upper drawers span 0.39–0.51 and 0.54–0.66.
                p.Top(Steel, new Vector3(cx, y, 0.378f), new Vector3(0.38f, h - 0.02f, 0.008f), 0.008f);
                // The pull sits 20% of the slot height above centre: y 0.26 for the bottom drawer
                // and 0.478 for the middle one.
                p.Top("furn_metal", new Vector3(cx, y + h * 0.2f, 0.392f), new Vector3(0.10f, 0.016f, 0.020f), 0.008f);
            }
        }
        // At 0.62 wide, this fits within the 0.64 gap between the pedestals.
        p.Top(Steel, new Vector3(0f, 0.68f, 0.36f), new Vector3(0.62f, 0.07f, 0.04f), 0.008f); // leg bar
        // At 0.64 wide, this closes the back of the knee gap exactly between the pedestals.
        p.Top(Steel, new Vector3(0f, 0.40f, -0.36f), new Vector3(0.64f, 0.62f, 0.02f), 0.008f); // back panel
        // desk lamp
        Vector3 lp = new(-0.55f, 0.75f, -0.2f);
        // lp is on the desktop surface (y 0.75), and every lamp part is offset from it.
        p.Cylinder("furn_metal_black", lp, 0.08f, 0.025f, 14);
        // The arm has two segments: up to (0.05, 0.32, 0.05), then out to (0.20, 0.36, 0.14)
        // relative to lp.
        p.Rod("furn_metal_black", lp + Vector3.up * 0.02f, lp + new Vector3(0.05f, 0.32f, 0.05f), 0.01f);
        p.Rod("furn_metal_black", lp + new Vector3(0.05f, 0.32f, 0.05f), lp + new Vector3(0.20f, 0.36f, 0.14f), 0.01f);
        // The profile narrows from radius 0.08 at its base to 0.02 at 0.11, so the shade opens
        // downward. Its top at 0.35 sits just under the arm's end at 0.36.
        p.Lathe("furn_metal_black", lp + new Vector3(0.22f, 0.24f, 0.15f), new[]
        {
            new Vector2(0.08f, 0f), new Vector2(0.05f, 0.06f), new Vector2(0.02f, 0.11f),
        }, 14, 0.005f); // shade
        for (int i = 0; i < ctx.RangeInt(2, 5); i++)
            p.Top("furn_paper", new Vector3(ctx.Range(-0.2f, 0.5f), 0.752f + i * 0.002f, ctx.Range(-0.15f, 0.2f)),
                  new Vector3(0.21f, 0.002f, 0.29f), 0.008f, Quaternion.Euler(0, ctx.Range(-30f, 30f), 0));
        // A single box over the top's footprint from the floor to the desktop.
        p.Collide(new Vector3(0f, 0.375f, 0f), new Vector3(1.5f, 0.75f, 0.76f));

        // scrap spot on the top
        p.AddSpot(new Vector3(0.3f, 0.75f, 0.05f), ScrapKind.Tabletop);

        // a chair pulled up to the front
        p.Merge(OfficePieces.Chair(ctx), new Vector3(ctx.Range(-0.15f, 0.15f), 0, 0.68f), 180f + ctx.Range(-20f, 20f));

        // The wastebasket is built with the same ctx and placed at x 0.97, beyond the desk's right
        // edge at 0.75.
        if (ctx.Chance(0.4f))
            p.Merge(TrashCan(ctx), new Vector3(0.97f, 0, 0.1f), ctx.Range(-20f, 20f));
        return p;
    }
}
