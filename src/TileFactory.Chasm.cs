using System;
using System.Collections.Generic;
using BepInEx;
using DunGen;
using Unity.AI.Navigation;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Random = System.Random;

namespace BackroomsLevel0
{
    /// <summary>
    /// Builds the level's tiles in code: merged meshes, colliders and the features placed in them.
    /// </summary>
    internal static partial class TileFactory
    {
        // Features of a tall wall: framed windows along the near wall and doors along the far side wall.
        private static void HighWallFeatures(TileBuildContext ctx, float zb, float[] windowXs = null, float[] doorZs = null)
        {
            float halfW = ctx.HalfW;
            float halfD = ctx.HalfD;

            var parts = new Dictionary<string, MeshBuilder>();
            // Box and Glass add addz to every z, so the window depths below are measured from the
            // inset near wall.
            float addz = -halfD + Inset;
            // There is one builder per material key, created on first use and shared until Group
            // flushes it.
            MeshBuilder M(string key) => parts.TryGetValue(key, out MeshBuilder m) ? m : parts[key] = new MeshBuilder();
            // Flushes the parts accumulated so far as MeshRenderer children of a named group, so each
            // feature set lands under its own object and the tile keeps a readable hierarchy.
            void Group(string name)
            {
                GameObject g = ctx.Child(name, Vector3.zero, null, ctx.Root.layer);
                foreach (KeyValuePair<string, MeshBuilder> p in parts)
                {
                    GameObject c = ctx.Child("Mesh_" + p.Key, Vector3.zero, g, ctx.Root.layer);
                    c.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(p.Value.ToMesh(ctx.Root.name + "_" + name + "_" + p.Key));
                    c.AddComponent<MeshRenderer>();
                }
                // Without this clear, the next group would emit every mesh gathered so far a
                // second time.
                parts.Clear();
            }
            void Box(MeshBuilder m, float x1, float x2, float y1, float y2, float z1, float z2) =>
                m.SolidBox(new Vector3((x1 + x2) / 2f, (y1 + y2) / 2f, addz + (z1 + z2) / 2f),
                    new Vector3(x2 - x1, y2 - y1, z2 - z1));
            void Glass(float xl, float xr, float yt, float yb, float pz) =>
                M("feat_glass").Quad(new Vector3(xl, yt, addz + pz), new Vector3(xl, yb, addz + pz),
                    new Vector3(xr, yb, addz + pz), new Vector3(xr, yt, addz + pz), Vector3.forward);

            // Window frames: a dark backing, an outer and an inner frame, an upper and a lower glazed
            // sash, a small pair of handles and a sill ledge beneath.
            float sill = 0.8f;
            // With a sill of 0.8, head is 3.2 and mid is 2.0. The opening from xl to xr is 1.2
            // wide.
            float head = sill + 2.4f;
            float mid = (sill + head) / 2f;
            foreach (float cx in windowXs ?? new[] { -9.4f, -7.2f, -5f })
            {
                MeshBuilder m = M("home_trim");
                MeshBuilder fm = M("furn_metal");
                float xl = cx - 0.6f;
                float xr = cx + 0.6f;
                // The backing is 2 cm larger than the 1.2 x 2.4 opening, so no gap shows at its
                // edges.
                M("furn_metal_black").SolidBox(new Vector3(cx, mid, addz + 0.005f), new Vector3(1.22f, 2.42f, 0.01f), 0, 1, true, false);
                Box(m, xl - ShaftLip - 0.12f, xr + ShaftLip + 0.12f, head + ShaftLip, head + ShaftLip + 0.12f, 0, 0.025f);
                Box(m, xl - ShaftLip - 0.12f, xr + ShaftLip + 0.12f, sill - ShaftLip - 0.12f, sill - ShaftLip, 0, 0.025f);
                Box(m, xl - ShaftLip - 0.12f, xl - ShaftLip, sill - ShaftLip, head + ShaftLip, 0, 0.025f);
                Box(m, xr + ShaftLip, xr + ShaftLip + 0.12f, sill - ShaftLip, head + ShaftLip, 0, 0.025f);
                Box(m, xl - ShaftLip, xr + ShaftLip, head, head + ShaftLip, 0, Inset);
                Box(m, xl - ShaftLip, xr + ShaftLip, sill - ShaftLip, sill, 0, Inset);
                Box(m, xl - ShaftLip, xl, sill, head, 0, Inset);
                Box(m, xr, xr + ShaftLip, sill, head, 0, Inset);
                // Upper and lower sash: rails and stiles, then the glass with its glazing bars.
                foreach (bool fluoro in new[] { true, false })
                {
                    // The upper sash (fluoro) runs from mid-0.02 to head at depth 0.02-0.055. The
                    // lower runs from sill to mid+0.02 at 0.05-0.085. They overlap by 4 cm round
                    // the meeting rail at different depths, and the handles sit on the lower
                    // sash's front face.
                    float by = fluoro ? mid - 0.02f : sill;
                    float ty = fluoro ? head : mid + 0.02f;
                    float cz = fluoro ? 0.02f : 0.05f;
                    float cdz = cz + 0.035f;
                    float cw = fluoro ? 0.06f : 0.09f;
                    float ch = fluoro ? 0.06f : 0.05f;
                    Box(m, xl, xr, ty - ch, ty, cz, cdz); // top rail
                    Box(m, xl, xr, by, by + cw, cz, cdz); // bottom rail and stiles
                    Box(m, xl, xl + 0.06f, by, ty, cz, cdz);
                    Box(m, xr - 0.06f, xr, by, ty, cz, cdz);

                    // The glass inside the sash.
                    float pl = xl + 0.06f;
                    float pr = xr - 0.06f;
                    float pb = by + cw;
                    float pt = ty - ch;
                    float pz = cz + 0.015f;
                    Glass(pl, pr, pb, pt, pz);
                    for (int i = 1; i <= 2; ++i) // the two vertical glazing bars
                    {
                        // Bars at one and two thirds split the glass into three panes of equal
                        // width.
                        float ox = Mathf.Lerp(pl, pr, i / 3f);
                        Box(m, ox - 0.011f, ox + 0.011f, pb, pt, pz - 0.008f, pz + 0.012f);
                    }

                    float py = (pb + pt) / 2f;
                    Box(m, pl, pr, py - 0.011f, py + 0.011f, pz - 0.008f, pz + 0.012f);
                }

                // A small pair of handles on the meeting rail.
                foreach (float sx in new[] { cx - 0.3f, cx + 0.3f })
                    Box(fm, sx - 0.04f, sx + 0.04f, mid + 0.02f, mid + 0.035f, 0.085f, 0.11f);

                // A sill ledge under the frame and a narrower bar below it.
                Box(m, xl - ShaftLip - 0.12f - 0.04f, xr + ShaftLip + 0.12f + 0.04f,
                    sill - ShaftLip - 0.12f - 0.035f, sill - ShaftLip - 0.12f, 0, 0.14f); // sill ledge
                Box(m, xl - ShaftLip - 0.12f + 0.02f, xr + ShaftLip + 0.12f - 0.02f,
                    sill - ShaftLip - 0.12f - 0.17f, sill - ShaftLip - 0.12f - 0.035f, 0, 0.02f); // bar below
            }

            Group("HighWindows");
            float farX = halfW - Inset;
            // Doors along the far side wall: a framed leaf with panels and a handle, or a plain leaf and
            // knob where the biome has no trim.
            float halfDoor = 0.75f;
            foreach (float dz in doorZs ?? new[] { -6f, 1.5f })
            {
                // A door is dropped when its edge plus 0.09 of frame comes within 1 m of zb. For
                // example, the default door at 1.5 reaches 2.34, so it is skipped whenever zb is
                // below 3.34.
                if (dz + halfDoor + 0.09f > zb - 1f)
                {
                    continue;
                }

                if (FeatureFactory.NoTrim(ctx))
                {
                    // No trim here: a plain slab, a flat leaf and a round knob in the fake-door materials.
                    (string faceKey, string rimKey, string glowKey, Vector3 normal, float dx) d =
                        FeatureFactory.FakeDoorStyle(ctx);
                    foreach (string key in new[] { d.faceKey, d.rimKey, d.glowKey }) MaterialLibrary.UsedKeys.Add(key);
                    M(d.rimKey).SolidBox(new Vector3(farX - 0.02f, 1.6f, dz), new Vector3(SoftEdgeR, 3.2f, 1.5f), 0, 1, true, true);
                    float leafX = farX - SoftEdgeR - 0.002f;
                    MeshBuilder lm = M(d.faceKey);
                    lm.Quad(new Vector3(leafX, 0, dz + halfDoor), new Vector3(leafX, 3.2f, dz + halfDoor), new Vector3(leafX, 3.2f, dz - halfDoor), new Vector3(leafX, 0, dz - halfDoor), Vector3.left);
                    // This knob sits 0.14 in from the low-z edge of the leaf, whereas the trimmed
                    // door's knob sits near the high-z edge.
                    Vector3 knob = new Vector3(leafX, 1.5040001f, dz - halfDoor + 0.14f);
                    // The knob: rose, neck and ball.
                    MeshBuilder pm = M(d.glowKey);
                    // The knob stacks along -x into the room: a 0.042 rose 1.2 cm deep, a thin
                    // neck out to 4.5 cm, then a 0.032 ball out to 8 cm.
                    pm.Tube(knob, knob + Vector3.left * 0.012f, 0.042f, 16, true);
                    pm.Tube(knob + Vector3.left * 0.012f, knob + Vector3.left * 0.045f, 0.013f, 10, true);
                    pm.Tube(knob + Vector3.left * 0.045f, knob + Vector3.left * 0.08f, 0.032f, 16, true);
                }
                else
                {
                    MeshBuilder m = M("home_trim");
                    MeshBuilder fm = M("furn_metal");
                    // The jambs sit at 0.795, which is halfDoor plus half their 0.09 width, so
                    // they flank the 1.5 m leaf. They run from the floor to 3.29.
                    foreach (float s in new[] { -1f, 1f }) m.SolidBox(new Vector3(farX - 0.015f, 1.645f, dz + s * 0.795f), new Vector3(0.03f, 3.29f, 0.09f));
                    // The head spans 3.2 to 3.29, on top of the leaf. Its 1.68 width reaches the
                    // outer faces of both jambs.
                    m.SolidBox(new Vector3(farX - 0.015f, 3.2450001f, dz), new Vector3(0.03f, 0.09f, 1.6800001f));
                    m.SolidBox(new Vector3(farX - 0.02f, 1.6f, dz), new Vector3(SoftEdgeR, 3.2f, 1.5f));
                    // These are raised panels: the lower runs from 0.288 to 1.632, the upper from
                    // 1.888 to 2.976.
                    foreach ((float cy, float heightY) in new[] { (0.96000004f, 1.344f), (2.432f, 1.088f) })
                        m.SolidBox(new Vector3(farX - SoftEdgeR - 0.006f, cy, dz), new Vector3(0.012f, heightY, 1.2f));
                    Vector3 knob = new Vector3(farX - SoftEdgeR, 1.5040001f, dz + halfDoor - 0.14f);
                    fm.Tube(knob, knob + Vector3.left * 0.05f, 0.012f, 8, true);
                    fm.Tube(knob + Vector3.left * 0.05f, knob + Vector3.left * 0.07f, 0.03f, 10, true);
                }
            }

            Group("HighDoors");
        }

