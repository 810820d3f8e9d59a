/*
 * Builds procedural geometry for the chasm walls and for sunken floor holes, all as quads and
 * boxes appended to material-keyed mesh builders. The chasm routines roll a random number and pick
 * a prop or feature from fixed probability bands, placing it through a caller-supplied Pt mapping
 * that takes an along-wall position, an offset from the wall and a height. Both share the caller's
 * Random and a ref lamp counter, so light anchors are capped across calls. BuildFloor subtracts
 * hole rectangles from the tile's floor, emits the leftover pieces with colliders, then hands each
 * hole to BuildHole. WallBox is the common box emitter, and BM/BMDark lazily create the builders
 * that collect the geometry.
 */
using System;
using System.Collections.Generic;
using DunGen;
using LethalLevelLoader;
using UnityEngine;

namespace BackroomsLevel0;

internal static partial class TileFactory
{
    /// <summary>
    /// Picks one prop from a single roll k: below 0.14 a fake door, below 0.22 a wall box jutting
    /// out, otherwise a furniture piece from bands at 0.46, 0.58, 0.7, 0.8 and 0.9. The position c
    /// along the wall is kept at least 1 unit inside [ua, ub]. Returns without drawing anything if
    /// the chosen piece is null or empty.
    /// </summary>
    private static void ChasmProp(TileBuildContext ctx, Func<float, float, float, Vector3> Pt, Vector3 n,
        Vector3 a, float ua, float ub, float e, float fy, float faceYaw, System.Random rng, ref int lamps, int storey, ChasmStyle st)
    {
        var R = new Func<float>(() => (float)rng.NextDouble());
        var Rng = new Func<float, float, float>((lo, hi) => Mathf.Lerp(lo, hi, R()));
        var c = Rng(ua + 1f, ub - 1f);
        var k = R();
        if (k < 0.14)
        {
            var (body, _, door, _, _) = FeatureFactory.FakeDoorStyle(ctx);
            // The door panel is a flat quad 0.12 out from the wall, 1.1 wide around c, running
            // StairWidth up from fy.
            BM(body).Quad(Pt(c - 0.55f, 0.12f, fy), Pt(c - 0.55f, 0.12f, fy + StairWidth),
                Pt(c + 0.55f, 0.12f, fy + StairWidth), Pt(c + 0.55f, 0.12f, fy), n, Vector2.zero, Vector2.up, Vector2.one,
                Vector2.right);
            var trim = st.Id == "L0" || st.Id == "L0D" ? new MeshBuilder() : BM(st.Trim);
            var yaw = WallPlan.Yaw(a);
            // One upright trim post sits just past each side of the panel, and a crossbar sits
            // above its top.
            foreach (var ex in new[] { c - 0.55f - SoftEdgeR, c + 0.55f + SoftEdgeR })
                trim.SolidBox(Pt(ex, 0.115f, fy + MaxZoneReach + SoftEdgeR), new Vector3(0.08f, 2.68f, 0.03f), yaw);
            trim.SolidBox(Pt(c, 0.115f, fy + StairWidth + SoftEdgeR), new Vector3(1.26f, 0.08f, 0.03f), yaw);
            BM(door).Cylinder(Pt(c + 0.55f - Inset, 0.16f, fy + 1f), 0.035f, 0.05f, 8, true);
        }
        else if (k < 0.22)
        {
            // Taking the max keeps the range valid when e is small. For e = 3, the range is 0.8 to
            // 0.9. The outer extent yt never passes e - FloodSlab.
            var dy = Rng(0.8f, Mathf.Max(0.9f, e - 3.2f));
            var yt = Mathf.Min(e - FloodSlab, dy + Rng(1.9f, 2.8f));
            WallBox(BM(st.Wall), Pt, n, a, c - ShaftLip, c + ShaftLip, dy, yt, fy, fy + WorldScale, fy, st.WallV);
        }
        else
        {
            // This is the piece's offset from the wall, between 1 and e - 1. The 1.05 floor keeps
            // the range from inverting when e is below 2.05.
            var btn = Rng(1f, Mathf.Max(1.05f, e - 1f));
            var t = Pt(c, btn, fy);
            var stand = false;
            var ceiling = false;
            var tableFloor = false;
            var lighting = false;
            var mm = st.Id == "HOME";
            var office = st.Id == "OFF";
            var fixt = st.Id == "PR";
            FurniturePiece p;
            if (k < 0.46)
            {
                p = mm ? HomeSeating.Armchair(ctx) : office ? OfficePieces.Chair(ctx) :
                    fixt ? PoolroomsPieces.PlasticChair(ctx) : ctx.Chance(0.5f) ? Level0Pieces.Chair(ctx) : OldPieces.OldChair(ctx);
                // The flags set in each band drive the placement below. stand tips the piece onto
                // its back, ceiling pushes it against the wall facing out, tableFloor sinks and
                // tilts it, and lighting allows a light anchor.
                stand = rng.NextDouble() < 0.6;
            }
            else if (k < 0.58)
            {
                p = fixt ? PoolroomsPieces.Plant(ctx) : LoungePieces.FloorLamp(ctx, false);
                lighting = !fixt;
            }
            else if (k < 0.7)
            {
                p = mm ? HomeSeating.Couch(ctx) : office ? OfficePieces.DeskUnit(ctx) : Level0Pieces.Couch(ctx, rng.NextDouble() < 0.5);
                ceiling = true;
            }
            else if (k < 0.8)
            {
                p = office ? OfficePieces.FilingCabinet(ctx) : HomePieces.Bookshelf(ctx);
                ceiling = true;
                stand = rng.NextDouble() < 0.25;
            }
            else if (k < 0.9)
            {
                p = rng.NextDouble() < 0.5 ? OldPieces.Nightstand(ctx) : OfficePieces.FilingCabinet(ctx);
                tableFloor = rng.NextDouble() < 0.5;
            }
            else
            {
                p = rng.NextDouble() < 0.5 ? Level0Pieces.Couch(ctx, false) : HomePieces.Bookshelf(ctx);
                tableFloor = true;
            }

            if (p == null || p.IsEmpty) return;
            // Scaling happens before HalfZ and Height are read below, so those use the scaled
            // size.
            p.Scale(WorldScale);
            // Pieces that go against the wall keep faceYaw exactly. Others get up to 70 degrees of
            // random turn either way.
            var yaw = ceiling ? faceYaw : faceYaw + Rng(-70f, 70f);
            if (ceiling && !stand) t = Pt(c, Inset + p.HalfZ + 0.03f, fy);
            var r = Quaternion.Euler(0f, yaw, 0f);
            var ly = 0f;
            if (stand)
            {
                // Tipping ±90 degrees about X lays the piece down. It is then raised by HalfZ so
                // it rests on its side rather than cutting through the floor.
                r = r * Quaternion.Euler(rng.NextDouble() < 0.5 ? 90f : -90f, 0f, 0f);
                ly = p.HalfZ;
            }

            // The pivot is subtracted first, so rotation and placement happen around the piece's
            // pivot.
            var m = Matrix4x4.TRS(t + Vector3.up * ly, r, Vector3.one) * Matrix4x4.Translate(-p.Pivot);

            if (tableFloor)
            {
                // The piece is sunk by 30 to 60 percent of its height and tilted up to 18 degrees
                // on X and Z. Its parts are clipped against two levels just below fy. This path
                // returns early, so it never adds a light anchor.
                var lift = p.Height * Rng(0.3f, 0.6f);
                m = Matrix4x4.TRS(t + Vector3.down * lift,
                        r * Quaternion.Euler(Rng(-18f, 18f), 0f, Rng(-18f, 18f)), Vector3.one) *
                    Matrix4x4.Translate(-p.Pivot);
                foreach (var kv in p.Parts)
                    BM(kv.Key).AppendClipped(kv.Value, m, fy - 0.08f, fy - 0.25f);
                return;
            }

            foreach (var kv in p.Parts) BM(kv.Key).Append(kv.Value, m);
            // A lamp anchor needs a lamp that is upright, fewer than 4 anchors placed so far
            // through the shared counter, a storey from 2 to 9, and a further 60 percent chance.
            // It sits 1.95 above the lamp base.
            if (lighting && !stand && lamps < 4 && storey >= 2 && storey <= 9 &&
                rng.NextDouble() < 0.6)
            {
                ctx.Child($"LightAnchor_S_chasmlamp{lamps}_lamp", t + Vector3.up * 1.95f);
                lamps++;
            }
        }
    }

