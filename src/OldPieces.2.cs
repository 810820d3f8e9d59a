/*
 * Registers the named materials used by the old, decayed furniture and builds seven procedural
 * pieces from bevelled boxes, rods, lathes and cylinders: a couch, a nightstand, a dresser, a book
 * scatter, a suitcase, a chair and a radiator. Every builder makes its random choices through the
 * TileBuildContext passed in, places parts in the piece's local space, and returns a fresh
 * FurniturePiece. All builders but Books then give the piece collision, and the couch, nightstand
 * and dresser also add a Tabletop spot. The builders also use "furn_metal" and "furn_paper", which
 * RegisterMaterials does not register.
 */
using System;
using UnityEngine;

namespace BackroomsLevel0;

// Decayed furniture, stained and fallen: a spring-loose couch, a drawer hanging out of a
// nightstand, a scatter of books and one suitcase. Rarer than the ordinary pieces.
internal static class OldPieces
{
    //======================================================================================
    // Materials.
    //======================================================================================

    public const string Wood = "old_wood";
    public const string WoodDark = "old_wood_dark";
    public const string Stain = "old_stain";
    public const string Foam = "old_foam";
    public const string Leather = "old_leather";
    public const string Strap = "old_strap";
    public const string Rust = "old_rust";
    public const string Paint = "old_paint";

    /// <summary>
    /// Fabrics[i] is registered with tints[i] in RegisterMaterials, so this array must not grow
    /// past the four tints there, or the loop throws an IndexOutOfRangeException.
    /// </summary>
    private static readonly string[] Fabrics = { "old_fabric_olive", "old_fabric_rust", "old_fabric_mustard", "old_fabric_blue" };
    /// <summary>
    /// Covers[i] pairs with coverTints[i] in the same way, and both hold five entries.
    /// </summary>
    private static readonly string[] Covers = { "old_book_red", "old_book_blue", "old_book_green", "old_book_tan", "old_book_brown" };

    public static void RegisterMaterials()
    {
        // Wood and WoodDark share the wood texture and differ only in the third argument and the
        // tint.
        MaterialLibrary.Register(Wood, () => FurnitureTextureGen.Wood, 0.25f, 0f, false, new Color(0.66f, 0.54f, 0.43f), 1f, null);
        MaterialLibrary.Register(WoodDark, () => FurnitureTextureGen.Wood, 0.30f, 0f, false, new Color(0.42f, 0.30f, 0.22f), 1f, null);
        MaterialLibrary.Register(Stain, () => FurnitureTextureGen.Fabric, 0.05f, 0f, false, new Color(0.24f, 0.21f, 0.16f), 1f, null);
        MaterialLibrary.Register(Foam, () => FurnitureTextureGen.Fabric, 0.05f, 0f, false, new Color(0.82f, 0.74f, 0.52f), 1f, null);
        MaterialLibrary.Register(Leather, () => FurnitureTextureGen.Fabric, 0.30f, 0f, false, new Color(0.40f, 0.24f, 0.15f), 1f, null);
        MaterialLibrary.Register(Strap, () => FurnitureTextureGen.Fabric, 0.30f, 0f, false, new Color(0.22f, 0.14f, 0.09f), 1f, null);
        // Rust is the only material with a non-zero fourth argument, and the only one on the
        // painted-pipe texture.
        MaterialLibrary.Register(Rust, () => FurnitureTextureGen.PaintedPipe, 0.25f, 0.3f, false, new Color(0.40f, 0.34f, 0.26f), 1f, null);
        MaterialLibrary.Register(Paint, () => FurnitureTextureGen.Plastic, 0.10f, 0f, false, new Color(0.70f, 0.66f, 0.52f), 1f, null);
        for (int i = 0; i < Fabrics.Length; i++)
        {
            var tints = new[] { new Color(0.42f, 0.43f, 0.30f), new Color(0.47f, 0.31f, 0.23f), new Color(0.56f, 0.46f, 0.26f), new Color(0.33f, 0.37f, 0.43f) };
            // tints[i] is read when Register is called, outside the lambda, so the loop variable
            // is not captured by the texture factory.
            MaterialLibrary.Register(Fabrics[i], () => FurnitureTextureGen.Fabric, 0.05f, 0f, false, tints[i], 1f, null);
        }
        var coverTints = new[] { new Color(0.45f, 0.16f, 0.14f), new Color(0.20f, 0.27f, 0.38f), new Color(0.22f, 0.32f, 0.22f), new Color(0.60f, 0.48f, 0.30f), new Color(0.32f, 0.20f, 0.13f) };
        for (int i = 0; i < Covers.Length; i++)
            MaterialLibrary.Register(Covers[i], () => FurnitureTextureGen.Fabric, 0.20f, 0f, false, coverTints[i], 1f, null);
    }

    //======================================================================================
    // Builders.
    //======================================================================================

