using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// The upholstered pieces of the home tiles: couches, a recliner and
/// armchairs. Each is built from rounded soft panels (base, arms, back, seat
/// and back cushions), some on walnut legs, with accent throws laid on top.
/// Fabric pieces use the upholstery texture; leather pieces use the leather
/// one.
/// </summary>
internal static class HomeSeating
{
    // ---------------------------------------------------------------- palette
    internal static readonly string[] Fabrics =
        { "home_sofa_oat", "home_sofa_taupe", "home_sofa_sage",
          "home_sofa_slate", "home_sofa_brown" };
    /// <summary>
    /// Recliners and armchairs draw from this list. Couches use Fabrics only.
    /// </summary>
    internal static readonly string[] Leathers =
        { "home_leather_brown", "home_leather_oxblood", "home_leather_tan" };
    /// <summary>
    /// The last two keys are sofa fabrics registered below, so a throw can come out in the same
    /// fabric as the couch under it.
    /// </summary>
    private static readonly string[] Accents =
        { "furn_cloth_mustard", "furn_cloth_cream", "furn_cloth_red",
          "home_sofa_slate", "home_sofa_oat" };
    private const string Walnut = "old_wood_dark";
    /// <summary>
    /// Only the rolled-arm sofa uses this, for the thin strip under its base.
    /// </summary>
    private const string Dark = "furn_fabric_charcoal"; // the dust ruffle

    internal static void RegisterMaterials()
    {
        // The texture is passed as a lambda, so the FurnitureTextureGen getter is not evaluated
        // here. Fabric and leather differ only in texture and the first number (0.05 vs 0.42).
        void Fab(string k, Color c) => MaterialLibrary.Register(
            k, () => FurnitureTextureGen.Upholstery, 0.05f, 0f, tint: c);
        void Leather(string k, Color c) => MaterialLibrary.Register(
            k, () => FurnitureTextureGen.Leather, 0.42f, 0f, tint: c);

        Fab("home_sofa_oat", new Color(0.84f, 0.78f, 0.67f));
        Fab("home_sofa_taupe", new Color(0.62f, 0.55f, 0.48f));
        Fab("home_sofa_sage", new Color(0.56f, 0.63f, 0.53f));
        Fab("home_sofa_slate", new Color(0.47f, 0.51f, 0.57f));
        Fab("home_sofa_brown", new Color(0.50f, 0.39f, 0.31f));
        // Charcoal and rust are registered but are not in Fabrics, so no picker in this class
        // chooses them.
        Fab("home_sofa_charcoal", new Color(0.36f, 0.37f, 0.40f));
        Fab("home_sofa_rust", new Color(0.62f, 0.32f, 0.20f));

        Leather("home_leather_brown", new Color(0.45f, 0.28f, 0.18f));
        Leather("home_leather_oxblood", new Color(0.38f, 0.16f, 0.14f));
        Leather("home_leather_tan", new Color(0.62f, 0.43f, 0.28f));
    }

    // ---------------------------------------------------------------- parts
    /// <summary>
    /// A rounded soft panel. Corners round to at least 30% of the thinnest
    /// dimension; panels thinner than 5cm get the lower-detail mesh.
    /// </summary>
    private static void Soft(FurniturePiece p, string key, Vector3 c, Vector3 s,
        float round, Quaternion? q = null)
    {
        // The requested rounding is raised to 30% of the thinnest side. The dust ruffle (0.024
        // thick) gets max(0.008, 0.0072) = 0.008 and, being under 5cm, detail level 1. An arm
        // (0.22 thinnest) keeps its 0.1.
        p.SoftBox(key, c, s, Mathf.Max(round,
            Mathf.Min(s.x, Mathf.Min(s.y, s.z)) * 0.3f), q,
            Mathf.Min(s.x, Mathf.Min(s.y, s.z)) < 0.05f ? 1 : 2);
    }

    // ==========================================================  COUCH

    /// <summary>
    /// A couch of random length: now and then a small two-seater, otherwise a
    /// three-seater.
    /// </summary>
    public static FurniturePiece Couch(TileBuildContext ctx)
    {
        // Mostly two meters and a bit; the small two-seater is the rarer find.
        bool small = ctx.Chance(0.30f);
        // Two-seaters are always 1.6m. Three-seaters range from 2.0 to 2.3m.
        float length = small ? 1.6f : ctx.Range(2f, 2.3f);
        return Couch(ctx, length, small ? 2 : 3);
    }

