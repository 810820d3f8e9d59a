/*
 * Builds furniture and props for the pool rooms in code. Each public builder creates a
 * FurniturePiece with an id, then adds parts through Rod, BevelBox, Cylinder, Lathe,
 * LatheStretched and LeafBlade calls. Every part call takes a material key and local coordinates,
 * with y up and legs standing on y = 0. The builder then sets a collider, sometimes adds a scrap
 * spot, and returns the piece. The TileBuildContext is read only for random draws, so Stool,
 * WickerVase, Plant, Vase and Lounger vary from call to call, while the other builders pass the
 * same arguments every time. RegisterMaterials is separate and registers three material keys with
 * their texture generators and tints.
 */
using UnityEngine;

namespace BackroomsLevel0;

// Furniture and props for the pool rooms, each built from lathe profiles, rods and
// bevelled boxes.
internal static class PoolroomsPieces
{
    /// <summary>
    /// Material keys shared by several builders. White is the enamel key that Bathtub and Sink pass
    /// to their lathe bodies.
    /// </summary>
    private const string White = "home_trim";
    private const string Plastic = "pr_plastic";
    private const string Leaf = "pr_leaf";

    /// <summary>
    /// Chair made only of Plastic parts: flared legs, a slab seat, bent armrests and a tilted
    /// spindle back. The ctx argument is never read, so every chair is identical.
    /// </summary>
    public static FurniturePiece PlasticChair(TileBuildContext ctx)
    {
        FurniturePiece p = new FurniturePiece("plastic_chair");
        float[] xs = { -0.24f, 0.24f };
        float[] zs = { -0.22f, 0.22f };
        // Straight legs up to the seat, flared slightly at the floor.
        foreach (float x in xs)
        {
            foreach (float z in zs)
            {
                // Each leg's floor end is the seat corner scaled by 1.12, so the legs lean inward
                // as they rise. For x = 0.24 the foot sits at 0.2688 and the top at 0.24 under the
                // seat edge.
                p.Rod(Plastic, new Vector3(x * 1.12f, 0f, z * 1.12f), new Vector3(x, 0.42f, z), 0.022f);
            }
        }
        // Seat slab
        p.BevelBox(Plastic, new Vector3(0f, 0.43f, 0f), new Vector3(0.5f, 0.03f, 0.48f), 0.012f);
        // Armrests: a rising tube and a level tube on each side.
        foreach (float x in new[] { -0.25f, 0.25f })
        {
            // The first rod rises from the seat's front area (z 0.2, y 0.43) to 0.63. The second
            // continues nearly level from there back to z -0.22, so the two share the point (x,
            // 0.63, 0.12).
            p.Rod(Plastic, new Vector3(x, 0.43f, 0.2f), new Vector3(x, 0.63f, 0.12f), 0.018f);
            p.Rod(Plastic, new Vector3(x, 0.63f, 0.12f), new Vector3(x, 0.66f, -0.22f), 0.018f);
        }
        // Five back spindles, tilted back.
        for (int i = 0; i < 5; i++)
        {
            // Spindle centres run -0.18, -0.09, 0, 0.09, 0.18, symmetric about x = 0 and within
            // the 0.5-wide seat. The -10° x rotation matches the top rail so the back reads as one
            // tilted plane.
            float px = -0.18f + i * 0.09f;
            p.BevelBox(Plastic, new Vector3(px, 0.72f, -0.25f), new Vector3(0.045f, 0.5f, 0.02f), 0.008f,
                Quaternion.Euler(-10f, 0f, 0f));
        }
        // Top rail
        p.BevelBox(Plastic, new Vector3(0f, 0.98f, -0.29f), new Vector3(0.5f, 0.06f, 0.03f), 0.01f,
            Quaternion.Euler(-10f, 0f, 0f));
        // The collider box is centred at y 0.45 with height 0.9, so it spans the floor up to 0.9.
        p.Collide(new Vector3(0f, 0.45f, 0f), new Vector3(0.55f, 0.9f, 0.55f));
        return p;
    }