    /// <summary>
    /// Like ChasmProp, but with larger features. Below 0.28 it builds a stair of boxes, below 0.52
    /// a rug with a nightstand and lamp, below 0.78 a bed, and otherwise a desk. top bounds the
    /// stair height.
    /// </summary>
    private static void ChasmFeature(TileBuildContext ctx, Func<float, float, float, Vector3> Pt, Vector3 n,
        Vector3 a, float ua, float ub, float e, float fy, float top, float faceYaw, System.Random rng, ref int lamps, int storey, ChasmStyle st)
    {
        var R = new Func<float>(() => (float)rng.NextDouble());
        var Rng = new Func<float, float, float>((lo, hi) => Mathf.Lerp(lo, hi, R()));
        // Scales the piece, turns it by yaw around its pivot, sets it at the given point, and
        // appends each material part to that material's builder.
        void Put(FurniturePiece p, Vector3 at, float yaw)
        {
            if (p == null || p.IsEmpty) return;
            p.Scale(WorldScale);
            var m = Matrix4x4.TRS(at, Quaternion.Euler(0f, yaw, 0f), Vector3.one) * Matrix4x4.Translate(-p.Pivot);
            foreach (var kv in p.Parts) BM(kv.Key).Append(kv.Value, m);
        }
        WallPlan.Yaw(a);
        var r = R();
        if (r < 0.28)
        {
            // There is one 0.21-high step per rise up to top, each 0.3 deep, starting FloodSlab in
            // from whichever end d picks. For top - fy = 1.0, that gives ceil(4.76) = 5 steps with
            // heights 0.21, 0.42, 0.63, 0.84 and 1.0. These need 1.5 of run, so the stair is
            // skipped unless ub - ua is at least 2.3.
            var step = Mathf.CeilToInt((top - fy) / 0.21f);
            var d = R() < 0.5f ? 1f : -1f;
            var c = d > 0f ? ua + FloodSlab : ub - FloodSlab;
            if (step * 0.3f > ub - ua - 0.8f) return;
            var mb = BM(st.Wall);
            for (var k = 0; k < step; k++)
            {
                var yt = Mathf.Min((k + 1) * 0.21f, top - fy);
                var cz = c + d * (k + 0.5f) * 0.3f;
                // Each step is a separate box from the ground up to its own height, 2·PlanTh wide
                // and running from Inset to 1.3 out from the wall.
                WallBox(mb, Pt, n, a, cz - PlanTh, cz + PlanTh, Inset, 1.3000001f, fy, fy + yt, fy, st.WallV);
            }
            return;
        }

        var btn = Rng(ua + ClosetDoorW, ub - ClosetDoorW);
        if (r < 0.52)
        {
            var t = Pt(btn, Rng(1.6f, e - 1.6f), fy);
            BM("furn_fabric_warm").SolidBox(t + Vector3.up * 0.006f, new Vector3(1.6f, 0.012f, 2.3f),
                faceYaw + Rng(-15f, 15f));
            Put(OldPieces.Nightstand(ctx), t + Vector3.up * 0.012f, faceYaw + Rng(-20f, 20f));
            Put(LoungePieces.FloorLamp(ctx, false), Pt(btn + 0.9f, 0.6f, fy), faceYaw);
            // Unlike ChasmProp, this anchor has no random chance. It only needs the cap and the
            // storey range.
            if (lamps < 4 && storey >= 2 && storey <= 9)
            {
                ctx.Child($"LightAnchor_S_chasmlamp{lamps}_lamp",
                    Pt(btn + 0.9f, 0.6f, fy) + Vector3.up * 1.95f);
                lamps++;
            }
        }
        else if (r < 0.78)
        {
            // A single bed, head to the wall.
            var dd = HomeExtras.Bed(ctx);
            if (dd != null)
                Put(dd, Pt(btn, Inset + dd.HalfZ * WorldScale + 0.03f, fy), faceYaw);
        }
        else
        {
            // An office unit against the wall.
            var dsk = OfficePieces.Desk(ctx, ClosetDoorW, 0.7f, true);
            if (dsk != null)
                Put(dsk, Pt(btn, Inset + dsk.HalfZ * WorldScale + 0.03f, fy), faceYaw);
        }
    }