    // A loose-springed three-seater, darker for the stain of years, a cushion or two
    // left where they fell.
    public static FurniturePiece OldCouch(TileBuildContext ctx)
    {
        var p = new FurniturePiece("old_couch");
        // One fabric is picked for the whole couch, so the deck, arms, back and every cushion
        // match.
        string fabric = ctx.Pick(Fabrics);
        float w = ctx.Range(1.9f, 2.2f); // x
        float d = 0.84f; // z

        // Legs, dark wood.
        foreach (float lx in new[] { -1f, 1f })
            foreach (float lz in new[] { -1f, 1f })
                p.Lathe(WoodDark, new Vector3(lx * (w / 2f - 0.11f), 0f, lz * (d / 2f - 0.09f)),
                    new[] { new Vector2(0.025f, 0f), new Vector2(0.033f, 0.025f), new Vector2(0.034f, 0.05f), new Vector2(0.028f, 0.07f) }, 10, 0f);

        // The sagging spring deck.
        p.BevelBox(fabric, new Vector3(0f, 0.22f, 0f), new Vector3(w - 0.30f, 0.30f, d), 0.03f);

        // Arms with rolled tops, then the back; now and then a strip of foam torn loose
        // on top of one arm.
        foreach (float ax in new[] { -1f, 1f })
        {
            // The arm centre sits 0.10 in from each end, half of its 0.20 width, so its outer face
            // is flush with ±w/2; with w = 2.0 it spans 0.80 to 1.00.
            float wx = ax * (w / 2f - 0.10f);
            p.BevelBox(fabric, new Vector3(wx, 0.34f, -0.02f), new Vector3(0.20f, 0.54f, d), 0.05f);
            // The rolled top runs from 0.10 inside the back edge to the front edge. It falls 0.02
            // toward the front and is nudged 0.01 outward by ax.
            p.Rod(fabric, new Vector3(wx + ax * 0.01f, 0.60f, -d / 2f + 0.10f), new Vector3(wx + ax * 0.01f, 0.58f, d / 2f), 0.10f, 14, true);
        }
        // The back is w - 0.38 wide while the gap between the arms is w - 0.40, so it overlaps
        // each arm's inner face by 0.01.
        p.BevelBox(fabric, new Vector3(0f, 0.48f, -d / 2f + 0.08f), new Vector3(w - 0.38f, 0.66f, 0.20f), 0.05f);
        if (ctx.Chance(0.6f))
        {
            // A coin flip picks the left or right arm, and the strip uses that arm's centre x.
            float plankX = (ctx.Chance(0.5f) ? -1f : 1f) * (w / 2f - 0.10f);
            p.BevelBox(Foam, new Vector3(plankX, 0.70f - 0.005f, ctx.Range(-0.1f, 0.2f)),
                new Vector3(0.12f, 0.012f, ctx.Range(0.12f, 0.25f)), 0.004f,
                Quaternion.Euler(0f, ctx.Range(-20f, 20f), 0f));
        }

        // Three cushions, one of them sometimes fallen to the floor in front.
        float boardW = (w - 0.40f - 0.04f) / 3f;
        // -1 matches no loop index, so in 70% of couches every seat cushion stays on the deck.
        int gone = ctx.Chance(0.3f) ? ctx.RangeInt(0, 3) : -1;
        for (int i = 0; i < 3; i++)
        {
            // Cushions start 0.01 inside the left arm's inner face and step by their width plus a
            // 0.01 gap. With w = 2.0, boardW = 0.52 and the centres are -0.53, 0 and 0.53, which
            // leaves 0.01 before the right arm.
            float cx = -w / 2f + 0.20f + 0.01f + boardW / 2f + i * (boardW + 0.01f);
            // The fallen cushion lies on the floor at y 0.09 and z d + 0.05, beyond the front edge
            // at d/2, and it is left outside the collision box.
            if (i == gone)
            {
                p.BevelBox(fabric, new Vector3(cx + ctx.Range(-0.2f, 0.2f), 0.09f, d + 0.05f),
                    new Vector3(boardW, 0.14f, d - 0.22f), 0.045f,
                    Quaternion.Euler(ctx.Range(-8f, 8f), ctx.Range(-40f, 40f), ctx.Range(-12f, 12f)));
            }
            else
            {
                float sag = ctx.Range(0f, 0.035f);
                // Sag both lowers the cushion and thins it, so its top lands at 0.51 - 1.5 * sag.
                // The piping is set 0.01 below that top.
                p.BevelBox(fabric, new Vector3(cx + ctx.Range(-0.03f, 0.03f), 0.44f - sag, 0.08f + ctx.Range(-0.02f, 0.06f)),
                    new Vector3(boardW, 0.14f - sag, d - 0.22f), 0.045f,
                    Quaternion.Euler(ctx.Range(-5f, 5f), ctx.Range(-6f, 6f), ctx.Range(-5f, 5f)));
                // A piping seam along the front edge of the cushion.
                p.Rod(fabric, new Vector3(cx - boardW / 2f + 0.03f, 0.50f - sag * 1.5f, d / 2f - 0.03f),
                    new Vector3(cx + boardW / 2f - 0.03f, 0.50f - sag * 1.5f, d / 2f - 0.03f), 0.007f, 5, false);
                // The stain's centre, 0.512 - sag, sits 0.002 + 0.5 * sag above the sagged cushion
                // top.
                if (ctx.Chance(0.5f))
                    p.BevelBox(Stain, new Vector3(cx + ctx.Range(-0.1f, 0.1f), 0.512f - sag, 0.1f + ctx.Range(-0.1f, 0.15f)),
                        new Vector3(ctx.Range(0.12f, 0.3f), 0.006f, ctx.Range(0.1f, 0.22f)), 0.003f,
                        Quaternion.Euler(0f, ctx.Range(0f, 90f), 0f));
            }

            // Back cushions, some slumped forward.
            bool flatArms = ctx.Chance(0.2f);
            // flatArms is drawn again for each cushion, so each back cushion decides separately.
            // At 20% it lies tilted -60° on the seat at y 0.58. Otherwise it leans back at y 0.7,
            // z -0.2, pitched between -25° and -8°.
            p.BevelBox(fabric,
                flatArms ? new Vector3(cx, 0.34f + 0.24f, 0f) : new Vector3(cx + ctx.Range(-0.02f, 0.02f), 0.7f, -0.2f),
                new Vector3(boardW, 0.38f, 0.16f), 0.05f,
                flatArms ? Quaternion.Euler(-60f, ctx.Range(-10f, 10f), 0f)
                         : Quaternion.Euler(ctx.Range(-25f, -8f), ctx.Range(-6f, 6f), ctx.Range(-4f, 4f)));
        }

        // The unrotated box runs from the floor to 0.84 over the full width and d + 0.04 in depth.
        p.Collide(new Vector3(0f, 0.42f, 0f), new Vector3(w, 0.84f, d + 0.04f), 0f);
        // The spot sits at y 0.52, near the seat cushion tops, and uses the Tabletop kind.
        p.AddSpot(new Vector3(0f, 0.30f + 0.22f, 0.1f), ScrapKind.Tabletop);
        return p;
    }