        // ---- chasm ----

        // Vertical spacing of the cut-away storeys.
        private static float ChasmPitch => 4.85f;

        // Four stacked fog layers from two storeys down to the given bottom, thinning with depth. The
        // group starts switched off.
        private static void ChasmDepthFog(TileBuildContext ctx, float bottom)
        {
            float top = -2f * ChasmPitch;
            GameObject box = ctx.Child(ChasmFogName, Vector3.zero, null, 0);
            const int N = 4;
            // Each value is passed as the layer's mean free path, where a smaller value means
            // thicker fog.
            float[] dens = { 45f, 18f, 7f, 2.5f };
            for (int i = 0; i < N; i++)
            {
                // Layer i covers slice i, counting down from top: a is its lower edge and b its
                // upper. This assumes bottom lies below top. The size reaches 1 m past each edge,
                // so neighbouring layers overlap at the seams.
                float a = Mathf.Lerp(top, bottom, (i + 1f) / N);
                float b = Mathf.Lerp(top, bottom, (float)i / N);
                ctx.Child("Layer" + i, new Vector3(0, (a + b) / 2f, 0), box, 0).AddComponent<LocalVolumetricFog>().parameters =
                    new LocalVolumetricFogArtistParameters(Color.black, dens[i], 0)
                    {
                        size = new Vector3(ctx.Spec.W, b - a + 2f, ctx.Spec.D),
                        positiveFade = new Vector3(0, 0.15f, 0),
                        negativeFade = new Vector3(0, 0.15f, 0)
                    };
            }
            box.SetActive(false);
        }