    /// <summary>
    /// seats must be at least 1, since both styles divide the inner width by it. w must exceed 0.44
    /// so the rolled-arm space between the arms stays positive.
    /// </summary>
    public static FurniturePiece Couch(TileBuildContext ctx, float w, int seats)
    {
        string fab = ctx.Pick(Fabrics);
        // Rolled arms over track arms, 55/45.
        return ctx.Chance(0.55f)
            ? RolledArmSofa(ctx, w, seats, fab)
            : TrackArmSofa(ctx, w, seats, fab);
    }

    /// <summary>
    /// Rolled-arm sofa: an upholstered base over a dark dust ruffle, thick
    /// rounded arms, a tall rounded back, and per seat a bottom cushion plus a
    /// slightly jittered back cushion.
    /// </summary>
    private static FurniturePiece RolledArmSofa(TileBuildContext ctx, float w,
        int seats, string fab)
    {
        var p = new FurniturePiece("home_couch");
        // The base is 3cm narrower than the seat deck, and the ruffle 8cm narrower. The ruffle
        // spans 0 to 0.024m and the base starts at 0.02m, so they overlap slightly and leave no
        // gap.
        Soft(p, fab, new Vector3(0f, 0.11f, 0.01f),
            new Vector3(w - 0.03f, 0.18f, 0.9f), 0.012f);
        Soft(p, Dark, new Vector3(0f, 0.012f, 0.01f),
            new Vector3(w - 0.08f, 0.024f, 0.84f), 0.008f);
        Soft(p, fab, new Vector3(0f, 0.3f, 0f), // seat deck
            new Vector3(w, 0.2f, 0.92f), 0.03f);
        // arms
        foreach (float sx in new[] { -1f, 1f })
        {
            // Arm centers sit 0.11 in from the ends and are then pushed 1cm further out, so each
            // 0.22-wide arm overhangs the deck by 1cm.
            float cx = sx * (w / 2f - 0.11f);
            Soft(p, fab, new Vector3(cx + sx * 0.01f, 0.49f, 0.01f),
                new Vector3(0.22f, 0.44f, 0.88f), 0.1f);
        }
        // rolled back
        Soft(p, fab, new Vector3(0f, 0.64f, -0.36f),
            new Vector3(w - 0.2f, 0.68f, 0.2f), 0.09f);
        // seat cushions between the arms, back cushions tilted
        float inner = w - 0.44f;
        // The inner width is the deck minus the two 0.22 arms. For w=2.2 and 3 seats, inner=1.76
        // and sw≈0.587, giving seat cushions about 0.575 wide.
        float sw = inner / seats;
        for (int i = 0; i < seats; i++)
        {
            // Each cushion is centered in its slot, from -inner/2 + sw/2 up to inner/2 - sw/2.
            float cx = -inner / 2f + sw * (i + 0.5f);
            Soft(p, fab, new Vector3(cx, 0.475f, 0.07f),
                new Vector3(sw - 0.012f, 0.16f, 0.66f), 0.055f);
            // Every back cushion draws its own tilt: pitch -13±3°, plus up to ±2° yaw and ±2.5°
            // roll. Matching cushions therefore never line up exactly.
            var q = Quaternion.Euler(-13f + ctx.Range(-3f, 3f),
                ctx.Range(-2f, 2f), ctx.Range(-2.5f, 2.5f));
            Soft(p, fab, new Vector3(cx, 0.76f, -0.18f),
                new Vector3(sw - 0.03f, 0.42f, 0.2f), 0.09f, q);
        }
        // y is the throw pillows' center height, and d is the depth used to place them 0.34m in
        // front of the back edge.
        Throws(ctx, p, w, 0.92f, 0.72f);
        // One box covers the whole sofa, 0 to 0.9m high, over the full width and depth.
        p.Collide(new Vector3(0f, 0.45f, 0f), new Vector3(w, 0.9f, 0.92f));
        return p;
    }