    // A squat little bedside: a split in the top, the drawer sometimes standing out,
    // and a book left on it now and then.
    public static FurniturePiece Nightstand(TileBuildContext ctx)
    {
        var p = new FurniturePiece("nightstand");
        // The top below is three strips, each (d - 0.012) / 3 deep and set at thirds of d, which
        // leaves 0.004 gaps between them. The strips span h - 0.004 to h + 0.020.
        float w = 0.6f, d = 0.44f, h = 0.6f;

        // Top with a split running across it.
        for (int i = 0; i < 3; i++)
            p.BevelBox(Wood, new Vector3(0f, h + 0.008f, -d / 2f + (i + 0.5f) * d / 3f),
                new Vector3(w, 0.024f, (d - 0.012f) / 3f), 0.004f);

        // The legs rise from the floor to h - 0.004, exactly the underside of the top strips.
        foreach (float lx in new[] { -w / 2f + 0.04f, w / 2f - 0.04f })
            foreach (float lz in new[] { -d / 2f + 0.03f, d / 2f - 0.03f })
                p.BevelBox(WoodDark, new Vector3(lx, (h - 0.004f) / 2f, lz), new Vector3(0.04f, h - 0.004f, 0.04f), 0.004f);
        // This back board, the two side boards and the board at 0.42 below close the drawer bay,
        // which spans about 0.425 to 0.595.
        p.BevelBox(WoodDark, new Vector3(0f, h - 0.09f, -d / 2f + 0.02f), new Vector3(w - 0.12f, 0.17f, 0.012f), 0.008f);
        foreach (float ex in new[] { -w / 2f + 0.03f, w / 2f - 0.03f })
            p.BevelBox(WoodDark, new Vector3(ex, h - 0.09f, 0f), new Vector3(0.012f, 0.17f, d - 0.1f), 0.008f);
        p.BevelBox(WoodDark, new Vector3(0f, 0.42f, 0f), new Vector3(w - 0.12f, 0.012f, d - 0.1f), 0.008f);
        // The lower board at 0.14 is a shelf under the bay.
        p.BevelBox(Wood, new Vector3(0f, 0.14f, 0f), new Vector3(w - 0.12f, 0.018f, d - 0.1f), 0.003f);

        // The drawer, sometimes pulled open.
        float open = ctx.Chance(0.25f) ? ctx.Range(0.12f, 0.25f) : 0f;
        // Closed, dz = 0.205. Opened by 0.2, dz = 0.405, and the face and knob move out with it.
        float dz = d / 2f - 0.015f + open; // front face, nearer the front edge when pulled forward
        p.BevelBox(Wood, new Vector3(0f, 0.51f, dz), new Vector3(w - 0.13f, 0.15f, 0.02f), 0.004f);
        // The knob sits 0.01 forward of the face centre, which is half the face's 0.02 thickness.
        Kit.Knob(p, "furn_metal", new Vector3(0f, 0.51f, dz + 0.01f), 0.016f, 0.028f);
        // The drawer body is only built when it is pulled out. Its bottom and sides run 0.34 (d -
        // 0.1) back from the face and are centred at dz - 0.17.
        if (open > 0f)
        {
            // What shows of the drawer body sliding past the carcass edge.
            float pullDepth = d - 0.1f;
            p.BevelBox(Wood, new Vector3(0f, 0.44f, dz - pullDepth / 2f),
                new Vector3(w - 0.15f, 0.010f, pullDepth), 0.008f);
            p.BevelBox(Wood, new Vector3(-(w - 0.16f) / 2f, 0.49f, dz - pullDepth / 2f),
                new Vector3(0.010f, 0.1f, pullDepth), 0.008f);
            p.BevelBox(Wood, new Vector3((w - 0.16f) / 2f, 0.49f, dz - pullDepth / 2f),
                new Vector3(0.010f, 0.1f, pullDepth), 0.008f);
        }

        // A book, sometimes.
        if (ctx.Chance(0.35f))
            p.BevelBox(ctx.Pick(Covers), new Vector3(ctx.Range(-0.1f, 0.1f), h + 0.04f, ctx.Range(-0.05f, 0.05f)),
                new Vector3(0.17f, 0.035f, 0.24f), 0.004f, Quaternion.Euler(0f, ctx.Range(-40f, 40f), 0f));

        // The box height h + 0.02 reaches the top of the split top strips. A pulled drawer or a
        // book stays outside it.
        p.Collide(new Vector3(0f, (h + 0.02f) / 2f, 0f), new Vector3(w, h + 0.02f, d), 0f);
        // A spot on the top.
        p.AddSpot(new Vector3(0f, h + 0.02f, 0f), ScrapKind.Tabletop);
        return p;
    }