        private static void BuildChasmTile(TileBuildContext ctx)
        {
            TileSpec spec = ctx.Spec;
            BiomeDef b = ctx.Biome;
            float h = ctx.H;
            float hw = ctx.HalfW;
            float hd = ctx.HalfD;
            float pitch = ChasmPitch;
            float ceilingUv = b.CeilingTile > 0f ? 2f * b.CeilingTile : 1.2f;
            MeshBuilder floor = ctx.Mesh(ctx.FloorKey);
            MeshBuilder ceiling = ctx.Mesh(ctx.CeilingKey);
            float pitX = hw - ChasmLedge;
            float pitZ = hd - ChasmLedge;
            // 12.6 storeys of 4.85 m put the bottom at about -61.1.
            float deep = -12.6f * pitch;

            // The main floor is a ledge ring around the open pit, each strip with its own collider.
            foreach (Rect r in new[]
            {
                Rect.MinMaxRect(-hw, pitZ, hw, hd), Rect.MinMaxRect(-hw, -hd, hw, -pitZ),
                Rect.MinMaxRect(pitX, -pitZ, hw, pitZ), Rect.MinMaxRect(-hw, -pitZ, -pitX, pitZ)
            })
            {
                floor.FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, 0, true, b.FloorUvScale);
                // Each collider is 0.5 thick, with its top at floor level.
                SafeTag(ctx.Collider(new Vector3(r.center.x, -0.25f, r.center.y), new Vector3(r.width, 0.5f, r.height), 0).gameObject, b.FloorTag);
            }