    /// <summary>
    /// Roll below 0.083 gives ChasmGreen above storey 2 and ChasmWarm otherwise. Roll below 0.208
    /// gives ChasmWarm. Anything else gives no tint. For example, 0.05 on storey 1 gives warm, and
    /// 0.3 gives "".
    /// </summary>
    private static string ChasmTint(float roll, int storey)
    {
        if (roll < 0.083f) return storey > 2 ? ChasmGreen : ChasmWarm;
        return roll < 0.208f ? ChasmWarm : "";
    }

    /// <summary>
    /// Creates the builder for a material key on first use. Later calls with the same key add to
    /// that same builder, so all chasm geometry gets merged by material.
    /// </summary>
    private static MeshBuilder BM(string key)
    {
        if (!below.TryGetValue(key, out var b)) below[key] = b = new MeshBuilder();
        return b;
    }

    private static MeshBuilder BMDark(string key)
    {
        if (!belowDark.TryGetValue(key, out var b)) belowDark[key] = b = new MeshBuilder();
        return b;
    }

    /// <summary>
    /// Emits an axis-aligned box in Pt space: u from ua to ub, offset from ea to eb, height from ya
    /// to yb. It has five faces (front, back, both ends and top) and no bottom. Boxes thinner than
    /// 0.004 on any axis are dropped.
    /// </summary>
    private static void WallBox(MeshBuilder mb, Func<float, float, float, Vector3> Pt, Vector3 n, Vector3 a,
        float ua, float ub, float ea, float eb, float ya, float yb, float vBase, float vScale)
    {
        // Side UVs use half the horizontal coordinate for U. V is the height above vBase divided
        // by vScale, so the texture stays continuous across boxes with the same vBase.
        Vector2 V(float h, float y) => new(h / 2f, (y - vBase) / vScale);
        if (ub - ua < 0.004f || eb - ea < 0.004f || yb - ya < 0.004f) return;
        mb.Quad(Pt(ua, eb, ya), Pt(ua, eb, yb), Pt(ub, eb, yb), Pt(ub, eb, ya), n, V(ua, ya), V(ua, yb), V(ub, yb), V(ub, ya));
        mb.Quad(Pt(ua, ea, ya), Pt(ua, ea, yb), Pt(ub, ea, yb), Pt(ub, ea, ya), -n, V(ua, ya), V(ua, yb), V(ub, yb), V(ub, ya));
        mb.Quad(Pt(ua, ea, ya), Pt(ua, ea, yb), Pt(ua, eb, yb), Pt(ua, eb, ya), -a, V(ea, ya), V(ea, yb), V(eb, yb), V(eb, ya));
        mb.Quad(Pt(ub, ea, ya), Pt(ub, ea, yb), Pt(ub, eb, yb), Pt(ub, eb, ya), a, V(ea, ya), V(ea, yb), V(eb, yb), V(eb, ya));
        mb.Quad(Pt(ua, ea, yb), Pt(ua, eb, yb), Pt(ub, eb, yb), Pt(ub, ea, yb), Vector3.up, new Vector2(ua, ea) / 2f, new Vector2(ua, eb) / 2f, new Vector2(ub, eb) / 2f, new Vector2(ub, ea) / 2f);
    }