    // A dresser whose drawers hang out at different lengths, a shelf behind a door on one
    // side, the door now and then swung open.
    public static FurniturePiece Dresser(TileBuildContext ctx)
    {
        var p = new FurniturePiece("dresser");
        // Only the width varies here, from 1.4 to 1.7, and every other dimension is fixed.
        float w = ctx.Range(1.4f, 1.7f), d = 0.48f, h = 0.86f;

        // Top, split.
        p.BevelBox(WoodDark, new Vector3(0f, h - 0.015f, 0.01f), new Vector3(w + 0.04f, 0.03f, d + 0.03f), 0.006f);
        // A second slab 0.02 narrower sits directly under the main top. The two layers meet at h -
        // 0.030.
        p.BevelBox(WoodDark, new Vector3(0f, h - 0.036f, 0.01f), new Vector3(w + 0.02f, 0.012f, d + 0.02f), 0.003f);

        // Plinth + carcass.
        p.BevelBox(WoodDark, new Vector3(0f, 0.04f, 0f), new Vector3(w - 0.04f, 0.08f, d - 0.04f), 0.008f);
        // The side panels run 0.08 to h - 0.03, from the plinth top to the underside of the top
        // slab.
        p.BevelBox(Wood, new Vector3(-w / 2f + 0.01f, 0.08f + (h - 0.11f) / 2f, 0f), new Vector3(0.02f, h - 0.11f, d), 0.008f);
        p.BevelBox(Wood, new Vector3(w / 2f - 0.01f, 0.08f + (h - 0.11f) / 2f, 0f), new Vector3(0.02f, h - 0.11f, d), 0.008f);
        p.BevelBox(Wood, new Vector3(0f, 0.08f + (h - 0.11f) / 2f, -d / 2f + 0.006f), new Vector3(w - 0.04f, h - 0.11f, 0.012f), 0.008f);
        p.BevelBox(Wood, new Vector3(0f, 0.08f + 0.006f, 0f), new Vector3(w - 0.04f, 0.012f, d - 0.02f), 0.008f);
        // One internal divider splitting the face, wider on one side.
        float divX = -w / 2f + 0.02f + (w - 0.04f) * 0.62f;
        // The divider stands 62% of the way across the inner width. With w = 1.5, the inner width
        // is 1.46 and divX is about 0.175.
        p.BevelBox(Wood, new Vector3(divX, 0.08f + (h - 0.11f) / 2f, 0f), new Vector3(0.018f, h - 0.11f, d - 0.02f), 0.008f);

        // Four drawer faces, some pulled out.
        float faceH = h - 0.11f;
        float left = -w / 2f + 0.02f, right = divX;
        // drawW is half the drawer bay, the span from the left inner side to the divider. With w =
        // 1.5 it is about 0.453.
        float drawW = (right - left) / 2f;
        // The top row holds two half-width drawers and the two rows below are full width. Rows sit
        // at 18%, 50% and 82% of faceH, each 30% tall, which leaves 2% gaps. Widths lose 0.012 for
        // side gaps.
        var faces = new (float cx, float cy, float w, float h)[]
        {
            (left + drawW * 0.5f,       0.08f + faceH * 0.82f, drawW - 0.012f, faceH * 0.30f),
            (left + drawW * 1.5f,       0.08f + faceH * 0.82f, drawW - 0.012f, faceH * 0.30f),
            (left + drawW * 1f,         0.08f + faceH * 0.50f, drawW * 2f - 0.012f, faceH * 0.30f),
            (left + drawW * 1f,         0.08f + faceH * 0.18f, drawW * 2f - 0.012f, faceH * 0.30f),
        };
        foreach (var (cx, cy, fw, fh) in faces)
        {
            // Each face rolls its own 35% chance, so drawers hang out at different lengths.
            float pull = ctx.Chance(0.35f) ? ctx.Range(0.15f, 0.32f) : 0f;
            // Closed, the face sits 0.005 inside the front plane, and pull moves it straight out
            // along z.
            float fz = d / 2f - 0.005f + pull;
            p.BevelBox(Wood, new Vector3(cx, cy, fz), new Vector3(fw, fh - 0.012f, 0.022f), 0.004f);
            // The handle sits 15% of the face height above centre. Its length is 40% of the face
            // width, capped at 0.14; a top drawer about 0.44 wide gets 0.14.
            Kit.BarHandle(p, "furn_metal", new Vector3(cx, cy + fh * 0.15f, fz + 0.011f), Mathf.Min(0.14f, fw * 0.4f), false, 0.02f, 0.006f);
            // Drawer bottom showing past the edge.
            if (pull > 0f)
            {
                // The pulled drawer is a bottom, two sides and a back, all 0.40 (d - 0.08) deep
                // behind the face. The sides stand fh - 0.05 tall on the bottom.
                float pullDepth = d - 0.08f;
                p.BevelBox(Wood, new Vector3(cx, cy - fh / 2f + 0.02f, fz - pullDepth / 2f), new Vector3(fw - 0.03f, 0.010f, pullDepth), 0.008f);
                p.BevelBox(Wood, new Vector3(cx - (fw / 2f - 0.02f), cy - fh / 2f + 0.02f + (fh - 0.05f) / 2f, fz - pullDepth / 2f), new Vector3(0.010f, fh - 0.05f, pullDepth), 0.008f);
                p.BevelBox(Wood, new Vector3(cx + (fw / 2f - 0.02f), cy - fh / 2f + 0.02f + (fh - 0.05f) / 2f, fz - pullDepth / 2f), new Vector3(0.010f, fh - 0.05f, pullDepth), 0.008f);
                p.BevelBox(Wood, new Vector3(cx, cy - fh / 2f + 0.02f + (fh - 0.05f) / 2f, fz - pullDepth), new Vector3(fw - 0.03f, fh - 0.05f, 0.010f), 0.008f);
            }
        }

        // The side cupboard: a shelf board and, now and then, a book on it.
        float ciX = divX + 0.01f;
        float ciRight = w / 2f - 0.02f;
        // The cupboard bay runs from just right of the divider to the right inner side. With w =
        // 1.5 it is about 0.545 wide.
        float ciW = ciRight - ciX;
        p.BevelBox(Wood, new Vector3((ciX + ciRight) / 2f, 0.08f + faceH * 0.5f, 0f), new Vector3(ciW, 0.012f, d - 0.04f), 0.008f);
        // The book stands upright, 0.23 tall, on the mid-height shelf and leans up to 25°
        // sideways.
        if (ctx.Chance(0.4f))
            p.BevelBox(ctx.Pick(Covers), new Vector3((ciX + ciRight) / 2f, 0.08f + faceH * 0.5f + 0.12f, 0f), new Vector3(0.04f, 0.23f, 0.17f), 0.003f,
                Quaternion.Euler(0f, 0f, ctx.Range(-25f, 25f)));

        // The cupboard door, closed or swung open on its hinge.
        float doorYaw = ctx.Chance(0.55f) ? ctx.Range(50f, 110f) : 0f;
        Quaternion doorRot = Quaternion.Euler(0f, doorYaw, 0f);
        // The hinge line is the bay's right edge at the front plane, at mid face height.
        Vector3 hingeAt = new Vector3(ciRight, 0.08f + faceH / 2f, d / 2f);
        // The door centre is offset half the door width left of the hinge and then rotated by the
        // yaw. At 90°, Unity's rotation turns (-ciW/2, 0, 0.011) into (0.011, 0, ciW/2), so the
        // door stands straight out in front.
        Vector3 doorCentre = hingeAt + doorRot * new Vector3(-ciW / 2f, 0f, 0.011f);
        p.BevelBox(Wood, doorCentre, new Vector3(ciW - 0.01f, faceH - 0.02f, 0.012f), 0.003f, doorRot);
        // The stiles, rails and darker inset panel below are all placed in door-local offsets
        // rotated by doorRot, so they follow the door when it swings.
        foreach (float e in new[] { -1f, 1f })
            p.BevelBox(Wood, doorCentre + doorRot * new Vector3(e * (ciW - 0.07f) / 2f, 0f, 0.008f), new Vector3(0.05f, faceH - 0.02f, 0.01f), 0.003f, doorRot);
        foreach (float e in new[] { -1f, 1f })
            p.BevelBox(Wood, doorCentre + doorRot * new Vector3(0f, e * (faceH - 0.07f) / 2f, 0.008f), new Vector3(ciW - 0.11f, 0.05f, 0.01f), 0.003f, doorRot);
        p.BevelBox(WoodDark, doorCentre + doorRot * new Vector3(0f, 0f, 0.006f), new Vector3(ciW - 0.12f, faceH - 0.13f, 0.006f), 0.004f, doorRot);
        // This point lies 0.06 from the free edge, opposite the hinge, and sits 0.022 out from it.
        Vector3 pin = hingeAt + doorRot * new Vector3(-ciW + 0.06f, 0f, 0.022f);
        // dz is the door's own forward direction, not the drawer offset used in Nightstand.
        Vector3 dz = doorRot * Vector3.forward;
        // A vertical grip 0.12 long stands 0.02 off the door. The two short rods below join its
        // ends to the door.
        p.Rod("furn_metal", pin + dz * 0.02f + Vector3.up * 0.04f, pin + dz * 0.02f + Vector3.up * 0.16f, 0.006f, 8, true);
        p.Rod("furn_metal", pin + Vector3.up * 0.04f, pin + dz * 0.02f + Vector3.up * 0.04f, 0.005f, 8, false);
        p.Rod("furn_metal", pin + Vector3.up * 0.16f, pin + dz * 0.02f + Vector3.up * 0.16f, 0.005f, 8, false);

        // The box covers the carcass and the top overhang only. Open drawers and the open door
        // stay outside it.
        p.Collide(new Vector3(0f, h / 2f, 0f), new Vector3(w + 0.04f, h, d + 0.03f), 0f);
        // A spot on the top.
        p.AddSpot(new Vector3(ctx.Range(-w / 2f * 0.6f, w / 2f * 0.6f), h, 0f), ScrapKind.Tabletop);
        return p;
    }

