/*
 * Builds one two-level tile: a lower floor at -drop, an upper slab whose top sits at y = 0 and
 * underside at -0.35, and a ceiling at the tile height, all written into mesh builders and
 * colliders taken from the TileBuildContext. BuildHomeBalconyTile works in passes: slab surfaces,
 * the railed slab edge, solid wall volumes, the stair and landing, perimeter walls, baseboards,
 * trim, fixtures and furniture, a wall plan for the lower room, then AI nodes and scrap spawns.
 * Local helpers declared at its end capture its dimensions. ctx.WallV is set before any wall is
 * built and is passed to every Geo.Slab call. ctx.SoundClear is switched on only while the railing
 * is built. UM and UpperSocket are lazy caches that create their object on first use and return
 * the stored one afterwards.
 */
using System.Collections.Generic;
using DunGen;
using UnityEngine;
using static BackroomsLevel0.Geo;

namespace BackroomsLevel0;

static partial class TileFactory {
    /// <summary>
    /// Returns the builder stored under key in upper, creating and storing an empty one on first
    /// request, so repeated calls with the same key add to one mesh.
    /// </summary>
    static MeshBuilder UM(string key) => upper.TryGetValue(key, out var m) ? m : upper[key] = new();

    // The home balcony: a sunken lounge below the slab, a stair down to it and a railed ramp along the slab's edge.
    static void BuildHomeBalconyTile(TileBuildContext ctx) {
        // Adds a horizontal quad at height px (the second argument) with x,z corners (py,pz),
        // (qr,ra), (rb,rc), (rd,rh); each UV is half the corner's x and z, so the texture repeats
        // every 2 units.
        void Quad4(MeshBuilder mb, float px, Vector3 nrm, float py, float pz, float qr, float ra, float rb, float rc, float rd, float rh) =>
            mb.Quad(new Vector3(py, px, pz), new Vector3(qr, px, ra), new Vector3(rb, px, rc), new Vector3(rd, px, rh),
                nrm, new(py / 2f, pz / 2f), new(qr / 2f, ra / 2f), new(rb / 2f, rc / 2f), new(rd / 2f, rh / 2f));
        TileSpec spec = ctx.Spec;
        BiomeDef biome = ctx.Biome;
        float height = ctx.H, halfW = ctx.HalfW, halfD = ctx.HalfD, zw = 3f, inL = halfD - Inset;
        float inW = -halfW + Inset;
        float drop = spec.Drop;
        // At least 4 steps, each no taller than 0.26; e.g. drop 3.6 gives ceil(13.85) = 14 steps
        // with a rise of 0.257 and a run of 14 × 0.34 = 4.76, so stairN = -2.7 + 4.76 = 2.06.
        int steps = Mathf.Max(4, Mathf.CeilToInt(drop / 0.26f));
        float rise = drop / steps;
        float tread = 0.34f;
        float run = steps * tread;
        float stairW = -6.3f, stairE = stairW + HbStairW, stairS = -2.7f, stairN = stairS + run;
        MeshBuilder floor = ctx.Mesh(ctx.FloorKey);
        MeshBuilder ceiling = ctx.Mesh(ctx.CeilingKey);
        MeshBuilder wall = ctx.Mesh(ctx.WallKey);
        MeshBuilder trim = ctx.Mesh(biome.TrimKey);
        MeshBuilder rail = ctx.Mesh("home_rail_wood");     // the ramp's handrails and posts
        // Set before any SolidWall or Geo.Slab call below, all of which pass it on; it spans from
        // the lower floor up to the ceiling.
        ctx.WallV = drop + height;
        floor.FlatRect(-halfW, -halfD, halfW, halfD, -drop, true, 2f);
        // A 0.5-thick box whose top is flush with the floor at -drop.
        SafeTag(ctx.Collider(new(0f, -drop - 0.25f, 0f), new(spec.W, 0.5f, spec.D), 0f).gameObject, biome.FloorTag); // the chasm floor, so footsteps sound as walked
        ceiling.FlatRect(-halfW, -halfD, halfW, halfD, height, false, 1.2f);
        ctx.Collider(new(0f, height - 0.06f, 0f), new(spec.W, 0.12f, spec.D), 0f);
        // The same three outlines are laid twice: as floor facing up at y = 0 for the slab's
        // walking surface, and as ceiling facing down at -0.35 for its underside, matching the
        // 0.35-thick Sweep colliders.
        foreach ((MeshBuilder mb, float dy, Vector3 nrm) in new[] {
            (floor, 0f, Vector3.up), (ceiling, -0.35f, Vector3.down)}) {
            // First the rectangle east of x = 0.6 from zw to halfD, then the tapered piece whose
            // south edge runs diagonally from (HbBoxE, HbFrontEndZ) to (0.6, zw), then the strip
            // west of HbBoxE and north of HbBoxN.
            Quad4(mb, dy, nrm, 0.6f, zw, 0.6f, halfD, 4f, halfD, 4f, zw);
            Quad4(mb, dy, nrm, HbBoxE, HbFrontEndZ, HbBoxE, halfD, 0.6f, halfD, 0.6f, zw);
            Quad4(mb, dy, nrm, -halfW, HbBoxN, -halfW, halfD, HbBoxE, halfD, HbBoxE, HbBoxN);
        }
        Sweep(0.6f, 4f, zw, halfD); Sweep(-halfW, HbBoxE, HbBoxN, halfD);
        // An axis-aligned box can't follow the diagonal edge, so the tapered part gets five strips
        // between HbBoxE and 0.6, each starting at VaultBottom of its midpoint x, giving a stepped
        // fit to the slanted edge.
        for (int i = 0; i < 5; i++) { float a = Mathf.Lerp(HbBoxE, 0.6f, i / 5f), b = Mathf.Lerp(HbBoxE, 0.6f, (i + 1) / 5f); Sweep(a, b, VaultBottom((a + b) / 2f), halfD); }

        // ---- the ramp along the slab's edge ----
        Vector3[][] edges = new[] {
            new[] { new Vector3(4f, 0f, zw), new Vector3(0.6f, 0f, zw), new Vector3(HbBoxE, 0f, HbFrontEndZ) },
        };
        // A point on the slab side of the edge; each segment's perpendicular is flipped to face
        // it, so the curb, rails and posts sit on the slab side of the edge line.
        Vector3 cpPath = new(0f, 0f, 7f);
        // Only the railing geometry and colliders built before the matching reset are created with
        // this flag set.
        ctx.SoundClear = true;
        foreach (Vector3[] edge in edges) {
            // Gives the length to extend a segment end so that neighbouring pieces of the given
            // width meet at a vertex: zero at the polyline's ends and width/2 × tan(turn/2) at an
            // interior vertex; a 90° turn at width 0.16 gives 0.08, and a straight joint gives 0.
            float Miter(int ri, float width) {
                if (ri <= 0 || ri >= edge.Length - 1) return 0f;
                Vector3 a0 = (edge[ri] - edge[ri - 1]).normalized, b0 = (edge[ri + 1] - edge[ri]).normalized;
                float pa = Vector3.Angle(a0, b0) * Mathf.Deg2Rad;
                return width / 2f * Mathf.Tan(pa / 2f);
            }
            for (int i = 1; i < edge.Length; i++) {
                Vector3 ma = edge[i - 1], mb = edge[i], l = mb - ma;
                float len = l.magnitude;
                Vector3 perp = Vector3.Cross(Vector3.up, l / len);
                // For the first segment, heading -x, Cross(up, -x) is +z, and cpPath at z = 7 lies
                // north of the midpoint at z = zw, so that perpendicular is kept.
                if (Vector3.Dot(perp, cpPath - (ma + mb) / 2f) < 0f) perp = -perp; float l1 = Miter(i - 1, 0.16f), l2 = Miter(i, 0.16f);
                // Builds a 0.16-thick curb from -0.55 to 0.085, centred 0.08 onto the slab so one
                // face lies on the edge line, with each end stretched by its miter.
                Geo.Slab(ctx, wall, ma + perp * 0.08f - l / len * l1, mb + perp * 0.08f + l / len * l2, 0.16f, -0.55f, 0.085f, 0.085f, false, ctx.WallV, -drop);
                // Drops the newest entry of ctx.WallSegs immediately after the curb slab, so this
                // line must stay directly after that Geo.Slab call.
                ctx.WallSegs.RemoveAt(ctx.WallSegs.Count - 1);
                Vector3 a = ma - l / len * l1, b = mb + l / len * l2, o = perp * 0.16f;
                // Closes the curb's bottom at -0.55 with a downward quad over its mitered length
                // and 0.16 depth.
                wall.Quad(Underside(a + o), Underside(b + o), Underside(b), Underside(a), Vector3.down, Vector2.zero, new(len / 2f, 0f), new(len / 2f, 0.08f), new(0f, 0.08f));
                // The angle is negated because a positive rotation about Unity's y axis turns +x
                // toward -z; the result lines a box's x axis up with the segment.
                float fyaw = -Mathf.Atan2(l.z, l.x) * Mathf.Rad2Deg;
                // Pipe baluster with a flange near its foot and a plate and cap on top:
                void Post(Vector3 at) {
                    // The shaft spans 0 to 1.16 above the base point; the plate covers 1.16 to
                    // 1.20, and the lathed cap starts at 1.2, its profile narrowing to radius
                    // 0.001 at 0.09 up, turned with 14 sides.
                    rail.SolidBox(at + Vector3.up * 0.58f, new Vector3(0.12f, 1.16f, 0.12f), fyaw);
                    rail.SolidBox(at + Vector3.up * HbFrontEndZ, new Vector3(0.145f, 0.05f, 0.145f), fyaw);
                    rail.SolidBox(at + Vector3.up * 1.18f, new Vector3(0.17f, 0.04f, 0.17f), fyaw);
                    rail.Lathe(at + Vector3.up * 1.2f, new[]
                    {
                        new Vector2(0.03f, 0f), new Vector2(0.045f, 0.03f), new Vector2(0.04f, 0.06f),
                        new Vector2(0.015f, 0.085f), new Vector2(0.001f, 0.09f)
                    }, 14);
                }
                // ba and bb are the segment ends moved 0.08 onto the slab, the curb's centreline;
                // the rails, spindles, posts and collider all align to it.
                Vector3 ba = ma + perp * 0.08f, bb = mb + perp * 0.08f, d = l / len;
                // Adds three rails, the handrail at 1.0, the cap at 1.045 and the bottom rail at
                // 0.12, each extended by the miter for its own width so corners close.
                Geo.Bar(rail, ba - d * Miter(i - 1, Inset) + Vector3.up * 1f, bb + d * Miter(i, Inset) + Vector3.up * 1f, Inset, ShaftLip);
                Geo.Bar(rail, ba - d * Miter(i - 1, 0.13f) + Vector3.up * 1.045f, bb + d * Miter(i, 0.13f) + Vector3.up * 1.045f, 0.13f, 0.025f);
                Geo.Bar(rail, ba - d * Miter(i - 1, ShaftLip) + Vector3.up * 0.12f, bb + d * Miter(i, ShaftLip) + Vector3.up * 0.12f, ShaftLip, 0.06f);
                // Spindle count comes from a 0.18 spacing, and spindles go at j/segs for j =
                // 1..segs-1, so none land on the ends where posts stand; len 3.4 gives round(18.9)
                // = 19 and so 18 spindles.
                int segs = Mathf.Max(1, Mathf.RoundToInt(len / 0.18f));
                for (int j = 1; j < segs; j++) Geo.Spindle(rail, Vector3.Lerp(ba, bb, (float)j / segs), PlanTh, 0.965f, 0.022f);
                // A post at each segment's start plus one at the last segment's end puts exactly
                // one post on each vertex.
                Post(ba); if (i == edge.Length - 1) Post(bb);
                // Adds a blocking box 1.1 tall and PlanTh thick over the unmitered segment length,
                // turned by the same yaw as fyaw.
                ctx.Collider((ba + bb) / 2f + Vector3.up * 0.55f, new(len, 1.1f, PlanTh), -Mathf.Atan2(l.z, l.x) * Mathf.Rad2Deg);
            }
        }
        ctx.SoundClear = false;

        // ---- solid wall volumes ----
        SolidWall(new(4f, 0f, zw + PlanTh), new(halfW, 0f, zw + PlanTh), 0.3f, -drop, height, height);
        SolidWall(new(4f, 0f, zw), new(3.2f, 0f, inL), 0.3f, -drop, height, height);
        SolidWall(new(HbBoxW, 0f, HbBoxS), new(HbBoxW, 0f, HbBoxN), HbFrontEndZ, -drop, height, height);
        SolidWall(new(HbBoxW, 0f, HbBoxN), new(HbBoxE, 0f, HbBoxN), HbFrontEndZ, -drop, height, height);
        SolidWall(new(HbBoxE, 0f, HbCutZ), new(HbCutX, 0f, HbBoxS), HbFrontEndZ, -drop, height, height);
        // Starts at -drop + 3.6, the same height as frameTop, so it forms the header over the
        // doorway at the stair foot whose trim is built under door frames.
        SolidWall(new(HbBoxW, 0f, HbBoxS), new(stairE, 0f, HbBoxS), HbFrontEndZ, -drop + 3.6f, height, height);
        // The box's east wall is split at -0.02: the lower part runs full length, while the upper
        // part leaves an opening from z 3.15 to 4.65 under a header starting at 3.6. This matches
        // the jambs at x = -2.39 and the threshold floor laid over the same z range.
        SolidWall(new(HbBoxE, 0f, HbCutZ), new(HbBoxE, 0f, HbBoxN), HbFrontEndZ, -drop, -0.02f, -0.02f);
        SolidWall(new(HbBoxE, 0f, HbCutZ), new(HbBoxE, 0f, 3.15f), HbFrontEndZ, -0.02f, height, height);
        SolidWall(new(HbBoxE, 0f, 4.65f), new(HbBoxE, 0f, HbBoxN), HbFrontEndZ, -0.02f, height, height);
        SolidWall(new(HbBoxE, 0f, 3.15f), new(HbBoxE, 0f, 4.65f), HbFrontEndZ, 3.6f, height, height);
        SolidWall(new(inW, 0f, HbBoxS), new(HbBoxW, 0f, HbBoxS), HbFrontEndZ, -drop, height, height);
        SolidWall(new(inW, 0f, HbBoxN), new(HbBoxW, 0f, HbBoxN), HbFrontEndZ, -drop, height, height);
        // Ends at -0.35, the slab's underside, so it fills only the space below the slab.
        SolidWall(new(HbBoxE, 0f, HbBoxN), new(HbBoxE, 0f, inL), HbFrontEndZ, -drop, -0.35f, -0.35f);
        SolidWall(new(stairE + Inset, 0f, HbBoxS), new(stairE + Inset, 0f, stairN), HbFrontEndZ, -drop, height, height);
        SolidWall(new(stairE, 0f, HbBoxS), new(HbCutX, 0f, HbBoxS), HbFrontEndZ, -drop, height, height);
        SolidWall(new(stairE + HbFrontEndZ, 0f, stairN - Inset), new(HbBoxE, 0f, stairN - Inset), HbFrontEndZ, 0f, height, height);

        // ---- the stair down and its landing ----
        for (int st = 0; st < steps; st++) {
            float stepSouth = stairS + st * tread, north = stepSouth + tread, top = -drop + (st + 1) * rise;
            Vector3 stepPos = new((stairW + stairE) / 2f, (-drop + top) / 2f, (stepSouth + north) / 2f);
            Vector3 stepSize = new(stairE - stairW, top + drop, tread);
            floor.SolidBox(stepPos, stepSize, 0f, 1f, true, false);
            ctx.Collider(stepPos, stepSize, 0f);
        }
        float landE = -2.6f;
        // The landing is a solid block from -drop to 0 over x stairW..-2.6 and z stairN..4.8 -
        // Inset, so the last tread, also at 0, meets its top.
        Vector3 landPos = new((stairW + landE) / 2f, -drop / 2f, (stairN + 4.8f - Inset) / 2f);
        Vector3 landSize = new(landE - stairW, drop, 4.8f - Inset - stairN);
        floor.SolidBox(landPos, landSize, 0f, 1f, true, false);
        SafeTag(ctx.Collider(landPos, landSize, 0f).gameObject, biome.FloorTag);
        // The rail runs 1 above the stair's base at stairS and 1 above the landing at stairN,
        // following the slope.
        FeatureFactory.HandrailBar(rail, new(stairW + 0.08f, -drop + 1f, stairS), new(stairW + 0.08f, 1f, stairN), ShaftLip);
        StairFixture(ctx, (stairW + stairE) / 2f, 2f, height, false, false, false, "");

        // ---- perimeter walls ----
        int wallSeq = 0;
        // wallSeq is passed by ref and shared across all four calls, so numbering continues from
        // one wall to the next.
        foreach (Side s in new[] { Side.South, Side.East, Side.West })
            BuildPerimeterWall(ctx, s, ref wallSeq, -drop, drop + height, new List<Slot>(spec.LowerDoors.FindAll(d => d.Side == s)), null, 0f);
        // The north wall is built twice: a lower part with the lower doors, whose height drop -
        // 0.35 takes it from -drop to the slab underside, and an upper part from 0 with
        // spec.Doors.
        BuildPerimeterWall(ctx, Side.North, ref wallSeq, -drop, drop - 0.35f, new List<Slot>(spec.LowerDoors.FindAll(d => d.Side == Side.North)), null, 0f);
        // The along-wall axis A is Cross(up, N), the same construction BaseboardAt uses for its
        // normal.
        WallFace Face(Vector3 o, Vector3 nrm, float len) => new() { O = o, N = nrm, A = Vector3.Cross(Vector3.up, nrm), Len = len, Perimeter = true };
        BuildPerimeterWall(ctx, Side.North, ref wallSeq, 0f, height, new List<Slot>(spec.Doors), null, 0f);

        // ---- baseboards ----
        float bh = 0.135f, bt = 0.02f, gap = 1.7f;
        Vector3 room = new(0f, 0f, -4f);
        float southZ = -halfD + Inset;
        // The extra argument is a door position measured from a, here x = -4 on the south wall;
        // the next lines cut gaps at z = -5, at LbSwZ and, on the wall at inL, at x = 0.
        Baseboard(new(-halfW + Inset, 0f, southZ), new(halfW - Inset, 0f, southZ), 0f, -4f - (-halfW + Inset));
        Baseboard(new(halfW - Inset, 0f, southZ), new(halfW - Inset, 0f, zw), 0f, -5f - southZ);
        Baseboard(new(-halfW + Inset, 0f, southZ), new(-halfW + Inset, 0f, HbBoxS - Inset), 0f, LbSwZ - southZ);
        Baseboard(new(-halfW + Inset, 0f, HbBoxS), new(HbBoxW, 0f, HbBoxS), Inset);
        Baseboard(new(4f, 0f, zw + PlanTh), new(halfW - Inset, 0f, zw + PlanTh), PlanTh);
        Baseboard(new(4f, 0f, zw), new(3.2f, 0f, inL), PlanTh);
        Baseboard(new(HbBoxE, 0f, HbCutZ), new(HbCutX, 0f, HbBoxS), Inset);
        Baseboard(new(HbBoxE, 0f, HbCutZ), new(HbBoxE, 0f, inL), Inset);
        Baseboard(new(-2.4f, 0f, inL), new(3.2f, 0f, inL), 0f, 2.4f);
        Vector3 upperRoom = new(0f, 0f, 6f);
        List<float> doorGaps = new();
        foreach (Slot door in spec.Doors)
            if (door.Side == Side.North) doorGaps.Add(door.Offset - inW);
        BaseboardAround(new(inW, 0f, inL), new(3.2f, 0f, inL), 0f, upperRoom, doorGaps.ToArray());
        BaseboardAround(new(4f, 0f, zw), new(3.2f, 0f, inL), PlanTh, upperRoom);
        BaseboardAround(new(HbBoxW, 0f, HbBoxN), new(-2.4f, 0f, HbBoxN), Inset, new(-4f, 0f, 6f));
        BaseboardAround(new(inW, 0f, 4.9f), new(inW, 0f, inL), 0f, new(-4f, 0f, 6f));
        BaseboardAround(new(inW, 0f, HbBoxN), new(HbBoxW, 0f, HbBoxN), Inset, new(-6f, 0f, 6f));
        Vector3 landRoom = new(-4.5f, 0f, (stairN + 4.8f) / 2f);
        BaseboardAround(new(HbBoxW, 0f, stairN), new(HbBoxW, 0f, HbBoxN), Inset, landRoom);
        BaseboardAround(new(HbBoxW, 0f, HbBoxN), new(HbBoxE, 0f, HbBoxN), Inset, landRoom);
        BaseboardAround(new(stairE + HbFrontEndZ, 0f, stairN - Inset), new(HbBoxE, 0f, stairN - Inset), Inset, landRoom);
        BaseboardAround(new(HbBoxE, 0f, stairN), new(HbBoxE, 0f, 3.15f), Inset, landRoom);
        BaseboardAround(new(HbBoxE, 0f, 4.65f), new(HbBoxE, 0f, HbBoxN), Inset, landRoom);
        // Lays the threshold floor at y = 0 across the opening in the box's east wall between z
        // 3.15 and 4.65.
        floor.FlatRect(-2.6f, 3.15f, HbBoxE, 4.65f, 0f, true, 2f);
        SafeTag(ctx.Collider(new(HbBoxE, -0.1f, 3.9f), new(0.24f, HbFrontEndZ, 1.5f), 0f).gameObject, biome.FloorTag);

        // ---- door frames ----
        float frameW = -6.3f, frameE = stairE, frameZ = HbBoxS - 0.11f, frameTop = -drop + 3.6f;
        // frameW equals stairW, and the jambs sit 0.045 outside each side; centre (frameTop + 0.09
        // - drop)/2 with height frameTop + 0.09 + drop makes each span exactly -drop to frameTop +
        // 0.09.
        foreach (float jx in new[] { frameW - 0.045f, frameE + 0.045f })
            trim.SolidBox(new(jx, (frameTop + 0.09f - drop) / 2f, frameZ), new(0.09f, frameTop + 0.09f + drop, 0.02f), 0f, 1f, true, false);
        trim.SolidBox(new((frameW + frameE) / 2f, frameTop + 0.045f, frameZ), new(frameE - frameW + 0.18f, 0.09f, 0.02f), 0f, 1f, true, false);
        float jambX = -2.39f;
        foreach (float jz in new[] { SkSofaLen, 4.695f })
            trim.SolidBox(new(jambX, (3.6f + 0.09f) / 2f, jz), new(0.02f, 3.6f + 0.09f, 0.09f), 0f, 1f, true, false);
        // The head spans z 3.06 to 4.74 and y 3.6 to 3.69, reaching the outer edge of the jamb at
        // 4.695.
        trim.SolidBox(new(jambX, 3.645f, 3.9f), new(0.02f, 0.09f, 1.59f + 0.09f), 0f, 1f, true, false);
        trim.SolidBox(new(GateH, -drop + HbFrontEndZ, -halfD + Inset + ShaftLip), new(1.7f, 0.24f, 0.12f), 0f, 1f, true, false);
        ctx.Mesh("furn_metal_black").SolidBox(new(GateH, -drop + 0.27f, -halfD + Inset + 0.132f), new(1.5f, 0.05f, 0.005f), 0f, 1f, true, false);

        // ---- fixtures and furniture ----
        foreach ((float fx, float fz) in new[] { (SkLandingZ, -7f), (3f, -7f), (2.5f, LbTurnZ) })
            StairFixture(ctx, fx, fz, height, false, true, false, "");
        StairFixture(ctx, 0.5f, 7.5f, height, false, false, false, "");
        StairFixture(ctx, 0.8f, 7f, -0.35f, false, false, false, "");
        Geo.BalconyFan(ctx, 1.5f, -4.5f, height, ctx.RangeInt(0, 3), FeatureFactory.FanRod(ctx, 0.6f));
        FurnitureFactory.PlaceFixed(ctx, LoungePieces.ModernSectional(ctx), new Vector2(2.5f, -halfD + 2.8f), 0f, -drop, true);
        float scale = WorldScale;
        // The coffee table is placed from the sectional's front edge, with the offsets scaled by
        // WorldScale.
        float sofaFront = -halfD + 2.8f + 0.475f * scale;
        float tableW = 2.5f + -0.50000006f * scale;
        float tableE = 2.5f + 1.45f * scale;
        FurnitureFactory.PlaceFixed(ctx, LoungePieces.LoungeCoffeeTable(ctx), new Vector2((tableW + tableE) / 2f, sofaFront + 0.45f + FloodTread * scale), 0f, -drop, true);
        FurnitureFactory.PlaceFixed(ctx, LoungePieces.FloorLamp(ctx, false), new Vector2(tableE + 0.45f, -halfD + DbLedgeD), 0f, -drop, true);
        // Puts the light anchor at the lamp's x and z, 1.62 above the lower floor.
        ctx.Child("LightAnchor_S_lamp", new Vector3(tableE + 0.45f, -drop + 1.62f, -halfD + DbLedgeD), null, null);

        // ---- wall plan for the lower room ----
        float faceE = halfW - Inset, faceS = -halfD + Inset;
        // The east face starts at z = -3 and has length zw - PlanTh + 3, so it ends at z = zw -
        // PlanTh.
        WallFace east = Face(new(faceE, -drop, -3f), Vector3.left, zw - PlanTh + 3f);
        WallFace south = Face(new(-2f, -drop, faceS), Vector3.forward, faceE + 2f);
        WallFace west = Face(new(inW, -drop, -3f), Vector3.right, GateH);
        WallPlan plan = new() { H = drop - HbFrontEndZ };
        plan.Faces.AddRange(new[] { east, south, west });
        plan.ClaimWall(south, 4.55f, 6.45f, 0f, 0.45f);
        FurniturePiece crt = FurnitureFactory.RollCrt(ctx) ? FurnitureFactory.CrtPiece(ctx) : null;
        if (crt != null && !crt.IsEmpty) {
            float gd = ctx.Range(15f, 32f) * (ctx.Chance(0.5f) ? 1f : -1f);
            // ho and hlift are the cosine and |sine| of the tilt, so mid is the turned footprint's
            // half depth off the wall and need is its half length along it; 30° with HalfX 0.3 and
            // HalfZ 0.25 gives mid 0.366 and need 0.385.
            float ho = Mathf.Cos(gd * Mathf.Deg2Rad), hlift = Mathf.Abs(Mathf.Sin(gd * Mathf.Deg2Rad)), mid = ho * crt.HalfZ + hlift * crt.HalfX, need = hlift * crt.HalfZ + ho * crt.HalfX;
            // Keeps the whole footprint at least HbFrontEndZ from both ends of the east face.
            float along = ctx.Range(need + HbFrontEndZ, east.Len - need - HbFrontEndZ);
            Vector3 spot = east.Point(along, mid + 0.03f, 0f);
            FurnitureFactory.PlaceCrt(ctx, crt, new Vector2(spot.x, spot.z), 270f + gd, -drop);
            // The claim covers the footprint plus Inset on each side, up to the set's height plus
            // PlanTh.
            plan.ClaimWall(east, along - need - Inset, along + need + Inset, 0f, crt.Height + PlanTh);
        }
        // Adds 1×1 zones at the listed fixture positions and a StairWidth square at the fan's
        // position.
        foreach ((float zx, float zz) in new[] { (SkLandingZ, -7f), (3f, -7f), (2.5f, LbTurnZ), (0.5f, 7.5f), ((stairW + stairE) / 2f, 2f) })
            ctx.NoPanelZones.Add(OccupancyGrid.RectFromCenter(zx, zz, 1f, 1f));
        ctx.NoPanelZones.Add(OccupancyGrid.RectFromCenter(1.5f, -4.5f, StairWidth, StairWidth));
        FeatureFactory.ApplyBalconyRoom(ctx, plan);

        // ---- navigation and scrap ----
        for (float x = -halfW + 1.2f; x < halfW - 1f; x += DoorW)
            for (float z = -halfD + 2f; z < zw - 0.5f; z += DoorW)
                if (!(x > -6.8f && x < -2.1f && z > -3.2f) && !(x < -6.8f && z > -3.2f) && !(Mathf.Abs(x - 2.5f) < 2.4f && z < -halfD + 6.2f))
                    AiNode(ctx, new Vector3(x, -drop + 0.3f, z));
        AiNode(ctx, new(1f, -drop + 0.3f, 7f));
        // Nodes on the slab, on the landing and halfway up the stair link the two levels.
        AiNode(ctx, new(1f, 0.3f, 6f)); AiNode(ctx, new(-5f, 0.3f, 8f));
        AiNode(ctx, new((stairW + stairE) / 2f, 0.3f, (stairN + 4.8f) / 2f));
        AiNode(ctx, new((stairW + stairE) / 2f, -drop / 2f + 0.3f, (stairS + stairN) / 2f));
        // Adds three spawns on the lower floor and one on the slab, each lifted by HbFrontEndZ and
        // numbered in order.
        int pc = 0; foreach (Vector3 ap in new[] { new Vector3(-1f, -drop, -6f), new Vector3(5f, -drop, -2f), new Vector3(1f, -drop, 8f), new Vector3(1f, 0f, 7f) }) ctx.Child($"ScrapSpawn_{pc++}_General", ap + Vector3.up * HbFrontEndZ, null, 0).AddComponent<RandomScrapSpawn>().itemSpawnRange = 1.2f;

        // ---- the slab's edge, walls and baseboards, shared by the passes above ----
        // The slab edge: zw east of x = 0.6, tapering to HbFrontEndZ at HbBoxE.
        float VaultBottom(float x)
            => x >= 0.6f ? zw : Mathf.Lerp(HbFrontEndZ, zw, (x - HbBoxE) / 3.1f);

        // Wall volumes share the wall mesh, ctx.WallV and -drop; only the argument set to true
        // differs from the curb's call.
        void SolidWall(Vector3 a, Vector3 c, float th, float bottom, float top0, float top1)
            => Geo.Slab(ctx, wall, a, c, th, bottom, top0, top1, true, ctx.WallV, -drop);

        // The slab's floor collider over x0..x1, z0..z1, 0.35 thick.
        void Sweep(float x0, float x1, float z0, float z1)
            => SafeTag(ctx.Collider(new Vector3((x0 + x1) / 2f, -0.175f, (z0 + z1) / 2f),
                new Vector3(x1 - x0, 0.35f, z1 - z0)).gameObject, biome.FloorTag);

        // Moves a point down to -0.55, the curb's bottom.
        Vector3 Underside(Vector3 p) => new(p.x, -0.55f, p.z);

        // Adds a trim strip 0.08 tall and 0.03 deep, centred 0.39 below the reference and 0.015
        // along face, turned to the yaw of a→c.
        void Skirt(Vector3 a, Vector3 c, Vector3 face) {
            Vector3 v = c - a;
            trim.SolidBox((a + c) / 2f + face * 0.015f + Vector3.up * -0.39f,
                new Vector3(v.magnitude, 0.08f, 0.03f), -Mathf.Atan2(v.z, v.x) * Mathf.Rad2Deg);
        }

        // A trim band along a wall's room-facing side, broken at each doorway gap, its bottom at −drop.
        void Baseboard(Vector3 a, Vector3 c, float wallHalf, params float[] doorsAlong) =>
            BaseboardAt(a, c, wallHalf, room, -drop, doorsAlong);

        // Same, with its bottom at 0 and facing toward a given point.
        void BaseboardAround(Vector3 a, Vector3 c, float wallHalf, Vector3 toward, params float[] doorsAlong) =>
            BaseboardAt(a, c, wallHalf, toward, 0f, doorsAlong);

        void BaseboardAt(Vector3 a, Vector3 c, float wallHalf, Vector3 toward, float bottom, float[] doorsAlong) {
            Vector3 d = c - a;
            float f = d.magnitude; d /= f;
            Vector3 nrm = Vector3.Cross(Vector3.up, d);
            if (Vector3.Dot(nrm, toward - (a + c) / 2f) < 0) nrm = -nrm; // face into the room
            float yaw = -Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
            var ivs = new List<Vector2>();
            foreach (float s in doorsAlong) ivs.Add(new Vector2(s - gap, s + gap));
            // Each door becomes an interval of ±gap; sorted by start, bands are laid between
            // intervals, and cur jumps past each end so overlaps merge. A 10-long wall with a door
            // at 4 gives pieces 0 to 2.3 and 5.7 to 10.
            ivs.Sort((p, q) => p.x.CompareTo(q.x));
            float cur = 0;
            foreach (var iv in ivs) { Piece(cur, Mathf.Min(iv.x, f)); cur = Mathf.Max(cur, iv.y); }
            Piece(cur, f);

            void Piece(float s0, float s1) {
                // Skips slivers under 0.02, including negative spans from gaps that reach past the
                // wall's start.
                if (s1 - s0 < 0.02f) return;
                // The band sits just outside the wall face, offset by half its own thickness.
                var pos = a + d * ((s0 + s1) / 2f) + nrm * (wallHalf + bt / 2f)
                          + Vector3.up * (bottom + bh / 2f);
                trim.SolidBox(pos, new Vector3(s1 - s0, bh, bt), yaw);
            }
        }
    }

    static DoorwaySocket UpperSocket {
        get {
            // Unity's bool conversion treats a destroyed object like null, so a destroyed socket
            // is recreated rather than returned.
            if (upperSocket) return upperSocket;
            upperSocket = Plugin.Keep(ScriptableObject.CreateInstance<DoorwaySocket>());
            upperSocket.name = "BackroomsChasmUpperSocket";
            return upperSocket;
        }
    }

    internal static float HomeChasmTop => 18.16f;
}
