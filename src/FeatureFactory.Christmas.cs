/*
 * Builds the outpost's Christmas room: it registers the tree's materials, reserves floor space,
 * and then emits all the tree geometry into per-material MeshBuilders fetched from ctx.Mesh by
 * key. ChristmasRoom sizes the tree from the room height and calls ChristmasTree. It then blocks
 * the centre and one corner on ctx.Grid, adds a looping 3D music source, rings the tree with sunk
 * crewmates and sometimes places sunk furniture. The grid marks must come before the furniture
 * loop, because that loop only accepts spots the grid still reports as walkable. Every random
 * value comes from ctx, so reordering its Range, Chance and Pick calls changes which draw feeds
 * which value.
 */
using DunGen;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Builds the outpost's Christmas room: the lit tree with its gifts
    /// and music, the crewmates sunk around it and the odd sunk piece of
    /// furniture.
    /// </summary>
    static partial class FeatureFactory
    {
        /// <summary>
        /// Registers every material the Christmas tree and its gifts draw.
        /// </summary>
        internal static void RegisterChristmasMaterials()
        {
            // Both needle materials share one texture cached in needleTex, so it is baked on the
            // first request and reused after that, and the two differ only in colour.
            MaterialLibrary.Register(Needles, () => needleTex
                ?? (needleTex = TexBake.Bake("BR_xmas_needles", 256, 128,
                    FeatureFactory.NeedlePixel)), 0.15f, 0f, false,
                new Color(0.07f, 0.2f, 0.09f));
            MaterialLibrary.Register(NeedlesLight, () => needleTex
                ?? (needleTex = TexBake.Bake("BR_xmas_needles", 256, 128,
                    FeatureFactory.NeedlePixel)), 0.15f, 0f, false,
                new Color(0.11f, 0.28f, 0.12f));
            MaterialLibrary.Register(Skirt, () => FurnitureTextureGen.Worn, 0.1f, 0f,
                false, new Color(0.46f, 0.035f, 0.045f));
            // Baubles and the ribbon pass no texture and use only colour and their numeric
            // settings.
            MaterialLibrary.Register(BaubleRed, null, 0.85f, 0.3f, false,
                new Color(0.62f, 0.04f, 0.05f));
            MaterialLibrary.Register(BaubleGold, null, 0.85f, 0.9f, false,
                new Color(0.85f, 0.66f, 0.3f));
            MaterialLibrary.Register(BaubleSilver, null, 0.9f, 0.95f, false,
                new Color(0.8f, 0.82f, 0.85f));
            MaterialLibrary.Register(WrapRed,
                () => FurnitureTextureGen.Worn,
                0.35f, 0f, false, new Color(0.6f, 0.07f, 0.07f));
            MaterialLibrary.Register(WrapGreen,
                () => FurnitureTextureGen.Worn,
                0.35f, 0f, false, new Color(0.1f, 0.34f, 0.18f));
            MaterialLibrary.Register(WrapBlue,
                () => FurnitureTextureGen.Worn,
                0.35f, 0f, false, new Color(0.16f, 0.25f, 0.55f));
            MaterialLibrary.Register(Ribbon, null, 0.6f, 0.3f, false, new Color(0.9f, 0.86f, 0.78f));
            // The LED and star materials pass true and an extra number before their colour, where
            // every earlier registration passes false.
            MaterialLibrary.Register(LedRed, null, 0.8f, 0f, true, null, 1.1f, new Color(1.0f, 0.12f, 0.08f));
            MaterialLibrary.Register(LedGreen, null, 0.8f, 0f, true, null, 1.1f, new Color(0.15f, 1.0f, 0.25f));
            MaterialLibrary.Register(LedWarm, null, 0.8f, 0f, true, null, 1.1f, new Color(1.0f, 0.85f, 0.55f));
            MaterialLibrary.Register(Star, null, 0.8f, 0f, true, null, 2f, new Color(1f, 0.92f, 0.75f));
        }


        private static void ChristmasRoom(TileBuildContext ctx, WallPlan plan)
        {
            // Worked example: with ctx.H at 3.5 the tree is 2.9 tall, and with ctx.H at 5 it is
            // capped at 3.4.
            float tx = ctx.H;

            float treeH = Mathf.Min(3.4f, tx - 0.6f);
            ChristmasTree(ctx, treeH);

            // Blocks a 3 by 3 square around the trunk so that nothing else is placed under the
            // tree.
            ctx.Grid.Mark(OccupancyGrid.RectFromCenter(0f, 0f, 3f, 3f), Cell.Blocked);

            // Blocks 0.5 cells in the +x/+y corner where x + y > 8.4. For example, with both
            // half-extents at 6 both loops run from 2.5 up to 5.5, and a cell such as (4.5, 4.5)
            // is blocked.
            for (float x = 9f - ctx.HalfD - 0.5f; x < ctx.HalfW; x += 0.5f)
            {
                for (float y = 9f - ctx.HalfW - 0.5f; y < ctx.HalfD; y += 0.5f)
                {
                    if (x + y > 8.4f)
                        ctx.Grid.Mark(OccupancyGrid.RectFromCenter(x, y, 0.5f, 0.5f), Cell.Blocked);
                }
            }

            // The red light anchor partway up the tree.
            ctx.Child("LightAnchor_RedXmas_omni",
                new Vector3(0f, treeH * 0.45f + 0.15f, 0f));
            // A speaker under the tree plays its music.
            GameObject carol = ctx.Child("ChristmasTreeMusic", new Vector3(0f, BrickUv, 0f), null, 0);
            AudioSource song = carol.AddComponent<AudioSource>();
            song.playOnAwake = false;
            song.loop = true;
            song.spatialBlend = 1f;
            song.rolloffMode = AudioRolloffMode.Linear;
            song.minDistance = 3f;
            // The hearing range grows with the larger floor side, so a 12 by 10 room gives 12 ×
            // 0.8 + 4 = 13.6.
            song.maxDistance = Mathf.Max(ctx.Spec.W, ctx.Spec.D) * 0.8f + 4f;
            song.dopplerLevel = 0f;
            song.priority = 170;
            // playOnAwake is off, so nothing in this method starts playback.
            carol.AddComponent<ChristmasTreeMusic>();

            // Crewmates sunk into the floor in a ring around the tree.
            int lampCount = ctx.RangeInt(4, 7);
            float lampPhase = ctx.Range(0f, 360f);
            string deepKey = ctx.FloorKey;
            // The floor key and its UV scale travel in the name.
            string fieldCut = ctx.Biome.FloorUvScale.ToString("R", CultureInfo.InvariantCulture);
            for (int i = 0; i < lampCount; i++)
            {
                // The bearings are spaced evenly from a random phase and jittered by ±18°. For
                // example, 5 crewmates with phase 30 sit near 30°, 102°, 174°, 246° and 318°.
                float bearing = (lampPhase + i * 360f / lampCount + ctx.Range(-18f, 18f)) * Mathf.Deg2Rad;
                // A radius of 2.6 to 3.8 keeps each crewmate outside the blocked 3 by 3 centre,
                // whose half-width is 1.5.
                float r = ctx.Range(2.6f, 3.8f);
                Vector3 lp = new Vector3(Mathf.Cos(bearing) * r, 0, Mathf.Sin(bearing) * r);
                // A crewmate within BrickUv of the tile edge is skipped, not moved, so fewer than
                // lampCount may appear.
                if (Mathf.Abs(lp.x) > ctx.HalfW - BrickUv || Mathf.Abs(lp.z) > ctx.HalfD - BrickUv)
                    continue;
                // The floor key and its UV scale are joined with '|' into the name. The "R" format
                // with the invariant culture keeps the number round-trippable whatever the locale.
                GameObject lamp = ctx.Child("SunkCrewmate|" + deepKey + "|" + fieldCut, lp);
                // Roughly facing the tree, with a random tilt.
                float lean = Mathf.Atan2(-lp.x, -lp.z) * Mathf.Rad2Deg + ctx.Range(-50f, 50f);
                // The yaw is multiplied on the left, so the random pitch and roll tilt the
                // crewmate in its own frame before it is turned.
                lamp.transform.localRotation = Quaternion.Euler(0f, lean, 0f)
                    * Quaternion.Euler(ctx.Range(-22f, 22f), 0f, ctx.Range(-18f, 18f));
                ctx.Grid.Mark(OccupancyGrid.RectFromCenter(lp.x, lp.z, BrickUv, BrickUv), Cell.Blocked);
            }

            // The sunk furniture: proper pieces rising from the deep
            // floor.
            if (ctx.Chance(0.35f))
            {
                var pool = new Func<TileBuildContext, FurniturePiece>[]
                {
                    OldPieces.OldChair, StoragePieces.Shelving, HomePieces.Bookshelf,
                    OldPieces.Nightstand, OfficePieces.FilingCabinet, LoungePieces.Armchair
                };
                int placed = ctx.RangeInt(1, 3);
                // The loop makes at most 12 tries, and rejected spots use up tries, so fewer than
                // the chosen count may be placed.
                for (int a = 0; placed > 0 && a < 12; a++)
                {
                    float bearing = ctx.Range(0f, Mathf.PI * 2f);
                    // For example, with half-extents of 7 and 6 the radius is drawn from 4.2 to
                    // 4.5.
                    float r = ctx.Range(4.2f, Mathf.Min(ctx.HalfW, ctx.HalfD) - 1.5f);
                    Vector2 c = new Vector2(Mathf.Cos(bearing) * r, Mathf.Sin(bearing) * r);
                    // This rejects spots in the corner blocked above and any 2 by 2 area that is
                    // already taken. The grid's y axis is the world z used in the rest of the
                    // method.
                    if (c.x + c.y > 7f
                        || !ctx.Grid.IsWalkable(OccupancyGrid.RectFromCenter(c.x, c.y, 2f, 2f)))
                        continue;
                    // A builder that returns null or an empty piece does not lower the count still
                    // to place, so the loop simply tries again.
                    FurniturePiece build = pool[ctx.RangeInt(0, pool.Length)](ctx);
                    if (build == null || build.IsEmpty)
                        continue;
                    PlaceSunkPiece(ctx, build, c, ctx.Range(0f, 360f),
                        ctx.Range(OutpostWall, 0.65f),
                        new Vector2(ctx.Range(-20f, 20f), ctx.Range(-20f, 20f)));
                    placed--;
                }
            }
        }


        private static void PlaceSunkPiece(TileBuildContext ctx, FurniturePiece p,
            Vector2 c, float yaw, float sink, Vector2 tilt)
        {
            // Passes every argument straight through to FurnitureFactory.PlaceSunk.
            FurnitureFactory.PlaceSunk(ctx, p, c, yaw, sink, tilt);
        }


        private static void ChristmasTree(TileBuildContext ctx, float treeH)
        {
            // Skirt profile: ring step nl of 36, radial step nx of 4, with a
            // gentle wave along the rim.
            Vector3 S(int nl, int nx)
            {
                // S maps ring step nl (36 per turn) and radial step nx (0 to 4) to a skirt point.
                // At nx 0 the radius is 0.08 and the height 0.145, and at nx 4 the radius is 1 and
                // the height is 0.015 plus a wave of at most 0.025.
                float a = nl * 2f * Mathf.PI / 36f;
                float t = nx / 4f;
                float r = 0.08f + t * 0.92f;
                float y = 0.13f * (1f - t * t) + 0.015f + 0.025f * t * Mathf.Sin(a * 9f + 0.7f) * Mathf.Sin(a * 4f);
                return new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
            }
            MeshBuilder dark = ctx.Mesh(Needles);
            MeshBuilder lit = ctx.Mesh(NeedlesLight);
            MeshBuilder trunk = ctx.Mesh(WoodKey);
            MeshBuilder skirt = ctx.Mesh(Skirt);
            var ledMat = new MeshBuilder[] { ctx.Mesh(LedRed), ctx.Mesh(LedGreen), ctx.Mesh(LedWarm) };
            float top = treeH;
            // Radius is a flat 1.05 up to 0.42, then narrows to SlabD at the top. With top 3.4, a
            // height of 1.91 is halfway up and gives about 1.05 × 0.5^0.95 ≈ 0.54 plus SlabD.
            float Radius(float h) => h <= 0.42f ? 1.05f
                : 1.05f * Mathf.Pow(Mathf.Clamp01(1f - (h - 0.42f) / (top - 0.42f)), 0.95f) + SlabD;

            // Skirt: a flat frilled disc hiding the tree's footprint.
            for (int s = 0; s < 36; s++)
                for (int i2 = 0; i2 < 4; i2++)
                {
                    // At s = 35, step s + 1 has angle 2π, so the last quad meets the first and the
                    // disc closes. The UVs are the planar x/z coordinates.
                    Vector3 sa = S(s, i2), sb = S(s + 1, i2), sc = S(s + 1, i2 + 1), sd = S(s, i2 + 1);
                    skirt.Quad(sa, sb, sc, sd, Vector3.up, new Vector2(sa.x, sa.z), new Vector2(sb.x, sb.z),
                        new Vector2(sc.x, sc.z), new Vector2(sd.x, sd.z));
                }

            // Trim around the skirt's rim, and the trunk.
            {
                var ribbon = new List<Vector3>();
                // The 37 rim points repeat the first angle at the end, so the trim tube closes,
                // and it sits 1 cm above the skirt.
                for (int iL = 0; iL <= 36; iL++) ribbon.Add(S(iL, 4) + Vector3.up * 0.01f);
                ctx.Mesh(PlateKey).SweepTube(ribbon, 0.035f, 8, false, false);
                trunk.Tube(new Vector3(0, 0.1f, 0), new Vector3(0, 0.72f, 0), 0.06f, 10, true);
            }
            for (int t = 0; t < 10; t++)
            {
                // Ten tiers are spread evenly from 0.42 to 0.45 below the top.
                float u = Mathf.Lerp(0.42f, top - 0.45f, t / 9f);
                float r = Radius(u);
                // Each tier's cone peaks 1.6 tier-spacings above its base. With top 3.4 that is
                // about 0.48 above.
                float along = u + (top - 0.42f) / 10f * 1.6f;

                for (int l = 0; l < 14; l++)
                {
                    float l0 = l * 2 * Mathf.PI / 14, l1 = (l + 1) * 2 * Mathf.PI / 14;
                    Vector3 pa = new Vector3(Mathf.Cos(l0) * r * 0.78f, u, Mathf.Sin(l0) * r * 0.78f);
                    Vector3 pb = new Vector3(Mathf.Cos(l1) * r * 0.78f, u, Mathf.Sin(l1) * r * 0.78f);
                    Vector3 apex = new Vector3(0f, along, 0f);
                    // Each quad repeats the apex, so it draws a triangle. Fourteen of them form a
                    // cone at 78% of the radius, with normals tilted upward.
                    dark.Quad(pa, apex, apex, pb, ((pa + pb) * 0.5f + Vector3.up * 0.4f).normalized,
                        Vector2.zero, Vector2.up, Vector2.up, Vector2.right);
                }

                // The branch count follows the radius: 1.05 gives 15, and 0.4 gives round(5.7) =
                // 6, which is also the floor.
                int onTier = Mathf.Max(6, Mathf.RoundToInt(15f * r / 1.05f));
                float o = ctx.Range(0f, 360f);
                for (int a = 0; a < onTier; a++)
                {
                    float bearing = (o + a * 360f / onTier + ctx.Range(-10f, 10f)) * Mathf.Deg2Rad;
                    Vector3 dir = new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing));
                    float len = r * ctx.Range(0.92f, 1.08f);
                    float droop = ctx.Range(0.12f, 0.24f) * len;
                    Vector3 root = new Vector3(0, u + 0.18f, 0) + dir * 0.05f;
                    Branch(a % 2 == 0 ? dark : lit, root, dir, len, droop, Mathf.Clamp(0.32f * r, 0.12f, 0.36f));

                    // Some branches carry a bauble near the tip.
                    if (ctx.Chance(0.35f))
                    {
                        // Bough lowers a point at fraction w by droop × w². At 0.86 that is droop
                        // × 0.74, so the bauble hangs 6 cm below the bent branch near its tip.
                        Vector3 hang = root + dir * (len * 0.86f) + Vector3.down * (droop * 0.74f + 0.06f);
                        float rr = ctx.Range(0.045f, 0.065f);
                        string[] baubles = { BaubleRed, BaubleGold, BaubleSilver, BaubleRed };
                        string bm = ctx.Pick(baubles);
                        // The centre passed in is hang minus rr, and Bauble lathes its ball upward
                        // from one radius below that centre. The ball therefore spans from hang −
                        // 2rr up to hang, with its top at the hang point.
                        Bauble(ctx.Mesh(bm), ctx.Mesh(BaubleGold), hang - Vector3.up * rr, rr);
                    }
                }

                // A shorter inner layer of boughs on every tier but the top.
                if (t < 9)
                {
                    // The inner boughs sit half a step between the outer branches, 0.32 above the
                    // tier base, at 70% of the length and without sprigs.
                    int tight = Mathf.Max(5, onTier / 2);
                    for (int q = 0; q < tight; q++)
                    {
                        float bearing = (o + (q + 0.5f) * 360f / tight) * Mathf.Deg2Rad;
                        Vector3 dir = new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing));
                        Bough(q % 2 == 0 ? lit : dark, new Vector3(0, u + 0.32f, 0), dir,
                            r * 0.7f, 0.1f * r, Mathf.Clamp(0.26f * r, 0.1f, 0.3f), false);
                    }
                }
            }

            // Gold garland spiralling down the tree.
            var garland = new List<Vector3>();
            // The garland uses 161 points over 5 turns, from 0.72 to 0.6 below the top, at 93% of
            // the silhouette radius with a small wobble.
            for (int g = 0; g <= 160; g++)
            {
                float k = g / 160f;
                float gy = Mathf.Lerp(0.72f, top - 0.6f, k);
                float ga = k * 5f * 2f * Mathf.PI + 1.3f;
                float gr = Radius(gy) * 0.93f + 0.04f * Mathf.Sin(k * 90f);
                // The height drops by SlabD × |sin(30πk)|, so the strand sags between 31 points
                // where the sine is zero.
                garland.Add(new Vector3(Mathf.Cos(ga) * gr,
                    gy - 0.04f - SlabD * Mathf.Abs(Mathf.Sin(k * 5f * 2f * Mathf.PI * 3f)),
                    Mathf.Sin(ga) * gr));
            }
            ctx.Mesh(BaubleGold).SweepTube(garland, 0.014f, 6, false, false);

            // Wrapped gifts under the tree.
            {
                // The gifts are spread evenly around the trunk, each jittered by ±20°.
                int gifts = ctx.RangeInt(3, 6);
                for (int gi = 0; gi < gifts; gi++)
                {
                    float gb = (gi * 360f / gifts + ctx.Range(-20f, 20f)) * Mathf.Deg2Rad;
                    float gd = ctx.Range(0.62f, 0.85f);
                    Vector3 size = new Vector3(ctx.Range(0.22f, 0.4f), ctx.Range(0.16f, 0.32f), ctx.Range(0.22f, 0.4f));
                    var gift = new FurniturePiece("gift");
                    string wrap = ctx.Pick(new[] { WrapRed, WrapGreen, WrapBlue });
                    // Each gift is built with its base at y = 0 and is moved into place only when
                    // it is appended.
                    gift.BevelBox(wrap, new Vector3(0f, size.y / 2f, 0f), size, 0.008f);
                    // The two ribbon bands are a few millimetres larger than the box, and the
                    // second is raised 2 mm so it does not fight the first.
                    gift.Box(Ribbon, new Vector3(0f, size.y / 2f, 0f),
                        new Vector3(0.035f, size.y + 0.004f, size.z + 0.004f));
                    gift.Box(Ribbon, new Vector3(0f, size.y / 2f + 0.002f, 0f),
                        new Vector3(size.x + 0.008f, size.y + 0.008f, 0.035f));
                    foreach (float bow in new[] { -1f, 1f })
                        gift.Rod(Ribbon, new Vector3(0f, size.y + 0.01f, 0f),
                            new Vector3(bow * 0.06f, size.y + 0.05f, bow * 0.02f), 0.018f, 6, true);
                    // The height follows the skirt's slope. At gd 0.62, 0.04 + 0.1 × (1 − 0.384) ≈
                    // 0.10, which matches the skirt's height at that radius.
                    Matrix4x4 place = Matrix4x4.TRS(
                        new Vector3(Mathf.Cos(gb) * gd, 0.04f + 0.1f * (1f - gd * gd), Mathf.Sin(gb) * gd),
                        Quaternion.Euler(0f, ctx.Range(0f, 360f), 0f), Vector3.one);
                    // Each part of the gift is appended to the room mesh under the same material
                    // key.
                    foreach (KeyValuePair<string, MeshBuilder> part in gift.Parts)
                        ctx.Mesh(part.Key).Append(part.Value, place);
                }
            }

            // The tree's leader up to the star.
            lit.Tube(new Vector3(0, top - 0.5f, 0), new Vector3(0, top - SlabD, 0), 0.03f, 6, true);

            // Lights: bulbs on a spiral, then more scattered at random.
            {
                const int N = 150;
                for (int i = 0; i < N; i++)
                {
                    // The 150 bulbs climb 6 turns, cycling red, green and warm by index, and sit
                    // at 82–95% of the radius, inside the needles.
                    float h = i / (float)(N - 1);
                    float sy = Mathf.Lerp(0.57f, top - 0.4f, h);
                    float un = h * 6f * 2f * Mathf.PI + ctx.Range(-0.08f, 0.08f);
                    float rr = Radius(sy) * ctx.Range(0.82f, 0.95f);
                    Octa(ledMat[i % 3], new Vector3(Mathf.Cos(un) * rr, sy - SlabD, Mathf.Sin(un) * rr), 0.03f);
                }

                // Seventy more bulbs are scattered at random heights and angles, up to 2% outside
                // the silhouette and hanging lower.
                for (int j = 0; j < 70; j++)
                {
                    float sy = ctx.Range(0.52f, top - 0.5f);
                    float un = ctx.Range(0f, Mathf.PI * 2f);
                    float rr = Radius(sy) * ctx.Range(0.85f, 1.02f);
                    Octa(ledMat[ctx.RangeInt(0, 3)],
                        new Vector3(Mathf.Cos(un) * rr, sy - ctx.Range(SlabD, 0.18f), Mathf.Sin(un) * rr), 0.0255f);
                }
            }

            // Star
            MeshBuilder star = ctx.Mesh(Star);
            Vector3 starC = new Vector3(0, top + 0.14f, 0);
            for (int p = 0; p < 10; p++)
            {
                // The ten star vertices step 36° from straight up. Even steps reach out 0.21 and
                // odd steps reach in 0.085, so a point faces up.
                float r1 = p * 3.1415927f / 5f + Mathf.PI * 0.5f;
                float r2 = (p + 1) * 3.1415927f / 5f + Mathf.PI * 0.5f;
                float le = p % 2 == 0 ? 0.21f : 0.085f;
                float le2 = p % 2 == 0 ? 0.085f : 0.21f;
                Vector3 tip = starC + new Vector3(Mathf.Cos(r1) * le, Mathf.Sin(r1) * le, 0);
                Vector3 sk = starC + new Vector3(Mathf.Cos(r2) * le2, Mathf.Sin(r2) * le2, 0);
                foreach (float side in new[] { -1f, 1f })
                {
                    // Each edge forms a triangle with an apex 5.5 cm in front of or behind the
                    // centre, giving a two-sided pyramid star.
                    Vector3 ap = starC + Vector3.forward * (0.055f * side);
                    Vector3 nn = Vector3.Cross(tip - ap, sk - ap).normalized;
                    // If the cross product points away from this apex's side, the winding is
                    // reversed along with the normal, so each face stays front-facing outward.
                    if (Vector3.Dot(nn, Vector3.forward * side) < 0)
                    {
                        nn = -nn;
                        star.Quad(ap, sk, tip, tip, nn, Vector2.zero, Vector2.one, Vector2.up, Vector2.up);
                    }
                    else
                        star.Quad(ap, tip, sk, sk, nn, Vector2.zero, Vector2.up, Vector2.one, Vector2.one);
                }
            }
            // A thin gold stem joins the top of the leader to the underside of the star.
            ctx.Mesh(BaubleGold).Tube(new Vector3(0, top - 0.08f, 0), starC - Vector3.up * 0.06f, 0.012f, 6, true);

            // Colliders for the skirt level and the upper tree.
            {
                // SoundClear is true only around these two Collider calls.
                ctx.SoundClear = true;
                // The lower box spans 0 to 1.7 over the skirt and the wide tiers. The upper box,
                // 0.8 wide, fills 1.7 to top. With top 3.4 it is centred at 2.55 and is 1.7 tall.
                ctx.Collider(new Vector3(0, 0.85f, 0), new Vector3(1.5f, 1.7f, 1.5f));
                ctx.Collider(new Vector3(0, (1.7f + top) / 2f, 0), new Vector3(0.8f, top - 1.7f, 0.8f));
                ctx.SoundClear = false;
            }
        }


        // ---------------------------------------------- sub-primitives
        private static void Branch(MeshBuilder mb, Vector3 root, Vector3 dir, float len, float droop, float width)
        {
            // A branch is a bough with sprigs enabled.
            Bough(mb, root, dir, len, droop, width, true);
        }

        // A bough: a double-sided bent sheet drooping from its root and
        // narrowing toward the tip. With sprigs, four smaller boughs branch
        // off its outer half.
        private static void Bough(MeshBuilder mb, Vector3 root, Vector3 dir, float len, float droop, float width, bool sprigs)
        {
            // Mid gives the bent centreline: it moves w × len along dir and drops droop × w².
            Vector3 Mid(float w) => root + dir * (len * w) + Vector3.down * (droop * w * w);
            // side is horizontal only because every caller passes a flat dir.
            Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
            int segs = sprigs ? 6 : 3;
            for (int i = 0; i < segs; i++)
            {
                float w0 = (float)i / segs, w1 = (float)(i + 1) / segs;
                // The half-width narrows to 20% at the tip. A width of 0.3 gives 0.15 at the root
                // and 0.03 at the end.
                float h0 = width * (1f - 0.8f * w0) / 2f, h1 = width * (1f - 0.8f * w1) / 2f;
                Vector3 a = Mid(w0), b = Mid(w1);
                foreach (float s in new[] { -1f, 1f })
                {
                    // The outer edges are lowered by 45% of the half-width, which gives the sheet
                    // a V-shaped cross-section.
                    Vector3 p = a + side * (s * h0) + Vector3.down * (h0 * 0.45f);
                    Vector3 q2 = b + side * (s * h1) + Vector3.down * (h1 * 0.45f);
                    Vector3 n = Vector3.Cross(b - a, p - a).normalized;
                    // The normal is flipped to point upward, so that the first quad is the top
                    // face.
                    if (n.y < 0)
                        n = -n;
                    mb.Quad(a, b, q2, p, n,
                        new Vector2(w0, 0), new Vector2(w1, 0), new Vector2(w1, 1), new Vector2(w0, 1));
                    // The same quad is emitted again with reversed winding and a negated normal,
                    // so the bough can be seen from below.
                    mb.Quad(a, p, q2, b, -n,
                        new Vector2(w0, 0), new Vector2(w0, 1), new Vector2(w1, 1), new Vector2(w1, 0));
                }
            }
            if (!sprigs)
                return;
            // Four sprigs start at fractions OutpostWall and 0.65, one on each side, heading 55%
            // forward and 65% sideways. They do not recurse further, because sprigs is false.
            foreach (float anc in new[] { OutpostWall, 0.65f })
                foreach (float side2 in new[] { -1f, 1f })
                {
                    Vector3 d = dir * 0.55f + side * side2 * 0.65f;
                    d.y = 0f;
                    // The sprig length shrinks with anchor distance, so at 0.65 it is len × 0.29.
                    Bough(mb, Mid(anc), d.normalized, len * (0.42f - anc * 0.2f), droop * 0.35f, width * 0.5f, false);
                }
        }

        private static void Bauble(MeshBuilder ball, MeshBuilder cap, Vector3 c, float r)
        {
            var prof = new List<Vector2>();
            for (int i = 0; i <= 8; i++)
            {
                // Nine profile points run from the bottom pole to the top pole, at π/8 apart.
                float th = -Mathf.PI / 2f + i * Mathf.PI / 8f;
                // The radius is clamped to 0.001 so the poles never collapse to a zero radius.
                prof.Add(new Vector2(Mathf.Max(0.001f, Mathf.Cos(th) * r), r + Mathf.Sin(th) * r));
            }
            // The profile's y runs from 0 to 2r, so lathing from c − r centres the sphere on c.
            ball.Lathe(c - Vector3.up * r, prof, 12, 0f);
            // The cap sits near the top of the ball, and a 7 cm wire rises above it.
            cap.Cylinder(c + Vector3.up * (r * 0.88f), r * 0.32f, r * 0.3f, 8, true, false, 1f);
            cap.Tube(c + Vector3.up * (r * 1.15f), c + Vector3.up * (r * 1.15f + 0.07f), 0.003f, 4, false);
        }

        private static void Octa(MeshBuilder mb, Vector3 c, float r)
        {
            // The four equator directions are joined to an apex above and below the centre. That
            // gives eight triangles, each apex stretched to 1.3 times the radius vertically.
            Vector3[] eq = { Vector3.right, Vector3.forward, Vector3.left, Vector3.back };
            for (int i = 0; i < 4; i++)
            {
                Vector3 a = c + eq[i] * r;
                Vector3 b = c + eq[(i + 1) % 4] * r;
                foreach (Vector3 v in new[] { Vector3.up, Vector3.down })
                {
                    Vector3 t = c + v * r * 1.3f;
                    // Each face's normal is the sum of its two equator directions and its pole
                    // direction, which roughly matches the face.
                    mb.Quad(a, b, t, t, (eq[i] + eq[(i + 1) % 4] + v).normalized,
                        Vector2.zero, Vector2.right, Vector2.up, Vector2.up);
                }
            }
        }
    }
}