    /// <summary>
    /// Fixed table built from a wood top, a felt inlay, a two-tone column and a cross foot. Passing
    /// 8 segments to Cylinder is what makes the top and inlay octagonal.
    /// </summary>
    public static FurniturePiece OctagonTable(TileBuildContext ctx)
    {
        FurniturePiece p = new FurniturePiece("octagon_table");
        // Chunky octagonal top with a dark felt inlay, a central column and a cross foot.
        p.Cylinder("furn_wood", new Vector3(0f, 0.7f, 0f), 0.58f, 0.05f, 8, capped: true);
        // The felt disc sits at 0.75, which is the top's position (0.7) plus its 0.05 thickness
        // argument. Its radius of 0.46 leaves a 0.12 wooden border inside the 0.58 top.
        p.Cylinder("furn_fabric_charcoal", new Vector3(0f, 0.75f, 0f), 0.46f, 0.004f, 8, capped: false);
        p.BevelBox("furn_wood", new Vector3(0f, 0.38f, 0f), new Vector3(0.16f, 0.7f, 0.16f), 0.008f);
        // A slightly wider (0.17), shorter dark box sits over the 0.16 column and shows as a
        // collar band around its middle.
        p.BevelBox("old_wood_dark", new Vector3(0f, 0.42f, 0f), new Vector3(0.17f, 0.32f, 0.17f), 0.008f);
        // Two crossed boards, 0.6 by 0.1 and 0.1 by 0.6, share one centre and form the cross foot.
        p.BevelBox("furn_wood", new Vector3(0f, 0.025f, 0f), new Vector3(0.6f, 0.05f, 0.1f), 0.008f);
        p.BevelBox("furn_wood", new Vector3(0f, 0.025f, 0f), new Vector3(0.1f, 0.05f, 0.6f), 0.008f);
        p.Collide(new Vector3(0f, 0.38f, 0f), new Vector3(1f, 0.76f, 1f));
        // The tabletop spot is set at 0.78, just above the felt, so scrap placed there rests on
        // the table.
        p.AddSpot(new Vector3(0f, 0.78f, 0f), ScrapKind.Tabletop);
        return p;
    }

    public static FurniturePiece Stool(TileBuildContext ctx)
    {
        FurniturePiece p = new FurniturePiece("stool");
        // The seat height is drawn once and drives the seat, leg tops and collider together, so
        // they stay consistent.
        float height = ctx.Range(0.72f, 0.8f);
        // Dark stool: seat, four splayed legs, cross braces
        p.Cylinder("old_wood_dark", new Vector3(0f, height - 0.05f, 0f), 0.19f, 0.05f, 14);
        for (int side = 0; side < 4; side++)
        {
            // The angles 45°, 135°, 225° and 315° put the legs on the diagonals rather than the
            // axes.
            float a = (side * 90f + 45f) * Mathf.Deg2Rad;
            Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            // Each leg runs from radius 0.2 on the floor to radius 0.13 under the seat, which
            // gives the inward splay.
            p.Rod("old_wood_dark", dir * 0.2f, dir * 0.13f + Vector3.up * (height - 0.05f), 0.02f);
            // Rotating dir by 90° about y lands on the neighbouring leg's direction, so each brace
            // joins two adjacent legs. For side 0, (0.707, 0, 0.707) maps to (0.707, 0, -0.707),
            // which is side 3. The four braces close a square ring at y 0.25.
            p.Rod("old_wood_dark", dir * 0.17f + Vector3.up * 0.25f,
                Quaternion.Euler(0f, 90f, 0f) * dir * 0.17f + Vector3.up * 0.25f, 0.012f);
        }
        // The collider is centred at half the height, so it reaches from the floor to the drawn
        // seat height.
        p.Collide(new Vector3(0f, height / 2f, 0f), new Vector3(0.4f, height, 0.4f));
        return p;
    }

    // Ladder-back chair: turned front legs, straight back posts with finials, side
    // stretchers, a seat with a cushion and three back slats.
    public static FurniturePiece WoodChair(TileBuildContext ctx)
    {
        // Lathe profiles here, as elsewhere in the class, are (radius, height) pairs measured up
        // from the given base point.
        FurniturePiece p = new FurniturePiece("ladder_chair");
        float[] xs = { -0.2f, 0.2f };
        foreach (float x in xs)
        {
            // Turned front leg
            p.Lathe("pr_chairwood", new Vector3(x, 0f, 0.18f), new[]
            {
                new Vector2(0.013f, 0f), new Vector2(0.018f, 0.30f), new Vector2(0.022f, 0.32f), new Vector2(0.018f, 0.44f)
            });
            // Back post with a finial and a side stretcher
            p.Rod("pr_chairwood", new Vector3(x, 0f, -0.19f), new Vector3(x, 0.94f, -0.21f), 0.017f);
            // The finial sits on the post's top end (0.94, -0.21) and tapers to radius 0.001,
            // which gives a near point.
            p.Lathe("pr_chairwood", new Vector3(x, 0.94f, -0.21f), new[]
            {
                new Vector2(0.018f, 0f), new Vector2(0.024f, 0.02f), new Vector2(0.001f, 0.045f)
            });
            // The stretcher joins the front leg (z 0.18) to the back post (z -0.19) at the height
            // of 0.15.
            p.Rod("pr_chairwood", new Vector3(x, 0.15f, 0.18f), new Vector3(x, 0.15f, -0.19f), 0.009f, 6);
        }
        // Seat
        p.BevelBox("pr_chairwood", new Vector3(0f, 0.45f, 0f), new Vector3(0.44f, 0.035f, 0.42f), 0.008f);
        // Cushion
        p.BevelBox("furn_cloth_olive", new Vector3(0f, 0.485f, 0.01f), new Vector3(0.4f, 0.04f, 0.38f), 0.012f);
        // Back slats
        for (int i = 0; i < 3; i++)
        {
            // Slats sit at y 0.62, 0.73 and 0.84, all below the 0.94 post tops, on the back posts'
            // z of -0.19.
            p.BevelBox("pr_chairwood", new Vector3(0f, 0.62f + i * 0.11f, -0.19f), new Vector3(0.4f, 0.05f, 0.02f), 0.008f);
        }
        // The collider spans 0 to 0.94, which matches the back-post height.
        p.Collide(new Vector3(0f, 0.47f, 0f), new Vector3(0.45f, 0.94f, 0.45f));
        return p;
    }

