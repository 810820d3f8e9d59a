using DunGen;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// The tall "Stretched" dining set: a square 78cm table standing 1.42m high
/// on four square legs with an X-brace near the floor, and chairs with high
/// seats, arm rails, side stretchers and a tall back (slats or a solid
/// panel), the back legs running up to the top rail.
/// </summary>
internal static class HomeStretched
{
    public const string Wood = "home_stretch_wood";
    public const string Cushion = "home_stretch_cushion";

    /// <summary>
    /// Seat is the seat-frame height, Arm is the front-leg and arm-rail height, and BackTop is the
    /// back-leg top. W and D are the chair footprint, and Leg is the leg thickness.
    /// </summary>
    const float Seat = 0.98f, BackTop = 2.15f, Arm = 1.32f;
    const float W = 0.56f, D = 0.52f, Leg = 0.048f;

    public static void RegisterMaterials()
    {
        MaterialLibrary.Register(Wood, GameWood.MapleDark, GameWood.Smooth(0.35f),
            tint: GameWood.Tint(new Color(0.36f, 0.24f, 0.17f)));
        MaterialLibrary.Register(Cushion, () => FurnitureTextureGen.Fabric, 0.08f,
            tint: new Color(0.42f, 0.43f, 0.45f));
    }

    // ============================================================  SET
    /// <summary>The set as one piece: table plus three chairs around it.</summary>
    public static FurniturePiece Set(TileBuildContext ctx)
    {
        var p = new FurniturePiece("stretched_set");
        p.Merge(Table(ctx), Vector3.zero, 0f);
        // Three chairs take three sides at about 0.8m from center. The -z side is left empty. Each
        // rotation is jittered by up to ±6 to ±8°.
        p.Merge(Chair(ctx, slats: false), new Vector3(0f, 0f, 0.78f), 180f + ctx.Range(-6f, 6f));
        p.Merge(Chair(ctx, slats: true), new Vector3(-0.80f, 0f, 0f), 90f + ctx.Range(-8f, 8f));
        p.Merge(Chair(ctx, slats: false), new Vector3(0.80f, 0f, 0.02f), -90f + ctx.Range(-8f, 8f));
        return p;
    }

    // ============================================================  TABLE
    public static FurniturePiece Table(TileBuildContext ctx)
    {
        var p = new FurniturePiece("stretched_table");
        const float Span = 0.78f;
        // Apron and legs are built to 1.38m, 4cm below the 1.42m top height.
        Kit.Top(p, Wood, new Vector3(0f, 1.42f, 0f), Span, Span, 0.04f);
        Kit.Apron(p, Wood, Span, Span, 1.38f, h: 0.12f, inset: 0.06f, t: 0.024f);
        Kit.SquareLegs(p, Wood, Span, Span, 1.38f, 0.06f, 0.05f);

        // X-brace near the floor, its ends reaching the legs.
        float l = Span / 2f - 0.08f;
        // The ends reach l along both x and z, so each diagonal brace is 2·l·√2 long. With l =
        // 0.39 - 0.08 = 0.31, that is about 0.877m.
        p.Top(Wood, new Vector3(0f, 0.24f, 0f), new Vector3(2f * l * 1.4142f, 0.04f, 0.035f), 0.004f,
            Quaternion.Euler(0f, 45f, 0f));
        p.Top(Wood, new Vector3(0f, 0.24f, 0f), new Vector3(2f * l * 1.4142f, 0.04f, 0.035f), 0.004f,
            Quaternion.Euler(0f, -45f, 0f));
        // block where the two braces cross
        p.Top(Wood, new Vector3(0f, 0.24f, 0f), new Vector3(0.08f, 0.05f, 0.08f), 0.004f,
            Quaternion.Euler(0f, 45f, 0f));

        p.Collide(new Vector3(0f, 0.71f, 0f), new Vector3(Span, 1.42f, Span));
        // The scrap spot sits on the top surface, slightly off center.
        p.AddSpot(new Vector3(0.1f, 1.42f, 0.05f), ScrapKind.Tabletop);
        return p;
    }