    /// <summary>
    /// Track-arm sofa: four splayed walnut legs under an upholstered base,
    /// slim square arms, a low back, a seat slab and one back cushion per seat
    /// leaning back 9°.
    /// </summary>
    private static FurniturePiece TrackArmSofa(TileBuildContext ctx, float w,
        int seats, string fab)
    {
        var p = new FurniturePiece("home_couch");
        // Each foot is 5cm in from the end at ±0.39, and each top is 10cm in at ±0.34, so the legs
        // splay outward toward the floor.
        foreach (float s in new[] { -1f, 1f })
            foreach (float f in new[] { -1f, 1f })
                p.Rod(Walnut, new Vector3(s * (w / 2f - 0.05f), 0f, f * 0.39f),
                    new Vector3(s * (w / 2f - 0.1f), 0.15f, f * 0.34f), 0.018f, 8);
        // The base spans 0.15 to 0.35m, starting where the leg tops end.
        Soft(p, fab, new Vector3(0f, 0.25f, 0f),
            new Vector3(w, 0.2f, 0.88f), 0.02f);
        // arms
        foreach (float s in new[] { -1f, 1f })
            Soft(p, fab, new Vector3(s * (w / 2f - 0.08f), 0.41f, 0f),
                new Vector3(0.16f, 0.52f, 0.88f), 0.025f);
        // back
        Soft(p, fab, new Vector3(0f, 0.58f, -0.36f),
            new Vector3(w - 0.3f, 0.5f, 0.16f), 0.025f);
        // seat slab
        Soft(p, fab, new Vector3(0f, 0.43f, 0.06f),
            new Vector3(w - 0.33f, 0.15f, 0.68f), 0.045f);
        // back cushions: 9° lean
        float sw = (w - 0.34f) / seats;
        // Cushion slots use w-0.34, 1cm wider than the w-0.33 seat slab. For w=1.6 and 2 seats,
        // sw=0.63 and each cushion is 0.615 wide.
        for (int i = 0; i < seats; i++)
        {
            float cx = -(w - 0.34f) / 2f + sw * (i + 0.5f);
            var q = Quaternion.Euler(-9f, 0f, 0f);
            var v = new Vector3(cx, 0.71f, -0.21f); // bottom behind the slab
            Soft(p, fab, v, new Vector3(sw - 0.015f, 0.36f, 0.14f), 0.05f, q);
        }
        // The lower y (0.65 vs 0.72) matches this style's lower back.
        Throws(ctx, p, w, 0.88f, 0.65f);
        p.Collide(new Vector3(0f, 0.42f, 0f), new Vector3(w, 0.84f, 0.88f));
        return p;
    }

    /// <summary>
    /// When the pillow roll hits, the left pillow (s=-1) always appears and the right one appears
    /// 70% of the time. Both use one accent. The draped strip is rolled separately.
    /// </summary>
    private static void Throws(TileBuildContext ctx, FurniturePiece p, float w,
        float d, float y)
    {
        if (ctx.Chance(0.65f))
        {
            string a = ctx.Pick(Accents);
            foreach (float s in new[] { -1f, 1f })
            {
                if (s > 0 && !ctx.Chance(0.7f)) continue;
                // Yaw and roll are mirrored by s, so the two pillows lean in opposite directions.
                float x = s * (w / 2f - 0.42f), yaw = s * -24f, rz = s * ctx.Range(4f, 10f);
                Soft(p, a,
                    new Vector3(x, y, -d / 2f + 0.34f),
                    new Vector3(0.4f, 0.38f, 0.13f), 0.07f,
                    Quaternion.Euler(-22f, yaw, rz));
            }
        }
        // a folded strip draped over one arm: the top and the hanging side
        if (ctx.Chance(0.25f))
        {
            // The draped arm picks its own side and accent, independent of the pillows.
            float s = ctx.Chance(0.5f) ? -1f : 1f;
            string a = ctx.Pick(Accents);
            // The strip is centered 0.11 in from the end, which is the rolled-arm center line.
            float x = s * (w / 2f - 0.11f);
            Soft(p, a, new Vector3(x, y + 0.02f, 0.05f),
                new Vector3(0.30f, 0.035f, 0.46f), 0.012f);
            // The hanging side spans y-0.25 to y+0.01, meeting the top strip at the outer edge.
            Soft(p, a, new Vector3(s * (w / 2f - 0.005f), y - 0.12f, 0.05f),
                new Vector3(0.03f, 0.26f, 0.46f), 0.012f);
        }
    }