    // Mailbox on a post: a box with a rounded top, a back plate, a front door with a
    // handle and latch, and a flag on the side.
    public static FurniturePiece Mailbox(TileBuildContext ctx)
    {
        FurniturePiece p = new FurniturePiece("mailbox");
        // boxTop (0.88) is the top face of the body box (centre 0.83, height 0.1). The arch rod is
        // centred there with a radius of 0.1, half the 0.2 body width, so its upper half forms the
        // rounded roof flush with the sides.
        float archRadius = 0.1f;
        float boxLength = 0.48f;
        float boxCenter = 0.05f;
        float boxTop = 0.88f;
        // Post, base board and brace
        p.BevelBox("old_wood_dark", new Vector3(0f, 0.375f, 0f), new Vector3(0.1f, 0.75f, 0.1f), 0.01f);
        // The base board (0.735–0.775) sits just under the body (0.78–0.88) and is 0.02 longer
        // than the box.
        p.BevelBox("old_wood_dark", new Vector3(0f, 0.755f, boxCenter), new Vector3(0.16f, 0.04f, boxLength + 0.02f), 0.008f);
        p.BevelBox("old_wood_dark", new Vector3(0f, 0.725f, -0.05f), new Vector3(0.05f, 0.03f, 0.18f), 0.006f,
            Quaternion.Euler(30f, 0f, 0f));
        // Box body
        p.BevelBox("furn_metal", new Vector3(0f, 0.83f, boxCenter), new Vector3(0.2f, 0.1f, boxLength), 0.006f);
        // Rounded top, back rim and back plate
        p.Rod("furn_metal", new Vector3(0f, boxTop, -0.178f), new Vector3(0f, boxTop, 0.286f), archRadius, 16);
        // The back rim and front door rods are short, wider copies of the arch, 0.006 and 0.008
        // larger in radius. This lets them lip over the roof at the ends of the body, which spans
        // z -0.19 to 0.29.
        p.Rod("furn_metal", new Vector3(0f, boxTop, -0.19f), new Vector3(0f, boxTop, -0.174f), archRadius + 0.006f, 16);
        p.BevelBox("furn_metal", new Vector3(0f, 0.83f, -0.182f), new Vector3(0.212f, 0.1f, 0.016f), 0.004f);
        // Front door with a handle bar and a latch
        p.Rod("furn_metal", new Vector3(0f, boxTop, 0.29f), new Vector3(0f, boxTop, 0.302f), archRadius + 0.008f, 16);
        p.BevelBox("furn_metal", new Vector3(0f, 0.83f, 0.296f), new Vector3(0.216f, 0.1f, 0.012f), 0.004f);
        // The handle bar crosses the door's full 0.2 width at y 0.784, near the bottom of the
        // body.
        p.Rod("furn_metal", new Vector3(-0.1f, 0.784f, 0.298f),
            new Vector3(0.1f, 0.784f, 0.298f), 0.006f, 8);
        // The latch height is boxTop + archRadius - 0.01 = 0.97, just under the crown of the arch.
        p.BevelBox("furn_metal", new Vector3(0f, boxTop + archRadius - 0.01f, 0.31f), new Vector3(0.04f, 0.02f, 0.014f), 0.004f);
        // Flag on the right side: pivot, arm and blade.
        Vector3 hook = new Vector3(0.108f, 0.84f, -0.07f);
        p.Cylinder("furn_metal", hook - Vector3.right * 0.004f, 0.016f, 0.01f, 10, capped: false);
        p.BevelBox("pr_valve", hook + new Vector3(0.012f, 0.07f, 0f), new Vector3(0.008f, 0.16f, 0.024f), 0.003f);
        // The arm spans about y 0.83–0.99, and the blade is centred at 1.01 and offset 0.04
        // forward. The blade's top at 1.04 sits just under the collider's 1.05 ceiling.
        p.BevelBox("pr_valve", hook + new Vector3(0.012f, 0.17f, 0.04f), new Vector3(0.008f, 0.06f, 0.1f), 0.003f);
        p.Collide(new Vector3(0f, 0.525f, 0.05f), new Vector3(0.24f, 1.05f, 0.5f));
        return p;
    }

