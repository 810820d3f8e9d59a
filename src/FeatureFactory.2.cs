/*
 * Registers the seasonal materials and builds a Christmas great room: a procedurally modelled
 * tree, a looping spatial music source, a ring of sunken crewmate heads and sometimes a few sunken
 * furniture pieces. ChristmasRoom builds the tree first, then marks blocked cells in the context's
 * occupancy grid. Those cells are the tree square, a diagonal corner strip and each head, and the
 * stray furniture is only placed where a later walkability check still passes. Tree geometry is
 * appended to shared MeshBuilders fetched from ctx.Mesh by material key, so every bough, bulb and
 * gift under one key ends up in the same mesh. All randomness goes through ctx.Range, RangeInt,
 * Chance and Pick, so the order of these calls shapes the layout.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0 {
    internal static partial class FeatureFactory {
        /// <summary>Seasonal materials. Both needle materials share one generated texture;
        /// the skirt and the gift wraps use the shared worn fabric.</summary>
        internal static void RegisterChristmasMaterials() {
            // The needle texture is baked into the shared needleTex field only while it is still
            // null; whichever needle material asks first bakes it, and the other reuses it.
            MaterialLibrary.Register(Needles, () => needleTex ??= TexBake.Bake("BR_xmas_needles", 256, 128, NeedlePixel),
                CurbH, 0f, false, new Color(0.07f, 0.20f, 0.09f));
            // Same texture factory as Needles; only the base colour differs, a lighter green used
            // on alternate branches.
            MaterialLibrary.Register(NeedlesLight, () => needleTex ??= TexBake.Bake("BR_xmas_needles", 256, 128, NeedlePixel),
                CurbH, 0f, false, new Color(0.11f, 0.28f, 0.12f));
            // The skirt uses the worn fabric texture, tinted deep red through the base colour.
            MaterialLibrary.Register(Skirt, () => FurnitureTextureGen.Worn, 0.1f, 0f, false, new Color(0.46f, 0.035f, 0.045f));
            // Baubles take no texture (null factory) and differ only in the two scalars and base
            // colour.
            MaterialLibrary.Register(BaubleRed, null, 0.85f, 0.3f, false, new Color(0.62f, 0.04f, 0.05f));
            MaterialLibrary.Register(BaubleGold, null, 0.85f, 0.9f, false, new Color(0.85f, 0.66f, 0.3f));
            MaterialLibrary.Register(BaubleSilver, null, 0.9f, 0.95f, false, new Color(0.8f, 0.82f, 0.85f));
            // The three gift wraps pass the OutpostWall constant as the scalar where the other
            // materials pass literals.
            MaterialLibrary.Register(WrapRed, () => FurnitureTextureGen.Worn, OutpostWall, 0f, false, new Color(0.6f, 0.07f, 0.07f));
            MaterialLibrary.Register(WrapGreen, () => FurnitureTextureGen.Worn, OutpostWall, 0f, false, new Color(0.1f, 0.34f, 0.18f));
            MaterialLibrary.Register(WrapBlue, () => FurnitureTextureGen.Worn, OutpostWall, 0f, false, new Color(0.16f, 0.25f, 0.55f));
            MaterialLibrary.Register(Ribbon, null, 0.6f, 0.3f, false, new Color(0.9f, 0.86f, 0.78f));
            // Emissive LEDs and star: no base colour, emission colour and intensity only.
            MaterialLibrary.Register(LedRed, null, 0.8f, 0f, true,
                null, 1.1f, new Color(1f, 0.12f, 0.08f));
            MaterialLibrary.Register(LedGreen, null, 0.8f, 0f, true,
                null, 1.1f, new Color(0.15f, 1f, 0.25f));
            MaterialLibrary.Register(LedWarm, null, 0.8f, 0f, true,
                null, 1.1f, new Color(1f, 0.85f, 0.55f));
            MaterialLibrary.Register(Star, null, 0.8f, 0f, true,
                null, 2f, new Color(1f, 0.92f, 0.75f));
        }

        /// <summary>A great room with a Christmas tree at the centre: gifts around its
        /// foot, a looping music source, a ring of partly sunken crewmate heads staring
        /// at the tree and, sometimes, a few stray pieces of furniture sunk into the floor.</summary>
        private static void ChristmasRoom(TileBuildContext ctx, WallPlan plan) {
            // The tree height is capped at 3.4 and kept 0.6 below the ceiling, e.g. ceiling 3.0
            // gives 2.4 and ceiling 5.0 gives 3.4.
            float ceiling = ctx.H;
            float span = Mathf.Min(3.4f, ceiling - 0.6f);
            ChristmasTree(ctx, span);
            // Blocks a 3 by 3 square centred on the tree so nothing placed later can stand in it.
            ctx.Grid.Mark(OccupancyGrid.RectFromCenter(0, 0, 3f, 3f), Cell.Blocked);
            // Walks 0.5-step centres and blocks those whose x + z exceeds 8.4, a diagonal strip in
            // the +x/+z corner; e.g. (4.5, 4.5) sums to 9 and is blocked, (4, 4) sums to 8 and is
            // not.
            for (float x = 9f - ctx.HalfD - 0.5f; x < ctx.HalfW; x += 0.5f)
                for (float z = 9f - ctx.HalfW - 0.5f; z < ctx.HalfD; z += 0.5f)
                    if (x + z > 8.4f)
                        ctx.Grid.Mark(OccupancyGrid.RectFromCenter(x, z, 0.5f, 0.5f), Cell.Blocked);
            // The light anchor height scales with the tree height through DivingRimH, then is
            // raised by CurbH.
            ctx.Child("LightAnchor_RedXmas_omni", new Vector3(0f, span * DivingRimH + CurbH, 0f));
            GameObject music = ctx.Child("ChristmasTreeMusic", new Vector3(0f, 1.2f, 0f), null, 0);
            AudioSource src = music.AddComponent<AudioSource>();
            // The source does not start on its own when created; looping and 3D settings are set
            // before the ChristmasTreeMusic component is added.
            src.playOnAwake = false;
            src.loop = true;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 3f;
            // Linear rolloff runs from 3 out to a distance that grows with the room, e.g. W 20 and
            // D 16 give 20 * 0.8 + 4 = 20.
            src.maxDistance = Mathf.Max(ctx.Spec.W, ctx.Spec.D) * 0.8f + 4f;
            src.dopplerLevel = 0f;
            // In Unity 0 is the highest priority and 256 the lowest, so 170 ranks this source
            // below the default of 128.
            src.priority = 170;
            music.AddComponent<ChristmasTreeMusic>();

            // A few partly sunken crewmate heads, evenly spaced and jittered around a ring.
            int heads = ctx.RangeInt(4, 7);
            float ringYaw = ctx.Range(0f, 360f);
            string floor = ctx.FloorKey;
            // "R" with the invariant culture gives a round-trippable float with a '.' decimal on
            // any locale, since the value is embedded in the '|'-separated child name.
            string uv = ctx.Biome.FloorUvScale.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            for (int i = 0; i < heads; i++) {
                // Heads are spread evenly from a random start yaw, with ±18° jitter each; e.g.
                // five heads sit about 72° apart.
                float a = (ringYaw + i * 360f / heads + ctx.Range(-18f, 18f)) * Mathf.Deg2Rad;
                float d = ctx.Range(BeamY0, FireRoomOpeningTop);
                Vector3 base_ = new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                // A head closer than 1.2 to a wall is dropped, not retried, so fewer heads than
                // rolled may appear.
                if (Mathf.Abs(base_.x) > ctx.HalfW - 1.2f || Mathf.Abs(base_.z) > ctx.HalfD - 1.2f) continue;
                GameObject h = ctx.Child($"SunkCrewmate|{floor}|{uv}", base_);
                // Atan2(-x, -z) is the yaw that looks from the head back to the origin; e.g. a
                // head at (0, 0, 5) gets 180° and faces -z, then ±50° jitter is added.
                float tilt = Mathf.Atan2(-base_.x, -base_.z) * Mathf.Rad2Deg + ctx.Range(-50f, 50f);
                // The head faces roughly inward, towards the tree.
                h.transform.localRotation = Quaternion.Euler(0f, tilt, 0f)
                                            * Quaternion.Euler(ctx.Range(-22f, 22f), 0f, ctx.Range(-18f, 18f));
                // Each kept head blocks a 1.2 by 1.2 cell so the stray furniture avoids it.
                ctx.Grid.Mark(OccupancyGrid.RectFromCenter(base_.x, base_.z, 1.2f, 1.2f), Cell.Blocked);
            }

            // Sometimes a few stray furniture pieces sink into the floor, away from the
            // blocked strip and only where the ground is still walkable.
            if (ctx.Chance(OutpostWall)) {
                // Each factory call builds a fresh piece, and one is picked at random per
                // placement.
                var pool = new System.Func<TileBuildContext, FurniturePiece>[] {
                    OldPieces.OldChair, StoragePieces.Shelving,
                    HomePieces.Bookshelf, OldPieces.Nightstand,
                    OfficePieces.FilingCabinet, LoungePieces.Armchair
                };
                int n = ctx.RangeInt(1, 3);
                // At most 12 attempts are made to place the n pieces; any still unplaced when the
                // attempts run out are simply skipped.
                for (int tries = 0; n > 0 && tries < 12; tries++) {
                    float a = ctx.Range(0f, Mathf.PI * 2f);
                    // Distance starts at 4.2, outside the tree's blocked square, and stays 1.5
                    // inside the nearer wall.
                    float d = ctx.Range(4.2f, Mathf.Min(ctx.HalfW, ctx.HalfD) - 1.5f);
                    Vector2 c = new Vector2(Mathf.Cos(a) * d, Mathf.Sin(a) * d);
                    // c.y is the world z coordinate here, so this rejects centres reaching towards
                    // the blocked corner strip.
                    if (c.x + c.y > 7f) continue;
                    // The 2 by 2 footprint must be clear of every cell marked above: tree, strip
                    // and heads.
                    if (!ctx.Grid.IsWalkable(OccupancyGrid.RectFromCenter(c.x, c.y, 2f, 2f))) continue;
                    FurniturePiece p = pool[ctx.RangeInt(0, pool.Length)](ctx);
                    // A null or empty piece costs one attempt without lowering n.
                    if (p == null || p.IsEmpty) continue;
                    // Sink depth is 0.35 to 0.65, and tilt is up to 20° on each of two axes.
                    PlaceSunkPiece(ctx, p, c, ctx.Range(0f, 360f),
                        ctx.Range(0.35f, 0.65f),
                        new Vector2(ctx.Range(-20f, 20f), ctx.Range(-20f, 20f)));
                    n--;
                }
            }
        }

        private static void PlaceSunkPiece(TileBuildContext ctx, FurniturePiece p, Vector2 c,
            float yaw, float sink, Vector2 tilt) {
            // Forwards every argument unchanged to FurnitureFactory.PlaceSunk.
            FurnitureFactory.PlaceSunk(ctx, p, c, yaw, sink, tilt);
        }

        /// <summary>The tree: a wavy skirt disc with a trim ring, a wooden trunk stub, ten
        /// cone bands of needles with side branches, sub-boughs and random baubles, a
        /// spiral garland, gifts at the foot, LED bulbs, a star on top and colliders.</summary>
        private static void ChristmasTree(TileBuildContext ctx, float treeH) {
            // Skirt disc: 36 segments by 4 rings, gently rippled.
            static Vector3 S(int fz, int gc) {
                // Angle of segment fz out of 36; fz 36 lands on the same point as fz 0, so the
                // disc and its rim close.
                float a = fz * Mathf.PI * 2f / 36f;
                float gh = gc / 4f;
                // gh runs 0 to 1 from the inner to the outer ring, so the radius goes from 0.08 up
                // to 1.0.
                float go = 0.08f + gh * 0.92f;
                // A dome falling with gh² plus a ripple scaled by gh, so the inner edge is smooth;
                // e.g. gc 0 gives height 0.145, and gc 4 gives 0.015 ±0.025.
                float gs = 0.13f * (1f - gh * gh)
                        + 0.015f
                        + 0.025f * gh * Mathf.Sin(a * 9f + 0.7f) * Mathf.Sin(a * 4f);
                return new Vector3(Mathf.Cos(a) * go, gs, Mathf.Sin(a) * go);
            }

            MeshBuilder needle = ctx.Mesh(Needles), needleLo = ctx.Mesh(NeedlesLight);
            MeshBuilder wood = ctx.Mesh(WoodKey);
            MeshBuilder skirt = ctx.Mesh(Skirt);
            // The LED string indexes this array by w % 3 to cycle red, green and warm.
            MeshBuilder[] marks = new[] { ctx.Mesh(LedRed), ctx.Mesh(LedGreen), ctx.Mesh(LedWarm) };
            float top = treeH;
            // Full 1.05 radius up to BeamT, then a near-linear taper to 0.05 at the top; Clamp01
            // holds 0.05 above the top.
            float Radius(float da) => da <= BeamT ? 1.05f
                : 1.05f * Mathf.Pow(Mathf.Clamp01(1f - (da - BeamT) / (top - BeamT)), 0.95f) + 0.05f;
            for (int fz = 0; fz < 36; fz++) for (int gc = 0; gc < 4; gc++) {
                Vector3 s0 = S(fz, gc), s1 = S(fz + 1, gc), s2 = S(fz + 1, gc + 1), s3 = S(fz, gc + 1);
                // UVs are the planar x/z positions, so the fabric maps straight down onto the
                // disc.
                skirt.Quad(s0, s1, s2, s3, Vector3.up,
                    new Vector2(s0.x, s0.z), new Vector2(s1.x, s1.z),
                    new Vector2(s2.x, s2.z), new Vector2(s3.x, s3.z));
            }
            var rim = new List<Vector3>();
            // 37 outer-ring points (fz 0 to 36) close the loop, lifted 0.01 so the trim sits just
            // above the skirt edge.
            for (int fz = 0; fz <= 36; fz++) rim.Add(S(fz, 4) + Vector3.up * 0.01f);
            ctx.Mesh("home_trim").SweepTube(rim, 0.035f, 8, false, false);
            wood.Tube(new Vector3(0f, 0.1f, 0f), new Vector3(0f, 0.72f, 0f), 0.06f, 10, true);

            // Ten needle bands, each a shallow cone rising to its own apex.
            for (int c = 0; c < 10; c++) {
                // Band 0 sits at BeamT and band 9 at top - 0.45, evenly spaced by c / 9.
                float y = Mathf.Lerp(BeamT, top - 0.45f, c / 9f);
                float r = Radius(y);
                // Each apex rises the same fixed amount above its own band, (top - BeamT) /
                // FireRoomOpeningW * 1.6.
                float w = y + (top - BeamT) / FireRoomOpeningW * 1.6f;
                for (int fz = 0; fz < 14; fz++) {
                    float a0 = fz * Mathf.PI * 2f / 14f, a1 = (fz + 1) * Mathf.PI * 2f / 14f;
                    Vector3 p0 = new Vector3(Mathf.Cos(a0) * r * 0.78f, y, Mathf.Sin(a0) * r * 0.78f);
                    Vector3 p1 = new Vector3(Mathf.Cos(a1) * r * 0.78f, y, Mathf.Sin(a1) * r * 0.78f);
                    Vector3 apex = new Vector3(0f, w, 0f);
                    // Repeating the apex turns the quad into a triangle; its normal is the outward
                    // edge midpoint tilted up by Tread.
                    needle.Quad(p0, apex, apex, p1, ((p0 + p1) * 0.5f + Vector3.up * Tread).normalized,
                        Vector2.zero, Vector2.up, Vector2.up, Vector2.right);
                }
                // Side branches, more on the wider bands; some carry a bauble at the tip.
                int br = Mathf.Max(6, Mathf.RoundToInt(15f * r / 1.05f));
                float jit = ctx.Range(0f, 360f);
                for (int fz = 0; fz < br; fz++) {
                    // Per-branch jitter runs from -10° up to FireRoomOpeningW degrees.
                    float a = (jit + fz * 360f / br + ctx.Range(-10f, FireRoomOpeningW)) * Mathf.Deg2Rad;
                    Vector3 hor = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    float len = r * ctx.Range(0.92f, 1.08f);
                    float droop = ctx.Range(0.12f, RiseH) * len;
                    Vector3 root = new Vector3(0f, y + 0.18f, 0f) + hor * 0.05f;
                    Branch(fz % 2 == 0 ? needle : needleLo, root, hor, len, droop, Mathf.Clamp(0.32f * r, 0.12f, 0.36f));
                    if (ctx.Chance(OutpostWall)) {
                        // Approximates a point near the tip on the droop curve; the bauble is then
                        // hung so its top touches this point.
                        Vector3 tip = root + hor * (len * 0.86f) + Vector3.down * (droop * 0.74f + 0.06f);
                        float rad = ctx.Range(0.045f, 0.065f);
                        // BaubleRed has two of the four entries in the pick list.
                        var ball = ctx.Pick(new[] { BaubleRed, BaubleGold, BaubleSilver, BaubleRed });
                        Bauble(ctx.Mesh(ball), ctx.Mesh(BaubleGold), tip - Vector3.up * rad, rad);
                    }
                }
                // Sub-boughs between the side branches, on all but the top band.
                if (c < 9) {
                    // Integer division; e.g. br 15 gives 7 sub-boughs and br 6 gives the minimum
                    // of 5.
                    int sb = Mathf.Max(5, br / 2);
                    for (int fz = 0; fz < sb; fz++) {
                        // Half a step off from the same jit start, placing sub-boughs between the
                        // nominal branch angles.
                        float a = (jit + (fz + 0.5f) * 360f / sb) * Mathf.Deg2Rad;
                        Vector3 hor = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        // Sub-boughs pass sprigs false, so they get three segments and no further
                        // splits.
                        Bough(fz % 2 == 0 ? needleLo : needle, new Vector3(0f, y + 0.32f, 0f), hor,
                            r * SkylightWell, 0.1f * r, Mathf.Clamp(0.26f * r, 0.1f, 0.3f), false);
                    }
                }
            }

            // Spiral garland, five turns, just inside the branch tips.
            var garland = new List<Vector3>();
            for (int i = 0; i <= 160; i++) {
                // 161 points rise from 0.72 to top - GreatRoomFurred over five full turns, offset
                // by SwitchScale.
                float t = i / 160f, y = Mathf.Lerp(0.72f, top - GreatRoomFurred, t);
                float ang = t * 5f * 2f * Mathf.PI + SwitchScale;
                float rr = Radius(y) * 0.93f + SunPaintingChance * Mathf.Sin(t * 90f);
                garland.Add(new Vector3(Mathf.Cos(ang) * rr,
                    y - SunPaintingChance - 0.05f * Mathf.Abs(Mathf.Sin(t * 5f * 2f * Mathf.PI * 3f)),
                    Mathf.Sin(ang) * rr));
            }
            ctx.Mesh(BaubleGold).SweepTube(garland, 0.014f, 6, false, false);

            // Gifts around the foot: a wrapped box with a crossed ribbon and two ribbon ends.
            int gifts = ctx.RangeInt(3, 6);
            for (int i = 0; i < gifts; i++) {
                float ang = (i * 360f / gifts + ctx.Range(-20f, 20f)) * Mathf.Deg2Rad;
                float rr = ctx.Range(0.62f, 0.85f);
                // Width, height and depth are rolled separately, so boxes need not be cubes.
                Vector3 sz = new Vector3(ctx.Range(0.22f, 0.40f), ctx.Range(0.16f, 0.32f), ctx.Range(0.22f, 0.40f));
                var gift = new FurniturePiece("gift");
                gift.Top(ctx.Pick(new[] { WrapRed, WrapGreen, WrapBlue }),
                    new Vector3(0f, sz.y / 2f, 0f), sz, 0.008f);
                // One band is ThermoD thick in x and the other ThermoD thick in z; both are
                // slightly oversized so they stand proud of the wrap, and the second is raised
                // 0.002 so the bands don't coincide.
                gift.Box(Ribbon, new Vector3(0f, sz.y / 2f, 0f), new Vector3(ThermoD, sz.y + 0.004f, sz.z + 0.004f));
                gift.Box(Ribbon, new Vector3(0f, sz.y / 2f + 0.002f, 0f), new Vector3(sz.x + 0.008f, sz.y + 0.008f, ThermoD));
                foreach (float sgn in new[] { -1f, 1f }) // ribbon ends spring up above the lid
                    gift.Rod(Ribbon, new Vector3(0f, sz.y + 0.01f, 0f),
                        new Vector3(sgn * 0.06f, sz.y + 0.05f, sgn * PanelLift), 0.018f, 6, true);
                // Gifts nearer the trunk sit higher on the skirt dome; e.g. rr 0.7 gives 0.04 +
                // 0.1 * 0.51 ≈ 0.091.
                var gCenter = new Vector3(Mathf.Cos(ang) * rr, 0.04f + 0.1f * (1f - rr * rr), Mathf.Sin(ang) * rr);
                var gTilt = Quaternion.Euler(0f, ctx.Range(0f, 360f), 0f);
                var gMat = Matrix4x4.TRS(gCenter, gTilt, Vector3.one);
                // Each gift part is merged into the shared mesh for its material through the
                // gift's transform instead of becoming a separate object.
                foreach (var gp in gift.Parts)
                    ctx.Mesh(gp.Key).Append(gp.Value, gMat);
            }

            // Leader at the very tip.
            needleLo.Tube(new Vector3(0f, top - 0.5f, 0f), new Vector3(0f, top - 0.05f, 0f), 0.03f, 6, true);
            // LEDs: a six-turn spiral string cycling red, green and warm, then random extras.
            const int mnLeds = 150;
            // Dividing by mnLeds - 1 makes t reach exactly 1, so the string spans 0.57 to top -
            // Tread over six turns.
            for (int w = 0; w < mnLeds; w++) {
                float t = w / (float)(mnLeds - 1), y = Mathf.Lerp(0.57f, top - Tread, t);
                float ang = t * 6f * Mathf.PI * 2f + ctx.Range(-0.08f, 0.08f);
                float r = Radius(y) * ctx.Range(0.82f, 0.95f);
                Octa(marks[w % 3], new Vector3(Mathf.Cos(ang) * r, y - 0.05f, Mathf.Sin(ang) * r), 0.03f);
            }
            // 70 extra bulbs at random heights and angles, slightly smaller than the string bulbs.
            for (int i = 0; i < 70; i++) {
                float y = ctx.Range(0.52f, top - 0.5f), ang = ctx.Range(0f, Mathf.PI * 2f);
                float r = Radius(y) * ctx.Range(0.85f, 1.02f);
                Octa(marks[ctx.RangeInt(0, 3)], new Vector3(Mathf.Cos(ang) * r, y - ctx.Range(0.05f, 0.18f), Mathf.Sin(ang) * r), 0.0255f);
            }

            // Star: a flat five-point star with both faces pulled to a shallow point.
            MeshBuilder star = ctx.Mesh(Star);
            // The star centre sits CurbT above the tree top.
            Vector3 centre = new Vector3(0f, top + CurbT, 0f);
            for (int fz = 0; fz < 10; fz++) {
                float a0 = fz * Mathf.PI / 5f + Mathf.PI * 0.5f, a1 = (fz + 1) * Mathf.PI / 5f + Mathf.PI * 0.5f;
                // Ten points alternate between an outer radius of 0.21 and an inner radius of
                // 0.085; the +π/2 start puts the first outer point straight up in the x/y plane.
                float b0 = fz % 2 == 0 ? 0.21f : 0.085f,
                      b1 = fz % 2 == 0 ? 0.085f : 0.21f;
                var p0 = centre + new Vector3(Mathf.Cos(a0) * b0, Mathf.Sin(a0) * b0, 0f);
                var p1 = centre + new Vector3(Mathf.Cos(a1) * b1, Mathf.Sin(a1) * b1, 0f);
                foreach (float sgn in new[] { -1f, 1f }) {
                    // Each rim edge forms a triangle with a point pulled 0.055 forward or back,
                    // giving the star its two shallow faces.
                    var pn = centre + Vector3.forward * (0.055f * sgn);
                    var cross = Vector3.Cross(p0 - pn, p1 - pn);
                    var n = cross.normalized;
                    // When the cross product faces inward, the normal is flipped and the vertex
                    // order swapped, so the winding matches the outward normal.
                    if (Vector3.Dot(n, Vector3.forward * sgn) < 0f) { // both faces point outward
                        n = -n;
                        star.Quad(pn, p1, p0, p0, n, Vector2.zero, Vector2.one, Vector2.up, Vector2.up);
                    } else {
                        star.Quad(pn, p0, p1, p1, n, Vector2.zero, Vector2.up, Vector2.one, Vector2.one);
                    }
                }
            }

            // Stem from the tip up to the star.
            ctx.Mesh(BaubleGold).Tube(new Vector3(0f, top - 0.08f, 0f), centre - Vector3.up * 0.06f, 0.012f, 6, true);

            // SoundClear is on only for these two collider calls and then reset, so later
            // colliders are unaffected.
            ctx.SoundClear = true;
            // A wide box covers the foot from 0 to 1.7, and a narrow box covers 1.7 up to the top;
            // e.g. top 3.4 puts the upper box's centre at 2.55 with a height of 1.7.
            ctx.Collider(new Vector3(0f, 0.85f, 0f), new Vector3(1.5f, 1.7f, 1.5f));
            ctx.Collider(new Vector3(0f, (1.7f + top) / 2f, 0f), new Vector3(0.8f, top - 1.7f, 0.8f));
            ctx.SoundClear = false;
        }

        /// <summary>A drooping bough with sub-sprigs.</summary>
        private static void Branch(MeshBuilder mb, Vector3 root, Vector3 dir, float len, float droop, float width) {
            // The sprig-carrying form of Bough.
            Bough(mb, root, dir, len, droop, width, true);
        }

        private static void Bough(MeshBuilder mb, Vector3 root, Vector3 dir, float len, float droop, float width, bool sprigs) {
            // The centreline drops by droop * u², reaching the full droop at the tip.
            Vector3 Mid(float u) => root + dir * (len * u) + Vector3.down * (droop * u * u);
            Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
            // Six segments when sprigs are on, three when off.
            int seg = sprigs ? 6 : 3;
            for (int fz = 0; fz < seg; fz++) {
                float ua = fz / (float)seg, ub = (fz + 1) / (float)seg;
                // The half-width tapers linearly from width / 2 at the root to 0.1 * width at the
                // tip.
                float ha = width * (1f - 0.8f * ua) / 2f, hb = width * (1f - 0.8f * ub) / 2f;
                Vector3 ma = Mid(ua), mb2 = Mid(ub);
                foreach (float sgn in new[] { -1f, 1f }) {
                    // Edge points drop by 0.45 of the half-width, so each segment pair forms a
                    // downward-opening vault.
                    Vector3 a = ma + side * (sgn * ha) + Vector3.down * (ha * 0.45f);
                    Vector3 b = mb2 + side * (sgn * hb) + Vector3.down * (hb * 0.45f);
                    var n = Vector3.Cross(mb2 - ma, a - ma).normalized;
                    if (n.y < 0f) n = -n; // needle vaults face up
                    // Both windings, so the bough reads as solid from above and below.
                    mb.Quad(ma, mb2, b, a, n, new Vector2(ua, 0f), new Vector2(ub, 0f), new Vector2(ub, 1f), new Vector2(ua, 1f));
                    mb.Quad(ma, a, b, mb2, -n, new Vector2(ua, 0f), new Vector2(ua, 1f), new Vector2(ub, 1f), new Vector2(ub, 0f));
                }
            }
            // Recursion stops after one level, because sub-sprigs are built with sprigs false.
            if (!sprigs) return;
            // Four sub-sprigs split off to both sides at two points along the bough.
            foreach (float u0 in new[] { 0.35f, 0.65f }) {
                foreach (float sgn in new[] { -1f, 1f }) {
                    // Leans mostly sideways with some forward, flattened to horizontal before
                    // normalising.
                    Vector3 sub = dir * 0.55f + side * sgn * 0.65f; sub.y = 0f;
                    // Sprig length shrinks along the bough: u0 0.35 gives 0.35 * len, and u0 0.65
                    // gives 0.29 * len.
                    Bough(mb, Mid(u0), sub.normalized, len * (0.42f - u0 * 0.2f), droop * 0.35f, width * 0.5f, false);
                }
            }
        }

        /// <summary>Bauble: a lathed sphere with a small cap and a hanger wire.</summary>
        private static void Bauble(MeshBuilder ball, MeshBuilder cap, Vector3 c, float r) {
            var profile = new List<Vector2>();
            for (int fz = 0; fz <= 8; fz++) {
                // Nine profile points sweep from the bottom pole to the top pole; x is kept at
                // least 0.001 so the poles don't collapse to zero radius.
                float a = -Mathf.PI / 2f + fz * Mathf.PI / 8f;
                profile.Add(new Vector2(Mathf.Max(0.001f, Mathf.Cos(a) * r), r + Mathf.Sin(a) * r));
            }
            // The profile spans heights 0 to 2r from a base r below c, so the sphere is centred on
            // c.
            ball.Lathe(c - Vector3.up * r, profile, 12, 0f);
            // The cap sits near the sphere's top at 0.88r.
            cap.Cylinder(c + Vector3.up * (r * 0.88f), r * 0.32f, r * 0.3f, 8, true, false, 1f);
            // The hanger wire runs 0.07 up from just above the cap.
            cap.Tube(c + Vector3.up * (r * 1.15f), c + Vector3.up * (r * 1.15f + 0.07f), 0.003f, 4, false);
        }

        /// <summary>One octahedral LED bulb.</summary>
        private static void Octa(MeshBuilder mb, Vector3 c, float r) {
            var d = new[] { Vector3.right, Vector3.forward, Vector3.left, Vector3.back };
            for (int fz = 0; fz < 4; fz++) {
                // Each of the four horizontal edge pairs is joined to an upper and a lower tip,
                // giving eight triangles.
                var a = c + d[fz] * r;
                var b = c + d[(fz + 1) % 4] * r;
                foreach (var tip in new[] { Vector3.up, Vector3.down }) {
                    // The tips stand 1.3 times the radius away, so the bulb is slightly elongated.
                    var t = c + tip * r * 1.3f;
                    // The repeated tip turns the quad into a triangle; its normal is the
                    // normalised sum of its three direction vectors.
                    mb.Quad(a, b, t, t, (d[fz] + d[(fz + 1) % 4] + tip).normalized,
                        Vector2.zero, Vector2.right, Vector2.up, Vector2.up);
                }
            }
        }
    }
}