    /// <summary>
    /// Registers the seven chasm material keys, each with a metal or fabric texture generator, two
    /// numeric settings, a flag and a base colour.
    /// </summary>
    internal static void RegisterChasmMaterials()
    {
        MaterialLibrary.Register(ChasmDuct, () => FurnitureTextureGen.Metal, 0.55f, 0f, false, new Color(0.78f, 0.78f, 0.76f), 1f);
        MaterialLibrary.Register(ChasmInsulation, () => FurnitureTextureGen.Fabric, 0.02f, 0f, false, new Color(0.95f, 0.8f, 0.36f), 1f);
        MaterialLibrary.Register(ChasmInsulationPink, () => FurnitureTextureGen.Fabric, 0.02f, 0f, false, new Color(0.92f, 0.62f, 0.64f), 1f);
        MaterialLibrary.Register(ChasmPipe, () => FurnitureTextureGen.Metal, 0.45f, 0f, false, new Color(0.62f, 0.2f, 0.17f), 1f);
        MaterialLibrary.Register(ChasmKraft, () => FurnitureTextureGen.Fabric, 0.05f, 0f, false, new Color(0.62f, 0.47f, 0.3f), 1f);
        MaterialLibrary.Register(ChasmRebar, () => FurnitureTextureGen.Metal, 0.25f, 0f, false, new Color(0.36f, 0.27f, 0.22f), 1f);
        MaterialLibrary.Register(ChasmSteel, () => FurnitureTextureGen.Metal, 0.35f, 0f, false, new Color(0.5f, 0.47f, 0.44f), 1f);
    }

