using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BackroomsLevel0;

internal static class PoolroomsPieces
{
    private const string White = "home_trim", Plastic = "pr_plastic", Leaf = "pr_leaf";

    /// <summary>
    /// Null until the first Bathtub call with both meshes present.
    /// </summary>
    private static Matrix4x4? tubPlace;
    private static Vector3 tubSize;

    /// <summary>Molded-plastic chair: seat deck and back on a slender frame,
    /// the back raked 13°.</summary>
    public static FurniturePiece PlasticChair(TileBuildContext ctx)
    {
        // One rake angle is shared by WebAt, backNormal and the slat pitch; change it in all three
        // together.
        const float legLean = 13f * Mathf.Deg2Rad;
        // tan 13° ≈ 0.231, so the top band at 0.465 above the seat sits about 0.107 further back
        // than the seat edge.
        float tanLean = Mathf.Tan(legLean);
        FurniturePiece p = new("plastic_chair");

        // seat deck, the far edge dipped
        p.Top(Plastic, new Vector3(0f, 0.430f, 0.005f), new Vector3(0.49f, 0.03f, 0.43f), 0.012f,
              Quaternion.Euler(-4f, 0f, 0f));
        p.SmoothRod(Plastic, new Vector3(-0.235f, 0.432f, 0.222f), new Vector3(0.235f, 0.432f, 0.222f), 0.021f, 12);
        // rear strip and the two side strips under the deck
        p.Top(Plastic, new Vector3(0f, 0.400f, 0.205f), new Vector3(0.48f, 0.045f, 0.01f), 0.004f);
        foreach (float side in new[] { -1f, 1f })
            p.Top(Plastic, new Vector3(side * 0.240f, 0.395f, 0.015f), new Vector3(0.010f, 0.045f, 0.39f), 0.004f);

        // frame: a straight front leg, and a back leg that rises to its knee
        // and continues up along the raked back
        foreach (float side in new[] { -1f, 1f })
        {
            // The z works out to 0.18, the front leg head under the armrest band's last point.
            Vector3 fTop = new(side * 0.247f, 0.630f, 1.050f - 0.87f);
            p.Leg(Plastic, fTop, new Vector3(side * 0.295f, 0f, 0.28f), 0.050f, 0.042f);
            // The knee lies on the back's curve at seat height. Both the lower leg and the upper
            // rise meet there, so the frame bends without a gap.
            Vector3 bKnee = WebAt(side * 0.225f, 0f);
            p.Leg(Plastic, bKnee, new Vector3(side * 0.295f, 0f, -0.31f), 0.050f, 0.042f);
            p.Leg(Plastic, WebAt(side * 0.225f, 0.470f), bKnee, 0.046f, 0.050f);
            // armrest band from the back down to the front leg head
            p.Band(Plastic, new[]
            {
                WebAt(side * 0.230f, 0.220f) + Vector3.up * 0.010f,
                new Vector3(side * 0.270f, 0.662f, -0.050f),
                new Vector3(side * 0.265f, 0.658f, 0.170f),
                new Vector3(side * 0.253f, 0.630f, 0.215f),
            }, 0.065f, 0.024f, Vector3.up, 0.01f);
        }

        // backrest: a lower band, four slats and a top band, raked with the back
        Vector3 backNormal = new Vector3(0f, Mathf.Sin(legLean), Mathf.Cos(legLean));
        // backNormal is (0, sin, cos), which is perpendicular to the raked back's up direction (0,
        // 1, −tan). The bands therefore lie flat in the back's plane.
        p.Band(Plastic, WebRow(0.070f, 0.225f, 8), 0.050f, 0.022f, backNormal, 0.008f);
        for (int i = 0; i < 4; i++)
        {
            float t = -0.135f + i * 0.09f;
            // Face each slat along the curve's normal, then pitch it by the same 13° as the rake.
            Quaternion yaw = Quaternion.LookRotation(ForwardAt(t)) * Quaternion.Euler(-13f, 0f, 0f);
            p.Top(Plastic, WebAt(t, 0.265f), new Vector3(0.058f, 0.330f, 0.020f), 0.008f, yaw);
        }
        p.Band(Plastic, WebRow(0.465f, 0.240f, 8), 0.100f, 0.034f, backNormal, 0.014f);

        // One box for the seat block from the floor, one thin slab along the back.
        p.Collide(new Vector3(0f, 0.215f, 0f), new Vector3(0.59f, 0.430f, 0.57f), 0f);
        p.Collide(WebAt(0f, 0.27f), new Vector3(0.47f, 0.56f, 0.08f), 0f);
        return p;

        // a point on the curved, raked back at (x, height above the seat)
        Vector3 WebAt(float x, float hh) => new Vector3(x, 0.43f + hh, -0.2f + x * x / 1.1f - hh * tanLean);
        // Returns n + 1 points, both ends included. n = 8 gives 9 points spaced halfW / 4 apart. n
        // must be at least 1.
        Vector3[] WebRow(float hh, float halfW, int n = 8)
        {
            Vector3[] pts = new Vector3[n + 1];
            for (int i = 0; i <= n; i++)
                pts[i] = WebAt(Mathf.Lerp(-halfW, halfW, (float)i / n), hh);
            return pts;
        }
        // Normal of the back's curve z = x² / 1.1 in plan, from its slope 2x / 1.1. At t = 0.135
        // the slat turns about 14° toward the middle.
        Vector3 ForwardAt(float t) => new Vector3(-2f * t / 1.1f, 0f, 1f).normalized;
    }