    public static FurniturePiece Bathtub(TileBuildContext ctx)
    {
        FurniturePiece p = new FurniturePiece("bathtub");
        // White enamel bowl: one stretched lathe profile, clawfoot legs underneath
        Vector2[] profile =
        {
            new Vector2(0.30f, 0f), new Vector2(0.36f, 0.02f), new Vector2(0.42f, 0.10f), new Vector2(0.46f, 0.22f),
            new Vector2(0.48f, 0.34f), new Vector2(0.50f, 0.43f), new Vector2(0.525f, 0.46f), new Vector2(0.535f, 0.49f),
            new Vector2(0.52f, 0.515f), new Vector2(0.495f, 0.51f)
        };
        // The stretch (0.75, 1, 1.6) turns the round profile into an oval. The 0.535 peak radius
        // becomes about 0.40 across and 0.856 lengthwise, and the 0.515 profile top plus the 0.14
        // base gives about 0.655. These numbers match the 0.8 × 0.66 × 1.72 collider below.
        p.LatheStretched(White, new Vector3(0f, 0.14f, 0f), profile,
            new Vector3(0.75f, 1f, 1.6f), 32, 0.035f);
        // Brass claw legs
        float[] legXs = { -0.17f, 0.17f };
        float[] legZs = { -0.4f, 0.4f };
        foreach (float x in legXs)
        {
            foreach (float z in legZs)
            {
                Vector3 leg = new Vector3(x, 0.18f, z);
                // Feet are pushed out from the leg tops by 1.35 in x and 1.12 in z. For (0.17,
                // 0.4) the foot lands at (0.2295, 0.045, 0.448).
                Vector3 foot = new Vector3(x * 1.35f, 0.045f, z * 1.12f);
                // The knee is the leg–foot midpoint pushed outward by x * 0.15 and up by 0.02, so
                // each leg bends out like a claw. For x = 0.17 it lands near (0.225, 0.133,
                // 0.424), and both rods share that point.
                p.Rod("home_brass", leg, Vector3.Lerp(leg, foot, 0.5f) + new Vector3(x * 0.15f, 0.02f, 0f), 0.03f);
                p.Rod("home_brass", Vector3.Lerp(leg, foot, 0.5f) + new Vector3(x * 0.15f, 0.02f, 0f), foot, 0.026f);
                // Each foot is a small lathe knob on the floor under the foot point. Its profile
                // ends at radius 0, which closes the top.
                p.Lathe("home_brass", new Vector3(foot.x, 0f, foot.z), new[]
                {
                    new Vector2(0.035f, 0f), new Vector2(0.050f, 0.025f), new Vector2(0.035f, 0.05f), new Vector2(0f, 0.055f)
                }, 10);
            }
        }
        // Center tap standpipe and spout
        Vector3 pipeBase = new Vector3(0f, 0.65f, 0.86f);
        p.Rod("furn_metal", pipeBase, pipeBase + Vector3.up * 0.14f, 0.016f);
        p.Rod("furn_metal", pipeBase + Vector3.up * 0.14f, pipeBase + Vector3.up * 0.12f + Vector3.back * 0.14f, 0.014f);
        p.Collide(new Vector3(0f, 0.33f, 0f), new Vector3(0.8f, 0.66f, 1.72f));
        // The spot is inside the bowl at y 0.45, below the rim.
        p.AddSpot(new Vector3(0f, 0.45f, 0f), ScrapKind.Small);
        return p;
    }