            ceiling.FlatRect(-hw, -hd, hw, hd, h, false, ceilingUv);
            ctx.Collider(new Vector3(0, h - 0.06f, 0), new Vector3(spec.W, 0.12f, spec.D), 0);
            int wallIndex = 0;
            foreach (Side s in new[] { Side.North, Side.South, Side.East, Side.West })
            {
                BuildPerimeterWall(ctx, s, ref wallIndex);
            }

            // The bottom of the pit, with a solid collider under it.
            BM("feat_void").FlatRect(-hw, -hd, hw, hd, deep, true, 4f);
            ctx.Collider(new Vector3(0, deep - 0.25f, 0), new Vector3(spec.W, 0.5f, spec.D), 0);

            // Anything that falls into the pit opening dies at the bottom instead of being teleported.
            FatalHole hole = ctx.Child("FatalHole", Vector3.zero, null, 0).AddComponent<FatalHole>();
            // The hole matches the open pit, 2*pitX by 2*pitZ. Depth is the positive distance down
            // to the bottom.
            hole.Size = new Vector2(2f * pitX, 2f * pitZ);
            hole.Depth = -deep;
            hole.NoTeleport = true;

            // Two storeys plus 0.5 m gives -10.2.
            ctx.Root.AddComponent<ChasmLightGate>().Below = -(2f * pitch + 0.5f);

            // Styles of other biomes for the cut-away storeys.
            List<ChasmStyle> others = new List<ChasmStyle>();
            // The last style is L0D for an L0 tile and L0 for any other. Biomes that are not
            // found, or that lack wall or floor materials, are left out, so others may end up
            // empty.
            foreach (string id in new[] { "HOME", "OFF", "PR", b.Id == "L0" ? "L0D" : "L0" })
            {
                BiomeDef o = BiomeLibrary.Find(id);
                if (o != null && MaterialLibrary.Has(o.WallKey) && MaterialLibrary.Has(o.FloorKey))
                {
                    others.Add(ChasmStyle.Of(o));
                }
            }

            // This tile's own wall, floor and ceiling materials as a style of its own.
            ChasmStyle mine = ChasmStyle.Of(b);
            // The context's keys replace the biome's own, so the storeys use the materials this
            // tile was built with.
            mine.Wall = ctx.WallKey;
            mine.Floor = ctx.FloorKey;
            mine.Ceiling = ctx.CeilingKey;

            // The storeys draw from their own generator, seeded by one value of ctx.Rng. However
            // many draws they take, ctx.Rng moves on by one, so the later ledge rolls do not
            // depend on the storey layout.
            Random rng = new Random(ctx.Rng.Next());
            int spots = 0;
            int rooms = 0;
            int borrowed = 0;
            // below, belowDark and chasmHalls are shared state that ChasmSide fills. They must be
            // reset before the sides are built, or meshes and counts from the previous chasm tile
            // would carry over.
            below.Clear();
            belowDark.Clear();
            chasmHalls = 0;
            foreach (Side s in new[] { Side.North, Side.East, Side.South, Side.West })
            {
                ChasmSide(ctx, s, rng, mine, others, ref spots, ref rooms, ref borrowed);
            }