    private static void BuildFloor(TileBuildContext ctx)
    {
        var spec = ctx.Spec;
        var hw = ctx.HalfW;
        var hd = ctx.HalfD;
        // Starts from the whole tile and cuts out every hole. What is left is a set of
        // non-overlapping rectangles that are solid floor.
        var rects = new List<Rect> { Rect.MinMaxRect(-hw, -hd, hw, hd) };
        foreach (var h in spec.Holes)
        {
            var hr = HoleRect(ctx, h);
            // Soft-rimmed holes get SoftEdgeR of extra clearance on every side, leaving room for
            // the rounded rim.
            if (SoftRim(ctx, h))
                hr = Rect.MinMaxRect(hr.xMin - SoftEdgeR, hr.yMin - SoftEdgeR, hr.xMax + SoftEdgeR, hr.yMax + SoftEdgeR);
            rects = Subtract(rects, hr);
        }

        foreach (var r in rects)
        {
            // Slivers under 0.01 are skipped. Each kept piece gets a floor quad at height 0 and a
            // 0.5-thick collider whose top is flush with the floor.
            if (r.width < 0.01f || r.height < 0.01f) continue;
            ctx.Mesh(ctx.FloorKey).FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, 0f, true, ctx.Biome.FloorUvScale);
            SafeTag(ctx.Collider(new Vector3(r.center.x, -0.25f, r.center.y), new Vector3(r.width, 0.5f, r.height)).gameObject,
                ctx.Biome.FloorTag);
        }

