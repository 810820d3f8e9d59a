/*
 * Builds the ceiling lighting, audio sources and wall-joint fills for a generated tile, plus small
 * geometry helpers for baseboards, ramps, stairs and kickboards. BuildLighting lays a grid of
 * candidate panel spots over the tile and drops those PanelBlocked rejects. It then greedily picks
 * lit fixtures at least a cover radius apart, darkens isolated unlit spots, and emits the panel
 * meshes and numbered light anchors before handing every spot to the vent and office passes.
 * BuildAudio adds a looping hum, an optional flicker source and an ambient loop. CloseWallJoints
 * gathers corner and tee joints between wall segments, then builds a post or column for each one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using DunGen;

namespace BackroomsLevel0
{
    internal static partial class TileFactory
    {
        // =====================================================================
        // Lighting: ceiling fixtures
        // =====================================================================
        private static void BuildLighting(TileBuildContext ctx)
        {
            TileSpec spec = ctx.Spec;
            BiomeDef b = ctx.Biome;
            // Biomes with NoCeilingLights get no panels at all, and they also skip the vent and
            // office-ceiling passes at the end of this method.
            if (b.NoCeilingLights)
                return;

            // Spacing is floored at 2 and each count at 1: a 20 by 12 tile with spacing 4 gives
            // cols = 5 and rows = 3.
            float spacing = Mathf.Max(2f, b.PanelSpacing);
            int cols = Mathf.Max(1, Mathf.RoundToInt(spec.W / spacing));
            int rows = Mathf.Max(1, Mathf.RoundToInt(spec.D / spacing));
            // every only scales the cover radius below; the clamp keeps that radius from
            // collapsing to zero.
            int every = Mathf.Max(1, b.LightEvery);
            float g = b.CeilingTile;
            var spots = new List<(float x, float z, bool dead, bool lit)>();
            for (int i = 0; i < cols; i++)
            {
                for (int j = 0; j < rows; j++)
                {
                    // Spot centres are the middles of equal cells, measured from the tile centre:
                    // with W = 20 and cols = 5, x runs -8, -4, 0, 4, 8.
                    float x = -ctx.HalfW + (i + .5f) * spec.W / cols, z = -ctx.HalfD + (j + .5f) * spec.D / rows;
                    // Strip panels on a gridded ceiling snap x to the middle of a grid cell and z
                    // to a grid line. With g = 0.6, x = -8 becomes (floor(-13.33) + .5) * .6 =
                    // -8.1.
                    if (g > 0f && b.Panels == PanelShape.Rect) { x = (Mathf.Floor(x / g) + .5f) * g; z = Mathf.Round(z / g) * g; }
                    if (PanelBlocked(ctx, x, z))
                        continue;
                    // Every spot starts unlit and rolls independently to be dead; dead spots can
                    // never be chosen as lit below.
                    spots.Add((x, z, ctx.Chance(b.DeadPanelChance), false));
                }
            }
            // Chasm tiles light up to 28 panels with a fixed cover radius; all other
            // tiles light up to 12, each covering its share of the floor area.
            bool chasm = spec.Tags.Contains(ChasmTag);
            int targetLit = chasm ? 28 : 12;
            // Worked example for a normal 20 by 12 tile with spacing 4 and every 1: max(3,
            // sqrt(240 / 12) * .95) gives a cover radius of about 4.25.
            float cover = chasm ? 4.5f : Mathf.Max(spacing * every * 0.75f, Mathf.Sqrt(spec.W * spec.D / targetLit) * 0.95f);
            // By default candidates are tried in grid order, column by column.
            var order = new List<int>();
            for (int i = 0; i < spots.Count; i++)
                order.Add(i);
            if (chasm)
            {
                // Panels outside the inner area get first go.
                float px = ctx.HalfW - 4.4f, pz = ctx.HalfD - 4.4f;
                // The sort key is 1 inside the inner area and 0 in the edge band, so edge spots
                // sort first. List.Sort is not stable, so the order within each group can differ
                // from grid order.
                order.Sort((a, bb) => (Mathf.Abs(spots[a].x) < px && Mathf.Abs(spots[a].z) < pz ? 1 : 0).CompareTo(
                        Mathf.Abs(spots[bb].x) < px && Mathf.Abs(spots[bb].z) < pz ? 1 : 0));
            }
            var placed = new List<Vector2>();
            foreach (int idx in order)
            {
                // The greedy pass stops at targetLit, skips dead spots, and skips any spot within
                // cover of an already lit one, so lit fixtures end up at least cover apart.
                if (placed.Count >= targetLit) break;
                var s = spots[idx];
                if (s.dead) continue;
                var p = new Vector2(s.x, s.z);
                if (placed.Exists(l => (l - p).magnitude < cover)) continue;
                placed.Add(p); spots[idx] = (s.x, s.z, false, true);
            }
            // Unlit panels with no lit fixture nearby go dark.
            for (int i = 0; i < spots.Count; i++)
            {
                var s = spots[i];
                if (s.dead || s.lit) continue;
                var p = new Vector2(s.x, s.z);
                // An unlit spot farther than 1.05 times cover from every lit fixture is marked
                // dead and so uses the dead panel mesh. Nearer unlit spots keep the normal panel
                // with no light.
                if (!placed.Exists(l => (l - p).magnitude < cover * 1.05f))
                    spots[i] = (s.x, s.z, true, false);
            }
            // One lit panel may turn red (L0D) or warm (OFF).
            int litCount = 0;
            foreach (var s in spots) if (s.lit) litCount++;
            // redIdx and warmIdx index lit spots only, matching anchorIdx, which advances only on
            // lit spots. They stay -1 when the biome or roll does not match, and only one biome id
            // can match.
            int redIdx = b.Id == "L0D" && litCount > 0 && ctx.Chance(RedTubeChance) ? ctx.RangeInt(0, litCount) : -1;
            int warmIdx = b.Id == "OFF" && litCount > 0 && ctx.Chance(0.30f) ? ctx.RangeInt(0, litCount) : -1;
            int anchorIdx = 0;
            foreach (var s in spots)
            {
                bool red = s.lit && anchorIdx == redIdx;
                bool warm = s.lit && anchorIdx == warmIdx;
                // Mesh priority is the red tube, then the warm panel, then the biome's dead or
                // normal panel key.
                var mesh = ctx.Mesh(red ? "dark_panel_red" : warm ? "off_panel_warm" : (s.dead ? b.DeadPanelKey : b.PanelKey));
                // The fixture follows the biome's panel shape: square, round, or a strip
                // along the ceiling grid.
                float cs = Mathf.Max(0.2f, b.PanelSize);
                switch (b.Panels)
                {
                    case PanelShape.Square:
                        // The panel sits .01 below the ceiling and its trim ring .008 below, so
                        // neither surface coincides with the ceiling plane.
                        mesh.FlatRectUnit(s.x - cs / 2f, s.z - cs / 2f, s.x + cs / 2f, s.z + cs / 2f, ctx.H - .01f, false);
                        ctx.Mesh(b.TrimKey).Ring(s.x, s.z, ctx.H - .008f, cs * .5f, cs * .5f + .05f, 4, true);
                        break;
                    case PanelShape.Round:
                        mesh.Disc(s.x, s.z, ctx.H - .012f, cs / 2f, 20, true);
                        ctx.Mesh(b.TrimKey).Ring(s.x, s.z, ctx.H - .008f, cs / 2f, cs / 2f + .07f, 20, true);
                        break;
                    default:
                        // With a grid, a strip is one cell wide (half width g/2 - .02) and two
                        // cells long (half length g - .02). PanelBlocked tests these strips with a
                        // g + .2 by 2g + .2 footprint; without a grid the strip is .6 by 1.2
                        // against a .8 by 1.4 footprint.
                        float hw = g > 0f ? g / 2f - .02f : .3f, hl = g > 0f ? g - .02f : .6f;
                        mesh.FlatRectUnit(s.x - hw, s.z - hl, s.x + hw, s.z + hl, ctx.H - .01f, false);
                        break;
                }
                // Anchor names are the prefix, an optional red or warm tag, and a running index,
                // so lit anchors are numbered 0 to litCount - 1 in spot order.
                if (s.lit) ctx.Child(LightAnchorPrefix + (red ? RedAnchorTag : warm ? WarmAnchorTag : "") + (anchorIdx++), new Vector3(s.x, ctx.H - .03f, s.z));
            }
            // The vent and office passes receive every spot position, whether lit, unlit or dead.
            var pts = spots.ConvertAll(s => new Vector2(s.x, s.z));
            CeilingVents(ctx, pts);
            if (b.Id == "OFF") OfficeCeiling(ctx, pts);
        }
        private static bool PanelBlocked(TileBuildContext ctx, float x, float z)
        {
            // Square and round panels are tested with a footprint of panel size (at least .2) plus
            // .2.
            float tile = Mathf.Max(0.2f, ctx.Biome.PanelSize) + .2f;
            float g = ctx.Biome.CeilingTile;
            Rect r = ctx.Biome.Panels == PanelShape.Rect
                // narrow strip along the wall axis
                ? (g > 0f
                    // subdivided-ceiling biomes: one panel per ceiling cell
                    ? OccupancyGrid.RectFromCenter(x, z, g + .2f, 2f * g + .2f)
                    : OccupancyGrid.RectFromCenter(x, z, .8f, 1.4f))
                : OccupancyGrid.RectFromCenter(x, z, tile, tile);
            // Any overlap with a no-panel zone, a full-height wall, a full-height partition or a
            // block footprint rejects the spot.
            foreach (var nz in ctx.NoPanelZones)
                if (nz.Overlaps(r)) return true;
            // no fixture may straddle a floor-to-ceiling wall
            foreach (var w in ctx.Spec.InteriorWalls)
            {
                if (w.Height > 0f) continue; // partial divider: the ceiling passes over it
                // Each wall is tested by its axis-aligned bounding box padded by .2, so a diagonal
                // wall blocks its whole bounding rectangle.
                if (Rect.MinMaxRect(Mathf.Min(w.A.x, w.B.x) - .2f, Mathf.Min(w.A.y, w.B.y) - .2f,
                        Mathf.Max(w.A.x, w.B.x) + .2f, Mathf.Max(w.A.y, w.B.y) + .2f).Overlaps(r)) return true;
            }
            foreach (var w in ctx.Partitions)
            {
                // Partitions follow the same rule: only those with no set height count as
                // floor-to-ceiling.
                if (w.Height > 0f) continue;
                if (WallRect(w, .2f).Overlaps(r)) return true;
            }
            // and not on a block top
            foreach (var bl in ctx.Spec.Blocks)
                if (OccupancyGrid.RectFromCenter(bl.x, bl.y, bl.z + .2f, bl.w + .2f).Overlaps(r)) return true;
            return false;
        }
        private static void BuildAudio(TileBuildContext ctx)
        {
            TileSpec spec = ctx.Spec;
            BiomeDef b = ctx.Biome;
            // All audio ranges scale from the longer tile side. For a 20 by 12 tile: hum max 19,
            // flicker max 24, ambient min 6 and max 24.
            float r = Mathf.Max(spec.W, spec.D);
            var humGo = ctx.Child(HumName, new Vector3(0f, ctx.H - FloodSlab, 0f));
            var src = humGo.AddComponent<AudioSource>();
            src.clip = AudioFactory.Hum; src.loop = true; src.playOnAwake = true; src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear; src.minDistance = 1.5f; src.maxDistance = r * .75f + 4f;
            // Hum loudness is the global hum setting multiplied by the biome's factor; a low-pass
            // filter is added only when the biome gives a positive cutoff.
            src.volume = Plugin.CfgHumVolume.Value * b.HumVolume; src.pitch = b.HumPitch;
            if (b.HumCutoff > 0f) humGo.AddComponent<AudioLowPassFilter>().cutoffFrequency = b.HumCutoff;
            src.dopplerLevel = 0f;
            AudioCull.Add(humGo, 230);
            AudioOcclusion.Add(humGo, false);
            // Flicker sting source for the fluorescent biomes.
            if ((b.Id == "L0D" || b.Id == "L0" || b.Id == "OFF") && !spec.Tags.Contains("christmas") && !spec.Tags.Contains("speakerroom"))
            {
                var flickerGo = ctx.Child("FlickerAudio", new Vector3(0f, ctx.H - .3f, 0f));
                var flick = flickerGo.AddComponent<AudioSource>();
                flick.playOnAwake = false; flick.loop = false; flick.spatialBlend = 1f;
                flick.rolloffMode = AudioRolloffMode.Linear; flick.minDistance = 2f;
                flick.maxDistance = r * .6f + 12f; flick.volume = .55f; flick.dopplerLevel = 0f; flick.priority = 200;
                AudioOcclusion.Add(flickerGo, false);
                ctx.Root.AddComponent<LightFlicker>();
            }
            else if (b.Id == "PR")
            {
                // PR tiles get a child of the same name, hung lower with a fixed 16 range, paired
                // with BulbFlicker instead of LightFlicker.
                var pulseGo = ctx.Child("FlickerAudio", new Vector3(0f, ctx.H - .8f, 0f));
                var p = pulseGo.AddComponent<AudioSource>();
                p.playOnAwake = false; p.loop = false; p.spatialBlend = 1f;
                p.rolloffMode = AudioRolloffMode.Linear; p.minDistance = 1.5f;
                p.maxDistance = 16f; p.volume = .5f; p.dopplerLevel = 0f; p.priority = 200;
                AudioOcclusion.Add(pulseGo, false);
                ctx.Root.AddComponent<BulbFlicker>();
            }
            // A global ambient volume of zero or less skips the ambient loop entirely.
            if (BackroomsLevel0.Plugin.CfgAmbientVolume.Value <= 0f) return;
            AudioClip clip = null;
            // The biome's ambient delegate may be null or may throw; either way the tile is built
            // without ambient, and a throw is logged.
            try { clip = b.Ambient?.Invoke(); }
            catch (Exception e) { Plugin.Log.LogError($"Ambient for {b.Id} failed: {e}"); }
            if (clip == null) return;
            var ambGo = ctx.Child(AmbientName, new Vector3(0f, ctx.H * .5f, 0f));
            var amb = ambGo.AddComponent<AudioSource>();
            amb.clip = clip; amb.loop = true; amb.playOnAwake = true; amb.spatialBlend = 1f;
            amb.rolloffMode = AudioRolloffMode.Linear; amb.minDistance = r * .3f;
            amb.maxDistance = r * .9f + 6f; amb.volume = BackroomsLevel0.Plugin.CfgAmbientVolume.Value * b.AmbientVolume; amb.dopplerLevel = 0f;
            AudioOcclusion.Add(ambGo, false);
            AudioCull.Add(ambGo, 240);
        }
        // Closes the gaps where two wall segments meet: a square post at right-angle
        // corners, a column at other joints and at T-junctions.
        private static void CloseWallJoints(TileBuildContext ctx)
        {
            TileFactory.eq scope;
            List<WallSeg> segs = ctx.WallSegs;
            scope.joints = new List<(Vector3, float, float, bool, Vector3, Vector3, float, float, string)>();
            int closed = 0;
            for (int i = 0; i < segs.Count; i++)
            {
                WallSeg s = segs[i];
                Vector3 sa = Flat(s.A), sb = Flat(s.B);
                float len = Vector3.Distance(sa, sb);
                // Segments shorter than .05 in plan are skipped, which also avoids dividing by a
                // near-zero length below.
                if (len < .05f) continue;
                foreach (bool atA in new[] { true, false })
                {
                    Vector3 end = atA ? sa : sb;
                    // dir is the unit vector pointing from this end back into its own segment.
                    Vector3 dir = ((atA ? sb : sa) - end) / len;
                    for (int j = 0; j < segs.Count; j++)
                    {
                        if (j == i) continue;
                        WallSeg o = segs[j];
                        // The two walls must share at least .05 of height, and the joint only
                        // spans that shared band.
                        float lo = Mathf.Max(s.Bottom, o.Bottom), hi = Mathf.Min(s.Top, o.Top);
                        if (hi - lo < .05f) continue;
                        Vector3 oa = Flat(o.A), ob = Flat(o.B);
                        float olen = Vector3.Distance(oa, ob);
                        if (olen < .05f) continue;
                        Vector3 odir = (ob - oa) / olen;
                        // cos near 1 means the walls are parallel and near 0 means perpendicular.
                        float cos = Mathf.Abs(Vector3.Dot(dir, odir));
                        if (cos > .985f) continue; // parallel: nothing to close
                        // Ends within .06 of either endpoint of the other wall count as touching.
                        bool atOA = Vector3.Distance(end, oa) < .06f;
                        bool touch = atOA || Vector3.Distance(end, ob) < .06f;
                        bool tee = false;
                        if (!touch)
                        {
                            float along = Vector3.Dot(end - oa, odir);
                            float off = Vector3.Distance(end, oa + odir * along);
                            // A tee needs the end to project onto o's interior, more than .05 from
                            // either of its ends, and to lie within half o's thickness plus .03 of
                            // its centreline. With thickness .2 that allows .13. Only meetings
                            // with cos above .05, so not near-perpendicular, count as tees.
                            tee = along > .05f && along < olen - .05f && off <= o.Thickness / 2f + .03f && cos > .05f;
                        }
                        if (!touch && !tee) continue;
                        // idx is the first collected joint within .05 of this end, or -1 when
                        // there is none.
                        int idx = scope.joints.FindIndex(q => Vector3.Distance(q.Item1, end) < .05f);
                        // A square corner is a touching joint within about 3 degrees of
                        // perpendicular.
                        bool square = touch && cos < .05f;
                        // a straight run carrying on past the corner needs no post
                        if (square && (Continues(segs, end, atOA ? odir : -odir, lo, hi) || Continues(segs, end, dir, lo, hi)))
                            continue;
                        if (square)
                        {
                            Vector3 outward = atOA ? odir : -odir;
                            // The post is pulled back by a quarter of each wall's thickness and
                            // sized to half of each: two .2 walls give a .1 by .1 box set .05 back
                            // along each wall.
                            Vector3 center = end - dir * (o.Thickness / 4f) - outward * (s.Thickness / 4f);
                            float yaw = -Mathf.Atan2(dir.z, dir.x) * Mathf.Rad2Deg;
                            ru(idx, (end, lo, hi, true, center, new Vector3(o.Thickness / 2f, 0f, s.Thickness / 2f), yaw, 0f, s.Key), ref scope);
                        }
                        else
                        {
                            // A touching joint uses half the thicker wall as its radius; a tee
                            // uses half of s's thickness.
                            float radius = (touch ? Mathf.Max(s.Thickness, o.Thickness) : s.Thickness) / 2f;
                            ru(idx, (end, lo, hi, false, end, Vector3.zero, 0f, radius, s.Key), ref scope);
                        }
                    }
                }
            }
            // Boxes are centred at mid-height of the shared band, while cylinders start from its
            // bottom.
            foreach (var (at, bottom, top, box, center, size, yaw, radius, key) in scope.joints)
            {
                MeshBuilder mesh = ctx.Mesh(key);
                if (box)
                    mesh.SolidBox(center + Vector3.up * ((bottom + top) / 2f), new Vector3(size.x, top - bottom, size.z), yaw, 2f, true, false);
                else
                    mesh.Cylinder(at + Vector3.up * bottom, radius, top - bottom, 16, true, false, 2f);
                // closed counts the joints emitted from the collected list, not every matching
                // pair of segments.
                closed++;
            }
            if (closed > 0)
                Plugin.Log.LogDebug($"[Walls] {ctx.Root.name}: {closed} corner joint(s) closed.");
        }
        /// <summary>
        /// Dropping y makes all joint tests work in plan view only.
        /// </summary>
        private static Vector3 Flat(Vector3 p) { return new Vector3(p.x, 0f, p.z); }
        private static bool Continues(List<WallSeg> segs, Vector3 e, Vector3 into, float lo, float hi)
        {
            foreach (WallSeg s in segs)
            {
                if (Mathf.Min(s.Top, hi) - Mathf.Max(s.Bottom, lo) < .05f) continue;
                Vector3 a = Flat(s.A), b = Flat(s.B);
                float len = Vector3.Distance(a, b);
                if (len < .05f) continue;
                // away is zero when neither end of s is within .06 of e, so that segment can never
                // pass the dot test.
                Vector3 away = Vector3.Distance(a, e) < .06f ? (b - a) / len : Vector3.Distance(b, e) < .06f ? (a - b) / len : Vector3.zero;
                // A dot below -.985 means s leaves e almost exactly opposite to into.
                if (Vector3.Dot(away, into) < -.985f) return true;
            }
            return false;
        }
        private static readonly Dictionary<string, MeshBuilder> below = new Dictionary<string, MeshBuilder>();
        private static readonly Dictionary<string, MeshBuilder> belowDark = new Dictionary<string, MeshBuilder>();
        public static readonly List<GameObject> ConnectorTemplates = new List<GameObject>();
        /// <summary>
        /// Each key gets a single builder, created on first request and stored in a.parts.
        /// </summary>
        private static MeshBuilder Part(string key, ref TileFactory.di a) { if (!a.parts.TryGetValue(key, out var m)) a.parts[key] = m = new MeshBuilder(); return m; }
        /// <summary>
        /// u is half the horizontal distance; v is the height above a.vBase divided by a.vScale.
        /// </summary>
        private static Vector2 Uv(float h, float y, ref TileFactory.fc a) { return new Vector2(h / 2f, (y - a.vBase) / a.vScale); }
        /// <summary>
        /// From .6 upward the result is a.zw. Below that it blends from .2 at x = -2.5 to a.zw at x
        /// = .6, and Lerp's clamp holds .2 for x below -2.5.
        /// </summary>
        private static float SideZ(float x, ref TileFactory.fg a) { return x >= .6f ? a.zw : Mathf.Lerp(.2f, a.zw, (x + 2.5f) / 3.1f); }
        private static void WallSlab(Vector3 a, Vector3 c, float th, float bottom, float top0, float top1, ref TileFactory.fg b) { Geo.Slab(b.ctx, b.wall, a, c, th, bottom, top0, top1, true, b.ctx.WallV, -b.drop); }
        /// <summary>
        /// The collider is .35 thick with its top at y = 0 and is tagged with the biome's FloorTag.
        /// </summary>
        private static void FloorCollider(float x0, float x1, float z0, float z1, ref TileFactory.fg a) { TileFactory.SafeTag(a.ctx.Collider(new Vector3((x0 + x1) / 2f, -.175f, (z0 + z1) / 2f), new Vector3(x1 - x0, .35f, z1 - z0), 0f, null).gameObject, a.b.FloorTag); }
        internal static Vector3 Lowered(Vector3 p) { return new Vector3(p.x, -.55f, p.z); }
        /// <summary>
        /// The skirt strip is .08 tall and .03 deep, centred at y = -.39, nudged .015 along face,
        /// and yawed to follow a to c.
        /// </summary>
        private static void Skirt(Vector3 a, Vector3 c, Vector3 face, ref TileFactory.fg b) { var d = c - a; b.trim.SolidBox((a + c) / 2f + face * .015f + Vector3.up * -.39f, new Vector3(d.magnitude, .08f, .03f), -Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg); }
        private static void BaseboardRun(Vector3 a, Vector3 c, float wallHalf, float[] doorsAlong, ref TileFactory.fg b, ref TileFactory.fi d)
        {
            var e = default(TileFactory.fj); e.a = a; e.wallHalf = wallHalf;
            e.d = c - e.a; var f = e.d.magnitude; e.d = e.d / f;
            // The normal is flipped when needed so it faces d.room, which puts the board on the
            // room side of the wall.
            e.nrm = Vector3.Cross(Vector3.up, e.d); if (Vector3.Dot(e.nrm, d.room - (e.a + c) / 2f) < 0f) e.nrm = -e.nrm;
            e.yaw = -Mathf.Atan2(e.d.z, e.d.x) * Mathf.Rad2Deg;
            // Each door position becomes a gap from h - d.gap to h + d.gap. With length 6, a door
            // at 2 and a gap of .5, the pieces are 0 to 1.5 and 2.5 to 6.
            var g = new List<Vector2>(); foreach (var h in doorsAlong) g.Add(new Vector2(h - d.gap, h + d.gap));
            g.Sort((p, q) => p.x.CompareTo(q.x));
            // k keeps the furthest gap end reached, so overlapping gaps do not create extra
            // pieces, and pieces are capped at the run length.
            var k = 0f; foreach (var m in g) { BaseboardPiece(k, Mathf.Min(m.x, f), ref b, ref d, ref e); k = Mathf.Max(k, m.y); }
            BaseboardPiece(k, f, ref b, ref d, ref e);
        }
        /// <summary>
        /// Pieces under .02 are skipped. Each board sits wallHalf plus half its thickness off the
        /// wall centre, standing on the lowered floor at -a.drop.
        /// </summary>
        private static void BaseboardPiece(float s0, float s1, ref TileFactory.fg a, ref TileFactory.fi b, ref TileFactory.fj c) { if (s1 - s0 < .02f) return; var o = c.a + c.d * ((s0 + s1) / 2f) + c.nrm * (c.wallHalf + b.bt / 2f) + Vector3.up * (-a.drop + b.bh / 2f); a.trim.SolidBox(o, new Vector3(s1 - s0, b.bh, b.bt), c.yaw); }
        /// <summary>
        /// Flat at 0 before zs, at -drop after ze, and linear in between. With zs = 0, run 4, drop
        /// 1 and z = 1 the result is -.25.
        /// </summary>
        private static float RampY(float z, ref TileFactory.df a) { return z <= a.zs ? 0f : z >= a.ze ? -a.drop : -a.drop * (z - a.zs) / a.run; }
        /// <summary>
        /// Each whole tread adds one rise, and any point past zs already drops one rise. With tread
        /// .3, rise .2 and z - zs = .65 the result is -.6.
        /// </summary>
        private static float StepY(float z, ref TileFactory.df a) { return z <= a.zs ? 0f : z >= a.ze ? -a.drop : -(Mathf.Floor((z - a.zs) / a.tread) + 1f) * a.rise; }
        /// <summary>
        /// Both ramp ends are pushed .02 past zs and ze.
        /// </summary>
        private static Vector3 RampTop(float off, ref TileFactory.df a) { return new Vector3(a.sx, off, a.zs - .02f); }
        private static Vector3 RampBottom(float off, ref TileFactory.df a) { return new Vector3(a.sx, -a.drop + off, a.ze + .02f); }
        /// <summary>
        /// The rail follows the ramp and stays level past ze.
        /// </summary>
        private static float RailY(float z, ref TileFactory.df a) { return RampY(Mathf.Min(z, a.ze), ref a) + a.railH; }
        /// <summary>
        /// Door positions are sorted and gaps of gapHalf on each side are cut, in the same way as
        /// BaseboardRun.
        /// </summary>
        private static void Kickboard(bool alongX, float fixedAt, float a, float c, float inward, IEnumerable<float> doors, ref TileFactory.df b) { var d = new List<float>(doors); d.Sort(); var e = a; foreach (var f in d) { KickboardPiece(alongX, fixedAt, e, Mathf.Min(f - b.gapHalf, c), inward, ref b); e = Mathf.Max(e, f + b.gapHalf); } KickboardPiece(alongX, fixedAt, e, c, inward, ref b); }
        /// <summary>
        /// Pieces under .05 are skipped. Boards sit half their thickness inward from fixedAt and
        /// rest on the lowered floor.
        /// </summary>
        private static void KickboardPiece(bool alongX, float fixedAt, float a, float c, float inward, ref TileFactory.df b) { if (c - a < .05f) return; var m = (a + c) / 2f; var o0 = fixedAt + inward * b.bt / 2f; b.white.SolidBox(alongX ? new Vector3(m, -b.drop + b.bh / 2f, o0) : new Vector3(o0, -b.drop + b.bh / 2f, m), alongX ? new Vector3(c - a, b.bh, b.bt) : new Vector3(b.bt, b.bh, c - a)); }
        /// <summary>
        /// A piecewise line through the three points: x = 1 gives 1.6 and x = 3.8 gives 3.05. Lerp
        /// clamps, so values beyond the end points stay flat.
        /// </summary>
        internal static float LbFrontZ(float x) { return x <= LbProw.x ? Mathf.Lerp(LbFrontW.y, LbProw.y, (x - LbFrontW.x) / (LbProw.x - LbFrontW.x)) : Mathf.Lerp(LbProw.y, LbFrontE.y, (x - LbProw.x) / (LbFrontE.x - LbProw.x)); }
        private static readonly Vector2 LbFrontW = new Vector2(-4.6f, 2.6f), LbProw = new Vector2(1f, 1.6f), LbFrontE = new Vector2(6.6f, 4.5f);
        /// <summary>
        /// A height of 0 is what PanelBlocked treats as a floor-to-ceiling wall.
        /// </summary>
        private static readonly float[] PartitionHeights = { 1.2f, 1.7f, 2.3f, 0f, 0f };
        public static readonly Dictionary<string, GameObject> Templates = new Dictionary<string, GameObject>();
        public static readonly HashSet<GameObject> TemplateSet = new HashSet<GameObject>();
        public static readonly Dictionary<GameObject, BiomeDef> TemplateBiome = new Dictionary<GameObject, BiomeDef>();
        public static readonly Dictionary<GameObject, TileSpec> TemplateSpec = new Dictionary<GameObject, TileSpec>();
        public static readonly Dictionary<string, GameObject> WoodDoorPrefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Reflection reads DunGen's non-public socket and size fields; GetField yields null if a
        /// field with that name is absent.
        /// </summary>
        private static readonly FieldInfo DoorwaySocketField = typeof(Doorway).GetField("socket", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        private static readonly FieldInfo SocketSizeField = typeof(DoorwaySocket).GetField("size", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        internal static readonly List<string> deeperBounds = new List<string>();
    }
}