    public static FurniturePiece OctagonTable(TileBuildContext ctx)
    {
        FurniturePiece p = new("octagon_table");
        // eight-sided top with a cloth on it, a column and a cross foot
        p.Cylinder("furn_wood", new Vector3(0f, 0.70f, 0f), 0.58f, 0.05f, 8, true, true);
        p.Cylinder("furn_fabric_charcoal", new Vector3(0f, 0.75f, 0f), 0.46f, 0.004f, 8, true, false);
        p.Top("furn_wood", new Vector3(0f, 0.38f, 0f), new Vector3(0.16f, 0.70f, 0.16f), 0.008f);
        p.Top("old_wood_dark", new Vector3(0f, 0.42f, 0f), new Vector3(0.17f, 0.32f, 0.17f), 0.008f);
        p.Top("furn_wood", new Vector3(0f, 0.025f, 0f), new Vector3(0.60f, 0.05f, 0.10f), 0.008f);
        p.Top("furn_wood", new Vector3(0f, 0.025f, 0f), new Vector3(0.10f, 0.05f, 0.60f), 0.008f);
        p.Collide(new Vector3(0f, 0.38f, 0f), new Vector3(1.0f, 0.76f, 1.0f), 0f);
        // Just above the cloth top, so items rest on the cloth.
        p.AddSpot(new Vector3(0f, 0.78f, 0f), ScrapKind.Tabletop);
        return p;
    }