            // The meshes gathered for the storeys below, kept out of the navmesh build.
            GameObject gb = ctx.Child("ChasmBelow", Vector3.zero, null);
            foreach (KeyValuePair<string, MeshBuilder> p in below)
            {
                if (p.Value.IsEmpty) continue;
                GameObject c = ctx.Child("Mesh_" + p.Key, Vector3.zero, gb);
                c.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(p.Value.ToMesh(ctx.Root.name + "_below_" + p.Key));
                c.AddComponent<MeshRenderer>();
            }
            // This keeps the storeys below out of the navmesh build, so no walkable surface is
            // baked there.
            gb.AddComponent<NavMeshModifier>().ignoreFromBuild = true;
            below.Clear();

            // The same for the dark set, which also gets ChasmNoGlow.
            GameObject gd = ctx.Child("ChasmBelowDark", Vector3.zero, null);
            foreach (KeyValuePair<string, MeshBuilder> p in belowDark)
            {
                if (p.Value.IsEmpty) continue;
                GameObject c = ctx.Child("Mesh_" + p.Key, Vector3.zero, gd);
                c.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(p.Value.ToMesh(ctx.Root.name + "_belowdark_" + p.Key));
                c.AddComponent<MeshRenderer>();
            }
            gd.AddComponent<NavMeshModifier>().ignoreFromBuild = true;
            gd.AddComponent<ChasmNoGlow>();
            belowDark.Clear();

            // Void panels along the four walls at the bottom of the pit.
            float voidTop = -12f * pitch - 0.3f;
            MeshBuilder vm = ctx.Mesh("feat_void");
            Geo.Panel(vm, new Vector3(-hw + Inset, 0, hd - Inset), new Vector3(hw - Inset, 0, hd - Inset), deep, voidTop, deep, voidTop, Vector3.back, 4f, 0f);
            Geo.Panel(vm, new Vector3(hw - Inset, 0, -hd + Inset), new Vector3(-hw + Inset, 0, -hd + Inset), deep, voidTop, deep, voidTop, Vector3.forward, 4f, 0f);
            Geo.Panel(vm, new Vector3(hw - Inset, 0, hd - Inset), new Vector3(hw - Inset, 0, -hd + Inset), deep, voidTop, deep, voidTop, Vector3.left, 4f, 0f);
            Geo.Panel(vm, new Vector3(-hw + Inset, 0, -hd + Inset), new Vector3(-hw + Inset, 0, hd - Inset), deep, voidTop, deep, voidTop, Vector3.right, 4f, 0f);

            WallPlan wins = WallPlan.Build(ctx);
            TrimBuilder.Build(ctx, wins);
            FeatureFactory.ChasmSpeaker(ctx, wins);

            // AI nodes along the ledge on the north and south sides.
            float setback = 2.2f;
            int layerSeed = 0;
            // Nodes go every 4 m, 2.2 m off the wall and 0.3 m above the floor.
            for (float x = -hw + 2f; x <= hw - 2f; x += 4f)
            {
                foreach (float z in new[] { hd - setback, -hd + setback })
                {
                    AiNode(ctx, new Vector3(x, 0.3f, z));
                }
            }
            // And along the east and west sides, beside the pit.
            for (float z = -pitZ + 2f; z <= pitZ - 2f; z += 4f)
            {
                foreach (float x in new[] { hw - setback, -hw + setback })
                {
                    AiNode(ctx, new Vector3(x, 0.3f, z));
                }
            }

            // A few scrap spawns around the ledge.
            foreach (Vector3 p in new[]
            {
                new Vector3(-hw + 1.6f, 0f, hd - 1.6f), new Vector3(hw - 1.6f, 0f, -hd + 1.6f),
                new Vector3(hw - 1.6f, 0f, 0), new Vector3(-6f, 0f, -hd + 1.6f)
            })
            {
                // Spawns sit 0.2 m above the floor, and the running index keeps their names
                // distinct.
                ctx.Child("ScrapSpawn_" + layerSeed++ + "_General", p + Vector3.up * 0.2f, null, 0).AddComponent<RandomScrapSpawn>().itemSpawnRange = 0.8f;
            }

            int furniture = ChasmLedgeFurniture(ctx);

