/*
 * Builds a tile's audio sources, tests ceiling-panel spots against obstacles, and fills wall
 * corners with posts of wall material. It also holds shared static registries and small helpers
 * for chasm band geometry. BuildAudio always adds a looping hum, adds a flicker source for some
 * biome ids, and adds an ambient loop when the config volume and the biome's clip allow it.
 * CloseWallJoints compares every pair of plan-flattened segments in ctx.WallSegs and gathers
 * joints into a JointSet, where Merge dedupes them by position. It then emits one box or cylinder
 * per joint into the mesh builder for that joint's key. The Band helpers map along-edge,
 * across-edge and height coordinates through BandPoint into quads and boxes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DunGen;
using DunGen.Graph;
using LethalLib.Modules;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Procedural tile-prefab construction.
/// </summary>
internal static partial class TileFactory
{
    /// <summary>
    /// Returns true when a panel footprint centred at (x, z) overlaps a no-panel zone, a spec
    /// interior wall or partition of non-positive Height, or any block.
    /// </summary>
    static bool PanelBlocked(TileBuildContext ctx, float x, float z)
    {
        // PanelSize is clamped to at least 0.2, then a 0.2 margin is added, so a PanelSize of 0.6
        // gives a 0.8 by 0.8 square.
        float size = Mathf.Max(0.2f, ctx.Biome.PanelSize) + 0.2f;
        float tile = ctx.Biome.CeilingTile;
        // When Panels is default, the footprint comes from CeilingTile as tile+0.2 by 2·tile+0.2.
        // For example, a tile of 0.6 gives 0.8 by 1.4, which is the same size used when the tile
        // is not positive.
        Rect panel = ctx.Biome.Panels == default
            ? tile > 0f
                ? OccupancyGrid.RectFromCenter(x, z, tile + 0.2f, 2f * tile + 0.2f)
                : OccupancyGrid.RectFromCenter(x, z, 0.8f, 1.4f)
            : OccupancyGrid.RectFromCenter(x, z, size, size);
        foreach (Rect zone in ctx.NoPanelZones)
            if (zone.Overlaps(panel)) return true;
        foreach (InteriorWall w in ctx.Spec.InteriorWalls)
        {
            // Walls with a positive Height are skipped, so only the non-positive-height ones can
            // block a panel.
            if (w.Height > 0f) continue;
            // The box is the plan bounding rectangle of A..B with 0.2 of padding on every side,
            // where the Vector2's y holds plan z. Wall thickness plays no part in it.
            Rect wr = Rect.MinMaxRect(Mathf.Min(w.A.x, w.B.x) - 0.2f, Mathf.Min(w.A.y, w.B.y) - 0.2f,
                Mathf.Max(w.A.x, w.B.x) + 0.2f, Mathf.Max(w.A.y, w.B.y) + 0.2f);
            if (wr.Overlaps(panel)) return true;
        }
        foreach (InteriorWall w in ctx.Partitions)
            if (w.Height <= 0f && WallRect(w, 0.2f).Overlaps(panel)) return true;
        // Each block is read as centre (x, y) with extents z and w, and each extent is padded by
        // 0.2.
        foreach (Vector4 blk in ctx.Spec.Blocks)
            if (OccupancyGrid.RectFromCenter(blk.x, blk.y, blk.z + 0.2f, blk.w + 0.2f).Overlaps(panel)) return true;
        return false;
    }

    /// <summary>
    /// Listeners are scaled to the room by span, the larger of W and D.
    /// </summary>
    static void BuildAudio(TileBuildContext ctx)
    {
        var s = ctx.Spec; var b = ctx.Biome;
        float span = Mathf.Max(s.W, s.D);
        // Continuous transformer/room hum
        var hg = ctx.Child("Hum", new Vector3(0, ctx.H - FloodSlab, 0));
        var hum = hg.AddComponent<AudioSource>();
        hum.clip = AudioFactory.Hum; hum.loop = true; hum.playOnAwake = true;
        hum.spatialBlend = 1f; hum.rolloffMode = AudioRolloffMode.Linear;
        hum.minDistance = 1.5f; hum.maxDistance = span * PcDrop + 4f;
        // The volume is the global config value times the biome multiplier, so a config value of 0
        // silences the hum without removing it.
        hum.volume = Plugin.CfgHumVolume.Value * b.HumVolume; hum.pitch = b.HumPitch;
        // `is` binds tighter than &&, so only L0 and L0D qualify. Within those, H must exceed the
        // ceiling height by more than 1, or the tile must be tagged balcony with a positive Drop.
        bool urbanCourt = b.Id is "L0" or "L0D" && (ctx.H > b.CeilingHeight + 1f || s.Tags.Contains("balcony") && s.Drop > 0f);
        if (urbanCourt)
        {
            var lp = hg.AddComponent<AudioLowPassFilter>();
            // The cutoff is capped at 2400 Hz, so a biome cutoff of 3000 becomes 2400, 1800 stays
            // 1800, and an unset cutoff uses 2400.
            lp.cutoffFrequency = b.HumCutoff > 0f ? Mathf.Min(b.HumCutoff, 2400f) : 2400f;
            var rv = hg.AddComponent<AudioReverbFilter>();
            // The User preset lets the explicit reverb parameters below take effect instead of a
            // built-in preset.
            rv.reverbPreset = AudioReverbPreset.User;
            rv.dryLevel = -600f; rv.room = -300f; rv.roomHF = -900f;
            rv.decayTime = 3.4f; rv.decayHFRatio = 0.55f;
            rv.reflectionsLevel = -900f; rv.reflectionsDelay = 0.045f;
            rv.reverbLevel = 150f; rv.reverbDelay = 0.06f;
            rv.diffusion = 100f; rv.density = 100f;
            // A wider spread and a larger minDistance make the courtyard hum less pinpoint.
            hum.spread = 140f; hum.minDistance = 3f;
        }
        else if (b.HumCutoff > 0f)
        {
            var lp = hg.AddComponent<AudioLowPassFilter>();
            lp.cutoffFrequency = b.HumCutoff;
        }
        hum.dopplerLevel = 0f;
        AudioCull.Add(hg, AudioCull.Priority.Hum);
        AudioOcclusion.Add(hg, false, true); // muffled in other rooms
        // Flicker one-shot micro-pop close to the light
        if (b.Id is "L0D" or "L0" or "OFF" or "HOME"
            && !s.Tags.Contains("christmas")
            && !s.Tags.Contains("speakerroom"))
        {
            var pg = ctx.Child("FlickerAudio", new Vector3(0, ctx.H - 0.3f, 0));
            var ps = pg.AddComponent<AudioSource>();
            // The source has no clip and does not play on awake. Its reach is span·0.6+12, so a
            // span of 20 gives 24.
            ps.playOnAwake = false; ps.loop = false; ps.spatialBlend = 1f;
            ps.rolloffMode = AudioRolloffMode.Linear;
            ps.minDistance = 2f; ps.maxDistance = span * 0.6f + 12f;
            ps.volume = 0.55f; ps.dopplerLevel = 0f; ps.priority = 200;
            AudioOcclusion.Add(pg, false, false);
            ctx.Root.AddComponent<LightFlicker>();
        }
        else if (b.Id == "PR")
        {
            // The PR variant sits lower, at H−0.8, uses a fixed 16 m reach, and adds BulbFlicker
            // instead of LightFlicker.
            var pg = ctx.Child("FlickerAudio", new Vector3(0, ctx.H - 0.8f, 0));
            var ps = pg.AddComponent<AudioSource>();
            ps.playOnAwake = false; ps.loop = false; ps.spatialBlend = 1f;
            ps.rolloffMode = AudioRolloffMode.Linear;
            ps.minDistance = 1.5f; ps.maxDistance = 16f;
            ps.volume = 0.5f; ps.dopplerLevel = 0f; ps.priority = 200;
            AudioOcclusion.Add(pg, false, false);
            ctx.Root.AddComponent<BulbFlicker>();
        }
        // A non-positive ambient config skips the ambient source entirely, including the delegate
        // call.
        if (Plugin.CfgAmbientVolume.Value <= 0f) return;
        AudioClip amb = null;
        // A throwing Ambient delegate is logged and treated like a null clip, and a null delegate
        // also yields null through `?.`.
        try { amb = b.Ambient?.Invoke(); }
        catch (Exception e) { Plugin.Log.LogError($"Ambient for {b.Id} failed: {e}"); }
        if (amb == null) return;
        var ag = ctx.Child(AmbientName, new Vector3(0, ctx.H * 0.5f, 0));
        var src = ag.AddComponent<AudioSource>();
        src.clip = amb; src.loop = true; src.playOnAwake = true; src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear;
        // For a span of 10, the ambient is at full level inside 3 m and fades out linearly by 15
        // m.
        src.minDistance = span * 0.3f; src.maxDistance = span * 0.9f + 6f;
        src.volume = Plugin.CfgAmbientVolume.Value * b.AmbientVolume;
        src.dopplerLevel = 0f;
        AudioOcclusion.Add(ag, false, false);
        AudioCull.Add(ag, AudioCull.Priority.Ambient);
    }


    /// <summary>
    /// Closes each corner where two wall segments meet at an angle or in a T-junction with a post
    /// of wall material: a box for a right-angled end-to-end corner, a cylinder otherwise.
    /// </summary>
    static void CloseWallJoints(TileBuildContext ctx)
    {
        JointSet set = default;
        List<WallSeg> segs = ctx.WallSegs;
        set.joints = new List<(Vector3 at, float bottom, float top, bool box, Vector3 center, Vector3 size, float yaw, float radius, string key)>();
        int closed = 0;
        // Each end of each segment is tested against every other segment, so a corner is reached
        // from both of its walls. Merge folds these repeats into one joint.
        for (int i = 0; i < segs.Count; i++)
        {
            WallSeg seg = segs[i];
            Vector3 a = Flat(seg.A), b = Flat(seg.B);
            float len = Vector3.Distance(a, b);
            // Segments shorter than 0.05 in plan have no usable direction and are skipped.
            if (len < 0.05f) continue;
            foreach (bool atStart in new[] { true, false })
            {
                Vector3 end = atStart ? a : b;
                // dir is the unit vector pointing from this end into its own segment.
                Vector3 dir = ((atStart ? b : a) - end) / len;
                for (int j = 0; j < segs.Count; j++)
                {
                    if (j == i) continue;
                    WallSeg other = segs[j];
                    float lo = Mathf.Max(seg.Bottom, other.Bottom);
                    float hi = Mathf.Min(seg.Top, other.Top);
                    // The pair must share at least 0.05 of height, and the post spans only that
                    // shared range lo..hi.
                    if (hi - lo < 0.05f) continue;
                    Vector3 oa = Flat(other.A), ob = Flat(other.B);
                    float olen = Vector3.Distance(oa, ob);
                    if (olen < 0.05f) continue;
                    Vector3 odir = (ob - oa) / olen;
                    float cos = Mathf.Abs(Vector3.Dot(dir, odir));
                    // When |cos| is above 0.985, the walls are within about 10° of collinear and
                    // need no post.
                    if (cos > 0.985f) continue;
                    // Ends within 0.06 of each other count as touching.
                    bool atOtherStart = Vector3.Distance(end, oa) < 0.06f;
                    bool endToEnd = atOtherStart || Vector3.Distance(end, ob) < 0.06f;
                    bool tee = false;
                    if (!endToEnd)
                    {
                        // For a tee, the end must project inside the other segment with 0.05 to
                        // spare at both ends, and lie within half that wall's thickness plus 0.03
                        // of its axis. It must also meet the other wall obliquely, since cos must
                        // exceed 0.05.
                        float along = Vector3.Dot(end - oa, odir);
                        float off = Vector3.Distance(end, oa + odir * along);
                        tee = along > 0.05f && along < olen - 0.05f && off <= other.Thickness / 2f + 0.03f && cos > 0.05f;
                    }
                    if (!endToEnd && !tee) continue;
                    // Any joint already recorded within 0.05 of this end is merged with, rather
                    // than duplicated.
                    int existing = set.joints.FindIndex(q => Vector3.Distance(q.at, end) < 0.05f);
                    // A right-angle corner gets no box when another segment carries on straight
                    // past it along either wall, because the corner is then part of a straight
                    // run.
                    if (endToEnd && cos < 0.05f
                        && (Continues(segs, end, atOtherStart ? odir : -odir, lo, hi) || Continues(segs, end, dir, lo, hi)))
                        continue;
                    if (endToEnd && cos < 0.05f)
                    {
                        Vector3 away = atOtherStart ? odir : -odir;
                        // The box centre moves back from the corner by a quarter of each wall's
                        // thickness. With two walls 0.2 thick, the centre shifts 0.05 along −dir
                        // and 0.05 along −away, and the box is 0.1 by 0.1.
                        Vector3 center = end - dir * (other.Thickness / 4f) - away * (seg.Thickness / 4f);
                        // The yaw in degrees is taken from dir, negated, so the box's x side lines
                        // up with this segment.
                        float yaw = -Mathf.Atan2(dir.z, dir.x) * Mathf.Rad2Deg;
                        Merge(existing, (end, lo, hi, true, center, new Vector3(other.Thickness / 2f, 0f, seg.Thickness / 2f), yaw, 0f, seg.Key), ref set);
                    }
                    else
                    {
                        // An end-to-end joint uses the thicker wall's half-thickness as its
                        // radius, while a tee uses this segment's own.
                        float radius = (endToEnd ? Mathf.Max(seg.Thickness, other.Thickness) : seg.Thickness) / 2f;
                        // For right-angle end-to-end corners the box branch is taken; this branch
                        // handles every other end-to-end angle and every tee.
                        Merge(existing, (end, lo, hi, false, end, Vector3.zero, 0f, radius, seg.Key), ref set);
                    }
                }
            }
        }
        // Boxes are centred midway between bottom and top, and cylinders rise from the bottom with
        // 16 sides.
        foreach (var joint in set.joints)
        {
            MeshBuilder mb = ctx.Mesh(joint.key);
            if (joint.box)
                mb.SolidBox(joint.center + Vector3.up * ((joint.bottom + joint.top) / 2f),
                    new Vector3(joint.size.x, joint.top - joint.bottom, joint.size.z), joint.yaw, 2f, true, false);
            else
                mb.Cylinder(joint.at + Vector3.up * joint.bottom, joint.radius, joint.top - joint.bottom, 16, true, false, 2f);
            // closed always ends equal to the number of collected joints.
            closed++;
        }
        if (closed > 0)
            Plugin.Log.LogDebug($"[Walls] {ctx.Root.name}: {closed} corner joint(s) closed.");
    }

    /// <summary>
    /// The struct only wraps the joint list so that Merge can take it by ref.
    /// </summary>
    private struct JointSet
    {
        public List<(Vector3 at, float bottom, float top, bool box, Vector3 center, Vector3 size, float yaw, float radius, string key)> joints;
    }

    /// <summary>
    /// When k&lt;0 the joint is appended. Otherwise only the existing joint's height range widens,
    /// so bottom 0 and top 2.5 merged with 1..3 becomes 0..3. The new joint's shape, size and key
    /// are dropped.
    /// </summary>
    private static void Merge(int k, (Vector3, float, float, bool, Vector3, Vector3, float, float, string) j,
                              ref JointSet set)
    {
        if (k < 0) { set.joints.Add(j); return; }
        var o = set.joints[k];
        o.Item2 = Mathf.Min(o.Item2, j.Item2); o.Item3 = Mathf.Max(o.Item3, j.Item3);
        set.joints[k] = o;
    }

    /// <summary>
    /// Drops height so that plan distances and directions ignore y.
    /// </summary>
    static Vector3 Flat(Vector3 p) => new(p.x, 0f, p.z);

    /// <summary>
    /// Returns true if a segment that overlaps lo..hi by at least 0.05 starts or ends within 0.06
    /// of e and heads almost exactly opposite to `into`.
    /// </summary>
    static bool Continues(List<WallSeg> segs, Vector3 e, Vector3 into, float lo, float hi)
    {
        foreach (WallSeg seg in segs)
        {
            if (Mathf.Min(seg.Top, hi) - Mathf.Max(seg.Bottom, lo) < 0.05f) continue;
            Vector3 a = Flat(seg.A), b = Flat(seg.B);
            float len = Vector3.Distance(a, b);
            if (len < 0.05f) continue;
            // Segments not touching e get a zero vector, whose dot product is 0, so they can never
            // match.
            Vector3 leaving = Vector3.Distance(a, e) < 0.06f ? (b - a) / len
                            : Vector3.Distance(b, e) < 0.06f ? (a - b) / len
                            : Vector3.zero;
            if (Vector3.Dot(leaving, into) < -0.985f) return true;
        }
        return false;
    }

    static readonly Dictionary<string, MeshBuilder> below = new();
    static readonly Dictionary<string, MeshBuilder> belowDark = new();
    internal static readonly HashSet<FloorHole> VanillaPools = new();
    static readonly string[] HomeChasmPapers = { "home_wall~3", "home_wall~5", "home_wall~6",
                                                 "home_wall_sage", "home_wall_rose", "home_wall_tan",
                                                 "home_wall_navy", "home_wall_mustard",
                                                 "home_wall_lightgray", "home_wall_greige" };
    static readonly string[] HomeChasmCarpets = { "home_carpet", "home_carpet_tan", "home_carpet_lightgray",
                                                  "home_carpet_berber", "home_carpet_brown",
                                                  "home_carpet_green", "home_carpet_navy" };

    static readonly Dictionary<string, MeshBuilder> upper = new();
    public static readonly List<GameObject> ConnectorTemplates = new();
    public static readonly Dictionary<string, GameObject> WoodDoorPrefabs = new();
    public static readonly Dictionary<string, GameObject> HoneyDoorPrefabs = new();
    static readonly List<(Vector3 pos, float ledge, float top, float drop)> lvWindows = new();
    static readonly Vector2 LbFrontW = new(-4.6f, 2.6f), LbProw = new(1f, 1.6f), LbFrontE = new(6.6f, 4.5f);
    static readonly float[] PartitionHeights = { 1.2f, 1.7f, 2.3f, 0f, 0f };
    public static readonly Dictionary<string, GameObject> Templates = new();
    public static readonly HashSet<GameObject> TemplateSet = new();
    public static readonly Dictionary<GameObject, BiomeDef> TemplateBiome = new();
    public static readonly Dictionary<GameObject, TileSpec> TemplateSpec = new();
    /// <summary>
    /// These fields reach private DunGen members by reflection, and GetField returns null if a name
    /// is absent.
    /// </summary>
    static readonly FieldInfo DoorwaySocketField = typeof(Doorway)
        .GetField("socket", BindingFlags.Instance | BindingFlags.NonPublic);
    static readonly FieldInfo SocketSizeField = typeof(DoorwaySocket)
        .GetField("size", BindingFlags.Instance | BindingFlags.NonPublic);

    private struct WindowPlan { public Dictionary<string, MeshBuilder> parts; }

    /// <summary>
    /// Creates the builder for a key on first use and reuses it afterwards, so plan.parts must be
    /// set before the first call.
    /// </summary>
    static MeshBuilder PartFor(string key, ref WindowPlan plan)
    {
        if (!plan.parts.TryGetValue(key, out MeshBuilder b))
            return plan.parts[key] = new MeshBuilder();
        return b;
    }

    private struct PanelContext { public float vBase, vScale; }

    /// <summary>
    /// u repeats every 2 m of h, and v runs from vBase in steps of vScale. With vBase 0 and vScale
    /// 2.5, a y of 1.25 gives v 0.5.
    /// </summary>
    static Vector2 PanelUv(float h, float y, ref PanelContext panel) => new(h / 2f, (y - panel.vBase) / panel.vScale);

    internal static readonly List<string> deeperBounds = new();

    private struct WallLetSpec { public System.Random rng; }

    /// <summary>
    /// NextDouble lies in [0,1), so Range returns values from lo up to but not including hi. For
    /// example, lo 2, hi 4 and a roll of 0.25 give 2.5.
    /// </summary>
    static float Roll(ref WallLetSpec spec) => (float)spec.rng.NextDouble();

    static float Range(float lo, float hi, ref WallLetSpec spec) => Mathf.Lerp(lo, hi, Roll(ref spec));

    static float Roll(System.Random rng) => (float)rng.NextDouble();

    static float Range(float lo, float hi, System.Random rng) => Mathf.Lerp(lo, hi, Roll(rng));

    /// <summary>Along-edge extent of chasm k, cut short by its ledge on the side it leans toward.</summary>
    static (float lo, float hi) BandSpan(TileBuildContext ctx, int k, float halfAlong, float towardOpp)
    {
        // A towardOpp above 0.5 trims the ledge from the high end, and one below −0.5 trims it
        // from the low end. With halfAlong 3 and a ledge of 1, leaning positive gives (−3, 2).
        float led = HomeChasmLedgeAt(k);
        if (towardOpp > 0.5f) return (-halfAlong, halfAlong - led);
        if (towardOpp < -0.5f) return (-halfAlong + led, halfAlong);
        return (-halfAlong, halfAlong);
    }

    /// <summary>
    /// The open ends of chasm k, each pulled in by Inset, paired with the direction pointing back along the edge.
    /// </summary>
    static List<(float lim, Vector3 diagU)> BandEnds(TileBuildContext ctx, int k, Vector3 a, float halfAlong, float towardOpp)
    {
        // Only untrimmed ends are listed, so a chasm leaning to one side yields a single open end
        // and a centred one yields two.
        var (lo, hi) = BandSpan(ctx, k, halfAlong, towardOpp);
        var ends = new List<(float lim, Vector3 diagU)>();
        if (towardOpp > -0.5f) ends.Add((lo + Inset, a));
        if (towardOpp < 0.5f) ends.Add((hi - Inset, -a));
        return ends;
    }

    /// <summary>
    /// Point in the chasm's frame at along-edge u, across-edge e and height y.
    /// </summary>
    static Vector3 BandPoint(float u, float e, float y, Vector3 n, Vector3 a, float halfPerp)
        => -n * halfPerp + n * e + a * u + Vector3.up * y;

    /// <summary>
    /// One quad with UVs spanning uA..uB and vA..vB.
    /// </summary>
    internal static void UvQuad(MeshBuilder mb, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 nn,
        float uA, float uB, float vA, float vB)
        => mb.Quad(p0, p1, p2, p3, nn, new Vector2(uA, vA), new Vector2(uA, vB), new Vector2(uB, vB), new Vector2(uB, vA));

    /// <summary>Vertical quad at across-edge e spanning along-edge ua..ub; v is measured from yBase over R.</summary>
    static void BandFace(MeshBuilder mb, float ua, float ub, float e, float y0, float y1, float yBase,
        Vector3 f, Vector3 n, Vector3 a, float halfPerp)
        => UvQuad(mb, BandPoint(ua, e, y0, n, a, halfPerp), BandPoint(ua, e, y1, n, a, halfPerp), BandPoint(ub, e, y1, n, a, halfPerp), BandPoint(ub, e, y0, n, a, halfPerp),
            f, ua / 2f, ub / 2f, (y0 - yBase) / HomeChasmRoomH, (y1 - yBase) / HomeChasmRoomH);

    /// <summary>The same quad facing the chasm, as over a doorway in the back wall.</summary>
    static void BandWallHeader(MeshBuilder mb, float ua, float ub, float e, float y0, float y1, float yBase,
        Vector3 n, Vector3 a, float halfPerp)
        => BandFace(mb, ua, ub, e, y0, y1, yBase, n, n, a, halfPerp);

    /// <summary>Vertical quad at along-edge u spanning across-edge ea..eb.</summary>
    static void BandEndWall(MeshBuilder mb, float u, float ea, float eb, float y0, float y1, float yBase,
        Vector3 f, Vector3 n, Vector3 a, float halfPerp)
        => UvQuad(mb, BandPoint(u, ea, y0, n, a, halfPerp), BandPoint(u, ea, y1, n, a, halfPerp), BandPoint(u, eb, y1, n, a, halfPerp), BandPoint(u, eb, y0, n, a, halfPerp),
            f, ea / 2f, eb / 2f, (y0 - yBase) / HomeChasmRoomH, (y1 - yBase) / HomeChasmRoomH);

    /// <summary>Horizontal quad at height y facing up or down, UVs scaled by 1/uv.</summary>
    static void BandSlab(MeshBuilder mb, float ua, float ub, float ea, float eb, float y, bool up, float uv,
        Vector3 n, Vector3 a, float halfPerp)
        => mb.Quad(BandPoint(ua, ea, y, n, a, halfPerp), BandPoint(ua, eb, y, n, a, halfPerp), BandPoint(ub, eb, y, n, a, halfPerp), BandPoint(ub, ea, y, n, a, halfPerp),
            up ? Vector3.up : Vector3.down,
            new Vector2(ua, ea) / uv, new Vector2(ua, eb) / uv, new Vector2(ub, eb) / uv, new Vector2(ub, ea) / uv);

    /// <summary>
    /// Box in the chasm's frame spanning ua..ub along the edge, ea..eb across it and y0..y1 in height.
    /// </summary>
    static void BandBox(MeshBuilder mb, float ua, float ub, float ea, float eb, float y0, float y1,
        Vector3 n, Vector3 a, float halfPerp)
        => mb.SolidBox(BandPoint((ua + ub) / 2f, (ea + eb) / 2f, (y0 + y1) / 2f, n, a, halfPerp),
            new Vector3(ub - ua, y1 - y0, eb - ea), WallPlan.Yaw(a), 1f, true, true);
}