    public static FurniturePiece Sink(TileBuildContext ctx)
    {
        FurniturePiece p = new FurniturePiece("sink");
        // Chunky pedestal: one tall slightly-flaring lathe column
        p.Lathe(White, Vector3.zero, new[]
        {
            new Vector2(0.16f, 0f), new Vector2(0.15f, 0.03f), new Vector2(0.11f, 0.08f), new Vector2(0.085f, 0.16f),
            new Vector2(0.078f, 0.50f), new Vector2(0.09f, 0.60f), new Vector2(0.13f, 0.66f), new Vector2(0f, 0.67f)
        }, 20);
        // Wide oval bowl with a lip, basin flattened on z
        Vector2[] bowl =
        {
            new Vector2(0.45f, 0f), new Vector2(0.70f, 0.04f), new Vector2(0.88f, 0.10f), new Vector2(0.97f, 0.16f),
            new Vector2(1.00f, 0.19f), new Vector2(0.97f, 0.205f), new Vector2(0.90f, 0.20f)
        };
        // Stretched by 0.29 in x and 0.23 in z, the bowl profile's 1.0 peak radius gives a basin
        // about 0.58 wide and 0.46 deep, centred at z 0.03.
        p.LatheStretched(White, new Vector3(0f, 0.66f, 0.03f), bowl, new Vector3(0.29f, 1f, 0.23f), 28, 0.1f);
        // Back deck, drain, a bent faucet spout over the basin and two cross-handle taps.
        p.BevelBox(White, new Vector3(0f, 0.85f, -0.2f), new Vector3(0.5f, 0.05f, 0.1f), 0.015f);
        // The drain is a dark disc with a slightly larger metal ring 0.001 above it. Both are
        // centred on the basin's z of 0.03.
        p.Cylinder("feat_void", new Vector3(0f, 0.762f, 0.03f), 0.025f, 0.004f, 12, capped: false);
        p.Cylinder("furn_metal", new Vector3(0f, 0.763f, 0.03f), 0.032f, 0.003f, 12, capped: false);
        // The three faucet rods rise to 1.02, run forward to z -0.1, then drop to 0.97 at z -0.06,
        // which puts the outlet over the basin.
        p.Rod("furn_metal", new Vector3(0f, 0.875f, -0.2f), new Vector3(0f, 1.02f, -0.19f), 0.014f);
        p.Rod("furn_metal", new Vector3(0f, 1.02f, -0.19f), new Vector3(0f, 1.03f, -0.1f), 0.013f);
        p.Rod("furn_metal", new Vector3(0f, 1.03f, -0.1f), new Vector3(0f, 0.97f, -0.06f), 0.012f);
        float[] xs = { -0.15f, 0.15f };
        foreach (float x in xs)
        {
            p.Rod("furn_metal", new Vector3(x, 0.875f, -0.2f), new Vector3(x, 0.93f, -0.2f), 0.016f);
            // Each tap head is two crossing 0.08 bars at y 0.93, one along x and one along z,
            // meeting on the stem.
            p.Rod("furn_metal", new Vector3(x - 0.04f, 0.93f, -0.2f), new Vector3(x + 0.04f, 0.93f, -0.2f), 0.008f);
            p.Rod("furn_metal", new Vector3(x, 0.93f, -0.24f), new Vector3(x, 0.93f, -0.16f), 0.008f);
        }
        p.Collide(new Vector3(0f, 0.45f, 0f), new Vector3(0.6f, 0.9f, 0.5f));
        return p;
    }

    public static FurniturePiece Drum(TileBuildContext ctx)
    {
        FurniturePiece p = new FurniturePiece("drum");
        // Painted drum with two rolling hoops and a rolled top rim.
        Vector2[] barrel =
        {
            new Vector2(0.255f, 0f), new Vector2(0.278f, 0.008f), new Vector2(0.287f, 0.03f), new Vector2(0.286f, 0.06f),
            new Vector2(0.280f, 0.08f), new Vector2(0.280f, 0.27f), new Vector2(0.296f, 0.29f), new Vector2(0.298f, 0.31f),
            new Vector2(0.280f, 0.33f), new Vector2(0.280f, 0.57f), new Vector2(0.296f, 0.59f), new Vector2(0.298f, 0.61f),
            new Vector2(0.280f, 0.63f), new Vector2(0.280f, 0.83f), new Vector2(0.288f, 0.86f), new Vector2(0.290f, 0.885f),
            new Vector2(0.282f, 0.900f), new Vector2(0.266f, 0.896f), new Vector2(0.262f, 0.878f), new Vector2(0f, 0.878f)
        };
        // The radius bulges to 0.298 at heights 0.29–0.31 and 0.59–0.61 to form the two hoops, and
        // to 0.290 near 0.885 for the rolled rim. The profile then steps in to 0.262 and ends at
        // (0, 0.878), so the lid is recessed just below the rim.
        p.Lathe("pr_drum", Vector3.zero, barrel, 28);
        // Two bung bosses on the lid, each with a hexagonal cap.
        float[] xs = { -0.17f, 0.17f };
        foreach (float x in xs)
        {
            // Each bung is a 0.012-tall boss starting on the lid at 0.878, topped at 0.89 by a cap
            // whose 6 lathe segments make it hexagonal.
            p.Lathe("pr_drum", new Vector3(x, 0.878f, 0.02f),
                new[] { new Vector2(0.040f, 0f), new Vector2(0.040f, 0.012f), new Vector2(0f, 0.012f) }, 14);
            p.Lathe("pr_drum", new Vector3(x, 0.89f, 0.02f),
                new[] { new Vector2(0.026f, 0f), new Vector2(0.026f, 0.014f), new Vector2(0f, 0.014f) }, 6);
        }
        p.Collide(new Vector3(0f, 0.45f, 0f), new Vector3(0.6f, 0.9f, 0.6f));
        // The scrap spot is at x 0.45, outside the drum's roughly 0.3 radius, so it lands on the
        // floor beside it.
        p.AddSpot(new Vector3(0.45f, 0.05f, 0f), ScrapKind.Small);
        return p;
    }