    public static FurniturePiece Stool(TileBuildContext ctx)
    {
        FurniturePiece p = new("stool");
        // The seat height varies per stool, and the seat and collider follow it.
        float height = ctx.Range(0.72f, 0.80f);
        p.Cylinder("old_wood_dark", new Vector3(0f, height - 0.05f, 0f), 0.19f, 0.05f, 14, true, true);
        for (int i = 0; i < 4; i++)
        {
            // Legs sit on the diagonals, 45° off the axes.
            float ang = (i * 90f + 45f) * Mathf.Deg2Rad;
            Vector3 dir = new(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
            // Each leg runs from radius 0.20 at the floor in to 0.13 under the seat, splaying 0.07
            // outward.
            p.Rod("old_wood_dark", dir * 0.20f, dir * 0.13f + Vector3.up * (height - 0.05f), 0.020f, 8, true);
            // The stretcher joins this leg to the next one a quarter turn on, so the four form a
            // ring at 0.25.
            p.Rod("old_wood_dark", dir * 0.17f + Vector3.up * 0.25f,
                  Quaternion.Euler(0f, 90f, 0f) * dir * 0.17f + Vector3.up * 0.25f, 0.012f, 8, true);
        }
        p.Collide(new Vector3(0f, height / 2f, 0f), new Vector3(0.4f, height, 0.4f), 0f);
        return p;
    }

    /// <summary>Ladder-back chair: turned legs, a thin cushion and three back slats.</summary>
    public static FurniturePiece WoodChair(TileBuildContext ctx)
    {
        FurniturePiece p = new("ladder_chair");
        foreach (float sx in new[] { -0.20f, 0.20f })
        {
            // turned front leg
            p.Lathe("pr_chairwood", new Vector3(sx, 0f, 0.18f), new[]
            {
                new Vector2(0.013f, 0f), new Vector2(0.018f, 0.30f),
                new Vector2(0.022f, 0.32f), new Vector2(0.018f, 0.44f),
            }, 8);
            // back upright, running from the floor to the top of the back
            p.Rod("pr_chairwood", new Vector3(sx, 0f, -0.19f), new Vector3(sx, 0.94f, -0.21f),
                  0.017f, 8, true);
            // finial on top of the upright
            p.Lathe("pr_chairwood", new Vector3(sx, 0.94f, -0.21f), new[]
            {
                new Vector2(0.018f, 0f), new Vector2(0.024f, 0.02f), new Vector2(0.001f, 0.045f),
            }, 8);
            // side stretcher
            p.Rod("pr_chairwood", new Vector3(sx, 0.150f, 0.18f), new Vector3(sx, 0.150f, -0.19f), 0.009f, 6, true);
        }
        p.Top("pr_chairwood", new Vector3(0f, 0.45f, 0f), new Vector3(0.44f, 0.035f, 0.42f), 0.008f);
        p.Soft("furn_cloth_olive", new Vector3(0f, 0.485f, 0.01f), new Vector3(0.40f, 0.040f, 0.38f), 0.012f);
        // three back slats
        for (int i = 0; i < 3; i++)
            p.Top("pr_chairwood", new Vector3(0f, 0.62f + i * 0.11f, -0.19f), new Vector3(0.40f, 0.05f, 0.02f), 0.008f);
        // 0.94 tall matches the tops of the back uprights.
        p.Collide(new Vector3(0f, 0.47f, 0f), new Vector3(0.45f, 0.94f, 0.45f), 0f);
        return p;
    }

    /// <summary>Post-mounted mailbox with a round-topped can, flag and valve.</summary>
    public static FurniturePiece Mailbox(TileBuildContext ctx)
    {
        static List<Vector2> Profile(float rr, float sh)
        {
            List<Vector2> pts = new() { new Vector2(-rr, 0f), new Vector2(rr, 0f), new Vector2(rr, sh) };
            // Angles 0 and π are skipped because (rr, sh) and (−rr, sh) are added outside the
            // loop, so there are no duplicate points.
            for (int i = 1; i < 12; i++)                       // half-circle over the top
            {
                float an = i * Mathf.PI / 12f;
                pts.Add(new Vector2(Mathf.Cos(an) * rr, sh + Mathf.Sin(an) * rr));
            }
            pts.Add(new Vector2(-rr, sh));
            return pts;
        }

        FurniturePiece p = new("mailbox");
        p.Top("old_wood_dark", new Vector3(0f, 0.38f, -0.04f), new Vector3(0.09f, 0.76f, 0.09f), 0.006f);       // post
        p.Top("old_wood_dark", new Vector3(0f, 0.78f, 0.04f), new Vector3(0.16f, 0.038f, 0.52f), 0.006f);       // base rail
        // brace from the post up to the base rail
        p.Band("old_wood_dark", new Vector3[] { new(0f, 0.48f, 0.005f), new(0f, 0.75f, 0.240f) }, 0.045f, 0.035f,
               Vector3.right, 0.004f);
        // the can, its back rim and its door
        p.Extrude("furn_metal", Profile(0.100f, 0.10f), new Vector3(0f, 0.800f, -0.200f),
                  Quaternion.identity, 0.480f, true);
        // The rim and door profiles are slightly wider and set slightly lower than the can, so
        // they wrap its surface rather than cut into it.
        p.Extrude("furn_metal", Profile(0.105f, 0.10f), new Vector3(0f, 0.797f, -0.204f),
                  Quaternion.identity, 0.014f, true);
        // The door sits at z = 0.28, the can's open end: −0.2 + 0.48.
        p.Extrude("furn_metal", Profile(0.107f, 0.10f), new Vector3(0f, 0.796f, 0.280f),
                  Quaternion.identity, 0.012f, true);
        p.SmoothRod("furn_metal", new Vector3(-0.106f, 0.800f, 0.288f), new Vector3(0.106f, 0.800f, 0.288f), 0.006f, 8);
        p.Top("furn_metal", new Vector3(0f, 0.990f, 0.302f), new Vector3(0.045f, 0.022f, 0.016f), 0.005f);      // door catch
        // flag on its pivot at the side
        Vector3 valve = new(0.108f, 0.860f, -0.080f);
        p.SmoothRod("furn_metal", valve - Vector3.right * 0.008f, valve + Vector3.right * 0.004f, 0.016f, 10);
        p.Top("pr_valve", valve + new Vector3(0.008f, 0.075f, 0f), new Vector3(0.006f, 0.170f, 0.024f), 0.002f);
        p.Top("pr_valve", valve + new Vector3(0.008f, 0.180f, 0.045f), new Vector3(0.006f, 0.065f, 0.110f), 0.002f);
        p.Collide(new Vector3(0f, 0.53f, 0.04f), new Vector3(0.25f, 1.06f, 0.52f), 0f);
        return p;
    }

    /// <summary>Bathtub from the game's own shell and feet meshes, or a built
    /// one when those meshes are missing.</summary>
    public static FurniturePiece Bathtub(TileBuildContext ctx)
    {
        MeshBuilder shell = ModelLibrary.Mesh("bathtub_shell.mesh"), feet = ModelLibrary.Mesh("bathtub_feet.mesh");
        if (shell is null || feet is null) return BuiltBathtub(ctx);
        // Placement is worked out once from the first pair of meshes found and then reused.
        // tubPlace and tubSize are set together here, so the collider always matches the placed
        // model.
        if (tubPlace is null)
        {
            // turn the shell's long axis, found from the spread of its
            // vertices, onto +Z
            double mx = 0, mz = 0, n = 0;
            foreach (Vector3 v in shell.Vertices) { mx += v.x; mz += v.z; n++; }
            double cx = mx / n, cz = mz / n, cxx = 0, czz = 0, cxz = 0;
            foreach (Vector3 v in shell.Vertices)
            {
                double dx = v.x - cx, dz = v.z - cz;
                cxx += dx * dx; czz += dz * dz; cxz += dx * dz;
            }
            // Principal axis of the shell's footprint: half the angle of (2·cxz, cxx − czz) is the
            // direction of greatest spread in the XZ plane. Only the axis matters, not which end
            // is which.
            float ang = 0.5f * Mathf.Atan2((float)(2 * cxz), (float)(cxx - czz)) * Mathf.Rad2Deg;
            Quaternion yaw = Quaternion.Euler(0f, ang - 90f, 0f);
            // The bounds start at a real vertex rather than at the origin, so the origin is never
            // pulled into the box.
            Bounds bb = new(yaw * shell.Vertices.First(), Vector3.zero);
            foreach (MeshBuilder mb in new[] { shell, feet })
                foreach (Vector3 v in mb.Vertices) bb.Encapsulate(yaw * v);
            // Euler yaw and atan2 measure angles in opposite senses, so the turn can land the long
            // axis on X. Comparing the bounds and adding a quarter turn settles it either way, so
            // Z always ends up the longer side.
            if (bb.size.x > bb.size.z) { yaw = Quaternion.Euler(0f, 90f, 0f) * yaw;
                bb = new Bounds(yaw * shell.Vertices.First(), Vector3.zero);
                foreach (MeshBuilder mb in new[] { shell, feet })
                    foreach (Vector3 v in mb.Vertices) bb.Encapsulate(yaw * v); }
            // scale to 1.72 m long, centred and standing on the floor
            float sc = 1.72f / bb.size.z;
            // Rotate first, then shift, then scale; the shift is taken from the rotated, unscaled
            // bounds, so scaling last keeps the centring right. For example, a bounds length of
            // 2.15 gives sc = 0.8 and a 1.72 m tub.
            tubPlace = Matrix4x4.Scale(Vector3.one * sc)
                * Matrix4x4.Translate(new Vector3(-bb.center.x, -bb.min.y, -bb.center.z))
                * Matrix4x4.Rotate(yaw);
            tubSize = bb.size * sc;
        }
        FurniturePiece p = new("bathtub");
        p.Model("vanilla_tub_white", shell, tubPlace.Value);
        p.Model("vanilla_tub_grey", feet, tubPlace.Value);
        // The translate put the lowest point at y = 0, so half the height centres the box on the
        // floor.
        p.Collide(new Vector3(0f, tubSize.y / 2f, 0f), tubSize, 0f);
        p.AddSpot(new Vector3(0f, tubSize.y * 0.6f, 0f), ScrapKind.Small);
        return p;
    }

    private static FurniturePiece BuiltBathtub(TileBuildContext ctx)
    {
        // clawfoot tub, 1.72 × 0.8 × 0.66 m
        FurniturePiece p = new("bathtub");
        // walls + base in one lathe: rounded floor, flanks, rim curling inward
        p.LatheStretched("home_trim", new Vector3(0f, 0.14f, 0f), new[]
        {
            new Vector2(0.300f, 0.00f), new Vector2(0.360f, 0.02f), new Vector2(0.420f, 0.10f),
            new Vector2(0.460f, 0.22f), new Vector2(0.480f, 0.34f), new Vector2(0.500f, 0.43f),
            new Vector2(0.525f, 0.46f), new Vector2(0.535f, 0.49f), new Vector2(0.520f, 0.515f),
            new Vector2(0.495f, 0.51f),
        }, new Vector3(0.750f, 1f, 1.600f), 32, 0.035f);

        // four claw feet, each on a round foot pad
        Vector3[] claw = { new(-0.170f, 0.180f, -0.400f), new(-0.170f, 0.180f, 0.400f),
            new(0.170f, 0.180f, -0.400f), new(0.170f, 0.180f, 0.400f) };
        foreach (Vector3 c in claw)
        {
            // Each foot pad goes further out than its mount on the body: x by 1.35, z by 1.12.
            Vector3 mount = new(c.x * 1.35f, 0.045f, c.z * 1.12f);
            // Both rods share a midpoint pushed outward by 15% of x and up 0.02, which gives each
            // leg a knee. Keep the two expressions equal, or the leg splits.
            p.Rod("home_brass", c, Vector3.Lerp(c, mount, 0.5f) + new Vector3(c.x * 0.15f, 0.02f, 0f), 0.030f, 8);
            p.Rod("home_brass", Vector3.Lerp(c, mount, 0.5f) + new Vector3(c.x * 0.15f, 0.02f, 0f), mount, 0.026f, 8);
            p.Lathe("home_brass", new Vector3(mount.x, 0f, mount.z), new[] // foot pad
            {
                new Vector2(0.035f, 0f), new Vector2(0.050f, 0.025f), new Vector2(0.035f, 0.050f), new Vector2(0f, 0.055f),
            }, 10);
        }
        // faucet stem and spout at the end
        Vector3 stem = new(0f, 0.65f, 0.86f);
        // The stem sits at z = 0.86, just past the rim's end at 0.856, and the spout bends back
        // over the tub.
        p.Rod("furn_metal", stem, stem + Vector3.up * 0.14f, 0.016f, 8);
        p.Rod("furn_metal", stem + Vector3.up * 0.14f, stem + Vector3.up * 0.12f + Vector3.back * 0.14f, 0.014f, 8);
        p.Collide(new Vector3(0f, 0.33f, 0f), new Vector3(0.8f, 0.66f, 1.72f), 0f);
        p.AddSpot(new Vector3(0f, 0.45f, 0f), ScrapKind.Small);
        return p;
    }

    /// <summary>Pedestal wash basin with a gooseneck tap and two cross-handle taps.</summary>
    public static FurniturePiece Sink(TileBuildContext ctx)
    {
        FurniturePiece p = new("sink");
        // pedestal column
        p.Lathe("home_trim", Vector3.zero, new[]
        {
            new Vector2(0.160f, 0.00f), new Vector2(0.150f, 0.03f), new Vector2(0.110f, 0.08f),
            new Vector2(0.085f, 0.16f), new Vector2(0.078f, 0.50f), new Vector2(0.090f, 0.60f),
            new Vector2(0.130f, 0.660f), new Vector2(0.000f, 0.670f),
        }, 20);
        // the basin on top of it, the tap deck behind, and the drain
        Vector2[] counter = { new(0.450f, 0f), new(0.700f, 0.040f), new(0.880f, 0.100f),
            new(0.970f, 0.160f), new(1.000f, 0.190f), new(0.970f, 0.205f), new(0.900f, 0.200f) };
        const float counterY = 0.660f;
        // The profile radius is stretched by 0.29 across and 0.23 deep, giving a 0.58 × 0.46
        // basin.
        p.LatheStretched("home_trim", new Vector3(0f, counterY, 0.030f), counter, new Vector3(0.290f, 1f, 0.230f),
                         28, 0.10f);
        p.Top("home_trim", new Vector3(0f, 0.850f, -0.200f), new Vector3(0.500f, 0.050f, 0.100f), 0.015f);
        // The metal ring is slightly wider and 0.001 higher than the void disc, framing the drain.
        p.Cylinder("feat_void", new Vector3(0f, counterY + 0.102f, 0.030f), 0.025f, 0.004f, 12, true, false);
        p.Cylinder("furn_metal", new Vector3(0f, counterY + 0.103f, 0.030f), 0.032f, 0.003f, 12, true, false);
        // gooseneck tap, and a cross-handle tap either side
        p.Rod("furn_metal", new Vector3(0f, 0.875f, -0.200f), new Vector3(0f, 1.020f, -0.190f), 0.014f, 8);
        p.Rod("furn_metal", new Vector3(0f, 1.020f, -0.190f), new Vector3(0f, 1.030f, -0.100f), 0.013f, 8);
        p.Rod("furn_metal", new Vector3(0f, 1.030f, -0.100f), new Vector3(0f, 0.970f, -0.060f), 0.012f, 8);
        foreach (float sx in new[] { -0.150f, 0.150f })
        {
            p.Rod("furn_metal", new Vector3(sx, 0.875f, -0.200f), new Vector3(sx, 0.930f, -0.200f), 0.016f, 8);
            p.Rod("furn_metal", new Vector3(sx - 0.040f, 0.930f, -0.200f), new Vector3(sx + 0.040f, 0.930f, -0.200f), 0.008f, 8);
            p.Rod("furn_metal", new Vector3(sx, 0.930f, -0.240f), new Vector3(sx, 0.930f, -0.160f), 0.008f, 8);
        }
        p.Collide(new Vector3(0f, 0.45f, 0f), new Vector3(0.6f, 0.9f, 0.5f), 0f);
        return p;
    }

    public static FurniturePiece Drum(TileBuildContext ctx)
    {
        FurniturePiece p = new("drum");
        // cylinder with a foot bead, two rolling hoops and a top chime
        Vector2[] drumBody =
        {
            new(0.255f, 0f), new(0.278f, 0.008f), new(0.287f, 0.030f), new(0.286f, 0.060f), new(0.280f, 0.080f),
            new(0.280f, 0.27f), new(0.296f, 0.29f), new(0.298f, 0.31f), new(0.280f, 0.33f),
            new(0.280f, 0.57f), new(0.296f, 0.59f), new(0.298f, 0.61f), new(0.280f, 0.63f),
            new(0.280f, 0.83f), new(0.288f, 0.86f), new(0.290f, 0.885f), new(0.282f, 0.900f),
            new(0.266f, 0.896f), new(0.262f, 0.878f), new(0.000f, 0.878f),
        };
        // The two swellings at 0.27–0.33 and 0.57–0.63 are the hoops. The profile closes at 0.878,
        // below the 0.90 chime, so the lid sits recessed.
        p.Lathe("pr_drum", Vector3.zero, drumBody, 28);
        // two bungs on the lid
        foreach (float sx in new[] { -0.170f, 0.170f })
        {
            p.Lathe("pr_drum", new Vector3(sx, 0.878f, 0.020f), new[] { new Vector2(0.040f, 0f), new Vector2(0.040f, 0.012f), new Vector2(0f, 0.012f) }, 14);
            p.Lathe("pr_drum", new Vector3(sx, 0.890f, 0.020f), new[] { new Vector2(0.026f, 0f), new Vector2(0.026f, 0.014f), new Vector2(0f, 0.014f) }, 6);
        }
        p.Collide(new Vector3(0f, 0.45f, 0f), new Vector3(0.6f, 0.9f, 0.6f), 0f);
        // 0.45 out is past the collider's 0.3 half-width, so the spot lies clear of the drum.
        p.AddSpot(new Vector3(0.45f, 0.05f, 0f), ScrapKind.Small);   // beside it, at floor level
        return p;
    }

    /// <summary>Wicker pot with a ribbed profile, its height and rim width varied.</summary>
    public static FurniturePiece WickerVase(TileBuildContext ctx)
    {
        FurniturePiece p = new("wicker_vase");
        float h = ctx.Range(0.85f, 1.05f), rimR = ctx.Range(0.26f, 0.31f);
        List<Vector2> profile = new();
        const int n = 46;
        for (int i = 0; i <= n; i++)
        {
            float t = i / (float)n, y = t * h;
            // Up to t = 0.55 the radius eases from 0.14 out to rimR. After that it narrows to 0.15
            // by t = 0.88, holds to t = 0.9, then flares to 0.20 at the top.
            float r = Mathf.Lerp(0.14f, rimR, Mathf.Sin(Mathf.Min(1f, t / .55f) * Mathf.PI * .5f));
            if (t > .55f) r = Mathf.Lerp(rimR, .15f, Mathf.SmoothStep(0, 1, (t - .55f) / .33f));
            if (t > .9f) r = Mathf.Lerp(.15f, .20f, (t - .9f) / .1f);
            // Ribs repeat every 0.022 m of height, 0.005 deep.
            r += 0.005f * Mathf.Cos((y / 0.022f) * Mathf.PI * 2f);   // the basketweave ribs
            profile.Add(new Vector2(r, y));
        }
        p.Lathe("pr_wicker", Vector3.zero, profile, 26, 0.012f);
        // rimR is the widest radius (at t = 0.55), so the box covers the body.
        p.Collide(new Vector3(0f, h / 2f, 0f), new Vector3(2f * rimR, h, 2f * rimR), 0f);
        return p;
    }

    /// <summary>Potted plant: terracotta pot and soil, then either a low bush
    /// of stalked leaves or a wide rosette of fronds.</summary>
    public static FurniturePiece Plant(TileBuildContext ctx)
    {
        FurniturePiece p = new("pool_plant");
        // terracotta pot: a foot, the wall, and a lip ring at the rim
        p.Lathe("pr_terracotta", Vector3.zero, new[]
        {
            new Vector2(0.150f, 0f), new Vector2(0.220f, 0.006f), new Vector2(0.235f, 0.035f),
        }, 22, 0.008f);
        p.Lathe("pr_terracotta", new Vector3(0f, 0.010f, 0f), new[]
        {
            new Vector2(0.125f, 0f), new Vector2(0.135f, 0.012f), new Vector2(0.168f, 0.25f),
            new Vector2(0.172f, 0.26f), new Vector2(0.198f, 0.265f), new Vector2(0.203f, 0.30f),
            new Vector2(0.197f, 0.315f),
        }, 22, 0.016f);
        p.Cylinder("furn_cardboard", new Vector3(0f, 0.270f, 0f), 0.168f, 0.012f, 20, true, false);   // soil cover
        Vector3 soil = new(0f, 0.282f, 0f);
        string[] leafKeys = { Leaf, "pr_leaf_dark" };
        if (ctx.Chance(0.5f))
        {
            // low bush: each leaf on a two-part stalk
            int fronds = ctx.RangeInt(5, 9);
            for (int f = 0; f < fronds; f++)
            {
                // With at least 72° between fronds, ±25° of jitter can never swap neighbours.
                float ang = f * (360f / fronds) + ctx.Range(-25f, 25f);
                Vector3 dir = Quaternion.Euler(0f, ang, 0f) * Vector3.forward;
                float reach = ctx.Range(0.45f, 1.15f);
                Vector3 crown = soil + dir * ctx.Range(0.03f, 0.08f) + Vector3.up * (reach * 0.6f);
                Vector3 tip = soil + dir * ctx.Range(0.10f, 0.22f) + Vector3.up * reach;
                p.Rod(Leaf, soil + dir * 0.02f, crown, 0.007f, 8);
                p.Rod(Leaf, crown, tip, 0.006f, 8);
                // Colours alternate by index; with an odd count the first and last leaves match.
                p.LeafBlade(leafKeys[f % 2], tip, dir,
                    ctx.Range(0.32f, 0.48f), ctx.Range(0.15f, 0.22f), ctx.Range(0.02f, 0.08f),
                    ctx.Range(0.12f, 0.24f), ctx.Range(-20f, 20f));
            }
        }
        else
        {
            // rosette: more fronds straight from the soil
            int fronds = ctx.RangeInt(14, 22);
            for (int f = 0; f < fronds; f++)
            {
                // With 14–22 fronds the spacing is 16–26°, so ±12° can let neighbours cross when
                // there are more fronds.
                float ang = f * (360f / fronds) + ctx.Range(-12f, 12f);
                Vector3 dir = Quaternion.Euler(0f, ang, 0f) * Vector3.forward;
                p.LeafBlade(leafKeys[f % 2], soil + dir * 0.02f, dir,
                    ctx.Range(0.40f, 0.60f), ctx.Range(0.06f, 0.09f), ctx.Range(0.18f, 0.32f),
                    ctx.Range(0.30f, 0.50f), ctx.Range(-25f, 25f));
            }
        }
        // Only the pot collides; leaves have no collider.
        p.Collide(new Vector3(0f, 0.16f, 0f), new Vector3(0.42f, 0.32f, 0.42f), 0f);
        return p;
    }

    /// <summary>Ceramic vase, one of three silhouettes scaled to a random height.</summary>
    public static FurniturePiece Vase(TileBuildContext ctx)
    {
        FurniturePiece p = new("vase");
        float h = ctx.Range(0.85f, 1.15f);
        Vector2[] prof;
        // Any value other than 0 or 1 falls to the third shape.
        switch (ctx.RangeInt(0, 3))
        {
            case 0: prof = new[] { new Vector2(0.06f, 0f), new Vector2(0.10f, 0.05f), new Vector2(0.12f, 0.13f), new Vector2(0.10f, 0.21f), new Vector2(0.05f, 0.27f), new Vector2(0.045f, 0.31f), new Vector2(0.06f, 0.34f) }; break;
            case 1: prof = new[] { new Vector2(0.05f, 0f), new Vector2(0.075f, 0.04f), new Vector2(0.08f, 0.16f), new Vector2(0.06f, 0.26f), new Vector2(0.03f, 0.33f), new Vector2(0.028f, 0.42f), new Vector2(0.04f, 0.45f) }; break;
            default: prof = new[] { new Vector2(0.05f, 0f), new Vector2(0.06f, 0.03f), new Vector2(0.11f, 0.09f), new Vector2(0.115f, 0.15f), new Vector2(0.08f, 0.20f), new Vector2(0.09f, 0.23f) }; break;
        }
        // Both radius and height are scaled, so the whole silhouette grows. For example, case 1 at
        // h = 1.15 stands 0.52 m tall. The arrays are new on every call, so scaling in place never
        // compounds.
        for (int i = 0; i < prof.Length; i++) prof[i] *= h;
        p.Lathe("pr_ceramic", Vector3.zero, prof, 20, 0.008f);
        p.CollideBounds();
        return p;
    }

    // The lifeguard chair: an A-frame of front and back legs with side rails,
    // front steps, a seat high up, and a buoy hanging from a post.
    public static FurniturePiece LifeguardChair(TileBuildContext ctx) => LifeguardChair(ctx, Plastic);
    /// <param name="key">material of the frame</param>
    internal static FurniturePiece LifeguardChair(TileBuildContext ctx, string key)
    {
        Vector3 FrontLeg(float sx, float a) => Vector3.Lerp(new Vector3(sx * 0.46f, 0f, 0.60f), new Vector3(sx * 0.34f, 1.55f, 0.20f), a);
        Vector3 BackLeg(float sx, float a) => Vector3.Lerp(new Vector3(sx * 0.46f, 0f, -0.54f), new Vector3(sx * 0.34f, 1.55f, -0.24f), a);
        FurniturePiece p = new("lifeguard_chair");
        void Rail(Vector3 a, Vector3 b, float hgt, float th) =>
            p.Top(key, (a + b) / 2f, new Vector3(th, hgt, (b - a).magnitude), 0.006f, Quaternion.LookRotation(b - a));

        foreach (float s in new[] { -1f, 1f })
        {
            // front leg and back leg
            p.Leg(key, FrontLeg(s, 1f), FrontLeg(s, 0f), 0.0620f, 0.0682f);
            p.Leg(key, BackLeg(s, 1f), BackLeg(s, 0f), 0.0620f, 0.0682f);
            // side rails between them
            foreach (float a in new[] { 0.16f, 0.58f })
                Rail(FrontLeg(s, a) + new Vector3(s * 0.035f, 0f, 0f), BackLeg(s, a) + new Vector3(s * 0.035f, 0f, 0f), 0.070f, 0.024f);
            Rail(FrontLeg(s, 1f) + new Vector3(-s * 0.040f, -0.04f, 0.02f), BackLeg(s, 1f) + new Vector3(-s * 0.040f, -0.04f, -0.02f), 0.080f, 0.030f);
            // back post rising above the top of the back leg
            p.Leg(key, new Vector3(s * 0.34f, 2.430f, -0.35f), BackLeg(s, 1f) + new Vector3(0f, -0.03f, 0f), 0.0558f, 0.0620f);
            // armrest: a short post and the rail on it
            Vector3 j = new(s * 0.37f, 1.860f, 0.20f), k = new(s * 0.35f, 1.860f, -0.30f);
            p.Leg(key, j - new Vector3(0f, 0.02f, 0.02f), new Vector3(s * 0.35f, 1.570f, 0.17f), 0.0400f, 0.0440f);
            p.Top(key, (j + k) / 2f + Vector3.up * 0.015f,
                  new Vector3(0.085f, 0.030f, (j - k).magnitude + 0.080f), 0.012f);
        }
        // crossed braces between the back legs
        foreach (float s in new[] { -1f, 1f })
        {
            // One brace of the cross sits 0.004 further back, so the two crossing boards never
            // share a plane where they overlap.
            Vector3 innerTop = BackLeg(-s, 0.14f) + new Vector3(0f, 0f, -0.04f - (s > 0f ? 0.004f : 0f));
            Vector3 innerBot = BackLeg(s, 0.66f) + new Vector3(0f, 0f, -0.04f - (s > 0f ? 0.004f : 0f));
            p.Top(key, (innerTop + innerBot) / 2f, new Vector3((innerBot - innerTop).magnitude, 0.060f, 0.022f), 0.006f,
                  Quaternion.FromToRotation(Vector3.right, innerBot - innerTop));
        }

        // five steps between the front legs, each with a rod along its front edge
        for (int i = 1; i <= 5; i++)
        {
            // Dividing by 6.40 rather than 6 keeps the fifth step at a = 0.78 (1.21 m), under the
            // top step at a = 0.86 (1.33 m). Steps run 0.24 m apart.
            float a = i / 6.40f;
            Vector3 p0 = FrontLeg(-1f, a), p1 = FrontLeg(1f, a);
            p.Top(key, (p0 + p1) / 2f + new Vector3(0f, 0f, -0.02f), new Vector3(p1.x - p0.x + 0.010f, 0.032f, 0.17f), 0.010f);
            p.SmoothRod(key, p0 + new Vector3(0.03f, 0.004f, 0.065f), p1 + new Vector3(-0.03f, 0.004f, 0.065f), 0.018f, 10);
        }
        // top step and the seat
        Vector3 crownStile = FrontLeg(1f, 0.86f);
        // The width spans the front legs' centres at that height plus one leg diameter.
        // FrontLeg(1, 0.86).x ≈ 0.357 gives ≈ 0.776.
        p.Top(key, new Vector3(0f, crownStile.y, crownStile.z + 0.1f), new Vector3(2f * crownStile.x + 0.062f, 0.035f, 0.2f), 0.012f);
        p.Top(key, new Vector3(0f, 1.572f, -0.02f), new Vector3(0.780f, 0.045f, 0.5f), 0.014f);

        // backrest: three tilted slats, the top one with a red panel
        Quaternion seatTilt = Quaternion.Euler(-6f, 0f, 0f);
        for (int i = 0; i < 3; i++)
        {
            float drop = 0.30f + i * 0.20f;
            // Each slat moves back 0.105 per metre of rise, which is tan 6°, so the slats line up
            // along the same −6° tilt they are turned by.
            Vector3 slatPos = new(0f, 1.550f + drop, -0.255f - drop * 0.105f);
            p.Top(key, slatPos, new Vector3(0.720f, 0.130f, 0.03f), 0.010f, seatTilt);
            // 0.016 along the tilted normal is just over half the 0.03 slat depth, so the panel
            // sits proud of the slat's face.
            if (i == 2) p.Box("pr_buoy_red", slatPos + seatTilt * new Vector3(0f, 0f, 0.016f), new Vector3(0.62f, 0.07f, 0.003f), seatTilt);
        }

        // a metal post with two clamps, and the rescue buoy hanging on its line
        Vector3 chainTopPl = new(-0.42f, 1.650f, -0.330f), carabinerPl = new(0.41f, 1.880f, 0.120f),
                lineEnd = new(0.45f, 1.610f, 0.140f);
        p.SmoothRod("furn_metal", chainTopPl, chainTopPl + Vector3.up * 0.50f, 0.022f, 12);
        foreach (float a in new[] { 0.12f, 0.40f })
            p.Top("furn_metal", chainTopPl + new Vector3(0.040f, a, -0.002f), new Vector3(0.100f, 0.030f, 0.050f), 0.006f);
        p.Band("furn_metal_black", new[] { carabinerPl, lineEnd }, 0.025f, 0.004f, Vector3.right, 0.001f);
        // Centred 0.5 below the line end with a 0.98 height, so the buoy's top stops 0.01 under
        // the line end and the weight below it hangs just past its foot.
        p.Soft("pr_buoy_red", lineEnd + Vector3.down * 0.50f, new Vector3(0.090f, 0.980f, 0.150f), 0.030f,
               Quaternion.Euler(0f, 0f, 3f));
        p.Top("furn_metal_black", lineEnd + Vector3.down * 1.0f, new Vector3(0.050f, 0.050f, 0.030f), 0.008f);

        // 2.43 tall reaches the top of the back posts.
        p.Collide(new Vector3(0f, 1.215f, 0.02f), new Vector3(1.0f, 2.43f, 1.2f), 0f);
        return p;
    }

    // The lounger: a bent tube frame with slats, wheels at the head end, and
    // a footrest raised at a random angle.
    public static FurniturePiece Lounger(TileBuildContext ctx) => Lounger(ctx, Plastic, false);
    /// <param name="key">material of the frame and slats</param>
    /// <param name="spot">whether to add an item spot on the seat</param>
    internal static FurniturePiece Lounger(TileBuildContext ctx, string key, bool spot)
    {
        FurniturePiece p = new("lounger");
        const float barS = 0.905f, hubZ = -0.925f;

        // side rails, each bent down to a rubber foot
        foreach (float s in new[] { -1f, 1f })
        {
            float x = s * 0.30f;
            Vector3[] c = { new(x, 0.02f, barS), new(x, 0.30f, barS + 0.05f),
                            new(x, 0.30f, hubZ), new(x, 0.07f, hubZ - 0.03f) };
            p.BentRod(key, c, 0.016f, 0.07f, false, 10);
            p.Cylinder("furn_rubber", new Vector3(x, 0f, barS - 0.002f), 0.021f, 0.025f, 10, true, false);
        }
        // cross tubes under the slats
        foreach (float z in new[] { barS + 0.03f, 0.30f, -0.30f, hubZ + 0.04f })
            p.SmoothRod(key, new Vector3(-0.30f, 0.296f, z), new Vector3(0.30f, 0.296f, z), 0.0128f, 10, false);
        // axle
        p.SmoothRod("furn_metal", new Vector3(-0.355f, 0.07f, hubZ - 0.03f), new Vector3(0.355f, 0.07f, hubZ - 0.03f), 0.007f, 8);
        // wheels: tyre, hub and hub cap
        foreach (float s in new[] { -1f, 1f })
        {
            Vector3 hub = new(s * 0.338f, 0.07f, hubZ - 0.03f);
            // Tyre radius 0.052 plus tube 0.017 ≈ 0.07, the axle height, so the tyre meets the
            // floor.
            p.Ring("furn_rubber", hub, Vector3.right, 0.052f, 0.017f, 20, 8);
            p.SmoothRod("furn_plastic", hub - Vector3.right * 0.012f, hub + Vector3.right * 0.012f, 0.044f, 16);
            p.SmoothRod(key, hub + Vector3.right * s * 0.012f, hub + Vector3.right * s * 0.020f, 0.018f, 12);
        }

        // seat slats
        float topY = 0.316f + 0.018f / 2f;
        // Steps of 0.097 from −0.24 give 13 slats, the last at about 0.924. The bound leaves only
        // 0.001 above it, so any change to the start or the step can drop or add a slat.
        for (float z = -0.24f; z < barS + 0.02f; z += 0.097f)
            p.Top(key, new Vector3(0f, topY, z), new Vector3(0.640f, 0.018f, 0.075f), 0.007f);

        // raised backrest frame at a random angle, with its pivots and slats
        float footAngle = ctx.Range(25f, 60f) * Mathf.Deg2Rad;
        Vector3 dir = new(0f, Mathf.Sin(footAngle), -Mathf.Cos(footAngle));
        // Cross(right, dir) = (0, cos, sin): the raised frame's upper-face normal. Slats are
        // lifted 0.024 along it to rest on the tube.
        Vector3 leftN = Vector3.Cross(Vector3.right, dir);
        Vector3 elbow = new(0f, 0.316f, -0.30f);
        p.BentRod(key, new[]
        {
            elbow + new Vector3(-0.2648f, 0f, 0f), elbow + new Vector3(-0.2648f, 0f, 0f) + dir * 0.72f,
            elbow + new Vector3(0.2648f, 0f, 0f) + dir * 0.72f, elbow + new Vector3(0.2648f, 0f, 0f),
        }, 0.0136f, 0.090f, false, 10);
        foreach (float s in new[] { -1f, 1f })
            p.SmoothRod("furn_metal", elbow + new Vector3(s * 0.2548f, -0.004f, 0f), elbow + new Vector3(s * 0.322f, -0.004f, 0f), 0.009f, 8);
        // Slats point along the frame with their up on its face normal.
        Quaternion footRot = Quaternion.LookRotation(dir, leftN);
        for (float d = 0.06f; d < 0.64f; d += 0.097f)
            p.Top(key, elbow + dir * d + leftN * 0.024f, new Vector3(0.5496f, 0.018f, 0.075f), 0.007f, footRot);
        // prop bar from the raised frame down to the seat
        Vector3 toeP = elbow + dir * 0.45f;
        float toeOut = 0.2448f;
        float toeZ = toeP.z + 0.05f;
        p.BentRod(key, new[]
        {
            new Vector3(-toeOut, toeP.y, toeP.z), new Vector3(-toeOut, 0.320f, toeZ),
            new Vector3(toeOut, 0.320f, toeZ), new Vector3(toeOut, toeP.y, toeP.z),
        }, 0.009f, 0.040f, false, 8);
        // support brackets under the seat
        foreach (float s in new[] { -1f, 1f })
            p.Top(key, new Vector3(s * 0.27f, 0.320f - 0.016f, -0.600f), new Vector3(0.05f, 0.026f, 0.34f), 0.006f);

        // colliders: the seat, and the raised frame
        float seatTop = topY + 0.01f;
        p.Collide(new Vector3(0f, seatTop / 2f, 0f), new Vector3(0.70f, seatTop, 1.95f), 0f);
        Vector3 footEnd = elbow + dir * 0.72f;
        // The box spans the raised frame's rise and run. At 45° both are 0.72 · 0.707 ≈ 0.51.
        p.Collide(new Vector3(0f, (elbow.y + footEnd.y) / 2f, (elbow.z + footEnd.z) / 2f),
                  new Vector3(0.6f, footEnd.y - elbow.y, elbow.z - footEnd.z), 0f);
        // Only callers that pass spot get an item spot; the public overload never does.
        if (spot) p.AddSpot(new Vector3(0.10f, seatTop, 0.45f), ScrapKind.Small);
        return p;
    }

    public static void RegisterMaterials()
    {
        MaterialLibrary.Register("pr_chairwood", GameWood.Maple, GameWood.Smooth(0.45f), 0f, false, GameWood.Tint(new Color(0.95f, 0.55f, 0.25f)));
        MaterialLibrary.Register("pr_drum", () => FurnitureTextureGen.PaintedPipe, 0.4f, 0f, false, new Color(0.10f, 0.30f, 0.62f));
        MaterialLibrary.Register("pr_locker", null, 0.4f, 0.5f, false, new Color(0.42f, 0.50f, 0.55f));
    }
}