    // ==========================================================  RECLINER
    /// <summary>
    /// Club recliner: seat/back/arms as big rounded panels on a metal-footed
    /// base, a leg rest that is either tucked or raised, and a walnut dowel on
    /// one side.
    /// </summary>
    public static FurniturePiece Recliner(TileBuildContext ctx, bool? reclined = null)
    {
        // reclined forces the pose. Null gives an even chance of open or closed.
        var p = new FurniturePiece("home_recliner");
        // Recliners come out leather 60% of the time; armchairs do so only 25% of the time.
        string fab = ctx.Chance(0.6f) ? ctx.Pick(Leathers) : ctx.Pick(Fabrics);
        bool open = reclined ?? ctx.Chance(0.5f);

        // ---- base: upholstered plinth on a black metal foot
        Soft(p, fab, new Vector3(0f, 0.13f, -0.02f), new Vector3(0.90f, 0.20f, 0.86f), 0.03f);
        Soft(p, "furn_metal_black", new Vector3(0f, 0.015f, -0.02f), new Vector3(0.82f, 0.03f, 0.78f), 0.008f);

        // ---- arms
        foreach (float s in new[] { -1f, 1f })
        {
            float x = s * 0.37f;
            Soft(p, fab, new Vector3(x, 0.4175f, -0.03f),
                new Vector3(0.24f, 0.575f, 0.88f), 0.11f);
        }

        // ---- seat cushion
        Soft(p, fab, new Vector3(0f, 0.45f, 0.06f), new Vector3(0.52f, 0.18f, 0.68f), 0.065f);

        // ---- back, tilted further when reclined, turning about a hinge at
        //      the rear of the seat
        float tilt = open ? -30f : -14f;
        // The offset is rotated before being added to the hinge, so the back pivots about the rear
        // of the seat rather than about its own center.
        var back = Quaternion.Euler(tilt, 0f, 0f);
        var hinge = new Vector3(0f, 0.46f, -0.27f);
        Soft(p, fab, hinge + back * new Vector3(0f, 0.36f, -0.08f),
            new Vector3(0.66f, 0.78f, 0.13f), 0.05f, back);
        // lumbar split reading as three cushions
        for (int i = 0; i < 3; i++)
        {
            // The three cushions step 0.215 up the tilted back. The top one is 3cm thicker.
            Soft(p, fab, hinge + back * new Vector3(0f, 0.15f + i * 0.215f, 0.05f),
                new Vector3(0.54f, 0.23f, 0.17f + (i == 2 ? 0.03f : 0f)), 0.085f, back);
        }

        // ---- leg rest: closed, it hangs under the seat front; open, it is
        //      raised on two metal struts
        if (open)
        {
            // Raised, the rest spans z 0.47 to 0.87, beyond the main collider's front edge at
            // 0.47.
            Soft(p, fab, new Vector3(0f, 0.37f, 0.67f), new Vector3(0.52f, 0.13f, 0.40f), 0.055f,
                Quaternion.Euler(7f, 0f, 0f));
            foreach (float s in new[] { -1f, 1f })
                p.Rod("furn_metal_black", new Vector3(s * 0.2f, 0.17f, 0.39f),
                    new Vector3(s * 0.2f, 0.31f, 0.63f), 0.012f, 8);
            // This collider exists only when open, covering the raised rest down to the floor.
            p.Collide(new Vector3(0f, 0.2f, 0.67f), new Vector3(0.52f, 0.4f, 0.40f));
        }
        else
        {
            // Closed, the rest is a 6cm panel hanging under the seat front.
            Soft(p, fab, new Vector3(0f, 0.25f, 0.42f), new Vector3(0.52f, 0.26f, 0.06f), 0.025f);
        }

        // walnut dowel along the arm's outer face
        p.Rod(Walnut, new Vector3(0.495f, 0.3f, 0.14f),
            new Vector3(0.52f, 0.43f, 0.22f), 0.014f, 8);

        // The dowel is on the +x side only.
        p.Collide(new Vector3(0f, 0.45f, 0f), new Vector3(0.98f, 0.9f, 0.94f));
        return p;
    }

    // ==========================================================  ARMCHAIR
    public static FurniturePiece Armchair(TileBuildContext ctx)
    {
        // The fabric is chosen first, so both club and wingback share the same 25% leather odds.
        string fab = ctx.Chance(0.25f) ? ctx.Pick(Leathers) : ctx.Pick(Fabrics);
        return ctx.Chance(0.5f) ? ClubChair(ctx, fab) : Wingback(ctx, fab);
    }

