using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Set pieces of the house start tile: the entrance hallway and its furniture, the porch,
    /// the backyard with its fences, power pole, street lamp and hedges, and the outdoor chairs.
    /// </summary>
    internal static partial class FeatureFactory
    {
        // Hallway

        // The entrance hallway between the front wall at zf and the back wall at zb,
        // running 5.782 m either side of the centre line
        private static void Hallway(
            TileBuildContext ctx, float zf, float zb)
        {
            MeshBuilder walls = ctx.Mesh("home_wall");
            MeshBuilder carpet = ctx.Mesh("home_carpet");
            MeshBuilder ceiling = ctx.Mesh("home_ceiling");
            MeshBuilder trim = ctx.Mesh(PlateKey);

            // The front face of the hall sits 0.218 m inside zf, the depth of the wall; the window
            // reveals below span that depth from zf to z0.
            float z0 = zf + 0.2f + 0.018f;
            float hallEnd = 5.782f;
            foreach (float side in new[] { -1f, 1f })
            {
                // End wall and its skirting
                VQuad(walls, new Vector3(side * hallEnd, 0f, z0), new Vector3(side * hallEnd, 0f, zb), 0f, 4f, new Vector3(-side, 0f, 0f));
                trim.SolidBox(new Vector3(side * (hallEnd - 0.01f), 0.07f, (z0 + zb) / 2f), new Vector3(PanelLift, CurbT, zb - z0), 0f, 1f, true);

                // Front wall beside the door and around the window opening
                float steenbeckEdge = 0.755f;
                VQuad(walls, new Vector3(side * steenbeckEdge, 0f, z0), new Vector3(side * 2.8f, 0f, z0), 0f, 4f, Vector3.forward);
                VQuad(walls, new Vector3(side * Eave, 0f, z0), new Vector3(side * hallEnd, 0f, z0), 0f, 4f, Vector3.forward);
                VQuad(walls, new Vector3(side * 2.8f, 0f, z0), new Vector3(side * Eave, 0f, z0), 0f, 1.3f, Vector3.forward);
                VQuad(walls, new Vector3(side * 2.8f, 0f, z0), new Vector3(side * Eave, 0f, z0), 3.3f, 4f, Vector3.forward);
                // Min and Max make windowX0 the left edge on both sides, so the reveal normals and
                // box sizes stay positive when side is −1.
                float windowX0 = Mathf.Min(side * 2.8f, side * Eave);
                float windowX1 = Mathf.Max(side * 2.8f, side * Eave);

                // Window reveals and head
                VQuad(walls, new Vector3(windowX0 + 0.012f, 0f, zf - 0.01f), new Vector3(windowX0 + 0.012f, 0f, z0), 1.3f, 3.3f, Vector3.right);
                VQuad(walls, new Vector3(windowX1 - 0.012f, 0f, zf - 0.01f), new Vector3(windowX1 - 0.012f, 0f, z0), 1.3f, 3.3f, Vector3.left);
                walls.Quad(
                    new Vector3(windowX0, 3.288f, zf - 0.01f),
                    new Vector3(windowX1, 3.288f, zf - 0.01f),
                    new Vector3(windowX1, 3.288f, z0),
                    new Vector3(windowX0, 3.288f, z0),
                    Vector3.down, Vector2.zero, Vector2.right, Vector2.one, Vector2.up);

                // Sill, side casings, head casing and the skirting along the front wall
                trim.SolidBox(new Vector3((windowX0 + windowX1) / 2f, 1.288f, z0 - PanelLift), new Vector3(windowX1 - windowX0 + 0.16f, 0.04f, 0.26f), 0f, 1f, true);
                foreach (float sz in new[] { windowX0 - 0.04f, windowX1 + 0.04f })
                    trim.SolidBox(new Vector3(sz, 2.34f, z0 + 0.012f), new Vector3(0.08f, 2.08f, PanelLift), 0f, 1f, true);
                trim.SolidBox(new Vector3((windowX0 + windowX1) / 2f, 3.34f, z0 + 0.012f), new Vector3(windowX1 - windowX0 + 0.16f, 0.08f, PanelLift), 0f, 1f, true);
                trim.SolidBox(new Vector3(side * (steenbeckEdge + hallEnd) / 2f, 0.07f, z0 + 0.012f), new Vector3(hallEnd - steenbeckEdge, CurbT, PanelLift), 0f, 1f, true);
            }

            // Wall above the front door
            VQuad(walls, new Vector3(-HallHW, 0f, z0), new Vector3(HallHW, 0f, z0), DoorH, 4f, Vector3.forward);

            // Back wall either side of its doorway, and above it
            float backDoorHW = 1.7f;
            float zBack = zb - 0.018f;
            foreach (float side in new[] { -1f, 1f })
            {
                VQuad(walls, new Vector3(side * backDoorHW, 0f, zBack), new Vector3(side * hallEnd, 0f, zBack), 0f, 4f, Vector3.back);
                trim.SolidBox(new Vector3(side * (backDoorHW + hallEnd) / 2f, 0.07f, zBack - 0.012f), new Vector3(hallEnd - backDoorHW, CurbT, PanelLift), 0f, 1f, true);
            }
            // Above the back doorway the wall runs the full width from FrontDoorTop up,
            // overlapping the side pieces above that height.
            VQuad(walls, new Vector3(-hallEnd, 0f, zBack), new Vector3(hallEnd, 0f, zBack), FrontDoorTop, 4f, Vector3.back);

            carpet.FlatRect(-hallEnd, z0, hallEnd, zb, 0.012f, true, 2f);
            ceiling.FlatRect(-hallEnd, z0, hallEnd, zb, 3.996f, false, BrickUv);
            // The ceiling has its own collider just above the 3.996 m ceiling surface, spanning
            // the whole hall.
            ctx.Collider(
                new Vector3(0f, 4.05f, (z0 + zb) / 2f),
                new Vector3(2f * hallEnd, 0.1f, zb - z0), 0f);

            // Runner from the front door to the back doorway
            MeshBuilder rug = ctx.Mesh("home_rug");
            rug.FlatRect(-0.7f, z0 + 0.5f, 0.7f, zb - 0.6f, 0.024f, true, ClosetW);

            // Ceiling light in the middle of the hall
            float kMid = (z0 + zb) / 2f;
            foreach (float ceX in new[] { 0f })
            {
                ctx.Mesh("home_can").Disc(ceX, kMid, 3.988f, 0.16f, 16, true);
                trim.Ring(ceX, kMid, 3.992f, 0.16f, HalfWallT, 16, true);
                // The anchor name carries a number derived from ceX so each ceiling light gets its
                // own name if more x positions are added.
                ctx.Child("LightAnchor_S_foyer" + Mathf.RoundToInt((ceX + FireRoomOpeningW) * FireRoomOpeningW), new Vector3(ceX, 3.97f, kMid));
            }
            FoyerFurniture(ctx, z0, zb, hallEnd);
        }

        // A sagging wire from a to b in ten tube segments, parabolic sag at the middle
        private static void Catenary(MeshBuilder mb, Vector3 a, Vector3 b, float sag)
        {
            var prev = a;
            // The loop starts at 1 because prev already holds a, so each pass adds one tube from
            // the previous point; the count is FireRoomOpeningW segments, and a value of zero
            // would draw nothing.
            for (int i = 1; i <= FireRoomOpeningW; i++)
            {
                // t runs from 1/FireRoomOpeningW up to exactly 1 on the last step, so the final
                // segment ends on b; the sag term 4·sag·t·(1−t) is zero at both ends and equals
                // sag at t = 0.5, e.g. sag 1.1 drops the midpoint 1.1 m below the straight line.
                float t = i / FireRoomOpeningW;
                var p = Vector3.Lerp(a, b, t) + Vector3.down * (4f * sag * t * (1f - t));
                mb.Tube(prev, p, 0.014f, 5, true);
                prev = p;
            }
        }

        // Fence section of width w: two posts, top and bottom rail, and diagonal lattice slats between them
        private static FurniturePiece LatticeFence(float w)
        {
            var p = new FurniturePiece("lattice_fence");
            const string Matte = "old_wood_dark";

            foreach (float sx in new[] { -w / 2f, w / 2f })
                p.BevelBox(Matte, new Vector3(sx, 0.9f, 0f), new Vector3(0.09f, 1.8f, 0.09f), 0.01f);

            // Top and bottom rail in the same dark plank
            foreach (float sy in new[] { 0.08f, 1.66f })
                p.BevelBox(Matte, new Vector3(0f, sy, 0f), new Vector3(w, 0.07f, 0.06f), 0.006f);

            // Criss-cross slats at 45 degrees, clipped to the space between the posts
            float a0 = -w / 2f + SlabD, a1 = w / 2f - SlabD, skew = 0.12f;
            const float cell = 0.28f;
            float th = 1.62f - skew, ct = a1 - a0;
            // t sweeps each diagonal's offset from −ct to th + ct so that slats starting below the
            // frame or ending above it are still generated and then clipped; without the extra ct
            // on both sides the corners of the panel would be left bare.
            for (float t = -ct; t < th + ct; t += cell)
                foreach (float dir in new[] { 1f, -1f })
                {
                    // For a '/' slat (dir > 0) the x-range where its height stays inside 0..th is
                    // a0 − t to a0 + th − t; for a '\' slat it is mirrored. lo and hi then clamp
                    // that range to the space between the posts.
                    float c0 = dir > 0 ? a0 - t : a0 + t - th;
                    float c1 = dir > 0 ? a0 + th - t : a0 + t;
                    float lo = Mathf.Max(a0, c0);
                    float hi = Mathf.Min(a1, c1);
                    // Pieces shorter than SlabD after clipping are skipped so no sliver slats
                    // appear in the corners.
                    if (hi - lo < SlabD) continue;
                    // Height rises one for one with x along the 45 degree slat, matching the
                    // rotation applied below; the small ±0.012 z offset keeps the crossing slats
                    // from overlapping in one plane.
                    var ea = new Vector3(lo, skew + dir * (lo - a0) + t, dir * 0.012f);
                    var eb = new Vector3(hi, skew + dir * (hi - a0) + t, dir * 0.012f);
                    p.Box(Matte, (ea + eb) / 2f, new Vector3((eb - ea).magnitude, 0.035f, 0.012f),
                          Quaternion.Euler(0f, 0f, dir * 45f)); // dir>0 '/' slat, dir<0 '\' slat
                }

            p.Collide(new Vector3(0f, 0.85f, 0f),
                      new Vector3(w, 1.7f, 0.12f), 0f);
            return p;
        }

        // Wooden lawn chair: seat, front bar, splayed legs, armrests and a reclined slatted back
        private static FurniturePiece LawnChair()
        {
            var p = new FurniturePiece("lawn_chair");
            const string Wood = "ent_lawnchair";

            p.BevelBox(Wood, new Vector3(0f, 0.42f, 0f), new Vector3(0.5f, 0.035f, 0.46f), 0.015f);
            p.Rod(Wood, new Vector3(-0.23f, 0.41f, 0.23f), new Vector3(0.23f, 0.41f, 0.23f), 0.022f, 8, true);

            // Legs splay outward from under the seat corners
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                {
                    var top = new Vector3(sx * 0.22f, 0.4f, sz * 0.2f);
                    var foot = new Vector3(sx * 0.29f, 0f, sz * 0.28f);
                    p.Rod(Wood, foot, top, 0.026f, 8, true);
                }

            // Armrests with their front supports
            foreach (float sx in new[] { -1f, 1f })
            {
                p.BevelBox(Wood, new Vector3(sx * 0.26f, 0.64f, -0.01f), new Vector3(0.06f, 0.025f, 0.5f), 0.01f);
                p.Rod(Wood, new Vector3(sx * 0.25f, 0.42f, 0.19f), new Vector3(sx * 0.26f, 0.63f, 0.19f), 0.02f, 6, true);
            }

            // Back tilted 14 degrees: two uprights, four slats and a top rail
            var recline = Quaternion.Euler(-14f, 0f, 0f);
            var backBase = new Vector3(0f, 0.42f, -0.21f);
            foreach (float sx in new[] { -1f, 1f })
                p.BevelBox(Wood, backBase + recline * new Vector3(sx * 0.22f, 0.24f, 0f), new Vector3(0.06f, 0.5f, 0.03f), 0.01f, recline);
            for (int i = 0; i < 4; i++)
                p.BevelBox(Wood, backBase + recline * new Vector3(0f, 0.1f + i * 0.11f, 0f), new Vector3(0.42f, 0.06f, 0.02f), 0.008f, recline);
            p.BevelBox(Wood, backBase + recline * new Vector3(0f, 0.5f, 0f), new Vector3(0.5f, 0.05f, 0.035f), 0.012f, recline);

            p.Collide(new Vector3(0f, 0.45f, 0f), new Vector3(0.62f, 0.9f, 0.6f), 0f);
            return p;
        }

        // Old street lamp: stepped base, fluted post with collars, a cross bar, a glass lantern under a pyramid roof,
        // built once and then tipped slightly as a whole and sunk a little into the ground
        private static void ParkLamp(TileBuildContext ctx, float x, float z)
        {
            const float sink = 0.21f;

            var wood = new MeshBuilder();          // base, post, lantern frame and roof
            var foam = new MeshBuilder();          // the lantern glass
            wood.Cylinder(Vector3.zero, RiseH, 0.18f, 12, true, false);
            wood.Cylinder(new Vector3(0, 0.18f, 0), 0.18f, HalfWallT, 12, true, false);
            wood.Cylinder(new Vector3(0, Tread, 0), 0.13f, 0.5f, 12, true, false);

            // Eight flutes around the post
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                var r = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.055f;
                wood.Tube(new Vector3(0, 0.9f, 0) + r, new Vector3(0, 3.3f, 0) + r * 0.8f, 0.03f, 6, false);
            }

            // Core of the post and its collars
            wood.Tube(new Vector3(0, 0.9f, 0), new Vector3(0, 3.3f, 0), SlabD, 10, false);
            foreach (float sy in new[] { 0.9f, 1.6f, 3.15f })
                wood.Cylinder(new Vector3(0, sy - 0.04f, 0), 0.085f, 0.08f, 12, true, true);

            // Cross bar
            wood.Tube(new Vector3(-0.32f, 2.85f, 0), new Vector3(0.32f, 2.85f, 0), 0.022f, 6, true);

            // Lantern: base plate, four corner posts and the glass between them
            float headY = 3.38f;
            wood.SolidBox(new Vector3(0, headY - 0.03f, 0), new Vector3(0.6f, 0.06f, 0.6f), 0f, 1f, true, true);
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                    wood.SolidBox(new Vector3(sx * 0.26f, headY + 0.26f, sz * 0.26f), new Vector3(0.04f, 0.52f, 0.04f), 0f, 1f, true);
            foam.SolidBox(new Vector3(0, headY + 0.26f, 0), new Vector3(0.49f, LockerD, 0.49f), 0f, 1f, false, false);

            // Pyramid roof over the lantern, with a finial on top
            var apex = new Vector3(0, headY + 0.52f + 0.3f, 0);
            float R = 0.34f, roofY = headY + 0.52f;
            var bottom = new[] { new Vector3(-R, roofY, -R), new Vector3(R, roofY, -R), new Vector3(R, roofY, R), new Vector3(-R, roofY, R) };
            for (int i = 0; i < 4; i++)
            {
                var a = bottom[i]; var b = bottom[(i + 1) % 4];
                var n = Vector3.Cross(b - a, apex - a).normalized;
                // The cross product's sign depends on winding, so the normal is flipped to point
                // away from the roof's centre line; without this two faces could shade inward.
                if (Vector3.Dot(n, (a + b) / 2f - new Vector3(0, roofY, 0)) < 0f) n = -n;
                // The apex is passed twice, turning the quad into a triangle so the four faces
                // meet at one point.
                wood.Quad(a, b, apex, apex, n, Vector2.zero, Vector2.right, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f));
            }
            wood.Quad(bottom[0], bottom[3], bottom[2], bottom[1], Vector3.down, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
            wood.Cylinder(apex - Vector3.up * PanelLift, 0.025f, CurbT, 8, true, false);

            // The whole lamp tips as one rigid body, so the cast is a lean, not a bend
            var lean = Quaternion.Euler(ctx.Range(1.2f, 2.2f) * (ctx.Chance(0.5f) ? 1f : -1f), ctx.Range(0f, 360f), ctx.Range(0.8f, 1.6f));
            var o = new Vector3(x, -sink, z);
            // Both meshes are built at the origin and moved by one matrix, so glass, frame and
            // light anchor stay aligned after the lean; the lamp is sunk by sink so the tipped
            // base does not float.
            var xform = Matrix4x4.TRS(o, lean, Vector3.one);

            ctx.Mesh("ent_streetlamp").Append(wood, xform);
            ctx.Mesh("ent_porchbulb").Append(foam, xform);

            // The collider and grid mark stay upright at the unsunk position; the lean is small
            // enough that the box still covers the post.
            ctx.Collider(new Vector3(x, 2.1f, z), new Vector3(0.36f, 4.2f, 0.36f), 0f);
            ctx.Grid.Mark(OccupancyGrid.RectFromCenter(x, z, 0.9f, 0.9f), Cell.Blocked);

            // Light inside the lantern, carried along with the lean
            ctx.Child("LightAnchor_S_park_porch", xform.MultiplyPoint3x4(new Vector3(0f, headY + 0.208f, 0f)));
        }

        // A row of bushes in front of each back fence section
        private static void Hedges(TileBuildContext ctx, float hd)
        {
            var bush = ModelLibrary.Mesh("bush.mesh");
            // Without the bush model no hedges are built at all.
            if (bush == null) return;
            var prefab = new FurniturePiece("bush");
            prefab.Model("ent_bush", bush);

            float len = 4.05f;                             // length of each row
            float sz = hd - 0.1f - 0.12f - 0.7f;           // just in front of the fence
            foreach (float sx in new[] { -1f, 1f })
            {
                float x = sx * 8.6f;
                // Spacing is 1.35 times the bush width, at least 0.3 m; bushes are then set at 75
                // percent of that so neighbours overlap, with at least two per row.
                float spread = Mathf.Max(0.3f, 2f * prefab.HalfX * 1.35f);
                int n = Mathf.Max(2, Mathf.CeilToInt(len / (spread * 0.75f)));
                for (int i = 0; i < n; i++)
                {
                    var b = new FurniturePiece("bush");
                    b.Model("ent_bush", bush);
                    // Each bush sits at the centre of one of n equal slots along the row, so the
                    // row is centred on x.
                    float bx = x - len / 2f + len * (i + 0.5f) / n;
                    FurnitureFactory.PlaceFixed(ctx, b, new Vector2(bx, sz + ctx.Range(-0.1f, 0.1f)), ctx.Range(0f, 360f));
                }
            }
        }

        // Metal-framed patio chair: tube legs, seat rails and armrests on each side, with a seat and a slightly reclined back
        private static FurniturePiece PatioChair()
        {
            var p = new FurniturePiece("patio_chair");
            foreach (float sx in new[] { -0.26f, 0.26f })
            {
                // Front leg, and the rear leg running up into the back
                p.Rod(GapKey, new Vector3(sx, 0f, 0.25f), new Vector3(sx, 0.42f, 0.2f), 0.012f, 6, true);
                p.Rod(GapKey, new Vector3(sx, 0f, -0.28f), new Vector3(sx, 1.0f, -0.36f), 0.012f, 6, true);
                // Seat rail
                p.Rod(GapKey, new Vector3(sx, 0.42f, 0.22f), new Vector3(sx, 0.42f, -0.3f), 0.012f, 6, true);
                // Armrest and its front support
                p.Rod(GapKey, new Vector3(sx, 0.62f, 0.18f), new Vector3(sx, 0.62f, -0.32f), 0.012f, 6, true);
                p.Rod(GapKey, new Vector3(sx, 0.42f, 0.2f), new Vector3(sx, 0.62f, 0.18f), 0.01f, 6, true);
            }
            p.Box("off_mesh", new Vector3(0f, 0.43f, -0.04f), new Vector3(0.5f, 0.012f, LockerD), null);
            p.Box("off_mesh", new Vector3(0f, 0.72f, -0.33f), new Vector3(0.5f, 0.55f, 0.012f), Quaternion.Euler(-8f, 0f, 0f));
            p.Collide(new Vector3(0f, 0.5f, -0.05f), new Vector3(0.6f, 1.0f, 0.6f), 0f);
            return p;
        }
    }
}