    // A scatter of books on the floor, one sometimes lying open.
    public static FurniturePiece Books(TileBuildContext ctx)
    {
        var p = new FurniturePiece("books");
        // The book count comes straight from RangeInt(3, 8).
        int n = ctx.RangeInt(3, 8);
        for (int i = 0; i < n; i++)
        {
            float bw = ctx.Range(0.15f, 0.22f), bd = ctx.Range(0.21f, 0.29f), bh = ctx.Range(0.025f, 0.05f);
            // Each book's position and spin are drawn on their own, so books can overlap.
            var at = new Vector3(ctx.Range(-0.55f, 0.55f), 0f, ctx.Range(-0.45f, 0.45f));
            float spin = ctx.Range(0f, 360f);

            // The first one sometimes lies open flat.
            if (i == 0 && ctx.Chance(0.3f))
            {
                // The open book is two halves, each offset half a width to either side of the
                // spine and tilted 6° the opposite way, which forms a shallow V. Each half picks
                // its own cover.
                foreach (float pgSide in new[] { -1f, 1f })
                {
                    var halfRot = Quaternion.Euler(0f, spin, pgSide * 6f);
                    p.BevelBox(ctx.Pick(Covers), at + halfRot * new Vector3(pgSide * bw / 2f, 0.004f, 0f),
                        new Vector3(bw, 0.006f, bd), 0.008f, halfRot);
                    p.BevelBox("furn_paper", at + halfRot * new Vector3(pgSide * bw / 2f, 0.014f, 0f),
                        new Vector3(bw - 0.01f, 0.014f, bd - 0.012f), 0.008f, halfRot);
                }
                // Skipping the rest keeps the open book from also being built as a closed one.
                continue;
            }
            // Each book's base rises 0.001 per index, so overlapping books never share the same
            // base plane.
            p.BevelBox(ctx.Pick(Covers), at + Vector3.up * (bh / 2f + 0.001f * i), new Vector3(bw, bh, bd), 0.004f, Quaternion.Euler(0f, spin, 0f));
            // A thin paper block sits at the book's local +x edge and turns with the book's spin.
            p.BevelBox("furn_paper", at + Vector3.up * (bh / 2f + 0.001f * i) + Quaternion.Euler(0f, spin, 0f) * new Vector3(bw / 2f - 0.002f, 0f, 0f),
                new Vector3(0.006f, bh - 0.008f, bd - 0.016f), 0.008f, Quaternion.Euler(0f, spin, 0f));
        }
        // No collision or spot is added, so the scatter can be walked through.
        return p;
    }