        // Holes are built only after the floor, once all the subtractions are done.
        foreach (var h in spec.Holes) BuildHole(ctx, h);
    }

    /// <summary>
    /// For soft rims, each span is pulled in by SoftEdgeR at any end that is not within 0.01 of the
    /// outer lo/hi bounds. Spans of 0.01 or less are dropped. With lo = 0 and hi = 5, span (0, 3)
    /// becomes (0, 3 - SoftEdgeR).
    /// </summary>
    private static List<(float, float)> Trim(List<(float, float)> spans, float lo, float hi, bool soft)
    {
        if (!soft) return spans;
        var result = new List<(float, float)>();
        foreach (var (a, b) in spans)
        {
            var sa = Mathf.Abs(a - lo) < 0.01f ? a : a + SoftEdgeR;
            var sb = Mathf.Abs(b - hi) < 0.01f ? b : b - SoftEdgeR;
            if (sb - sa > 0.01f) result.Add((sa, sb));
        }

        return result;
    }

    /// <summary>
    /// Depth is clamped to at least 0.05 before it is checked against 1.2.
    /// </summary>
    private static bool SoftRim(TileBuildContext ctx, FloorHole h) =>
        ctx.Biome.Id == "HOME" && !h.Fatal && Mathf.Max(0.05f, h.Depth) <= 1.2f &&
        !VanillaPools.Contains(h);

    /// <summary>
    /// Adds stairs down into a hole of depth d along its longest exposed edge. It only runs for
    /// depths from 0.35 to 2 on holes that are not fatal and not in tagged rooms.
    /// </summary>
    private static void ExitSteps(TileBuildContext ctx, FloorHole h, Rect r, float d)
    {
        if (d < 0.35f || d > 2f ||
            h.Fatal || ctx.Spec.Tags.Contains("sunkenlounge") || ctx.Spec.Tags.Contains("pitroom") || ctx.Spec.Tags.Contains("diving")) return;
        float bestRun = 0;
        (bool east, float axis, float sign, float lo, float hi) best = default;
        var spaShelf = ctx.Spec.Tags.Contains("poolShelf");
        foreach (var (east, axis, sign) in new[]
                 {
                     (true, r.yMax, 1f), (true, r.yMin, -1f),
                     (false, r.xMax, 1f), (false, r.xMin, -1f)
                 })
        {
            // The spa's step runs along the long south edge only.
            if (spaShelf && east && sign < 0) continue;
            // Exposed gives the stretches of this edge that stand open. The longest stretch over
            // all four edges wins.
            foreach (var (edgeLo, edgeHi) in Exposed(ctx, h, r, east, axis, sign))
                if (edgeHi - edgeLo > bestRun)
                {
                    bestRun = edgeHi - edgeLo;
                    best = (east, axis, sign, edgeLo, edgeHi);
                }
        }

        if (bestRun < 1.2f) return;
        // The stair is at most 2 wide and centred on the chosen stretch. Stretches shorter than
        // 1.2 get no stair.
        var run = Mathf.Min(2f, bestRun - FloodSlab);
        var along = (best.lo + best.hi) / 2f;
        // Steps are about 0.28 high. For d = 1.0, that gives ceil(3.57) - 1 = 3 treads with inner
        // = 0.25.
        var treads = Mathf.Max(1, Mathf.CeilToInt(d / 0.28f) - 1);
        var inner = d / (treads + 1);
        var rise = 0.38f;
        var vanillaPool = VanillaPools.Contains(h);
        var mb = ctx.Mesh(vanillaPool ? "vanilla_pool_tile" : SpaMosaic(ctx) ? "pr_mosaic" : ctx.FloorKey);
        var softRim = !vanillaPool && SoftRim(ctx, h);
        for (var i = 0; i < treads; i++)
        {
            // Every tread is a box from the hole floor -d up to height w. It reaches in from the
            // edge by 0.38·(i+1), so the boxes overlap into a staircase. For d = 1, the tops are
            // -0.25, -0.5 and -0.75, reaching 0.38, 0.76 and 1.14 in.
            var w = -d + inner * (treads - i);
            var ax = rise * (i + 1);
            var s = -best.sign; // step toward the room
            Vector3 c;
            Vector3 sz;
            if (best.east)
            {
                c = new Vector3(along, (-d + w) / 2f, best.axis + s * ax / 2f);
                sz = new Vector3(run, w + d, ax);
            }
            else
            {
                c = new Vector3(best.axis + s * ax / 2f, (-d + w) / 2f, along);
                sz = new Vector3(ax, w + d, run);
            }

            // On soft rims, the box bounds go to SoftStep instead. The four flags depend on
            // whether the edge runs along X or Z and on which side the step faces.
            if (softRim)
            {
                var ax_ = c.x - sz.x / 2;
                var bx = c.x + sz.x / 2;
                var az = c.z - sz.z / 2;
                var bz = c.z + sz.z / 2;
                if (best.east) SoftStep(ctx, ax_, az, bx, bz, -d, w, true, true, s < 0, s > 0);
                else SoftStep(ctx, ax_, az, bx, bz, -d, w, s < 0, s > 0, true, true);
            }
            else
            {
                // Vanilla pools use a fixed UV scale of 7. Every other hole uses the tile's floor
                // scale.
                mb.CarpetBox(c, sz, vanillaPool ? 7f : FloorUv(ctx));
                SafeTag(ctx.Collider(c, sz).gameObject, ctx.Biome.FloorTag);
            }
        }
    }

    internal static Rect HoleRect(TileBuildContext ctx, FloorHole h)
    {
        // The hole is clamped to stay 0.6 inside the tile edges. Each side is then grown to at
        // least HbFrontEndZ from its minimum, so a hole clamped to zero or negative size still has
        // that width.
        var x0 = Mathf.Max(h.X - h.SX / 2f, -ctx.HalfW + 0.6f);
        var x1 = Mathf.Min(h.X + h.SX / 2f, ctx.HalfW - 0.6f);
        var y0 = Mathf.Max(h.Z - h.SZ / 2f, -ctx.HalfD + 0.6f);
        var y1 = Mathf.Min(h.Z + h.SZ / 2f, ctx.HalfD - 0.6f);
        return Rect.MinMaxRect(x0, y0, Mathf.Max(x0 + HbFrontEndZ, x1), Mathf.Max(y0 + HbFrontEndZ, y1));
    }

    /// <summary>
    /// Splits each rectangle that overlaps h into up to four pieces: full-height strips left and
    /// right of h, and strips below and above h across only the overlapping X range. For r =
    /// (0,0)-(10,10) and h = (4,4)-(6,6), that gives (0,0,4,10), (6,0,10,10), (4,0,6,4) and
    /// (4,6,6,10).
    /// </summary>
    private static List<Rect> Subtract(List<Rect> rects, Rect h)
    {
        var result = new List<Rect>();
        foreach (var r in rects)
        {
            if (!r.Overlaps(h))
            {
                result.Add(r);
                continue;
            }

            if (h.xMin > r.xMin) result.Add(Rect.MinMaxRect(r.xMin, r.yMin, h.xMin, r.yMax));
            if (h.xMax < r.xMax) result.Add(Rect.MinMaxRect(h.xMax, r.yMin, r.xMax, r.yMax));
            var cx0 = Mathf.Max(r.xMin, h.xMin);
            var cx1 = Mathf.Min(r.xMax, h.xMax);
            if (h.yMin > r.yMin) result.Add(Rect.MinMaxRect(cx0, r.yMin, cx1, h.yMin));
            if (h.yMax < r.yMax) result.Add(Rect.MinMaxRect(cx0, h.yMax, cx1, r.yMax));
        }

        return result;
    }

    internal static bool SpaMosaic(TileBuildContext ctx) =>
        ctx.Biome.Id == "PR" && ctx.Spec.Tags.Contains("diving");
}