    // -------------------------------------------------- club chair
    /// <summary>
    /// Club chair: four short turned walnut feet, an upholstered base, big
    /// panel arms, a back panel framed by two angled posts, a deep seat
    /// cushion and a leaning headrest, sometimes with an accent throw.
    /// </summary>
    private static FurniturePiece ClubChair(TileBuildContext ctx, string fab)
    {
        var p = new FurniturePiece("home_armchair");
        // turned wood feet under the base
        foreach (float s in new[] { -1f, 1f })
            foreach (float f in new[] { -1f, 1f })
                p.Lathe("old_wood_dark", new Vector3(s * 0.41f, 0f, f * 0.37f),
                    new[] { new Vector2(0.022f, 0f), new Vector2(0.030f, 0.02f),
                            new Vector2(0.034f, 0.05f), new Vector2(0.030f, 0.07f) },
                    10, 0f);
        // the base under the cushion
        Soft(p, fab, new Vector3(0f, 0.21f, 0f), new Vector3(0.94f, 0.28f, 0.90f), 0.05f);
        // ---- arms: big vertical panels (the thing that makes the silhouette)
        foreach (float s in new[] { -1f, 1f })
        {
            float px = s * 0.38f;
            // As on the sofa, the arms sit 2cm further out than their nominal ±0.38.
            Soft(p, fab, new Vector3(px + s * 0.02f, 0.485f, 0f),
                new Vector3(0.22f, 0.35f, 0.84f), 0.10f);
        }
        // ---- back panel
        Soft(p, fab, new Vector3(0f, 0.58f, -0.36f), new Vector3(0.56f, 0.56f, 0.18f), 0.07f);
        // the posts framing the back panel, angled inward
        foreach (float s in new[] { -1f, 1f })
            Soft(p, fab, new Vector3(s * 0.27f, 0.56f, -0.31f), new Vector3(0.24f, 0.50f, 0.17f), 0.07f,
                Quaternion.Euler(0f, s * -35f, 0f));
        // ---- cushion: deep, slightly recessed from the arms
        Soft(p, fab, new Vector3(0f, 0.43f, 0.07f), new Vector3(0.56f, 0.17f, 0.68f), 0.06f);
        // ---- headrest: the permanent recline wedge
        Soft(p, fab, new Vector3(0f, 0.70f, -0.20f), new Vector3(0.50f, 0.36f, 0.16f), 0.08f,
            Quaternion.Euler(-12f, 0f, 0f));
        // This adds a pillow 40% of the time, in an accent fabric.
        if (ctx.Chance(0.4f))
            // accent pillow against the back
            Soft(p, ctx.Pick(Accents),
                new Vector3(0.05f, 0.66f, -0.09f), new Vector3(0.36f, 0.34f, 0.12f), 0.07f,
                Quaternion.Euler(-20f, 10f, 6f));
        p.Collide(new Vector3(0f, 0.43f, 0f), new Vector3(0.98f, 0.86f, 0.9f));
        return p;
    }

    // -------------------------------------------------- wingback
    private static FurniturePiece Wingback(TileBuildContext ctx, string fab)
    {
        var p = new FurniturePiece("home_armchair");

        // legs under the base: bent front legs, raked back legs.
        foreach (float s in new[] { -1f, 1f })
        {
            // Each front leg is two rods meeting at a knee 12cm below the base, with the foot back
            // under the top.
            Vector3 top = new(s * 0.34f, 0.2f, 0.32f);
            Vector3 kneeV = top + new Vector3(s * 0.01f, -0.12f, 0.02f);
            p.Rod(Walnut, top, kneeV, 0.022f, 8);
            p.Rod(Walnut, kneeV,
                new Vector3(top.x, 0f, top.z - 0.01f), 0.016f, 8);
            p.Rod(Walnut,   // the raked back leg to its foot
                new Vector3(s * 0.34f, 0.2f, -0.32f),
                new Vector3(s * 0.35f, 0f, -0.37f), 0.018f, 8);
        }

        // base.
        Soft(p, fab, new Vector3(0f, 0.28f, 0f), new Vector3(0.84f, 0.16f, 0.84f), 0.025f);

        // deep cushion.
        Soft(p, fab, new Vector3(0f, 0.42f, 0.04f),
            new Vector3(0.64f, 0.14f, 0.70f), 0.05f);

        // back
        Quaternion raked = Quaternion.Euler(-7f, 0f, 0f);
        // The back cushion uses the same rake, so it lies flat against this panel.
        Soft(p, fab, new Vector3(0f, 0.82f, -0.35f),
            new Vector3(0.80f, 0.90f, 0.13f), 0.04f, raked);

        foreach (float s in new[] { -1f, 1f })
        {
            float x = s * 0.37f;

            // wing
            Soft(p, fab, new Vector3(x, 0.90f, -0.22f),
                new Vector3(0.09f, 0.50f, 0.30f), 0.035f,
                Quaternion.Euler(-4f, s * 14f, 0f));

            // arm
            Soft(p, fab, new Vector3(x + s * -0.005f, 0.535f, 0.07f),
                new Vector3(0.12f, 0.33f, 0.66f), 0.055f);
        }

        // back cushion
        Soft(p, fab, new Vector3(0f, 0.72f, -0.25f),
            new Vector3(0.60f, 0.46f, 0.12f), 0.06f, raked);

        p.Collide(new Vector3(0f, 0.55f, 0f),
            new Vector3(0.84f, 1.10f, 0.84f));

        return p;
    }
}