    // One suitcase, lying flat or stood on its end: leather, straps and metal corners.
    public static FurniturePiece Suitcase(TileBuildContext ctx)
    {
        var p = new FurniturePiece("suitcase");
        float w = ctx.Range(0.6f, 0.75f), h = ctx.Range(0.18f, 0.24f), depth = ctx.Range(0.4f, 0.48f);

        // Shell: flat on the floor most of the time, stood on end sometimes.
        bool propped = ctx.Chance(0.35f);
        // A -90° turn about x maps the case's local depth axis onto world up, standing it on end.
        Quaternion half = propped ? Quaternion.Euler(-90f, 0f, 0f) : Quaternion.identity;
        // The case centre is lifted by half of whichever size is vertical, h when flat and depth
        // when propped, so the case rests on the floor.
        Vector3 hinge = propped ? new Vector3(0f, depth / 2f, 0f) : new Vector3(0f, h / 2f, 0f);

        // P takes offsets in the flat case's local frame and applies the same turn and lift to
        // them, so every part follows the case's orientation.
        void P(string key, Vector3 at, Vector3 size, float bevel)
            => p.BevelBox(key, hinge + half * at, size, bevel, half);

        P(Leather, Vector3.zero, new Vector3(w, h, depth), 0.025f);
        // Seam lines and metal strips at the edges.
        P(Strap, new Vector3(0f, 0f, 0f), new Vector3(w + 0.006f, 0.02f, depth + 0.006f), 0.004f);
        // Two straps wrap the case at ±28% of the width.
        foreach (float sx in new[] { -w * 0.28f, w * 0.28f })
            P(Strap, new Vector3(sx, 0f, 0f), new Vector3(0.05f, h + 0.006f, depth + 0.006f), 0.004f);
        foreach (float ex in new[] { -1f, 1f })
            foreach (float ez in new[] { -1f, 1f })
                P("furn_metal", new Vector3(ex * (w / 2f - 0.02f), 0f, ez * (depth / 2f - 0.02f)), new Vector3(0.05f, h + 0.008f, 0.05f), 0.01f);
        // These two points sit 0.08 either side of centre, just off the local +z face, which faces
        // up when the case is propped.
        var hingeL = hinge + half * new Vector3(-0.08f, 0f, depth / 2f + 0.01f);
        var hingeR = hinge + half * new Vector3(0.08f, 0f, depth / 2f + 0.01f);
        // A bar 0.035 out from the face, plus the two short posts below it, forms a U. The turn is
        // applied here by hand because these rods bypass P.
        p.Rod(Strap, hingeL + half * new Vector3(0f, 0f, 0.035f), hingeR + half * new Vector3(0f, 0f, 0.035f), 0.014f, 8, true);
        p.Rod(Strap, hingeL, hingeL + half * new Vector3(0f, 0f, 0.035f), 0.010f, 8, true);
        p.Rod(Strap, hingeR, hingeR + half * new Vector3(0f, 0f, 0.035f), 0.010f, 8, true);

        // Collision comes from CollideBounds rather than a hand-sized box.
        p.CollideBounds();
        return p;
    }