    public static FurniturePiece WickerVase(TileBuildContext ctx)
    {
        FurniturePiece p = new FurniturePiece("wicker_vase");
        // height and belly are drawn once and shared by the profile loop and the collider.
        float height = ctx.Range(0.85f, 1.05f);
        float belly = ctx.Range(0.26f, 0.31f);
        var segments = new System.Collections.Generic.List<Vector2>();
        // Belly, narrowing neck and flared lip, with a small ripple along the height so it
        // reads as woven rings.
        for (int i = 0; i <= 46; i++)
        {
            float t = i / 46f;
            float y = t * height;
            // Up to t = 0.55 the radius eases from 0.14 to belly along a quarter sine, and reaches
            // belly exactly at 0.55.
            float r = Mathf.Lerp(0.14f, belly, Mathf.Sin(Mathf.Min(1f, t / 0.55f) * Mathf.PI * 0.5f));
            if (t > 0.55f)
            {
                // From 0.55 to 0.88 SmoothStep narrows the radius from belly to the 0.15 neck.
                // SmoothStep clamps its input, so between 0.88 and 0.9 the radius holds at 0.15.
                r = Mathf.Lerp(belly, 0.15f, Mathf.SmoothStep(0f, 1f, (t - 0.55f) / 0.33f));
            }
            if (t > 0.9f)
            {
                // Above t = 0.9 the lip flares linearly from 0.15 to 0.20 at the top. Each branch
                // starts from the value where the previous one ends, so the outline has no jumps.
                r = Mathf.Lerp(0.15f, 0.20f, (t - 0.9f) / 0.1f);
            }
            // A ripple of ±0.005 repeats every 0.022 of height. It is measured in y, so the ring
            // spacing stays the same whatever height is drawn.
            r += 0.005f * Mathf.Cos(y / 0.022f * 2f * Mathf.PI);
            segments.Add(new Vector2(r, y));
        }
        p.Lathe("pr_wicker", Vector3.zero, segments, 26, 0.012f);
        // The collider uses twice the belly radius as its width, which is the widest point before
        // the ripple.
        p.Collide(new Vector3(0f, height / 2f, 0f), new Vector3(belly * 2f, height, belly * 2f));
        return p;
    }

    public static FurniturePiece Plant(TileBuildContext ctx)
    {
        FurniturePiece p = new FurniturePiece("pool_plant");
        // Saucer, a flared pot with a rim, and a soil disc.
        p.Lathe("pr_terracotta", Vector3.zero, new[]
        {
            new Vector2(0.150f, 0f), new Vector2(0.220f, 0.006f), new Vector2(0.235f, 0.035f)
        }, 22, 0.008f);
        p.Lathe("pr_terracotta", new Vector3(0f, 0.010f, 0f), new[]
        {
            new Vector2(0.125f, 0f), new Vector2(0.135f, 0.012f), new Vector2(0.168f, 0.250f),
            new Vector2(0.172f, 0.260f), new Vector2(0.198f, 0.265f), new Vector2(0.203f, 0.300f),
            new Vector2(0.197f, 0.315f)
        }, 22, 0.016f);
        // The soil disc's radius of 0.168 matches the pot profile's radius at 0.25, which is 0.26
        // after the pot's 0.01 lift. soilTop at 0.282 is the disc's 0.27 plus its 0.012 thickness.
        p.Cylinder("furn_cardboard", new Vector3(0f, 0.270f, 0f), 0.168f, 0.012f, 20, capped: false);

        Vector3 soilTop = new Vector3(0f, 0.282f, 0f);
        // Blade i takes variant[i % 2], so the two leaf materials alternate around the pot.
        string[] variant = { Leaf, "pr_leaf_dark" };

        // A single coin flip chooses between the tall plant and the dense bush. Both branches draw
        // from ctx, so the draw order sets the result.
        if (ctx.Chance(0.5f))
        {
            // Tall plant: each leaf sits on its own two-segment stem, so the crown bows out.
            int bladeCount = ctx.RangeInt(5, 9);
            for (int i = 0; i < bladeCount; i++)
            {
                // Blades are spread evenly around 360° with random jitter. With 6 blades the base
                // spacing is 60°, and each blade moves by up to ±25°.
                float angle = i * (360f / bladeCount) + ctx.Range(-25f, 25f);
                Vector3 outward = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                float tipHeight = ctx.Range(0.45f, 1.15f);
                // The elbow sits at 60% of the tip height and closer in than the tip, so each stem
                // bends outward near its top.
                Vector3 elbow = soilTop + outward * ctx.Range(0.03f, 0.08f) + Vector3.up * (tipHeight * 0.6f);
                Vector3 tip = soilTop + outward * ctx.Range(0.10f, 0.22f) + Vector3.up * tipHeight;
                p.Rod(Leaf, soilTop + outward * 0.02f, elbow, 0.007f, 8);
                p.Rod(Leaf, elbow, tip, 0.006f, 8);
                p.LeafBlade(variant[i % 2], tip, outward, ctx.Range(0.32f, 0.48f), ctx.Range(0.15f, 0.22f),
                    ctx.Range(0.02f, 0.08f), ctx.Range(0.12f, 0.24f), ctx.Range(-20f, 20f));
            }
        }
        else
        {
            // Dense bush: many blades fanned around the pot.
            int bladeCount = ctx.RangeInt(14, 22);
            for (int i = 0; i < bladeCount; i++)
            {
                float angle = i * (360f / bladeCount) + ctx.Range(-12f, 12f);
                Vector3 outward = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                p.LeafBlade(variant[i % 2], soilTop + outward * 0.02f, outward,
                    ctx.Range(0.4f, 0.6f), ctx.Range(0.06f, 0.09f), ctx.Range(0.18f, 0.32f),
                    ctx.Range(0.30f, 0.50f), ctx.Range(-25f, 25f));
            }
        }

        // The collider covers only the 0.32-tall pot, not the leaves.
        p.Collide(new Vector3(0f, 0.16f, 0f), new Vector3(0.42f, 0.32f, 0.42f));
        return p;
    }

