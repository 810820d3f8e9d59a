/*
 * Builds stair and ramp tiles and runs the one-time pass that turns every biome's tile specs into
 * hidden template GameObjects, along with side and slot geometry helpers in tile-local space (+z
 * north, +x east). The stair builder first works out a side-view profile of (z, y) keypoints.
 * Floors, flat stretches, ceiling, handrails, lights and the middle AI node are all placed from
 * that one list, so they stay aligned. BuildAll must run before any template lookup, because it
 * fills Templates, TemplateSet, TemplateBiome and TemplateSpec, which IsTemplate and BiomeOf read.
 * It then logs build statistics and prewarms textures for the material keys the built templates
 * use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using DunGen;

namespace BackroomsLevel0
{
    internal static partial class TileFactory
    {
        // Stair tile: an upper landing, a run of treads broken by short flat
        // stretches (or one slope on ramps) and a lower landing.
        private static void BuildStairTile(TileBuildContext ctx)
        {
            TileSpec t = ctx.Spec;
            float H = ctx.H, drop = t.Drop;
            float halfW = ctx.HalfW, halfD = ctx.HalfD;
            bool ramp = t.Tags.Contains("ramp");

            // Steps are counted so each riser is at most 0.26, with at least four steps: a drop of
            // 4 gives ceil(15.4) = 16 steps with riser 0.25, and a drop of 1 still gets 4 steps.
            int sds = Mathf.Max(4, Mathf.CeilToInt(drop / 0.26f)); // steps per run
            float riser = drop / sds;
            float tread = 0.34f;
            int bands = ramp ? 1 : drop > 6f ? 3 : 2; // short flat stretches breaking up each run
            // Length of the run: treads plus flats, or the slope for a ramp.
            float runLen = sds * tread + (bands - 1) * MaxZoneReach;
            // A ramp's slope is fixed at 30 degrees, so its run is drop × 1.732; a drop of 3 needs
            // about 5.2 of depth.
            if (ramp) runLen = drop / Mathf.Tan(30f * Mathf.Deg2Rad);
            // The depth left after the run is split between the two landings. Stair landings are
            // clamped to 2.5..6 whatever depth remains, while ramp landings only keep a 0.8
            // minimum.
            float landLen = ramp ? Mathf.Max(0.8f, (t.D - runLen) / 2f)
                                 : Mathf.Clamp((t.D - runLen) / 2f, 2.5f, 6f);
            float shaftZ = -halfD;          // shaft opening at the south end
            float lowerBackZ = -halfD + landLen;
            float runEndZ = lowerBackZ + runLen; // foot of the run
            // Records on the context the z where the upper landing ends and the run begins.
            ctx.UpperFloorMaxZ = lowerBackZ;

            // Ceiling over the lower landing, kept below the upper floor.
            float lowerCeil = Mathf.Min(-drop + H, -0.3f);

            // Side-view profile of the stair: keypoints (z, y) from the upper landing down.
            var prof = new List<Vector2> { new(shaftZ, 0), new(lowerBackZ, 0) };
            // Each flat stretch's first z, the steps under it so far and how
            // many treads it takes.
            var bandZ = new List<(float z, int startStep, int count)>();
            if (ramp)
            {
                // One straight slope down to the lower floor.
                prof.Add(new(runEndZ, -drop));
            }
            else
            {
                float zc = lowerBackZ;
                int stepSoFar = 0;
                for (int i = 0; i < bands; i++)
                {
                    // Every band but the last takes sds / bands steps and the last takes the
                    // remainder, so 25 steps in 3 bands split 8, 8, 9.
                    int nStep = (i == bands - 1) ? sds - stepSoFar : sds / bands;
                    bandZ.Add((zc, stepSoFar, nStep));
                    zc += nStep * tread;
                    stepSoFar += nStep;
                    // The foot of each band's treads becomes a keypoint, and all but the last band
                    // add a second point MaxZoneReach further on at the same height, which marks a
                    // flat stretch.
                    prof.Add(new(zc, -stepSoFar * riser));
                    if (i < bands - 1)
                    {
                        zc += MaxZoneReach;
                        prof.Add(new(zc, -stepSoFar * riser));
                    }
                }
            }
            // With two bands the profile holds six points: south edge, back of upper landing, foot
            // of first treads, end of flat, foot of run, north edge. Flats therefore start at even
            // indices 2, 4 … and end at the next point, while a ramp's four points contain no
            // flat.
            prof.Add(new(halfD, -drop));

            string fk = ctx.FloorKey, wk = ctx.WallKey, ck = ctx.CeilingKey;
            MeshBuilder fm = ctx.Mesh(fk);

            // Landing 1 (upper, y=0): shaft opening south to the back wall.
            fm.FlatRect(-halfW, shaftZ, halfW, lowerBackZ, 0f, true, 2f);

            MeshBuilder wm = ctx.Mesh(wk);
            // Riser wall between the two floors at the back of the upper landing.
            wm.WallRect(new Vector3(0, -drop, lowerBackZ), Vector3.forward,
                        -halfW, halfW, 0f, drop, 0f, 2f, drop);
            // Solid block under the upper landing, from lower-floor level up to y=0, so the space
            // below the first landing is filled.
            SafeTag(ctx.Collider(new Vector3(0f, -drop / 2f, (shaftZ + lowerBackZ) / 2f), new Vector3(t.W, drop, lowerBackZ - shaftZ)).gameObject, ctx.Biome.FloorTag);
            // Landing 2 (lower, y=-drop).
            fm.FlatRect(-halfW, lowerBackZ, halfW, halfD, -drop, true, 2f);
            // Solid slab beneath the lower floor so nothing reads as sinking into emptiness.
            SafeTag(ctx.Collider(new Vector3(0f, -drop - 0.25f, (lowerBackZ + halfD) / 2f), new Vector3(t.W, 0.5f, halfD - lowerBackZ)).gameObject, ctx.Biome.FloorTag);
            // Descent: one slope under the walk surface, or bands of treads.
            if (ramp)
            {
                // Slope length of the ramp, used for the collider length and the V texture extent.
                float pitch = Mathf.Sqrt(runLen * runLen + drop * drop);
                // Unit normal perpendicular to the descending slope (0, -drop, runLen), pointing
                // up and toward +z.
                Vector3 fn = new Vector3(0f, runLen, drop).normalized;
                float hw = halfW - Inset;
                // UVs are half the world distance across and along the slope, so the floor texture
                // repeats every 2 units.
                fm.Quad(new Vector3(-hw, 0, lowerBackZ), new Vector3(hw, 0, lowerBackZ),
                        new Vector3(hw, -drop, runEndZ), new Vector3(-hw, -drop, runEndZ),
                        fn, new Vector2(-hw / 2f, 0f), new Vector2(hw / 2f, 0f),
                        new Vector2(hw / 2f, pitch / 2f), new Vector2(-hw / 2f, pitch / 2f));
                // Sloped collider under the ramp surface.
                BoxCollider rc = ctx.Collider(
                    new Vector3(0f, -drop / 2f, (lowerBackZ + runEndZ) / 2f) - fn * 0.25f,
                    new Vector3(t.W, 0.5f, pitch + Inset), 0f);
                // Tilts the box about x by the slope angle (30 degrees here). The 0.25 shift along
                // -fn above puts the top face of this 0.5-thick box on the walk surface.
                rc.transform.localRotation = Quaternion.Euler(Mathf.Atan2(drop, runLen) * Mathf.Rad2Deg, 0, 0);
                SafeTag(rc.gameObject, ctx.Biome.FloorTag);
            }
            else
                foreach (var (z0Flat, startStep, count) in bandZ)
                    for (int k = 0; k < count; k++)
                    {
                        // th is the tread top's height above the lower floor, so step n's top sits
                        // at y = -n·riser. The last step of the run gets th 0 and is skipped,
                        // because the lower landing already covers it.
                        float th = drop - (startStep + k + 1) * riser;
                        if (th < 0.01f) continue;
                        Vector3 bc = new(0f, -drop + th / 2f, z0Flat + (k + 0.5f) * tread);
                        Vector3 bs = new(t.W - HbFrontEndZ, th, tread);
                        fm.SolidBox(bc, bs, 0f, 1f, true, false);
                        ctx.Collider(bc, bs);
                    }
            // The alternate steps are the flat stretches, one raised band each.
            for (int fi = 2; fi + 1 < prof.Count - 1; fi += 2)
            {
                // top is the flat's height above the lower floor. For a drop of 4 with 8 of 16
                // steps above the flat it is 2, and the box spans from y=-4 to y=-2.
                float z0 = prof[fi].x, z1 = prof[fi + 1].x, top = drop + prof[fi].y;
                Vector3 bc = new(0f, -drop + top / 2f, (z0 + z1) / 2f);
                Vector3 bs = new(t.W - HbFrontEndZ, top, z1 - z0);
                fm.SolidBox(bc, bs, 0f, 1f, true, false);
                SafeTag(ctx.Collider(bc, bs).gameObject, ctx.Biome.FloorTag);
            }

            // Walls: upper run along the south side; lower run along the north side.
            int zoneCounter = 0;
            // Copies the tile's door lists. The east and west walls share an empty list, so they
            // get no door slots here.
            var upperSlots = new List<Slot>(t.Doors);
            var lowerSlots = new List<Slot>(t.LowerDoors);
            var sideSlots = new List<Slot>();

            // zoneCounter is passed by ref through all six wall calls, so zone numbering runs on
            // from one wall to the next.
            BuildPerimeterWall(ctx, Side.South, ref zoneCounter, 0f, H, upperSlots);
            BuildPerimeterWall(ctx, Side.North, ref zoneCounter, -drop, H, lowerSlots);
            foreach (Side w in new[] { Side.East, Side.West })
            {
                BuildPerimeterWall(ctx, w, ref zoneCounter, 0f, H, sideSlots);
                // A second band on each side wall runs from the lower floor up to y=0, height
                // drop, covering the side of the treads below the upper wall.
                BuildPerimeterWall(ctx, w, ref zoneCounter, -drop, drop, sideSlots);
            }

            // Ceiling following the profile: flat over flats, tilted over runs.
            MeshBuilder cm = ctx.Mesh(ck);
            for (int k = 1; k < prof.Count; k++)
            {
                float zA = prof[k - 1].x, zB = prof[k].x;
                // Ceiling heights at both ends of the segment. Any point at lower-floor level maps
                // to lowerCeil, so the last run's ceiling slopes down to lowerCeil rather than to
                // -drop + H.
                float csy = CeilingAt(prof[k - 1].y), cey = CeilingAt(prof[k].y);
                // Skips zero-length segments, which occur when two keypoints share a z, for
                // example when the run ends exactly at the north edge.
                if (zB - zA < 0.001f) continue;
                if (Mathf.Abs(cey - csy) < 0.001f)
                {
                    cm.FlatRect(-halfW, zA, halfW, zB, csy, false, 1.2f);
                    // A thin 0.12 collider whose top face sits at the ceiling height.
                    ctx.Collider(new Vector3(0f, csy - 0.06f, (zA + zB) / 2f), new Vector3(t.W, 0.12f, zB - zA));
                }
                else // tilted slab covering a sloped band of stairs
                {
                    // Length of the sloped ceiling along its incline, used for the collider length
                    // and the V extent.
                    float run = Mathf.Sqrt((zB - zA) * (zB - zA) + (cey - csy) * (cey - csy));
                    // For a descending ceiling qn points up and toward +z. The mesh gets -qn so it
                    // faces down into the room, and the collider is shifted along -qn by
                    // 0.06.
                    Vector3 qn = new Vector3(0, zB - zA, csy - cey).normalized;
                    // The ceiling texture repeats every 1.2 units across and along the slope.
                    float uB = halfW / 1.2f;
                    cm.Quad(new Vector3(-halfW, csy, zA), new Vector3(-halfW, cey, zB),
                            new Vector3(halfW, cey, zB), new Vector3(halfW, csy, zA),
                            -qn, new Vector2(-uB, zA / 1.2f), new Vector2(-uB, (zA + run) / 1.2f),
                            new Vector2(uB, (zA + run) / 1.2f), new Vector2(uB, zA / 1.2f));
                    Collider sc = ctx.Collider(new Vector3(0f, (csy + cey) / 2f, (zA + zB) / 2f) - qn * 0.06f, new Vector3(t.W, 0.12f, run));
                    // Tilts the slab about x by the ceiling's own slope, which can differ from the
                    // treads' slope on the last run when lowerCeil is not -drop + H.
                    sc.transform.localRotation = Quaternion.Euler(Mathf.Atan2(csy - cey, zB - zA) * Mathf.Rad2Deg, 0, 0);
                }
            }

            // Wood hand rail along each side of the stairs, with short flat
            // bars at both ends. Skipped on ramps and in HOME, which dresses
            // its stairway separately.
            MeshBuilder railWM = ctx.Mesh("furn_wood");
            // Only the biome id decides the HOME case; HOME gets HomeStairDressing below in place
            // of these rails.
            bool isHome = ctx.Biome.Id == "HOME";
            if (!ramp && !isHome)
                foreach (float sx in new[] { -halfW + Inset + Inset, halfW - Inset - Inset })
                {
                    // A short bar, FloodSlab long and 1 above the upper landing, leading up to the
                    // top of the run.
                    FeatureFactory.HandrailBar(railWM, new Vector3(sx, 1f, lowerBackZ - FloodSlab), new Vector3(sx, 1f, lowerBackZ), ShaftLip);
                    // fi from 2 to Count-2 covers every segment from the back of the upper landing
                    // to the foot of the run, flats included, so the rail follows the profile 1
                    // unit above it.
                    for (int fi = 2; fi < prof.Count - 1; fi++)
                        FeatureFactory.HandrailBar(railWM, new Vector3(sx, 1f + prof[fi - 1].y, prof[fi - 1].x), new Vector3(sx, 1f + prof[fi].y, prof[fi].x), ShaftLip);
                    // Matching bar on the lower landing, continuing past the foot of the run.
                    FeatureFactory.HandrailBar(railWM, new Vector3(sx, 1f - drop, runEndZ), new Vector3(sx, 1f - drop, runEndZ + FloodSlab), ShaftLip);
                }

            // HOME gets its own stair dressing.
            if (isHome && !ramp)
                HomeStairDressing(ctx, prof, bandZ, halfW, drop, riser, tread,
                                  shaftZ, lowerBackZ, runEndZ, halfD, CeilingAt);

            // Upper landing light.
            StairFixture(ctx, 0f, shaftZ + landLen / 2f, H, ramp, false,
                ramp && FeatureFactory.NoTrim(ctx));

            // Middle landings between the stretches.
            if (!ramp)
            {
                for (int fi = 2; fi + 1 < prof.Count - 1; fi += 2)
                {
                    float z0 = prof[fi].x, z1 = prof[fi + 1].x, y1 = prof[fi].y;
                    // Each middle-landing light hangs at the flat's floor height plus H, reusing
                    // the flat index pairs walked by the loop that builds the flat blocks.
                    StairFixture(ctx, 0f, (z0 + z1) / 2f, y1 + H);
                }
            }

            // Lower landing light.
            StairFixture(ctx, 0f, (runEndZ + halfD) / 2f, lowerCeil, ramp, false,
                ramp && FeatureFactory.NoTrim(ctx));

            // AI nodes: one on each landing, one halfway down the stair.
            AiNode(ctx, new Vector3(0f, 0.3f, shaftZ + landLen / 2f));
            // The node sits halfway along the run. For a drop of 4 split into two bands of 8
            // steps, that point falls in the middle of the flat, so the node is at y = -2 + 0.3.
            AiNode(ctx, new Vector3(0f, FloorAt(lowerBackZ + runLen * 0.5f) + 0.3f, lowerBackZ + runLen * 0.5f));
            AiNode(ctx, new Vector3(0f, -drop + 0.3f, (runEndZ + halfD) / 2f));

            // Scrap spawn on the lower landing.
            GameObject itemDefault = ctx.Child("ScrapSpawn_0_General", new Vector3(0f, -drop + 0.2f, (runEndZ + halfD) / 2f), null, 0);
            RandomScrapSpawn scrapSpawn = itemDefault.AddComponent<RandomScrapSpawn>();
            // The spawn range is capped at 1.5 and at one unit less than the half width; a half
            // width of 2 gives 1.
            scrapSpawn.itemSpawnRange = Mathf.Min(1.5f, halfW - 1f);

            // Narrow ramp: solid blocks either side of the walkable strip,
            // faced with wall on the strip side and at both ends.
            if (t.Tags.Contains("narrowramp"))
                foreach (float sgn in new[] { -1f, 1f })
                {
                    const float rEdge = 1.2f;
                    float outer = halfW - Inset, reach = halfD + Inset;
                    // Each block runs from x = ±1.2 out to the inset side wall, so the walkable
                    // strip is 2.4 wide. qy and qt span it from y=-drop up to H.
                    float qx = sgn * (rEdge + outer) / 2f, hx = outer - rEdge;
                    float qy = (H - drop) / 2f, qt = H + drop;
                    ctx.Collider(new Vector3(qx, qy, 0f), new Vector3(hx, qt, 2f * reach));
                    MeshBuilder mwm = ctx.Mesh(wk);
                    // The face at x = sgn·1.2 has normal -sgn, so it points inward toward the
                    // strip.
                    mwm.WallRect(new Vector3(sgn * rEdge, -drop, 0), new Vector3(-sgn, 0, 0), -reach, reach, 0f, qt, 0f, 2f, ctx.WallV);
                    // End caps at both z extents of the block, facing outward along ±z.
                    foreach (float sz in new[] { -1f, 1f })
                        mwm.WallRect(new Vector3(qx, -drop, sz * reach), new Vector3(0, 0, sz), -hx / 2f, hx / 2f, 0f, qt, 0f, 2f, ctx.WallV);
                }

            // Ceiling height over a floor at height y.
            float CeilingAt(float y) => y <= -drop + 0.001f ? lowerCeil : y + H;

            // Floor height at z along the profile.
            float FloorAt(float z)
            {
                // Finds the first keypoint at or past z and interpolates from the one before it.
                // Mathf.Lerp clamps, so a z south of the profile gets the first point's height,
                // and a z past the last point returns -drop.
                for (int pi = 1; pi < prof.Count; pi++)
                {
                    if (z > prof[pi].x) continue;
                    Vector2 p0 = prof[pi - 1], p1 = prof[pi];
                    return p1.x - p0.x < 0.001f ? p1.y : Mathf.Lerp(p0.y, p1.y, (z - p0.x) / (p1.x - p0.x));
                }
                return -drop;
            }
        }

        static void AiNode(TileBuildContext ctx, Vector3 p)
        {
            // Places a navigation marker child at the given local point, tagged "AINode".
            GameObject node = ctx.Child("AINode_S", p, null, 0);
            node.tag = "AINode";
        }

        // Ceiling light panel in the biome's panel shape, plus a light anchor
        // just under it.
        internal static void StairFixture(TileBuildContext ctx, float x, float z, float ceilY, bool across = false, bool reach = false, bool nearWall = false, string suffix = "")
        {
            BiomeDef biome = ctx.Biome;
            // The panel is never smaller than HbFrontEndZ, even if the biome's PanelSize is
            // smaller.
            float size = Mathf.Max(HbFrontEndZ, biome.PanelSize);
            MeshBuilder pm = ctx.Mesh(biome.PanelKey);
            switch (biome.Panels)
            {
                case PanelShape.Square:
                    pm.FlatRectUnit(x - size / 2f, z - size / 2f, x + size / 2f, z + size / 2f, ceilY - 0.01f, false);
                    break;
                case PanelShape.Round:
                    // The disc hangs 0.012 below the ceiling and the trim ring 0.008 below it, so
                    // the panel sits in front of its ring. The ring extends ShaftLip beyond the
                    // panel's edge.
                    pm.Disc(x, z, ceilY - 0.012f, size / 2f, 20, true);
                    ctx.Mesh(biome.TrimKey).Ring(x, z, ceilY - 0.008f, size / 2f, size / 2f + ShaftLip, 20, true);
                    break;
                default:
                    // The default panel is 1.2 by 0.6; across lays the long side along x,
                    // otherwise along z.
                    if (across)
                        pm.FlatRectUnit(x - 0.6f, z - 0.3f, x + 0.6f, z + 0.3f, ceilY - 0.01f, false);
                    else
                        pm.FlatRectUnit(x - 0.3f, z - 0.6f, x + 0.3f, z + 0.6f, ceilY - 0.01f, false);
                    break;
            }
            // The anchor name encodes z at 0.1 resolution; z = 2.37 gives "…S24" with reach off.
            // Two anchors at nearly the same z and with the same flags get the same name.
            ctx.Child(LightAnchorPrefix + (reach ? "T" : "S") + Mathf.RoundToInt(z * 10f).ToString() + (nearWall ? RampLightSuffix : "") + suffix,
                      new Vector3(x, ceilY - 0.03f, z), null, null);
        }

        // Plain Level 0 rooms take the biome's ceiling height and get a varied ceiling.
        static void Level0Height(TileSpec spec, BiomeDef biome)
        {
            // Only the L0 and L0D biomes are affected.
            if (biome.Id != "L0" && biome.Id != "L0D") return;
            // Specs that already have a height, a drop or a Look keep their own settings.
            if (spec.Height > 0f || spec.Drop > 0f || spec.Look != null) return;
            foreach (string tag in new[] { "balcony", "tall", "stairs", "ramp", "authored", "async", "speakerroom", ChasmTag, "homeentrance", "deliveryship", "christmas" })
                if (spec.Tags.Contains(tag)) return;
            // This sets Height above zero, so a second call on the same spec returns at the check
            // above.
            spec.Height = biome.CeilingHeight;
            spec.Tags.Add("ceilvary");
        }

        public static bool IsTemplate(GameObject go)
        {
            // Only objects registered by BuildAll count as templates; clones of them are not in
            // the set.
            return go != null && TemplateSet.Contains(go);
        }

        public static BiomeDef BiomeOf(GameObject go)
        {
            if (go == null) return null;
            if (TemplateBiome.TryGetValue(go, out BiomeDef biome)) return biome;
            // When the object is not a registered template, the biome comes from the name prefix:
            // "L0D_Hall" looks up "L0D". A name with no underscore, or one starting with an
            // underscore, gives null.
            int cut = go.name.IndexOf('_');
            if (cut <= 0) return null;
            return BiomeLibrary.Find(go.name.Substring(0, cut));
        }

        public static void BuildAll()
        {
            // Runs only once: a non-null Root means the templates were already built.
            if (Root != null) return;

            roomLayer = LayerMask.NameToLayer("Room");
            // Falls back to layer 8 when no layer is named "Room".
            if (roomLayer < 0) roomLayer = 8;

            Root = new GameObject("BackroomsLevel0_Templates");
            UnityEngine.Object.DontDestroyOnLoad(Root);
            Root.hideFlags = HideFlags.HideAndDontSave;
            // Root is hidden, survives scene loads and is inactive, so anything placed under it
            // stays inactive in the hierarchy.
            Root.SetActive(false);

            Socket = Plugin.Keep(ScriptableObject.CreateInstance<DoorwaySocket>());
            Socket.name = "BackroomsDoorwaySocket";
            // If the reflected size field was not found, the socket keeps its default size.
            SocketSizeField?.SetValue(Socket, new Vector2(DoorW, 3.6f));

            Plugin.Log.LogWarning("The Complex is generating. This will take a bit!");
            BiomeTextures.RegisterAll();
            // Textures and door connectors are set up before any tile is built, and furniture
            // variants are cleared so each run starts from none.
            BuildDoorConnectors();

            FurnitureFactory.ClearVariants();
            var timings = new List<(string name, double ms)>();
            DateTime start = DateTime.Now;

            foreach (BiomeDef biome in BiomeLibrary.All)
            {
                foreach (TileSpec spec in LayoutLibrary.Specs(biome))
                {
                    // Start-role specs are skipped in biomes that cannot start.
                    if ((spec.Role & TileRole.Start) != 0 && !biome.CanStart) continue;
                    string name = biome.Id + "_" + spec.Name;
                    // The first spec to claim a name wins; later specs with that name are logged
                    // and dropped.
                    if (Templates.ContainsKey(name))
                    {
                        Plugin.Log.LogWarning("Duplicate tile name " + name + ", skipped.");
                        continue;
                    }
                    try
                    {
                        Stopwatch sw = Stopwatch.StartNew();
                        // Must come before Build, because it may set the spec's height and add the
                        // ceilvary tag.
                        Level0Height(spec, biome);
                        GameObject tile = Build(spec, biome, name);
                        timings.Add((name, sw.Elapsed.TotalMilliseconds));
                        // A tile is registered in the four lookups only after Build returns. A
                        // throwing spec is logged and skipped, and the loop moves on to the next.
                        Templates[name] = tile;
                        TemplateSet.Add(tile);
                        TemplateBiome[tile] = biome;
                        TemplateSpec[tile] = spec;
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogError($"Failed to build tile {name}: {ex}");
                    }
                }
            }

            int hazards = 0;
            foreach (GameObject template in TemplateSet)
                hazards += template.GetComponentsInChildren<RandomMapObject>(true).Length;

            int cabinets = 0, cabinetRooms = 0;
            foreach (GameObject template in TemplateSet)
            {
                int inRoom = 0;
                // Iterating a Transform yields only direct children, so only cabinets placed
                // directly under the tile root are counted.
                foreach (Transform child in template.transform)
                    if (child.name.StartsWith("Cabinet_")) inRoom++;
                cabinets += inRoom;
                if (inRoom > 0) cabinetRooms++;
            }
            Plugin.Log.LogInfo($"[Cabinets] {cabinets} lootable cupboard(s) across {cabinetRooms} room template(s) (Liminal Home, and old ones in Level 0D).");
            Plugin.Log.LogInfo($"[Bounds] {deeperBounds.Count} room(s) reach further below their floor than before: " + string.Join(", ", deeperBounds));

            // Sorted slowest first; the report shows at most the first 15.
            timings.Sort((a, b) => b.ms.CompareTo(a.ms));
            Plugin.Log.LogAlways("[Timing] build stages, all rooms: " + FurnitureTiming.StageReport());
            Plugin.Log.LogAlways("[Timing] slowest furniture to build: " + FurnitureTiming.Report(20));
            Plugin.Log.LogAlways("[Timing] slowest rooms to build: " + string.Join(", ",
                timings.GetRange(0, Math.Min(15, timings.Count)).ConvertAll(e => string.Format("{0} {1:0} ms", e.name, e.ms))));
            Plugin.Log.LogAlways(string.Format("Built {0} tile templates across {1} biomes in {2:0} ms ({3} hazard spawn points).",
                Templates.Count, BiomeLibrary.All.Count, (DateTime.Now - start).TotalMilliseconds, hazards));
            Plugin.Log.LogAlways("[Rooms] per biome: " + string.Join(", ",
                Templates.Keys.GroupBy(k => k.Contains("_") ? k.Substring(0, k.IndexOf('_')) : k)
                              .Select(g => g.Key + " " + g.Count())) + ".");
            Plugin.Log.LogInfo($"[Scenes] Level 0 chasm scenes: {FurnitureFactory.ScenesPlaced} placed of {FurnitureFactory.ScenesTried} rolled (each also kept per map at 35%).");
            Plugin.Log.LogInfo($"[HomeChest] rooms {FeatureFactory.ChestRooms}, rolled {FeatureFactory.ChestRolls}, built {FeatureFactory.ChestsBuilt} (no wall {FeatureFactory.ChestNoFace}, no span {FeatureFactory.ChestNoSpan}, floor taken {FeatureFactory.ChestNoClaim}).");

            DateTime texStart = DateTime.Now;
            // Material keys are collected from templates, connectors and sub-biomes, with one key
            // added explicitly, before prewarming, so that only the collected keys get textures.
            MaterialLibrary.CollectUsedKeys(TemplateSet);
            MaterialLibrary.CollectUsedKeys(ConnectorTemplates);
            FloralSubBiome.MarkUsed();
            PlasterSubBiome.MarkUsed();
            HomePaintSubBiome.MarkUsed();
            MaterialLibrary.UsedKeys.Add("feat_tape_blue");
            MaterialLibrary.PrewarmTextures();
            Plugin.Log.LogAlways(string.Format("Generated textures for {0} materials in {1:0} ms.",
                MaterialLibrary.UsedKeys.Count, (DateTime.Now - texStart).TotalMilliseconds));
        }

        public static Vector3 Outward(Side s)
        {
            switch (s)
            {
                // Tile-local convention: north is +z, south -z, east +x, and any other side is
                // treated as west, -x.
                case Side.North: return Vector3.forward;
                case Side.South: return Vector3.back;
                case Side.East: return Vector3.right;
                default: return Vector3.left;
            }
        }

        public static Vector3 Along(Side s)
        {
            // North and south faces run along x; east and west faces run along z.
            return s == Side.North || s == Side.South ? Vector3.right : Vector3.forward;
        }

        static float SideLength(TileSpec t, Side s)
        {
            // North and south faces span the tile width, east and west faces its depth.
            return s == Side.North || s == Side.South ? t.W : t.D;
        }

        public static Vector3 FaceCenter(TileSpec t, Side s)
        {
            // Scales the outward direction by the half sizes; east on a 10-wide tile gives (5, 0,
            // 0).
            return Vector3.Scale(Outward(s), new Vector3(t.W / 2f, 0f, t.D / 2f));
        }

        internal static Vector3 Right(Side s)
        {
            // The cross of up with the outward normal: north gives +x and east gives -z.
            return Vector3.Cross(Vector3.up, Outward(s));
        }

        internal static Vector3 SlotPoint(TileSpec t, Slot slot)
        {
            // Moves along the face by the slot offset, then Inset back toward the interior. A
            // north slot at offset 2 on a tile 8 deep sits at (2, 0, 4 - Inset).
            return FaceCenter(t, slot.Side) + Along(slot.Side) * slot.Offset - Outward(slot.Side) * Inset;
        }

        static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }

        static Rect FlatRect(Vector3 center, Vector3 size)
        {
            // The footprint rectangle in x/z; absolute sizes keep negative components, such as
            // those from rotated vectors, from giving a negative extent.
            return OccupancyGrid.RectFromCenter(center.x, center.z, Mathf.Abs(size.x), Mathf.Abs(size.z));
        }

        internal static float FloorUv(TileBuildContext ctx)
        {
            // Falls back to a UV scale of 2 when the biome leaves FloorUvScale at zero or below.
            return ctx.Biome.FloorUvScale > 0f ? ctx.Biome.FloorUvScale : 2f;
        }

        internal static void SafeTag(GameObject go, string tag)
        {
            // A null or empty tag leaves the object untouched.
            if (string.IsNullOrEmpty(tag)) return;
            try
            {
                // Unity throws when the tag is not defined in the project. The catch logs that and
                // leaves the object untagged rather than stopping the build.
                go.tag = tag;
            }
            catch (Exception)
            {
                Plugin.Log.LogWarning("Tag '" + tag + "' does not exist; '" + go.name + "' left untagged.");
            }
        }

        static void Run(string what, string tile, Action action)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // A failing stage is logged with its tile and does not stop the caller.
                action();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"{what} failed on {tile}: {ex}");
            }
            // Elapsed time is recorded for the stage whether or not the action threw.
            FurnitureTiming.AddStage(what, sw.Elapsed.TotalMilliseconds);
        }
    }
}
