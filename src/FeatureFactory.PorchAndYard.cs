using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
        // Stained panel texture: a grey-green base with rust-brown streaks creeping down from
        // the top edge, a seam line and blotches.
        private static Texture2D TransformerTex()
        {
            // The texture is baked once and cached; later calls return the same Texture2D.
            return transformerTex ?? (transformerTex = TexBake.Bake("BR_ent_transformer", 512, 256, (x, y, u, v) =>
            {
                Color mix = new Color(0.44f, 0.48f, 0.46f);
                Color canopy = new Color(0.45f, 0.26f, CurbT);
                Color c = mix * (0.92f + 0.12f * TextureFactory.Fbm(u, v, 16, 8, 3, 933));
                // This samples noise along u only, so the streak pattern runs in vertical columns.
                float crack = TextureFactory.Noise(u, 0f, 70, 1, 936);
                float bright = 0.25f + 0.6f * TextureFactory.Noise(u, 0f, 23, 1, 938);
                // The lip ramps from 0 at v = 1 - bright to 1 at the top edge. Bright varies by
                // column between 0.25 and 0.85, so streak lengths differ. For example, bright 0.5
                // and v 0.75 give 0.5.
                float lip = Mathf.Clamp01((v - (1f - bright)) / bright);
                float highWall = Mathf.SmoothStep(0.55f, 0.8f, crack) * lip * lip
                                 * (0.75f + 0.25f * TextureFactory.Noise(u, v, 90, 30, 940));
                c = Color.Lerp(c, canopy * (0.85f + 0.3f * crack), highWall * 0.85f);
                float seam = Mathf.SmoothStep(0.16f, 0.02f, v - 0.08f * (TextureFactory.Fbm(u, v, 20, 6, 3, 944) - 0.5f) * 2f);
                c = Color.Lerp(c, canopy * 0.8f, seam * 0.8f);
                float vent = TextureFactory.Fbm(u, v, 60, 30, 3, 946);
                if (vent > 0.72f)
                {
                    c = Color.Lerp(c, canopy * 0.7f, Mathf.SmoothStep(0.72f, 0.76f, vent));
                }
                // The outer 3.5% at the top and 3% at the bottom are darkened.
                if (v > 0.965f || v < 0.03f)
                {
                    c *= 0.78f;
                }
                return c;
            }));
        }

        // Weathered pole timber: grey-brown wood with fine grain running up the pole and a few
        // dark checks split along it.
        private static Texture2D PoleWoodTex()
        {
            // Baked once and cached like the transformer texture.
            return poleWood ?? (poleWood = TexBake.Bake("BR_ent_pole_wood", 256, 512, (x, y, u, v) =>
            {
                Color wood = new Color(0.36f, 0.31f, 0.26f);
                // Noise stretched along v gives grain lines that run up the pole.
                float grain = TextureFactory.Fbm(u, v, 48, 3, 3, 951);
                Color c = wood * (0.8f + 0.35f * grain);
                float check = TextureFactory.Noise(u, v, 40, 2, 955);
                if (check > 0.8f)
                {
                    c = Color.Lerp(c, wood * 0.35f, Mathf.SmoothStep(0.8f, 0.9f, check));
                }
                return c;
            }));
        }

        // Console under a mirror on the back wall, coat stand in the back corner, a potted plant by the front wall,
        // a shoe bench and umbrella stand by the front wall and a shoe rack against the back wall
        private static void FoyerFurniture(TileBuildContext ctx, float z0, float zb, float fw)
        {
            float backWall = zb - PanelLift;
            var console = EntryPieces.ConsoleTable(ctx);
            FurnitureFactory.PlaceFixed(ctx, console, new Vector2(-3.4f, backWall - console.HalfZ), 180f);
            FurnitureFactory.PlaceFixed(ctx, EntryPieces.WallMirror(ctx), new Vector2(-3.4f, backWall - 0.03f), 180f, 1.35f);
            FurnitureFactory.PlaceFixed(ctx, EntryPieces.CoatStand(ctx), new Vector2(-fw + 0.45f, backWall - 0.45f), 140f);
            FurnitureFactory.PlaceFixed(ctx, EntryPieces.PottedPlant(ctx), new Vector2(-fw + 0.45f, z0 + 0.45f), 30f);

            var bench = EntryPieces.ShoeBench(ctx);
            FurnitureFactory.PlaceFixed(ctx, bench, new Vector2(FrontDoorTop, z0 + bench.HalfZ + 0.12f), 0f);
            FurnitureFactory.PlaceFixed(ctx, EntryPieces.UmbrellaStand(ctx), new Vector2(1.75f, z0 + OutpostWall), 0f);
            var cabinet = EntryPieces.ShoeRack(ctx);
            FurnitureFactory.PlaceFixed(ctx, cabinet, new Vector2(FrontDoorTop, backWall - cabinet.HalfZ), 180f);
        }

        // Three wall lanterns on the front face: one above the door and one at each end
        private static void PorchLights(TileBuildContext ctx, float zf)
        {
            var drops = new[] {
                new Vector3(0f, 3.98f, zf),
                new Vector3(-5.25f, 2.65f, zf),
                new Vector3(5.25f, 2.65f, zf),
            };
            var trim = ctx.Mesh(GapKey);
            var jewel = ctx.Mesh("ent_porchbulb");
            for (int i = 0; i < drops.Length; i++)
            {
                var d = drops[i];
                // Every lantern is pushed out along −z from the front wall, so all parts sit in
                // front of zf.
                var away = Vector3.back; // street, lawn

                // Back plate, arm, four corner posts, roof and cap, bottom plate and the glass
                trim.SolidBox(d + away * 0.015f, new Vector3(CurbT, RiseH, 0.03f), 0f, 1f);
                trim.SolidBox(d + away * 0.08f + Vector3.up * PanelLift, new Vector3(0.03f, 0.03f, 0.1f), 0f, 1f);
                var housing = d + away * 0.17f;
                foreach (float hx in new[] { -0.075f, 0.075f })
                    foreach (float hz in new[] { -0.075f, 0.075f })
                        trim.SolidBox(housing + new Vector3(hx, 0f, hz), new Vector3(0.018f, RiseH, 0.018f), 0f, 1f);
                trim.SolidBox(housing + Vector3.up * 0.135f, new Vector3(0.2f, 0.035f, 0.2f), 0f, 1f);
                trim.SolidBox(housing + Vector3.up * 0.165f, new Vector3(0.1f, 0.03f, 0.1f), 0f, 1f);
                trim.SolidBox(housing - Vector3.up * 0.125f, new Vector3(0.17f, PanelLift, 0.17f), 0f, 1f, true, true);
                jewel.SolidBox(housing, new Vector3(0.12f, 0.2f, 0.12f), 0f, 1f, true, true);
                // The anchor is offset outward from the housing centre by SlabD.
                ctx.Child("LightAnchor_S_porch" + i, housing + away * SlabD);
            }
        }

        // The porch deck in front of the house, from zd out to the front wall at zf
        private static void Porch(TileBuildContext ctx, float zf, float zd)
        {
            var deck = ctx.Mesh("ent_deck");
            var trim = ctx.Mesh(PlateKey);

            // Railing between two posts: top rail, bottom rail, balusters and a sound-clear collider
            void Rail(Vector3 a, Vector3 b)
            {
                var d = b - a;
                float len = d.magnitude;

                // The angle is negated because SolidBox turns about y the opposite way to Atan2's
                // x-to-z angle.
                float deg = -Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
                trim.SolidBox((a + b) / 2f + Vector3.up * 1.12f, new Vector3(len, 0.07f, 0.09f), deg, 1f);

                trim.SolidBox((a + b) / 2f + Vector3.up * RiseH, new Vector3(len, SlabD, 0.06f), deg, 1f);

                // Baluster count follows the rail length, at least one, and the loop starts at 1
                // so no baluster lands on the end posts.
                int posts = Mathf.Max(1, Mathf.RoundToInt(len / HalfWallT));
                for (int i = 1; i < posts; i++)
                    trim.SolidBox(a + d * (i / (float)posts) + Vector3.up * 0.68f, new Vector3(0.045f, 0.88f, 0.045f), deg, 1f);

                // SoundClear is set only around this collider and cleared straight after, so no
                // other collider made later picks it up.
                ctx.SoundClear = true;
                ctx.Collider((a + b) / 2f + Vector3.up * 0.62f, new Vector3(len, 1f, 0.12f), deg);
                ctx.SoundClear = false;
            }

            // Deck slab with plank seams across it
            var dc = new Vector3(0f, 0.06f, (zf + zd) / 2f);
            var ds = new Vector3(12.2f, 0.12f, zf - zd);
            deck.SolidBox(dc, ds, 0f, 1f, true);
            SafeFloorCollider(ctx, dc, ds);
            // Seams start one spacing in from zd and stop before zf, so no seam lies on the deck
            // edges.
            for (float rz = zd + CurbH; rz < zf; rz += CurbH)
                ctx.Mesh("old_wood_dark").FlatRect(-6.1f, rz - 0.006f, 6.1f, rz + 0.006f, 0.122f, true, 1f);

            // Door mat in front of the door
            ctx.Mesh("ent_mat").FlatRect(-ColumnW, zf - 0.8f, ColumnW, zf - 0.1f, 0.126f, true, 1f);

            // Railings along each side and across the front edge, leaving the steps open in the middle
            foreach (float rs in new[] { -1f, 1f })
            {
                // The front rails start at ±1.3 m, leaving a 2.6 m gap in the middle for the
                // steps.
                var o = new Vector3(rs * 6f, 0f, zd + 0.06f);
                var f = new Vector3(rs * 6f, 0f, zf - SlabD);
                var i = new Vector3(rs * 1.3f, 0f, zd + 0.06f);

                Rail(o, f);   // side run back to the house
                Rail(i, o);   // front run out to the corner
                foreach (var post in new[] { o, i })
                {
                    trim.SolidBox(post + Vector3.up * 0.72f, new Vector3(CurbT, BrickUv, CurbT), 0f, 1f, true);
                    trim.SolidBox(post + Vector3.up * 1.36f, new Vector3(0.18f, 0.06f, 0.18f), 0f, 1f, true); // post cap
                }
            }

            // Two weathered chairs facing the house
            foreach (float cx in new[] { 3.4f, 4.6f })
                FurnitureFactory.PlaceFixed(ctx, LawnChair(), new Vector2(cx, (zf + zd) / 2f + CurbH), 180f + ctx.Range(-12f, 12f), 0.12f);
        }

        // Yard: a concrete path out from the porch, side fences, the power pole, a street lamp,
        // hedges along the back and some junk left lying on the lawn
        private static void Yard(TileBuildContext ctx, float zf, float zd, float hw, float hd)
        {
            // Concrete path with expansion joints
            ctx.Mesh("ent_concrete").FlatRect(
                -BrickUv, -hd + 0.1f, BrickUv, zd, 0.006f, true, 2f);

            // Joints run from one spacing below zd toward the far end and stop 1 m short of it, so
            // none falls on the path's end.
            for (float sz = zd - DeckD; sz > -hd + 1f; sz -= DeckD)
                ctx.Mesh("old_wood_dark").FlatRect(
                    -BrickUv, sz - 0.015f, BrickUv, sz + 0.015f, 0.008f, true, 1f);

            foreach (float sx in new[] { -1f, 1f })
                FurnitureFactory.PlaceFixed(ctx, LatticeFence(3f),
                    new Vector2(sx * 8.6f, hd - 0.1f - 0.12f), 180f);

            PowerPole(ctx, -hw + 2.2f, hd - PlatX, hw, hd);
            ParkLamp(ctx, -7.6f, zd - BrickUv);

            Hedges(ctx, hd);

            // A mower left on the lawn, then shoes, a cap and a pile of clothes
            float nx = ctx.Range(5f, FireRoomOpeningW) * (ctx.Chance(0.5f) ? 1f : -1f);
            float nz = ctx.Range(-7f, 4f);
            FurnitureFactory.PlaceFixed(ctx, Mower(nx, nz),
                new Vector2(ctx.Range(3.5f, 6.5f), ctx.Range(zd - 6f, zd - 3f)),
                ctx.Range(0f, 360f), -ctx.Range(0.07f, 0.12f));
            for (int i = 0; i < 2; i++)
                FurnitureFactory.PlaceFixed(ctx, Shoe(), new Vector2(ctx.Range(5f, hw - 2f), ctx.Range(-hd + 3f, zd - 4f)), ctx.Range(0f, 360f));
            FurnitureFactory.PlaceFixed(ctx, Cap(), new Vector2(ctx.Range(2f, 5f), ctx.Range(-hd + 4f, zd - 3f)), ctx.Range(0f, 360f));
            FurnitureFactory.PlaceFixed(ctx, DirtyPieces.ClothesPile(ctx), new Vector2(ctx.Range(-4f, -2f), ctx.Range(-hd + 5f, zd - 4f)), ctx.Range(0f, 360f));
        }

        // Wooden power pole with a crossarm, a transformer and wires sagging off toward the edges of the yard
        private static void PowerPole(
            TileBuildContext ctx, float x, float z, float hw, float hd)
        {
            float poleH = ctx.H - 0.1f;
            var wood = ctx.Mesh("old_wood_dark");
            var ironwork = ctx.Mesh(MetalKey);
            var iron = ctx.Mesh(GapKey);

            wood.Cylinder(new Vector3(x, 0f, z), 0.17f, poleH, 12, true, false);
            ctx.Collider(new Vector3(x, poleH / 2f, z), new Vector3(0.34f, poleH, 0.34f), 0f);
            // Marking the cells around the pole blocked keeps other placed objects out of its
            // footprint.
            ctx.Grid.Mark(OccupancyGrid.RectFromCenter(x, z, 0.8f, 0.8f), Cell.Blocked);

            // Crossarm
            float lineY = poleH - 0.6f;
            wood.SolidBox(new Vector3(x, lineY, z), new Vector3(0.12f, CurbT, 2.2f), 0f, 1f, true);

            // Transformer drum with its feed and bracket
            ironwork.Cylinder(new Vector3(x + HalfWallT + 0.1f, lineY - 1.4f, z), HalfWallT, 0.6f, 12, true, true);
            ironwork.Tube(new Vector3(x, lineY - 1.9f, z), new Vector3(x + BrickUv, lineY - 1.5f, z), 0.035f, 6, true);
            ironwork.SolidBox(new Vector3(x + 1.3f, lineY - 1.55f, z), new Vector3(0.45f, 0.1f, HalfWallT), 0f, 1f);
            float hw2 = hw - 0.1f;
            foreach (float lz in new[] { -0.9f, 0f, 0.9f })
                Catenary(iron, new Vector3(x, lineY + 0.08f, z + lz), new Vector3(hw2, lineY - 0.2f, z + lz - 6f), 1.1f);
            Catenary(iron, new Vector3(x, lineY + 0.08f, z + 0.9f), new Vector3(-6f, 4.1f, hd - 3f + 0.8f), 0.6f);
        }

        /// <summary>A strung line from a to b with parabolic sag, as a round tube.</summary>
        private static void Catenary(MeshBuilder mb, Vector3 a, Vector3 b, float sag)
        {
            // The loop starts at i = 1, so a is not added twice and b is the last of 11 points.
            var pts = new List<Vector3> { a };
            const int n = 10;
            for (int i = 1; i <= n; i++)
            {
                float t = i / (float)n;
                // 4·sag·t(1-t) is zero at both ends and equals sag at t = 0.5. For example, sag
                // 0.3 hangs the midpoint 0.3 below the straight line.
                pts.Add(Vector3.Lerp(a, b, t) + Vector3.down * (4f * sag * t * (1f - t)));
            }
            mb.SweepTube(pts, 0.014f, 6, true, true);
        }

        /// A dark wooden lattice fence; base at origin.
        private static FurniturePiece LatticeFence(float w)
        {
            var p = new FurniturePiece("lattice_fence");
            string dark = "old_wood_dark";
            foreach (float x in new[] { -w / 2f, w / 2f })
            {
                p.Top(dark, new Vector3(x, 0.9f, 0f), new Vector3(0.09f, 1.8f, 0.09f), 0.01f);
            }
            foreach (float y in new[] { 0.08f, 1.66f })
            {
                p.Top(dark, new Vector3(0f, y, 0f), new Vector3(w, 0.07f, 0.06f), 0.006f);
            }
            // lattice: crossing diagonals clipped to the frame
            float lo = -w / 2f + 0.05f, hi = w / 2f - 0.05f, sy = 0.12f, top = 1.62f - sy;
            // The offsets start one frame width below and end one width past the top, so every
            // diagonal of either slope that can touch the frame gets generated; the clip below
            // drops the rest.
            for (float j = -(hi - lo); j < top + (hi - lo); j += 0.28f)
            {
                foreach (float d in new[] { 1f, -1f })
                {
                    // clip the segment y = sy + d*(x - lo) + j against x in [lo, hi], 0 <= y <= top
                    float x0 = d > 0 ? lo - j : lo + j - top;
                    float x1 = d > 0 ? lo + top - j : lo + j;
                    float xa = Mathf.Max(lo, x0), xb = Mathf.Min(hi, x1);
                    // This is measured along x, so a dropped piece is at most about 7 cm long on
                    // the diagonal.
                    if (xb - xa < 0.05f)
                    {
                        continue;
                    }
                    // The two slopes sit 1.2 cm in front of and behind the frame plane, so the
                    // crossing slats do not occupy the same space.
                    var a = new Vector3(xa, sy + d * (xa - lo) + j, d * 0.012f);
                    var b = new Vector3(xb, sy + d * (xb - lo) + j, d * 0.012f);
                    // The box spans the clipped segment and is turned ±45° to match slope d.
                    p.Box(dark, (a + b) / 2f, new Vector3((b - a).magnitude, 0.035f, 0.012f), Quaternion.Euler(0f, 0f, d * 45f));
                }
            }
            // A single collider covers the whole fence instead of each slat.
            p.Collide(new Vector3(0f, 0.85f, 0f), new Vector3(w, 1.7f, 0.12f));
            return p;
        }

        /// Aluminum lawn chair: tube legs, a raked back on two posts, armrests
        /// and a slatted seat. Local: x = width, y = up, +z = facing direction.
        private static FurniturePiece LawnChair()
        {
            var p = new FurniturePiece("lawn_chair");
            float tanL = Mathf.Tan(16f * Mathf.Deg2Rad);

            // a point on the raked back post at height hh above the seat rail
            Vector3 Post(float sx, float hh)
            {
                // The back post leans back by tan 16° per unit of height, matching the -16° lean
                // of the slats. For example, hh = 0.52 gives z ≈ -0.349.
                return new Vector3(sx * 0.25f, 0.42f + hh, -0.2f - hh * tanL);
            }

            foreach (float sx in new[] { -1f, 1f })
            {
                p.Leg("ent_lawnchair", new Vector3(sx * 0.25f, 0.64f, 0.21f), new Vector3(sx * 0.25f, 0f, 0.23f), 0.05f, 0.042f, 0f);
                p.Leg("ent_lawnchair", new Vector3(sx * 0.25f, 0.42f, -0.2f), new Vector3(sx * 0.25f, 0f, -0.29f), 0.05f, 0.042f, 0f);
                p.Leg("ent_lawnchair", Post(sx, 0.52f), Post(sx, -0.01f), 0.045f, 0.05f, 0f);
                // seat side rail and the low stretcher
                p.Top("ent_lawnchair", new Vector3(sx * 0.25f, 0.38f, 0f), new Vector3(0.03f, 0.06f, 0.46f), 0.006f);
                p.Top("ent_lawnchair", new Vector3(sx * 0.25f, 0.13f, -0.03f), new Vector3(0.026f, 0.04f, 0.5f), 0.006f);
                // armrest from the back post to the front leg
                Vector3 armBack = Post(sx, 0.235f);
                Vector3 armFront = new Vector3(sx * 0.27f, 0.662f, 0.3f);
                p.Band("ent_lawnchair", new[] { armBack + new Vector3(sx * 0.01f, 0.012f, 0f), armFront }, 0.075f, 0.024f, Vector3.up, 0.01f);
                p.Cylinder("ent_lawnchair", new Vector3(sx * 0.27f, 0.65f, 0.29f), 0.04f, 0.024f, 14, true, true);
                p.Top("ent_lawnchair", new Vector3(sx * 0.25f, 0.6f, 0.265f), new Vector3(0.024f, 0.08f, 0.05f), 0.006f, Quaternion.Euler(-30f, 0f, 0f));
            }
            // front seat rail, rolled front edge and seat slats
            p.Top("ent_lawnchair", new Vector3(0f, 0.38f, 0.23f), new Vector3(0.5f, 0.06f, 0.026f), 0.006f);
            p.SmoothRod("ent_lawnchair", new Vector3(-0.23f, 0.422f, 0.245f), new Vector3(0.23f, 0.422f, 0.245f), 0.016f, 12, true);
            for (int i = 0; i < 5; i++)
            {
                p.Top("ent_lawnchair", new Vector3(0f, 0.422f, 0.2f - i * 0.083f), new Vector3(0.48f, 0.02f, 0.064f), 0.006f);
            }
            // back slats along the lean
            var lean = Quaternion.Euler(-16f, 0f, 0f);
            for (int i = 0; i < 4; i++)
            {
                p.Top("ent_lawnchair", Post(0f, 0.12f + i * 0.085f), new Vector3(0.49f, 0.055f, 0.018f), 0.006f, lean);
            }
            // slightly arched top rail
            var crest = new Vector3[9];
            for (int i = 0; i <= 8; i++)
            {
                float x = Mathf.Lerp(-0.27f, 0.27f, i / 8f);
                // The added height is 0.03·(1 - (x/0.25)²). That is 0.03 at the centre and about
                // -0.005 at x = ±0.27, so the ends dip slightly below the straight rail.
                crest[i] = Post(0f, 0.5f + 0.03f * (1f - x / 0.25f * (x / 0.25f))) + new Vector3(x, 0f, 0f);
            }
            p.Band("ent_lawnchair", crest, 0.08f, 0.026f, lean * Vector3.forward, 0.01f);
            // One box covers the seat and a second covers the raked back.
            p.Collide(new Vector3(0f, 0.21f, 0.01f), new Vector3(0.6f, 0.42f, 0.59f), 0f);
            p.Collide(Post(0f, 0.3f), new Vector3(0.55f, 0.6f, 0.08f), 0f);
            return p;
        }

        private static void ParkLamp(TileBuildContext ctx, float x, float z)
        {
            const float sink = 0.21f;
            var lamp = new MeshBuilder();
            var omni = new MeshBuilder();
            // ground rose / pole / collar
            lamp.Cylinder(Vector3.zero, 0.24f, 0.18f, 12, true, false, 1f);
            lamp.Cylinder(new Vector3(0f, 0.18f, 0f), 0.18f, 0.22f, 12, true, false, 1f);
            lamp.Cylinder(new Vector3(0f, 0.4f, 0f), 0.13f, 0.5f, 12, true, false, 1f);
            // eight fluting rods around the pole
            for (int k = 0; k < 8; k++)
            {
                float a = k * Mathf.PI / 4f;
                var off = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 0.055f;
                lamp.Tube(new Vector3(0f, 0.9f, 0f) + off, new Vector3(0f, 3.3f, 0f) + off * 0.8f, 0.03f, 6, false);
            }
            lamp.Tube(new Vector3(0f, 0.9f, 0f), new Vector3(0f, 3.3f, 0f), 0.05f, 10, false);
            foreach (float ys in new[] { 0.9f, 1.6f, 3.15f })
            {
                lamp.Cylinder(new Vector3(0f, ys - 0.04f, 0f), 0.085f, 0.08f, 12, true, true, 1f);
            }
            // crossbar under the housing
            lamp.Tube(new Vector3(-0.32f, 2.85f, 0f), new Vector3(0.32f, 2.85f, 0f), 0.022f, 6, true);
            const float housingY = 3.38f;
            // the housing: a base slab with four corner posts around a glowing pane box
            lamp.SolidBox(new Vector3(0f, housingY - 0.03f, 0), new Vector3(0.6f, 0.06f, 0.6f), 0f, 1f, true, true);
            foreach (float sx in new[] { -1f, 1f })
            {
                foreach (float sz in new[] { -1f, 1f })
                {
                    lamp.SolidBox(new Vector3(sx * 0.26f, housingY + 0.26f, sz * 0.26f), new Vector3(0.04f, 0.52f, 0.04f), 0f, 1f, true, false);
                }
            }
            omni.SolidBox(new Vector3(0f, housingY + 0.26f, 0f), new Vector3(0.49f, 0.48f, 0.49f), 0f, 1f, false, false);
            // pyramid roof over the housing
            float hr = 0.34f;
            float rimY = housingY + 0.52f;
            var apex = new Vector3(0f, rimY + 0.3f, 0f);
            var c = new[]
            {
                new Vector3(-hr, rimY, -hr), new Vector3(hr, rimY, -hr),
                new Vector3(hr, rimY, hr), new Vector3(-hr, rimY, hr)
            };
            for (int i = 0; i < 4; i++)
            {
                var a = c[i];
                var b = c[(i + 1) % 4];
                var n = Vector3.Cross(b - a, apex - a).normalized;
                // The normal is flipped to face away from the roof axis, whatever the winding of a
                // and b.
                if (Vector3.Dot(n, (a + b) / 2 - new Vector3(0f, rimY, 0)) < 0)
                {
                    n = -n;
                }
                // Repeating the apex turns the quad into a triangle.
                lamp.Quad(a, b, apex, apex, n, Vector2.zero, Vector2.right, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f));
            }
            // This closes the roof from below and faces down.
            lamp.Quad(c[0], c[3], c[2], c[1], Vector3.down, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
            // finial on the roof tip
            lamp.Cylinder(apex - Vector3.up * 0.02f, 0.025f, 0.14f, 8, true, false, 1f);
            // C# evaluates these arguments left to right, so the draws always come from ctx in
            // this order. Reordering them or adding a draw before them changes every lamp that
            // follows. The tilt is 1.2 to 2.2 degrees about x with a random sign, any yaw, and 0.8
            // to 1.6 degrees about z.
            var rot = Quaternion.Euler(ctx.Range(1.2f, 2.2f) * (ctx.Chance(0.5f) ? 1f : -1f), ctx.Range(0f, 360f), ctx.Range(0.8f, 1.6f));
            // The lamp is sunk 0.21 below the floor, so the bottom of the ground rose is buried
            // even after the tilt.
            var posM = Matrix4x4.TRS(new Vector3(x, -sink, z), rot, Vector3.one);
            ctx.Mesh("ent_streetlamp").Append(lamp, posM);
            // The glowing pane uses the same matrix as the body, so it leans with it.
            ctx.Mesh("ent_porchbulb").Append(omni, posM);
            // pole collider
            ctx.Collider(new Vector3(x, 2.1f, z), new Vector3(0.36f, 4.2f, 0.36f));
            ctx.Grid.Mark(OccupancyGrid.RectFromCenter(x, z, 0.9f, 0.9f), Cell.Blocked);
            // The anchor passes through posM, so the light follows the sink and tilt. It stays
            // inside the pane box, which spans housingY + 0.02 to + 0.50.
            ctx.Child("LightAnchor_S_park_porch_omni", posM.MultiplyPoint3x4(new Vector3(0f, housingY + 0.208f, 0f)));
        }

        /// Hedge rows on both sides: a long row plus a short return at its outer end.
        private static void Hedges(TileBuildContext ctx, float zd)
        {
            foreach (float side in new[] { -1f, 1f })
            {
                const float a0 = 1.6f, b0 = 6.35f, L = b0 - a0;
                // The length argument is L, so the row is 4.75 long,
                // centred at ±3.975.
                FurnitureFactory.PlaceFixed(ctx, Hedge(ctx, L), new Vector2(side * (a0 + b0) / 2f, zd - 0.42f), 0f, 0f, true);
                FurnitureFactory.PlaceFixed(ctx, Hedge(ctx, 1.5f), new Vector2(side * 6.45f, zd + 1f), 90f, 0f, true);
                // The blocked rectangle runs from a0 out past the return hedge (b0 + 0.4 = 6.75).
                // Min and Max keep the rectangle valid for the negative side, for example x from
                // -6.75 to -1.6.
                ctx.Grid.Mark(Rect.MinMaxRect(Mathf.Min(side * a0, side * (b0 + 0.4f)), zd - 0.9f, Mathf.Max(side * a0, side * (b0 + 0.4f)), zd + 2.2f), Cell.Blocked);
            }
        }

        /// A trimmed hedge block with a lumpy, rounded surface.
        private static FurniturePiece Hedge(TileBuildContext ctx, float len)
        {
            var p = new FurniturePiece("hedge");
            p.Model("ent_hedge", HedgeMesh(len, 0.74f, 0.5f, ctx.RangeInt(0, 9999)));
            p.Collide(new Vector3(0f, 0.37f, 0f), new Vector3(len, 0.74f, 0.5f));
            return p;
        }

        private static MeshBuilder HedgeMesh(float len, float h, float d, int seed)
        {
            var mb = new MeshBuilder();
            var half = new Vector3(len / 2f, h / 2f, d / 2f);
            Vector3 inner = half - Vector3.one * 0.13f;
            float Lump(Vector3 ai)
            {
                float a = TextureFactory.Fbm(Mathf.Repeat(ai.x * 0.9f + ai.z * 0.31f, 1f), Mathf.Repeat(ai.y * 1.1f + ai.z * 0.53f, 1f), 6, 6, 3, seed);
                float b = TextureFactory.Fbm(Mathf.Repeat(ai.x * 2.3f, 1f), Mathf.Repeat(ai.y * 2.1f + ai.z * 1.9f, 1f), 9, 9, 2, seed + 7);
                return (a - 0.5f) * 0.07f + (b - 0.5f) * 0.03f;
            }
            // rounded box: clamp to the inner box, then push out along the offset direction
            Vector3 Surface(Vector3 cube)
            {
                // The cube coordinates run over [-1, 1] on each axis. Clamping to the inner box
                // and pushing out 0.13 rounds every edge with a 0.13 radius. This needs each half
                // extent to be above 0.13.
                var v = Vector3.Scale(cube, half);
                var c = new Vector3(Mathf.Clamp(v.x, -inner.x, inner.x), Mathf.Clamp(v.y, -inner.y, inner.y), Mathf.Clamp(v.z, -inner.z, inner.z));
                // A surface point has no offset from the inner box only when it lies inside it.
                // The cube direction is then used so a zero vector is never normalized.
                var dir = (v - c).sqrMagnitude > 1e-8f ? (v - c).normalized : cube.normalized;
                var s = c + dir * 0.13f;
                // slight dome on top and a bulge around the upper edge
                s.y += Mathf.Max(0f, dir.y) * (1f - s.x / half.x * (s.x / half.x)) * 0.02f;
                if (dir.y > 0.2f && dir.y < 0.8f)
                {
                    s += new Vector3(dir.x, 0f, dir.z) * 0.015f;
                }
                s += dir * Lump(s);
                // This lifts the mesh so the bottom sits at y = 0, apart from lump displacement.
                return s + Vector3.up * half.y;
            }
            // Segments are about 7 cm long along the hedge, with at least 8. For example, a length
            // of 1.5 gives 21.
            int nl = Mathf.Max(8, Mathf.RoundToInt(len / 0.07f));
            const int nc = 12, nb = 8;
            // There are five faces and no bottom. Shared edges evaluate Surface at the same cube
            // points, so neighbouring faces meet without cracks.
            var faces = new (Vector3 o, Vector3 a, Vector3 b, int m, int n)[]
            {
                (new Vector3(-1, -1, 1), new Vector3(2, 0, 0), new Vector3(0, 2, 0), nl, nc),
                (new Vector3(1, -1, -1), new Vector3(-2, 0, 0), new Vector3(0, 2, 0), nl, nc),
                (new Vector3(1, -1, 1), new Vector3(0, 0, -2), new Vector3(0, 2, 0), nb, nc),
                (new Vector3(-1, -1, -1), new Vector3(0, 0, 2), new Vector3(0, 2, 0), nb, nc),
                (new Vector3(-1, 1, 1), new Vector3(2, 0, 0), new Vector3(0, 0, -2), nl, nb),
            };
            foreach (var f in faces)
            {
                var g = new Vector3[f.m + 1, f.n + 1];
                for (int i = 0; i <= f.m; i++)
                {
                    for (int j = 0; j <= f.n; j++)
                    {
                        g[i, j] = Surface(f.o + f.a * (i / (float)f.m) + f.b * (j / (float)f.n));
                    }
                }
                // For the first face, (2,0,0) × (0,2,0) = (0,0,4), which points along +z, away
                // from the box.
                var outward = Vector3.Cross(f.a, f.b).normalized;
                Vector2 T(Vector3 v)
                {
                    return Mathf.Abs(outward.y) > 0.5f ? new Vector2(v.x, v.z) * 2f
                        : Mathf.Abs(outward.x) > 0.5f ? new Vector2(v.z, v.y) * 2f
                        : new Vector2(v.x, v.y) * 2f;
                }
                for (int i = 0; i < f.m; i++)
                {
                    for (int j = 0; j < f.n; j++)
                    {
                        Vector3 q0 = g[i, j], q1 = g[i, j + 1], q2 = g[i + 1, j + 1], q3 = g[i + 1, j];
                        var nrm = Vector3.Cross(q1 - q0, q3 - q0).normalized;
                        // The normal is flat per quad and is forced to the face's outward side
                        // whatever the lump did to the quad.
                        if (Vector3.Dot(nrm, outward) < 0f)
                        {
                            nrm = -nrm;
                        }
                        mb.Quad(q0, q1, q2, q3, nrm, T(q0), T(q1), T(q2), T(q3));
                    }
                }
            }
            return mb;
        }

        /// A powder-coated steel bistro chair. +z is the facing direction.
        private static FurniturePiece PatioChair()
        {
            var p = new FurniturePiece("patio_chair");
            foreach (float sx in new[] { -1f, 1f })
            {
                p.Rod(GapKey, new Vector3(sx * 0.26f, 0f, 0.25f), new Vector3(sx * 0.26f, 0.42f, 0.2f), 0.012f, 6, true);
                p.Rod(GapKey, new Vector3(sx * 0.26f, 0f, -0.28f), new Vector3(sx * 0.26f, 1f, -0.36f), 0.012f, 6, true);
                p.Rod(GapKey, new Vector3(sx * 0.26f, 0.42f, 0.22f), new Vector3(sx * 0.26f, 0.42f, -0.3f), 0.012f, 6, true);
                p.Rod(GapKey, new Vector3(sx * 0.26f, 0.62f, 0.18f), new Vector3(sx * 0.26f, 0.62f, -0.32f), 0.012f, 6, true);
                p.Rod(GapKey, new Vector3(sx * 0.26f, 0.42f, 0.2f), new Vector3(sx * 0.26f, 0.62f, 0.18f), 0.01f, 6, true);
            }
            // mesh seat and slightly leaning mesh back
            p.Box("off_mesh", new Vector3(0f, 0.43f, -0.04f), new Vector3(0.5f, 0.012f, 0.48f), null);
            p.Box("off_mesh", new Vector3(0f, 0.72f, -0.33f), new Vector3(0.5f, 0.55f, 0.012f), Quaternion.Euler(-8f, 0f, 0f));
            p.Collide(new Vector3(0f, 0.5f, -0.05f), new Vector3(0.6f, 1f, 0.6f));
            return p;
        }

        /// A push lawn mower. Roll and pitch tilt the imported model; without it a primitive stand-in is built.
        private static FurniturePiece Mower(float roll = 0f, float pitch = 0f)
        {
            const string metal = MetalKey;
            var asset = ModelLibrary.Mesh("mower.mesh");
            if (asset != null)
            {
                var assetPiece = new FurniturePiece("mower");
                // Quaternion products apply right to left: 90° about x, then 180° about y. The
                // model is then lifted 0.425 and moved 0.58 along z. Roll and pitch are applied
                // last, about the piece origin. The primitive build below ignores them.
                var trsM = Matrix4x4.Rotate(Quaternion.Euler(pitch, 0f, roll))
                    * Matrix4x4.TRS(new Vector3(0f, 0.425f, 0.58f),
                        Quaternion.Euler(0f, 180f, 0f) * Quaternion.Euler(90f, 0f, 0f),
                        Vector3.one);
                assetPiece.Model("ent_mower", asset, trsM);
                assetPiece.Collide(new Vector3(0f, 0.2f, 0.15f), new Vector3(0.52f, 0.4f, 0.8f));
                return assetPiece;
            }

            var p = new FurniturePiece("mower");
            // deck, engine cover and fuel cap
            p.Top("ent_orange", new Vector3(0f, 0.2f, 0f), new Vector3(0.5f, 0.12f, 0.55f), 0.05f);
            p.Top(metal, new Vector3(0f, 0.33f, 0.04f), new Vector3(0.24f, 0.18f, 0.24f), 0.04f);
            p.Cylinder("furn_plastic", new Vector3(0f, 0.42f, 0.04f), 0.08f, 0.04f, 10, true, false);
            // wheels on the deck's corners
            foreach (float x in new[] { -0.27f, 0.27f })
            {
                foreach (float z in new[] { -0.22f, 0.24f })
                {
                    // Each wheel is a 6 cm wide rod along x. A radius of 0.09 centred at y = 0.09
                    // puts it on the ground, and Sign(x) widens it outward on both sides.
                    p.Rod("furn_rubber", new Vector3(x - 0.03f * Mathf.Sign(x), 0.09f, z), new Vector3(x + 0.03f * Mathf.Sign(x), 0.09f, z), 0.09f, 12, true);
                }
            }
            // handlebar uprights + crossbar
            foreach (float x in new[] { -0.21f, 0.21f })
            {
                p.Rod(metal, new Vector3(x, 0.24f, -0.25f), new Vector3(x * 1.1f, 0.95f, -0.75f), 0.012f, 6, true);
            }
            p.Rod(metal, new Vector3(-0.23f, 0.95f, -0.75f), new Vector3(0.23f, 0.95f, -0.75f), 0.014f, 6, true);
            p.Collide(new Vector3(0f, 0.25f, 0f), new Vector3(0.62f, 0.5f, 0.6f));
            return p;
        }

        /// A shoe: cloth upper on a rubber sole; base on the floor.
        private static FurniturePiece Shoe()
        {
            var p = new FurniturePiece("shoe");
            p.Blob("furn_cloth_red", new Vector3(0f, 0.04f, 0f), new Vector3(0.05f, 0.04f, 0.14f), 77, 0.05f);
            p.Box("furn_rubber", new Vector3(0f, 0.008f, 0f), new Vector3(0.09f, 0.016f, 0.27f));
            p.RestOnFloor();
            return p;
        }

        /// A denim cap with a short brim; base on the floor.
        private static FurniturePiece Cap()
        {
            var p = new FurniturePiece("cap");
            p.Blob("furn_cloth_denim", new Vector3(0f, 0.05f, 0f), new Vector3(0.1f, 0.06f, 0.11f), 91, 0.03f);
            p.Box("furn_cloth_denim", new Vector3(0f, 0.01f, 0.13f), new Vector3(0.16f, 0.012f, 0.09f), Quaternion.Euler(-8f, 0f, 0f));
            p.RestOnFloor();
            return p;
        }

        /// One vertical quad between two ground points, from y0 to y1; texture repeats every two meters.
        private static void VQuad(MeshBuilder mb, Vector3 p0, Vector3 p1, float y0, float y1, Vector3 n)
        {
            // This is the horizontal length only. For example, 4 m between the points and y from 0
            // to 3 give u 0 to 2 and v 0 to 1.5.
            float rot = Vector3.Distance(new Vector3(p0.x, 0f, p0.z), new Vector3(p1.x, 0f, p1.z));
            var a = new Vector3(p0.x, y0, p0.z);
            var b = new Vector3(p0.x, y1, p0.z);
            var c = new Vector3(p1.x, y1, p1.z);
            var d = new Vector3(p1.x, y0, p1.z);
            mb.Quad(a, b, c, d, n,
                new Vector2(0, y0 / 2f), new Vector2(0, y1 / 2f),
                new Vector2(rot / 2f, y1 / 2f), new Vector2(rot / 2f, y0 / 2f));
        }

        private static void Frame(MeshBuilder mb, float x0, float x1, float y0, float y1, float zf, float w, bool bottom = true)
        {
            // The jambs sit outside [x0, x1] and run w past the opening height so they meet the
            // head and sill. For example, x0 = 0, x1 = 1, w = 0.1 gives jambs at -0.05 and 1.05
            // and a head from -0.1 to 1.1. The 0.05 depth centred at zf - 0.025 puts the front
            // face at zf.
            mb.SolidBox(new Vector3((x0 - w / 2), (y0 + y1) / 2, zf - 0.025f), new Vector3(w, y1 - y0 + w, 0.05f), 0, 1, true, false);
            mb.SolidBox(new Vector3((x1 + w / 2), (y0 + y1) / 2, zf - 0.025f), new Vector3(w, y1 - y0 + w, 0.05f), 0, 1, true, false);
            mb.SolidBox(new Vector3((x0 + x1) / 2, (y1 + w / 2), zf - 0.025f), new Vector3(x1 - x0 + 2 * w, w, 0.05f), 0, 1, true, false);
            if (bottom)
            {
                mb.SolidBox(new Vector3((x0 + x1) / 2, (y0 - w / 2), zf - 0.025f), new Vector3(x1 - x0 + 2 * w, w, 0.05f), 0, 1, true, false);
            }
        }

        /// Meter a box in world space: each face's texture axes follow world x and y (or x and z on the lid) so cabinet siding reads as siding.
        private static void SidingBox(MeshBuilder mb, Vector3 c, Vector3 s)
        {
            // The UVs come from absolute positions, one unit per metre, so touching boxes continue
            // the texture across them. The box is axis-aligned and has no bottom face.
            System.Func<Vector3, Vector3, Vector2> UV = (o, n) =>
                Mathf.Abs(n.z) > 0.5f ? new Vector2(o.x, o.y)
                : Mathf.Abs(n.x) > 0.5f ? new Vector2(o.z, o.y)
                : new Vector2(o.x, o.z);
            Vector3 half = s / 2f;
            foreach (var n in new[] { Vector3.forward, Vector3.back, Vector3.right, Vector3.left, Vector3.up })
            {
                // For the side faces, up × n gives the horizontal tangent; for example, the
                // forward face gets +x.
                var u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.Cross(Vector3.up, n);
                var vv = Mathf.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up;
                var p = c + Vector3.Scale(n, half);
                // This is the half extent along the face's u axis.
                float ru = Mathf.Abs(Vector3.Dot(half, u));
                float rv = Mathf.Abs(Vector3.Dot(half, vv));
                var p0 = p - u * ru - vv * rv;
                var p1 = p - u * ru + vv * rv;
                var p2 = p + u * ru + vv * rv;
                var p3 = p + u * ru - vv * rv;
                mb.Quad(p0, p1, p2, p3, n, UV(p0, n), UV(p1, n), UV(p2, n), UV(p3, n));
            }
        }
    }
}
