/*
 * Builds the small wall, floor and ceiling details of one tile, and Apply runs the whole
 * decoration pass for it. Each feature method returns false when it cannot find room and true once
 * it has emitted geometry. Wall features pick a face, search it for a free span, claim that span
 * on the shared WallPlan and then emit meshes through ctx.Mesh under material keys. Because claims
 * persist on the plan, the order of calls in Apply decides which features get wall space first.
 * Apply builds the plan and trim, sorts tiles by tag and biome (several branches return early),
 * then rolls how many generic details and set pieces to place.
 */
using System;
using System.Collections.Generic;
using DunGen.Adapters;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
        // poster: a paper sheet on a wall with a thin frame
        static bool Poster (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // Up to 20 attempts; each draws a new face and height, and the poster gives up after
            // the last one fails.
            for (int a = 0; a < 20; a++)
            {
                var f	= PickFace (ctx, plan, 1.4100001f				, false);
                // A null face ends the feature at once instead of spending the remaining attempts.
                if (f == null) return false;
                var h	= ctx.Range(1f, 1.3f);
                // The searched band is the poster's height plus 0.05 above and below; with h = 1.3
                // it runs from 1.25 to 2.57.
                if (FindSpan(ctx, plan, f, 0.81f				, h - 0.05f				, h + 1.22f				+ 0.05f				, WallBand, out float u))
                {
                    // The claim uses the same padded band as the search, so later features keep
                    // that margin clear of the poster.
                    plan.ClaimWall(f, u, u + 0.81f				, h - 0.05f				, h + 1.22f				+ 0.05f				);
                    FaceQuad(ctx.Mesh(Key (PosterKey, PaperKey)), f, u, u + 0.81f				, h, h + 1.22f				, 0.01f					, true);
                    FaceOutline(ctx.Mesh(ctx.Biome.TrimKey), f, u, u + 0.81f				, h, h + 1.22f				, 0.025f					, 0.012f					);
                    return true;
                }
            }
            return false;
        }

        // exit sign: a framed panel above an arch opening
        static bool ExitSign (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // Gathers every arch opening on every face, perimeter ones included, paired with the
            // face that owns it.
            var list	= new List<KeyValuePair < WallFace, OpeningRecord>>();
            foreach (WallFace f in plan.Faces) foreach (OpeningRecord o in f.Openings) if (o.Kind == TileSocket.Arch) list.Add(new KeyValuePair<WallFace, OpeningRecord> (f, o));
            if (list.Count == 0) return false;
            var pick	=  list[ctx.RangeInt(0, list.Count)];
            WallFace f2	= pick.Key;
            OpeningRecord o2	= pick.Value;
            // The sign bar sits 0.16 above the opening top; an arch topping out at 2.2 puts the
            // bar at 2.36.
            var bar	= o2.Top + 0.06f					+ 0.1f					;
            var top	= bar + HalfWallT				;
            // Skips the sign when its top would come within 0.1 of the ceiling height.
            if (top > ctx.H - 0.1f) return false;
            // Converts the opening centre into a lateral position along the face so the sign
            // centres over the arch.
            var u	= f2.Lateral(o2.Center);
            // Checks a 0.7-wide span centred on the arch, the same width as the backing box built
            // below.
            if (!plan.WallFree(f2, u - 0.35f				, u + 0.35f				, bar, top, 0f, 0.12f					)) return false;
            plan.ClaimWall(f2, u - 0.35f				, u + 0.35f				, bar, top);
            var yaw	= WallPlan.Yaw(f2.A);
            // The backing box is centred halfway between bar and top, 0.7 wide and 0.04 deep.
            ctx.Mesh(ctx.Biome.TrimKey).SolidBox(f2.Point(u, PanelLift, (bar + top) * 0.5f), new Vector3(0.7f						, top - bar				, 0.04f						), yaw, 1f, true, false);
            // The sign face is 0.6 wide, inset 0.05 on each side of the box and by PanelLift top
            // and bottom.
            FaceQuad(ctx.Mesh(Key(SignKey, MetalKey)), f2					, u - 0.3f						, u + 0.3f						, bar + PanelLift			, top - PanelLift			, 0.041f					, true);
            return true;
        }

        // door plate: a framed sign panel beside an inner arch opening
        static bool DoorPlate (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            var list	= new List<KeyValuePair < WallFace, OpeningRecord>>();
            // Unlike the exit sign, only arches not on the tile perimeter qualify.
            foreach (WallFace f in plan.Faces) foreach (OpeningRecord o in f.Openings) if (o.Kind == TileSocket.Arch							&& !o.Perimeter) list.Add(new KeyValuePair<WallFace, OpeningRecord> (f, o));
            if (list.Count == 0) return false;
            var pick	=  list[ctx.RangeInt(0, list.Count)];
            WallFace f2	= pick.Key;
            OpeningRecord o2	= pick.Value;
            var u	= f2.Lateral(o2.Center);
            // A coin flip puts the plate on either side of the opening.
            var side	= ctx.Chance(0.5f) ? 1f : -1f;
            // The plate centre sits 0.3 beyond the opening edge; a 1.2-wide arch puts it 0.9 from
            // the arch centre.
            var mid	= u + side * (o2.Width / 2f + 0.3f);
            // The plate is 0.28 wide and runs from height ClosetW to 1.7; the same rectangle is
            // checked, claimed, drawn and outlined.
            if (!plan.WallFree(f2, mid - 0.14f				, mid + 0.14f				, ClosetW, 1.7f, 0.05f, 0.12f					)) return false;
            plan.ClaimWall(f2, mid - 0.14f				, mid + 0.14f				, ClosetW, 1.7f);
            FaceQuad(ctx.Mesh(Key(SignKey, MetalKey)), f2				, mid - 0.14f				, mid + 0.14f				, ClosetW, 1.7f, 0.008f					, true);
            FaceOutline(ctx.Mesh(ctx.Biome.TrimKey), f2, mid - 0.14f, mid + 0.14f, ClosetW, 1.7f, PanelLift, 0.01f);
            return true;
        }

        // floor drain: a dark square on the floor with three metal bars across it
        static bool FloorDrain (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // The drain centre is kept 0.8 inside each tile half-extent.
            var mx	= ctx.HalfW - 0.8f					;
            var mz	= ctx.HalfD - 0.8f					;
            // Tiles too small to leave more than WallBand of room on an axis get no drain.
            if (mx <= WallBand || mz <= WallBand) return false;
            for (int a = 0; a < 20; a++)
            {
                var u	= ctx.Range(-mx, mx);
                var v	= ctx.Range(-mz, mz);
                // The square is 0.5 on each side, with its lower corner WallBand below the drawn
                // point on both axes.
                var r	= new Rect(u - WallBand, v - WallBand, 0.5f, 0.5f);
                // Only the floor grid is consulted here; the wall plan plays no part in floor
                // placement.
                if (ctx.Grid.IsFree(r))
                {
                    ctx.Mesh(VoidKey).FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, VoidLift, true, Tread);
                    // Three bars at offsets −0.15, 0 and +0.15 from v, each 0.03 thick and inset
                    // 0.03 from the square's sides.
                    for (int bar = -1; bar <= 1; bar++)
                    {
                        var barV	= v + bar * 0.15f;
                        ctx.Mesh(MetalKey).FlatRect(r.xMin + 0.03f, barV - 0.015f, r.xMax - 0.03f, barV + 0.015f, 0.006f, true, Tread);
                    }
                    return true;
                }
            }
            return false;
        }

        // high vent: a slatted grille near the top of a wall
        static bool VentGrille (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // The grille top sits 0.25 below the ceiling and the grille is 0.68 wide.
            float top	= ctx.H - 0.25f				, width = 0.68f			;
            var bottom	= top - 0.4f				;
            // The grille is 0.4 tall, so this rejects ceilings below 3.05.
            if (bottom < 2.4f) return false;
            for (int a = 0; a < 20; a++)
            {
                var f	= PickFace (ctx, plan, 1.28f				, false);
                if (f == null) return false;
                // The search band adds 0.05 above and below the grille, and the outline drawn
                // later fits inside that padding.
                if (FindSpan(ctx, plan, f, width				, bottom - 0.05f				, top				+ 0.05f				, 0.2f, out float u))
                {
                    plan.ClaimWall(f, u, u + width				, bottom - 0.05f				, top				+ 0.05f				);
                    FaceQuad(ctx.Mesh(MetalKey), f, u, u + width				, bottom, top				, 0.008f					, false);
                    for (int sl = 0; sl < 5; sl++)
                    {
                        // Five slats start 0.06 above the bottom at 0.07 spacing; the last spans
                        // 0.34 to 0.365, inside the 0.4 grille.
                        var v	= bottom + 0.06f					+ sl * 0.07f				;
                        FaceQuad(ctx.Mesh(VoidKey), f, u + 0.06f				, u + width				- 0.06f				, v, v + 0.025f					, 0.012f					, false);
                    }
                    // The outline extends 0.03 beyond the grille on every side.
                    FaceOutline(ctx.Mesh(ctx.Biome.TrimKey), f, u - 0.03f				, u + width				+ 0.03f				, bottom - 0.03f				, top				+ 0.03f				, 0.03f					, 0.02f					);
                    return true;
                }
            }
            return false;
        }

        // ceiling stain: a dark damp patch just under the ceiling
        static bool CeilingStain (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // The stain radius is drawn first so the rectangle search can ask for a square of
            // twice that size.
            var r	= ctx.Range(0.5f				, 1.2f);
            if (!RandomRect(ctx, 2f * r, 2f * r, 0.4f				, out Rect p)) return false;
            // The blob sits 0.005 below the ceiling and faces down, so it shows from the floor.
            Blob(  ctx, ctx.Mesh(Key (StainKey, VoidKey)), p.center, r, ctx.H - 0.005f					, 14, Vector3.down);
            return true;
        }

        // wall stain: a dark ragged band low on a wall
        static bool WallStain (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            for (int a = 0; a < 20; a++)
            {
                var f	= PickFace (ctx, plan, 1.2f				, false);
                if (f == null) return false;
                // Stain width is 1 to 2, and the claimed band always runs from 0.135 to 0.9 high.
                var w	= ctx.Range(1f, 2f);
                if (FindSpan(ctx, plan, f, w, 0.135f					, 0.9f				, 0.12f					, out float u))
                {
                    plan.ClaimWall(f, u, u + w, 0.135f					, 0.9f				);
                    StainBand(ctx.Mesh(Key (StainKey, VoidKey)), f, u, u + w, ctx.Range(0.4f, 0.9f), ctx.Range(0f, 6f));
                    return true;
                }
            }
            return false;
        }

        // dead panel: a dark overlay on one full ceiling panel cell outside the no-panel zones
        static bool DeadPanelOverlay (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // Cells are drawn at random up to 10 times, so the same cell can be tried more than
            // once.
            var cells	= PanelCells(   ctx);
            for (int a = 0; a < 10 && cells.Count > 0; a++)
            {
                Vector2 c	= cells[   ctx.RangeInt(0, cells.Count)];
                // Cells whose centre lies in a no-panel zone are rejected; HangingTile adds such
                // zones.
                if (!ctx.NoPanelZones.Exists(z => z.Contains(c)))
                {
                    // The overlay is 0.6 by 1.2 centred on the cell, PanelLift below the ceiling.
                    ctx.Mesh(ctx.Biome.DeadPanelKey).FlatRectUnit(c.x - 0.3f				, c.y - 0.6f				, c.x + 0.3f				, c.y + 0.6f				, ctx.H - PanelLift				, false);
                    return true;
                }
            }
            return false;
        }

        // hanging tile: a ceiling tile dropped at one edge, sagging below the ceiling line
        static bool HangingTile (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // Requires a ceiling height of at least 3.8.
            if (ctx.H < 3.8f) return false;
            if (!RandomRect(ctx, 1.296f				, 1.296f				, 0.5f				, out Rect cell)) return false;
            var c	= cell.center;
            // One of four horizontal directions is chosen as the way the tile drops.
            Vector3 outward	= ctx.RangeInt(0, 4) switch { 0 => Vector3.right, 1 => Vector3.left, 2 => Vector3.forward, _ => Vector3.back };
            // The cross product with up gives the horizontal axis along the hinge edge.
            Vector3 along	= Vector3.Cross(Vector3.up, outward);
            var bottom	= new Vector3(c.x, ctx.H - 0.03f				, c.y);
            // The hinge edge runs through the cell centre and is 0.81 long; the free edge sits
            // 0.81 out along the outward direction.
            var near	= bottom + outward * 0.81f				;
            var left	= bottom - along * 0.405f					;
            var right	= bottom + along * 0.405f					;
            // Both far corners drop 0.16, tilting the tile down from the hinge.
            var tipNear	= near + along * 0.405f					+ Vector3.down * 0.16f					;
            var tipFar	= near - along * 0.405f					+ Vector3.down * 0.16f					;
            var n	= Vector3.Cross(right - left, tipFar - left).normalized;
            // The normal is flipped whenever it points up, so the quad always faces the floor
            // whichever direction was chosen.
            if (n.y > 0f) n = -n;
            ctx.Mesh(ctx.CeilingKey).Quad(left, right, tipNear, tipFar,    n, Uv(left), Uv(right), Uv(tipNear), Uv(tipFar));
            // Registering the cell stops DeadPanelOverlay from placing an overlay on it later.
            ctx.NoPanelZones.Add(cell);
            return true;
        }

        // wallpaper peel: a strip curling away from the wall at its lower end, beside a
        // full-height seam
        static bool WallpaperPeel (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            if (ctx.H < 3f) return false;
            // The strip runs from 0.6 up to 0.3 below the ceiling; ceilings under 3 are rejected
            // first.
            var top	= ctx.H - 0.3f					;
            for (int a = 0; a < 20; a++)
            {
                var f	= PickFace (ctx, plan, 1f				, false);
                if (f == null) return false;
                if (FindSpan(ctx, plan, f, 0.3f					, 0.6f				, top, 0.15f, out float u))
                {
                    plan.ClaimWall(f, u, u + 0.3f					, 0.6f				, top);
                    // The top of the curl is drawn at a random height between 1.6 and 2.4.
                    var drop	= ctx.Range(1.6f				, 2.4f);
                    // At that top height the strip lies 0.004 off the wall, and at 0.6 it stands
                    // 0.035 out, so it curls away at the bottom.
                    ctx.Mesh(ctx.WallKey).Quad(f.Point(u, 0.004f						, drop	), f.Point(u, 0.035f					, 0.6f				), f.Point(u + 0.3f					, 0.035f					, 0.6f				), f.Point(u + 0.3f					, 0.004f						, drop	), f.N, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f));
                    // A 0.016-wide seam runs the full wall height, centred on the strip's left
                    // edge.
                    FaceQuad(ctx.Mesh(ctx.Biome.TrimKey), f, u - 0.008f					, u + 0.008f					, 0f, ctx.H, 0.006f					, false);
                    return true;
                }
            }
            return false;
        }

        // exposed studs: a dark patch of wall with bare studs and rails in front of it
        static bool ExposedStuds (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            for (int a = 0; a < 20; a++)
            {
                var f	= PickFace (ctx, plan, 1.5f				, false);
                if (f == null) return false;
                // Width is drawn between 1 and ClosetW and height between ClosetW and HallHW.
                var w	= ctx.Range(1f, ClosetW);
                var h	= ctx.Range(ClosetW, HallHW);
                // The upper bound clamps to 0.5 on low ceilings, which can push the top too high;
                // the next check then retries.
                var bot	= ctx.Range(0.5f				, Mathf.Max(0.5f				, ctx.H - h - 0.4f				));
                // Rejects patches whose top would come within 0.3 of the ceiling.
                if (bot + h > ctx.H - 0.3f) continue;
                if (FindSpan(ctx, plan, f, w, bot - 0.05f					, bot + h				+ 0.05f					, 0.2f, out float u))
                {
                    plan.ClaimWall(f, u, u + w, bot - 0.05f					, bot + h				+ 0.05f					);
                    FaceQuad(ctx.Mesh(VoidKey), f, u, u + w, bot, bot + h				, 0.004f					, false);
                    MeshBuilder stud	= ctx.Mesh(Key (WoodKey, MetalKey));
                    var yaw	= WallPlan.Yaw(f.A);
                    // At least two studs, plus one per 0.4 of width; w = 1.0 gives 3 studs at u +
                    // 0.08, u + 0.5 and u + 0.92.
                    var beams	= Mathf.Max(2, Mathf.FloorToInt(w / 0.4f				) + 1);
                    for (int b = 0; b < beams; b++)
                    {
                        var lo	= u + 0.08f						+ b * (w - 0.16f				) / (beams - 1);
                        stud.SolidBox(f.Point(lo, 0.025f					, bot + h				/ 2f), new Vector3 (0.05f					, h				, 0.05f					), yaw, 1f, true, false);
                    }

                    // a bottom and a top rail across the studs
                    for (int rail = 0; rail < 2; rail++)
                    {
                        // The two rails are centred 0.03 inside the bottom and top of the patch,
                        // each 0.06 tall and spanning the full width.
                        var v	= bot + 0.03f					+ rail * (h - 0.06f				);
                        stud.SolidBox(f.Point(u + w				/ 2f, 0.025f						, v), new Vector3 (w				, 0.06f					, 0.05f					), yaw, 1f, true, false);
                    }
                    return true;
                }
            }
            return false;
        }

        // fake door keys for the tile's biome: door, frame and hardware keys, hardware size and offset
        internal static (string Door, string Wood, string Gap, UnityEngine.Vector3 Size, float Dx) FakeDoorStyle (TileBuildContext ctx)
            => ctx.Biome.Id != "OFF"
            ? (DoorKey, WoodKey, BrassKey, new Vector3(0.06f, 0.06f, 0.07f), 0f)
            : ("office_door", ctx.Biome.TrimKey, MetalKey, new Vector3 (CurbH, 0.03f, 0.06f), -0.06f);

        /// <summary>
        /// Entry point for decorating a tile; the WallPlan and trim are built before any early
        /// return, so every branch starts with trim in place.
        /// </summary>
        public static void Apply (TileBuildContext ctx)
        {
            var plan	= WallPlan.Build(ctx);
            TrimBuilder.Build (ctx, plan);
            TileSize size	 = Classify(ctx);
            // Tagged tiles are decorated entirely by their own builder and skip all the generic
            // steps below.
            if (ctx.Spec.Tags.Contains("async")) { AsyncOutpost(ctx); return; }

            if (ctx.Spec.Tags.Contains("speakerroom")) { SpeakerRoom(ctx); return; }

            // home entrance: a speaker on a perimeter face along the east side playing the home track
            if (ctx.Spec.Tags.Contains(HomeEntranceTag)) { HomeEntrance(ctx); var hx = ctx.HalfW; var hz = ctx.HalfD; var hg = new WallFace {
                    O = new Vector3(hx - 0.1f, 0f, 0.5f), N = Vector3.left, A = Vector3.forward, Len = hz - 2f, Perimeter = true}; var hp = new WallPlan {H = ctx.H}; hp.Faces.Add(hg); WallSpeaker(ctx, hp, true, HomeTrack, 3f); return; }

            // The remaining tag branches still return early, but they take the shared plan so they
            // can claim wall space.
            if (ctx.Spec.Tags.Contains(PoolEntranceTag)) { PoolEntrance(ctx, plan); return; }

            if (ctx.Spec.Tags.Contains(ChristmasTag)) { ChristmasRoom(ctx, plan); return; }

            // Arch rooms also get a speaker and a 4% chance of a painting before returning.
            if (ctx.Spec.Tags.Contains("rohnerarch")) { RohnerArchRoom(ctx, plan, size); WallSpeaker(ctx, plan, true, null, -1f); if (ctx.Chance(0.04f					)) SunPainting(ctx, plan, 1.3f); return; }

            // preset rooms
            if (ctx.Spec.Tags.Contains("fireroom")) FireRoom(ctx, plan);
            // Preset room tags do not return, so one tile can carry several presets and still get
            // the generic features.
            if (ctx.Spec.Tags.Contains("pitroom")) ConversationPit(ctx, plan);
            if (ctx.Spec.Tags.Contains("sunkenlounge")) SunkenLounge(ctx, plan);
            if (ctx.Spec.Tags.Contains("platformroom")) PlatformRoom(ctx, plan);

            if (ctx.Spec.Tags.Contains(PowerlineTag)) PowerlineRoom(ctx, plan);

            if (ctx.Biome.Id == "PR") PoolroomsStructure(ctx, plan);
            if (ctx.Biome.Id == "OFF") OfficeStructure(ctx, plan);

            // home structure draws from its own random stream
            if (ctx.Biome.Id == "HOME") ctx.OwnStream(4251258, () => HomeStructure(ctx, plan));
            // With a cove, the speaker height argument is 0.4 below the cove's lower edge;
            // otherwise −1 is passed.
            WallSpeaker(ctx, plan, false, null, ctx.Cove > 0f ? ctx.H - ctx.Cove - 0.4f				: -1f);
            if (ctx.Chance(0.04f					)) SunPainting(ctx, plan, 1.75f);
            BreakerSlot(ctx, plan);
            // HOME, PR and POOL tiles finish in their biome routine; OFF runs its routine and then
            // continues to the generic rolls.
            if (ctx.Biome.Id == "HOME") { ApplyHome(ctx, plan, size); return; }
            if (ctx.Biome.Id == "PR") { ApplyPoolrooms(ctx, plan, size); return; }
            if (ctx.Biome.Id == "POOL") { ApplyPool(ctx, plan, size); return; }
            if (ctx.Biome.Id == "OFF") ApplyOffice(ctx, plan, size);
            if (ctx.Biome.Id == "L0D")
            {
                WallGrime(ctx, plan);
                WallTears(ctx, plan);
                Cupboards(ctx, plan, size, true, false);
                ctx.OwnStream(52753, () => CeilingGrime(ctx));
            }

            // Level 0 staples: wood rail, cupboards, wall outlets, switch plates
            if (ctx.Biome.Id == "L0" || ctx.Biome.Id == "L0D")
            {
                // L0D details run inside ctx.OwnStream, while L0 draws them from the main random
                // sequence.
                if (ctx.Biome.Id == "L0D") ctx.OwnStream(14580241, () => Level0Details(ctx, plan, size));
                else Level0Details(   ctx, plan, size);
                // The wood rail chance is 0.4 on L0 and 0.3 on L0D.
                if (ctx.Chance(ctx.Biome.Id == "L0" ? 0.4f				: 0.3f)) WoodRail(ctx, plan);
                if (ctx.Biome.Id == "L0" && ctx.Chance(0.4f				)) Cupboards(ctx, plan, size, false, true);
                if (ctx.Chance(0.45f				)) WallOutlets(ctx, plan, size);
                if (ctx.Chance(0.3f				)) SwitchPlate(ctx, plan, size);
            }
            // Small and medium tiles share the same detail roll; large tiles start it one higher.
            var featureRoll	= 1 + (size == TileSize.Small ? ctx.RangeInt(0, 2) : size == TileSize.Large ? ctx.RangeInt(1, 3) : ctx.RangeInt(0, 2));
            PlaceDetails(ctx, plan, size, featureRoll);
            // Large tiles get the most set-piece slots and small tiles the fewest.
            var setPieceRoll	= size == TileSize.Small ? ctx.RangeInt(0, 2) : size == TileSize.Large ? ctx.RangeInt(2, 4) : ctx.RangeInt(1, 3);
            // The chance is drawn before the tag check, so powerline tiles use up the same random
            // draws but place no set pieces.
            for (int i = 0; i < setPieceRoll; i++) if (ctx.Chance(ctx.Biome.FeatureChance))
                if (!ctx.Spec.Tags.Contains(PowerlineTag)        ) PlaceSetPiece(ctx, plan, size);
            // Shift decor runs last, after every other feature has claimed its space.
            PlaceShiftDecor(ctx, plan, size);
        }
    }
}