    // A desk chair, Victorian turned legs and a frame back, folded right over onto its side
    // sometimes. Loose walking collision either way.
    public static FurniturePiece OldChair(TileBuildContext ctx)
    {
        bool fallen = ctx.Chance(0.3f);
        var p = new FurniturePiece(fallen ? "old_chair_fallen" : "old_chair");
        // A fallen chair is pitched 82° or -88° about x onto one side, with any yaw and up to 8°
        // of roll. An upright chair only turns up to 15° in yaw.
        var rot = fallen ? Quaternion.Euler(ctx.Chance(0.5f) ? 82f : -88f, ctx.Range(0f, 360f), ctx.Range(-8f, 8f))
                         : Quaternion.Euler(0f, ctx.Range(-15f, 15f), 0f);
        // When fallen, every part is raised 0.24 after rotation.
        Vector3 lift = fallen ? new Vector3(0f, 0.24f, 0f) : Vector3.zero;
        string wood = ctx.Chance(0.5f) ? Wood : WoodDark;

        // R turns a chair-local rod by rot and then adds the lift, matching the boxes placed
        // directly below.
        void R(Vector3 a, Vector3 b, float r) => p.Rod(wood, lift + (rot * a), lift + (rot * b), r);

        // Legs and stretchers.
        p.BevelBox(wood, lift + rot * new Vector3(0f, 0.45f, 0f), new Vector3(0.42f, 0.03f, 0.42f), 0.008f, rot);
        // Each foot sits 1.08 times further out than the seat corner, 0.1944 against 0.18, so the
        // legs splay. They end at 0.435, the seat's underside.
        foreach (float lx in new[] { -0.18f, 0.18f })
            foreach (float lzz in new[] { -0.18f, 0.18f })
                R(new Vector3(lx * 1.08f, 0f, lzz * 1.08f), new Vector3(lx, 0.435f, lzz), 0.017f);
        // The stretcher at z +0.18 sits at 0.16 and the one at -0.18 at 0.20, while the two side
        // rails below run front to back at 0.13.
        R(new Vector3(-0.18f, 0.16f, 0.18f), new Vector3(0.18f, 0.16f, 0.18f), 0.010f);
        R(new Vector3(-0.18f, 0.20f, -0.18f), new Vector3(0.18f, 0.20f, -0.18f), 0.010f);
        foreach (float frontX in new[] { -0.18f, 0.18f })
            R(new Vector3(frontX, 0.13f, -0.18f), new Vector3(frontX, 0.13f, 0.18f), 0.010f);

        // Back uprights, a tilted top rail and four spindles.
        foreach (float lx in new[] { -0.18f, 0.18f })
            R(new Vector3(lx, 0.45f, -0.18f), new Vector3(lx * 0.95f, 0.98f, -0.23f), 0.016f);
        // The top rail's extra -6° pitch is applied inside rot, so it tilts with the chair in
        // either pose.
        p.BevelBox(wood, lift + rot * new Vector3(0f, 0.95f, -0.225f), new Vector3(0.38f, 0.07f, 0.025f), 0.006f,
            rot * Quaternion.Euler(-6f, 0f, 0f));
        for (int i = 0; i < 4; i++)
        {
            // The spindles are spaced 0.084 apart: -0.126, -0.042, 0.042 and 0.126.
            float sx = -0.126f + i * 0.252f / 3f;
            // Spindles run from the seat top at 0.465 to 0.91, just under the rail's underside at
            // 0.915. They taper inward by the same 0.95 factor as the uprights.
            R(new Vector3(sx, 0.46500f, -0.18f), new Vector3(sx * 0.95f, 0.91f, -0.22f), 0.007f);
        }

        if (fallen) p.CollideBounds();
        else
        {
            // The upright chair gets a seat block and a thin back slab, both turned by the chair's
            // yaw. Only the back's centre needs rotating because the seat's centre lies on the
            // axis.
            p.Collide(new Vector3(0f, 0.225f, 0f), new Vector3(0.42f, 0.45f, 0.42f), rot.eulerAngles.y);
            p.Collide(rot * new Vector3(0f, 0.72f, -0.20f), new Vector3(0.42f, 0.50f, 0.06f), rot.eulerAngles.y);
        }
        return p;
    }