    public static FurniturePiece Vase(TileBuildContext ctx)
    {
        FurniturePiece p = new FurniturePiece("vase");
        // The drawn height value multiplies both profile coordinates, so it scales the whole vase
        // rather than setting its height. With 0.85 the urn (top 0.34) stands 0.289 tall with a
        // widest radius of 0.102.
        float height = ctx.Range(0.85f, 1.15f);
        // Three silhouettes: urn, tall bottle, flared bowl. Each profile has a foot, a
        // belly and a waist, scaled by the height.
        Vector2[] profile;
        int style = ctx.RangeInt(0, 3);
        // Cases 0 and 1 pick the urn and the bottle, and any other value from RangeInt falls to
        // the flared bowl.
        switch (style)
        {
            case 0:
                profile = new[]
                {
                    new Vector2(0.06f, 0f), new Vector2(0.10f, 0.05f), new Vector2(0.12f, 0.13f),
                    new Vector2(0.10f, 0.21f), new Vector2(0.05f, 0.27f), new Vector2(0.045f, 0.31f),
                    new Vector2(0.06f, 0.34f)
                };
                break;
            case 1:
                profile = new[]
                {
                    new Vector2(0.05f, 0f), new Vector2(0.075f, 0.04f), new Vector2(0.08f, 0.16f),
                    new Vector2(0.06f, 0.26f), new Vector2(0.03f, 0.33f), new Vector2(0.028f, 0.42f),
                    new Vector2(0.04f, 0.45f)
                };
                break;
            default:
                profile = new[]
                {
                    new Vector2(0.05f, 0f), new Vector2(0.06f, 0.03f), new Vector2(0.11f, 0.09f),
                    new Vector2(0.115f, 0.15f), new Vector2(0.08f, 0.20f), new Vector2(0.09f, 0.23f)
                };
                break;
        }
        // Each profile array is newly allocated per call, so this in-place scaling never builds up
        // across vases.
        for (int i = 0; i < profile.Length; i++)
        {
            profile[i] *= height;
        }
        p.Lathe("pr_ceramic", Vector3.zero, profile, 20, 0.008f);
        // This builder leaves collider sizing to CollideBounds instead of passing a hand-set box
        // like the others.
        p.CollideBounds();
        return p;
    }

    public static FurniturePiece LifeguardChair(TileBuildContext ctx)
    {
        FurniturePiece p = new FurniturePiece("lifeguard_chair");
        // Raised chair: slanted front legs with ladder rungs, taller back legs, seat slats,
        // back rails, a footrest plank and a red buoy hanging on the side.
        float height = 1.75f;
        // frontSpread (0.4) equals a front leg's floor offset of 0.32 × 1.25. backSpread (0.32)
        // equals its top offset. The rung loop relies on this to meet the legs.
        float frontSpread = 0.4f;
        float backSpread = frontSpread * 0.8f;
        foreach (float x in new[] { -0.32f, 0.32f })
        {
            // Front legs slant from z 0.45 at the floor to z 0.05 at the seat. The back legs rise
            // to 2.45 from z -0.45 to -0.25.
            p.Rod(Plastic, new Vector3(x * 1.25f, 0f, 0.45f), new Vector3(x, height, 0.05f), 0.03f); // front leg
            p.Rod(Plastic, new Vector3(x * 1.25f, 0f, -0.45f), new Vector3(x, height + 0.7f, -0.25f), 0.03f); // taller back leg
            p.Rod(Plastic, new Vector3(x, height + 0.28f, 0.1f), new Vector3(x, height + 0.28f, -0.22f), 0.022f); // armrest
            p.Rod(Plastic, new Vector3(x, height, 0.05f), new Vector3(x, height + 0.28f, 0.1f), 0.02f); // armrest post
        }
        // Ladder rungs: five rods following the slanted front legs
        for (int i = 1; i <= 5; i++)
        {
            // t runs 1/6 to 5/6, so five rungs sit between the floor and the seat. Both width and
            // z follow the same lerp as the legs. For i = 3, t = 0.5 gives y 0.875, half-width
            // 0.36 and z 0.25, which is exactly on the leg line.
            float t = i / 6f;
            float y = height * t;
            float halfWidth = Mathf.Lerp(frontSpread, backSpread, t);
            float z = Mathf.Lerp(0.45f, 0.05f, t);
            p.Rod(Plastic, new Vector3(-halfWidth, y, z), new Vector3(halfWidth, y, z), 0.018f);
        }
        // Seat slats
        for (int i = 0; i < 4; i++)
        {
            // Slats step back from z 0.02 to -0.235, 0.085 apart.
            p.BevelBox(Plastic, new Vector3(0f, height, 0.02f - i * 0.085f), new Vector3(0.66f, 0.03f, 0.07f), 0.008f);
        }
        // Back cross rails
        for (int i = 0; i < 3; i++)
        {
            // The rails sit at y 2.05, 2.18 and 2.31, below the 2.45 back-leg tops, tilted back
            // 12°.
            p.BevelBox(Plastic, new Vector3(0f, height + 0.3f + i * 0.13f, -0.25f + i * 0f), new Vector3(0.62f, 0.08f, 0.025f), 0.008f,
                Quaternion.Euler(-12f, 0f, 0f));
        }
        // Footrest plank
        p.BevelBox(Plastic, new Vector3(0f, 1.2f, 0.30f), new Vector3(0.6f, 0.03f, 0.18f), 0.008f);
        // Red lifebuoy hanging off the right side
        p.Rod("pr_buoy_red", new Vector3(0.36f, height + 0.2f, 0.02f), new Vector3(0.38f, 1.3f, 0.08f), 0.06f, 10);
        // The collider spans the floor up to 2.55, which clears the 2.45 back-leg tops.
        p.Collide(new Vector3(0f, 1.275f, 0f), new Vector3(0.95f, 2.55f, 1f));
        return p;
    }