            Plugin.Log.LogInfo($"[Chasm] {ctx.Root.name}: {ChasmStoreys} cut-away storeys to {deep:0.0} m, pit {2 * (hw - ChasmLedge):0} x {2 * (hd - ChasmLedge):0} m, " +
                $"{rooms} room light(s), {spots} lamp light(s), {borrowed} room(s) from elsewhere, {furniture} piece(s) of furniture on the ledge, {chasmHalls} hallway(s) leading off.");
        }

        // Sparse furniture on the ledge around the pit: on some sides one or two chairs, couches,
        // bookshelves, floor lamps or nightstands, kept clear of the middle of each side and of each
        // other. Most stand against the wall; chairs may sit further out, turned at a random angle.
        // Returns the number of pieces placed.
        private static int ChasmLedgeFurniture(TileBuildContext ctx)
        {
            // L0D tiles use the old chair and couch.
            bool old = ctx.Biome.Id == "L0D";
            int placed = 0;
            foreach (Side s in new[] { Side.North, Side.East, Side.South, Side.West })
            {
                // About 60% of sides get furniture, and 40% of those try for two pieces.
                if (!ctx.Chance(0.6f))
                {
                    continue;
                }

                Vector3 outward = -Outward(s); // away from the perimeter wall, into the room
                Vector3 along = Vector3.Cross(Vector3.up, outward);
                bool ns = s == Side.North || s == Side.South;
                float half = ns ? ctx.HalfD : ctx.HalfW;
                float length = ns ? ctx.HalfW : ctx.HalfD;
                float rotation = Mathf.Atan2(outward.x, outward.z) * Mathf.Rad2Deg;

                // Positions along the wall already taken on this side; StairWidth is only used as the
                // minimum spacing between pieces.
                List<Vector2> spots = new List<Vector2>();
                int pieces = ctx.Chance(0.4f) ? 2 : 1;
                // A side gets at most eight tries, so it may end with fewer pieces than planned,
                // or none.
                for (int tries = 0; pieces > 0 && tries < 8; tries++)
                {
                    // On north and south the span stops 2 m from each end. On east and west it
                    // stops 1 m short of the pit's extent, keeping pieces off the north and south
                    // ledges.
                    float edge = ns ? length - 2f : length - ChasmLedge - 1f;
                    float at = ctx.Range(-edge, edge);
                    // Keep the middle of each side clear.
                    if (Mathf.Abs(at) < 3.1f || spots.Exists(o => Mathf.Abs(o.x - at) < StairWidth))
                    {
                        continue;
                    }

                    double roll = ctx.Rng.NextDouble();
                    // The roll gives a chair 35% of the time, a couch 20%, a bookshelf 17%, a
                    // floor lamp 14% and a nightstand 14%.
                    FurniturePiece piece = roll < 0.35 ? (old ? OldPieces.OldChair(ctx) : Level0Pieces.Chair(ctx))
                        : roll < 0.55 ? (old ? OldPieces.OldCouch(ctx) : Level0Pieces.Couch(ctx, ctx.Chance(0.5f)))
                        : roll < 0.72 ? HomePieces.Bookshelf(ctx) : roll < 0.86 ? LoungePieces.FloorLamp(ctx, false)
                        : OldPieces.Nightstand(ctx);
                    // A piece that fails to build still uses up a try.
                    if (piece == null || piece.IsEmpty) continue;

                    // Pieces stand just off the wall; a chair may instead sit further out on the ledge.
                    bool chair = roll < 0.35;
                    float stand = piece.HalfZ * WorldScale;
                    // A moved chair stands 1.4-2.8 m out. If its far side would pass 3 m from the
                    // wall, it goes back against the wall; for example, stand 0.4 with travel 2.8
                    // gives 3.2.
                    float travel = chair && ctx.Chance(0.5f) ? ctx.Range(1.4f, 2.8000002f) : Inset + stand + 0.05f;
                    if (travel + stand > 3f)
                    {
                        travel = Inset + stand + 0.05f;
                    }

                    Vector3 p = -outward * half + outward * travel + along * at;
                    // Only chairs more than 1.3 m out are turned, which covers every moved chair.
                    float pieceYaw = chair && travel > 1.3f ? rotation + ctx.Range(-120f, 120f) : rotation;
                    FurnitureFactory.PlaceFixed(ctx, piece, new Vector2(p.x, p.z), pieceYaw, 0f, true);
                    // Only x, the position along the wall, is checked for spacing.
                    spots.Add(new Vector2(at, travel));
                    placed++;
                    pieces--;
                }
            }
            return placed;
        }
    }
}