    // A cast-iron steam radiator: columns on short feet up to the top header, a wall pipe
    // and valve beside it.
    public static FurniturePiece OldRadiator(TileBuildContext ctx)
    {
        var p = new FurniturePiece("old_radiator");
        // The column count comes from RangeInt(10, 17), and the width follows from it at 0.062 per
        // column.
        int cols = ctx.RangeInt(10, 17);
        float w = cols * 0.062f, bodyH = 0.56f, depth = 0.14f;

        for (int i = 0; i < cols; i++)
        {
            // Columns are centred half a pitch inside the left edge. With 12 columns, w = 0.744
            // and the first centre is at -0.341.
            float x = -w / 2f + (i + 0.5f) * 0.062f;
            // Two half-columns, front and back.
            foreach (float fz in new[] { -depth / 2f + 0.02f, depth / 2f - 0.02f })
                p.Rod(Rust, new Vector3(x, 0.11f, fz), new Vector3(x, 0.11f + bodyH, fz), 0.021f);
            // Centre web and the caps at top and bottom.
            p.BevelBox(Rust, new Vector3(x, 0.11f + bodyH / 2f, 0f), new Vector3(0.012f, bodyH - 0.04f, depth - 0.04f), 0.004f);
            // Each column gets caps at the bottom header height 0.11 and the top 0.67, which the
            // header rods then join.
            foreach (float ey in new[] { 0.11f, 0.11f + bodyH })
                p.BevelBox(Rust, new Vector3(x, ey, 0f), new Vector3(0.052f, 0.06f, depth), 0.022f);
        }
        // Headers at top and bottom.
        foreach (float ey in new[] { 0.11f, 0.11f + bodyH })
            p.Rod(Rust, new Vector3(-w / 2f, ey, 0f), new Vector3(w / 2f, ey, 0f), 0.025f, 10, true);
        // Feet and the wall pipe coming into it.
        foreach (float ex in new[] { -w / 2f + 0.06f, w / 2f - 0.06f })
            p.BevelBox(Rust, new Vector3(ex, 0.03f, 0f), new Vector3(0.05f, 0.06f, depth + 0.04f), 0.008f);
        // The wall pipe stands 0.06 beyond the right end. It rises from the floor to 0.16, then
        // bends back into the body.
        float backPipeX = w / 2f + 0.06f;
        p.Rod(Rust, new Vector3(backPipeX, 0f, 0.02f), new Vector3(backPipeX, 0.16f, 0.02f), 0.018f);
        p.Rod(Rust, new Vector3(backPipeX, 0.16f, 0.02f), new Vector3(w / 2f - 0.01f, 0.16f, 0.02f), 0.018f);
        // The collar sits on the riser at 0.08.
        p.Cylinder(Rust, new Vector3(backPipeX, 0.08f, 0.02f), 0.032f, 0.05f, 10, true, true);
        // Valve.
        p.Rod("furn_metal", new Vector3(backPipeX, 0.13f, 0.02f), new Vector3(backPipeX, 0.18f, 0.06f), 0.008f);

        // The box runs from the floor to 0.72, past the top caps at 0.70. It reaches 0.07 beyond
        // each end, past the wall pipe's centreline at 0.06.
        p.Collide(new Vector3(0f, bodyH / 2f + 0.08f, 0f), new Vector3(w + 0.14f, bodyH + 0.16f, depth + 0.04f), 0f);
        return p;
    }
}