    public static FurniturePiece Lounger(TileBuildContext ctx)
    {
        FurniturePiece p = new FurniturePiece("lounger");
        // Low deck lounger: a side rail, a leg and a rubber foot on each side, flat seat
        // slats and a reclined backrest.
        foreach (float x in new[] { -0.33f, 0.33f })
        {
            p.Rod(Plastic, new Vector3(x, 0.32f, -0.33f), new Vector3(x, 0.32f, 0.95f), 0.025f); // side rail
            p.Rod(Plastic, new Vector3(x, 0f, 0.85f), new Vector3(x, 0.32f, 0.8f), 0.022f); // leg
            // Each rubber foot is pushed 0.02 further out along the sign of x, so the left and
            // right feet mirror. They sit at the z -0.33 end, opposite the legs at about z 0.8.
            p.Cylinder("furn_rubber", new Vector3(x + Mathf.Sign(x) * 0.02f, 0.05f, -0.33f), 0.05f, 0.03f, 10); // front foot
        }
        // Seat slats
        for (int i = 0; i < 9; i++)
        {
            // Nine slats run from z -0.25 to 0.87, spaced 0.14 apart, along the side rails.
            p.BevelBox(Plastic, new Vector3(0f, 0.34f, -0.25f + i * 0.14f), new Vector3(0.66f, 0.025f, 0.1f), 0.008f);
        }
        // Backrest slats at a random recline angle.
        float recline = ctx.Range(30f, 55f);
        for (int i = 0; i < 5; i++)
        {
            // Slat i is 0.08 + 0.12·i from the hinge. With a 30° recline, slat 0 lands at about y
            // 0.38 and z -0.40. Slat 4, at 0.56, lands at about y 0.62 and z -0.81.
            Vector3 center = new Vector3(0f, 0.34f, -0.33f) + Quaternion.Euler(recline, 0f, 0f) * new Vector3(0f, 0f, -0.08f - i * 0.12f);
            p.BevelBox(Plastic, center, new Vector3(0.66f, 0.025f, 0.1f), 0.008f, Quaternion.Euler(recline, 0f, 0f));
        }
        p.Collide(new Vector3(0f, 0.3f, 0f), new Vector3(0.76f, 0.6f, 1.9f));
        return p;
    }

    /// <summary>
    /// Registers three material keys with smoothness and tint settings. pr_chairwood and pr_drum
    /// are used by WoodChair and Drum above. Each texture source is passed as a lambda, so the
    /// generator property is read only when the library invokes it, not during this call.
    /// </summary>
    public static void RegisterMaterials()
    {
        MaterialLibrary.Register("pr_chairwood", () => FurnitureTextureGen.Wood,
            smoothness: 0.45f, tintOverride: new Color(0.95f, 0.55f, 0.25f));
        MaterialLibrary.Register("pr_drum", () => FurnitureTextureGen.PaintedPipe,
            smoothness: 0.40f, tintOverride: new Color(0.10f, 0.30f, 0.62f));
        // pr_locker gets null where the others pass a texture factory, and it is the only one of
        // the three given a metallic value.
        MaterialLibrary.Register("pr_locker", null, smoothness: 0.40f,
            metallic: 0.5f, tintOverride: new Color(0.42f, 0.50f, 0.55f));
    }
}