    // ============================================================  CHAIR
    /// <summary>
    /// slats: nine vertical back slats; otherwise a solid back panel with a
    /// stile along each side.
    /// </summary>
    public static FurniturePiece Chair(TileBuildContext ctx, bool slats)
    {
        var p = new FurniturePiece("stretched_chair");
        // 0.256 = W/2 - Leg/2, so the legs sit flush with the chair's sides. fz does the same
        // front to back: 0.26 - 0.024 = 0.236.
        float sx = 0.256f;
        float fz = D / 2f - Leg / 2f;
        // front legs up to the arm, back legs up to the top rail, both
        // tapering to the foot
        foreach (float s in new[] { -1f, 1f })
        {
            float x = s * sx;
            // Front legs stop at the arm rail and back legs run up to BackTop. Both taper to 85%
            // at the foot, and the back legs start 5% thicker.
            p.Leg(Wood, new Vector3(x, Arm, fz), new Vector3(x, 0f, fz), Leg, Leg * 0.85f);
            p.Leg(Wood, new Vector3(x, BackTop, -fz), new Vector3(x, 0f, -fz), Leg * 1.05f, Leg * 0.85f);
            // the two side stretchers: a low one and one just under the seat
            p.Top(Wood, new Vector3(x, 0.200f, 0f), new Vector3(0.026f, 0.034f, 2f * fz), 0.004f);
            // This stretcher sits just under the seat apron.
            p.Top(Wood, new Vector3(x, 0.539f, 0f), new Vector3(0.022f, 0.030f, 2f * fz), 0.004f);
            // arm rail on top of the front leg, reaching past it at the front
            p.Top(Wood, new Vector3(x, Arm + 0.0175f, 0.02f),
                new Vector3(Leg * 1.25f, 0.035f, 2f * fz + 0.06f), 0.008f);
        }
        // low front and back rails between the legs
        p.Top(Wood, new Vector3(0f, 0.200f, fz), new Vector3(W - Leg, 0.034f, 0.026f), 0.004f);
        p.Top(Wood, new Vector3(0f, 0.200f, -fz), new Vector3(W - Leg, 0.034f, 0.026f), 0.004f);

        // the apron under the seat
        Kit.Apron(p, Wood, W, D, Seat, h: 0.09f, inset: 0f, t: 0.03f);
        // the seat: a frame top under the cushion
        p.Top(Wood, new Vector3(0f, Seat - 0.015f, 0f), new Vector3(W - 0.02f, 0.03f, D - 0.02f), 0.006f);
        // The cushion is 8cm narrower and 7cm shallower than the seat and shifted 1cm forward.
        p.SoftBox(Cushion, new Vector3(0f, Seat + 0.037f, 0.01f),
            new Vector3(W - 0.08f, 0.075f, D - 0.07f), 0.03f, null, 2);

        // back: a top rail and a lower comb rail between the back legs, with
        // slats or a panel between them
        float comb = 1.06f, topE = 2.10f, bw = W - 2 * Leg;
        // bw is the gap between the back legs (0.464). The rails are 2cm longer so they reach into
        // both legs.
        p.Top(Wood, new Vector3(0f, topE, -fz), new Vector3(bw + 0.02f, 0.1f, 0.04f), 0.010f);
        p.Top(Wood, new Vector3(0f, comb, -fz), new Vector3(bw + 0.02f, 0.05f, 0.03f), 0.006f);
        // Nine slots of bw/9 ≈ 0.052, each slat 1.6cm narrower than its slot. Height is 2.10 -
        // 1.06 - 0.05 = 0.99m.
        if (slats)
            for (int i = 0; i < 9; i++)
                p.Top(Wood,
                    new Vector3(-bw / 2f + (i + 0.5f) * bw / 9f, (comb + topE) / 2f, -fz),
                    new Vector3(bw / 9f - 0.016f, topE - comb - 0.05f, 0.018f), 0.003f);
        else
        {
            // The panel sits 4mm behind the leg line, and the stiles 8mm in front of it.
            p.Top(Wood, new Vector3(0f, (comb + topE) / 2f, -fz - 0.004f),
                new Vector3(bw, topE - comb, 0.016f), 0.003f);
            foreach (float s in new[] { -1f, 1f })
                p.Top(Wood,
                    new Vector3(s * (bw / 2f - 0.025f), (comb + topE) / 2f, -fz + 0.008f),
                    new Vector3(0.05f, topE - comb, 0.014f), 0.004f);
        }

        // Two boxes cover the chair: the seat block from the floor to Seat, and an 8cm slab along
        // the back legs from Seat to BackTop.
        p.Collide(new Vector3(0f, Seat / 2f, 0f), new Vector3(W, Seat, D));
        p.Collide(new Vector3(0f, (Seat + BackTop) / 2f, -fz), new Vector3(W, BackTop - Seat, 0.08f));
        return p;
    }
}
