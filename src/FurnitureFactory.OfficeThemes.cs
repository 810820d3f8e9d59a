using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Scatters furniture inside the open rooms of generated tiles, themed by each tile's Tags.
    /// </summary>
    internal static partial class FurnitureFactory
    {
        private static string PickTheme(TileBuildContext ctx, IList<string> themes)
        {
            // Prefer a theme whose name also reads in this tile's own tags (e.g. "kitchen" tile).
            var matches = new List<string>();
            // A theme is added only when it also appears in the tile's tags.
            foreach (var t in themes) if (ctx.Spec.Tags.Contains(t)) matches.Add(t);
            foreach (var generic in new[] { "utility", "office", "storage", "kitchen", "bedroom", "gym", "play", "workshop", "bath", "wine" })
                if (ctx.Spec.Tags.Contains(generic) && !matches.Contains(generic)) matches.Add(generic);
            // With no tag match, any theme in the list can be picked.
            return matches.Count > 0 ? ctx.Pick(matches) : ctx.Pick(themes);
        }

        /// <summary>Office room theme from the tile's tags and name plus the room's size:
        /// open plan, a field of cubicles, an office, management, a meeting room, a supply
        /// room, a lounge, or an empty office. Null when another theme owns the space.</summary>
        private static string OfficeTheme(TileBuildContext ctx)
        {
            var tags = ctx.Spec.Tags;
            // Halls, lounges and storage tiles belong to other themes, so the office theme stays
            // out.
            if (tags.Contains("hall") || tags.Contains("lounge") || tags.Contains("storage")) return null;

            // Named rooms win back specificity.
            var name = ctx.Spec.Name ?? "";
            // The first name match wins, so a name holding both "Meeting" and "Cubes" becomes
            // "meeting".
            if (name.Contains("Waiting")) return "lounge";
            if (name.Contains("Meeting") || name.Contains("Conference")) return "meeting";
            if (name.Contains("Copy") || name.Contains("Filing")) return "supply";
            if (name.Contains("Exec") || name.Contains("PrivateOffices")) return "management";
            if (name.Contains("Cubicle") || name.Contains("Cubes")) return "cubicles";

            // Unnamed rooms: by size mostly open plan, with cubicles, offices,
            // management, meeting rooms, and empty sections mixed in.
            float area = ctx.Spec.W * ctx.Spec.D;
            float r = ctx.Range(0f, 1f);
            // Each band reads one draw of r as cumulative odds: at 300 m² and up, 45% open plan,
            // 30% cubicles, 13% office and 12% vacated.
            if (area >= 300f)
            {
                if (r < 0.45f) return "openplan";
                if (r < 0.75f) return "cubicles";
                if (r < 0.88f) return "office";
                return "vacated";
            }
            if (area >= 120f)
            {
                if (r < 0.25f) return "openplan";
                if (r < 0.45f) return "cubicles";
                if (r < 0.62f) return "meeting";
                if (r < 0.78f) return "management";
                if (r < 0.9f) return "office";
                return "vacated";
            }
            // Rooms under 120 m²: 40% management, 20% supply, 20% meeting and 20% vacated.
            if (r < 0.4f) return "management";
            if (r < 0.6f) return "supply";
            if (r < 0.8f) return "meeting";
            return "vacated";
        }

        private static Kind Angled(Kind k, float maxDeg) { k.AngleMax = maxDeg; return k; }
        private static Kind Clock(Kind k) { k.MountLo = 2.0f; k.MountHi = 2.2f; return k; }

        // Shorter alias so the kind tables stay readable.
        private static Kind K(string name, float weight, Place where, Func<TileBuildContext, FurniturePiece> make, bool small = false)
            => new Kind
            {
                Name = name, Weight = weight, Where = where,
                Make = ctx =>
                {
                    // Every build is timed and reported under the piece's name. A null piece is
                    // reported with a null name.
                    var sw = Stopwatch.StartNew();
                    var piece = make(ctx);
                    FurnitureTiming.Add(piece?.Name, sw.Elapsed.TotalMilliseconds);
                    return piece;
                },
                Small = small
            };

        // --- OFFICE ------------------------------------------------------------ //

        /// <summary>
        /// Places the room's anchor furniture following its theme. Large open-plan and office
        /// rooms get rows of bench desks, large cubicle rooms a grid of cubicles, smaller ones
        /// and management rooms a single desk, and meeting rooms a table.
        /// </summary>
        /// <returns>True when a meeting table was placed.</returns>
        private static bool OfficeAnchors(State st, string theme, bool conference)
        {
            var ctx = st.Ctx;
            float area = ctx.Spec.W * ctx.Spec.D;

            switch (theme)
            {
                // Open plan and offices: rows of bench-style workstations.
                case "openplan":
                case "office":
                    // Below 120 m² a single desk stands in for the rows.
                    if (area >= 120f)
                    {
                        // A benched pod of workstations.
                        DeskRows(st, ctx => OpenOfficePieces.BenchDesk(ctx),
                            aisle: 2.2f, flip: false, max: conference ? 4 : 8, name: "bench_desk");
                    }
                    else OneDesk(st);
                    break;

                // Cubicles: a grid of cubicles, every other row turned around.
                case "cubicles":
                    // Cubicle rooms under 100 m² get no anchor furniture at all.
                    if (area >= 100f) DeskRows(st, ctx => OfficePieces.Cubicle(ctx),
                        aisle: 2.0f, flip: true, max: 8, name: "cubicle");
                    break;

                // Management: a single desk.
                case "management":
                    OneDesk(st);
                    break;

                // Meeting room: a conference table in large rooms now and then, otherwise an
                // everyday meeting table, tried at the centre and then at a few offsets.
                case "meeting":
                {
                    if (conference) break; // Conference wing: no meeting table here.
                    // The big table needs at least 150 m² and then comes up only 35% of the time.
                    bool big = area >= 150f && ctx.Chance(0.35f);
                    // The table runs along the room's longer axis.
                    float rot = (ctx.Spec.W >= ctx.Spec.D) ? 0f : 90f;
                    Vector2[] offsets =
                    {
                        Vector2.zero, new Vector2(0.8f, 0), new Vector2(-0.8f, 0),
                        new Vector2(0, 0.8f), new Vector2(0, -0.8f),
                        new Vector2(1.6f, 1.2f), new Vector2(-1.6f, -1.2f)
                    };
                    // A fresh table is built for each offset. The first offset that fits wins, and
                    // no table is placed if none fit.
                    foreach (var off in offsets)
                        if (PlaceAt(st, big ? OpenOfficePieces.ConferenceTable(ctx) : OfficeExtras.MeetingTable(ctx), off, rot, false))
                            return true; // Meeting table placed.
                    break;
                }
            }

            return false;
        }

        /// <summary>Rows of desk pieces: a regular grid centred on the floor, set back from the
        /// walls and running along the room's longer axis. Returns the number placed.</summary>
        private static int DeskRows(State st, Func<TileBuildContext, FurniturePiece> make,
            float aisle, bool flip, int max, string name)
        {
            var ctx = st.Ctx;
            // This first fetch only sizes the grid. Each placement below fetches again.
            var desk = Cached(ctx, "rows/" + name, make);
            if (desk == null || desk.IsEmpty) return 0;

            // The grid keeps a 1.6 m setback from the walls and centers on the floor.
            const float wallSetback = 1.6f;
            bool along = ctx.Spec.W >= ctx.Spec.D; // Along which horizontal axis the room is longer?
            float rot = along ? 0f : 90f;
            // Half-extents shrink by 0.1 plus the setback. For example, HalfW 10 gives hm = 8.3.
            float hm = (along ? ctx.HalfW : ctx.HalfD) - 0.1f - wallSetback;   // Along the rows.
            float hc = (along ? ctx.HalfD : ctx.HalfW) - 0.1f - wallSetback;   // Across.
            float deskW = 2f * desk.HalfX + 0.5f;
            float deskD = 2f * desk.HalfZ;
            float colStep = deskW + 1.2f;
            float rowStep = deskD + aisle;
            // The first desk takes deskW and each further one takes colStep, hence the +1. With hm
            // 8.3, deskW 2.1 and colStep 3.3, floor(14.5 / 3.3) + 1 = 5 columns. Max(0) handles
            // rooms narrower than one desk.
            int cols = Mathf.Max(0, Mathf.FloorToInt((2f * hm - deskW) / colStep) + 1);
            int rows = Mathf.Max(0, Mathf.FloorToInt((2f * hc - deskD) / rowStep) + 1);
            if (cols == 0 || rows == 0) return 0;

            int placed = 0;
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols && placed < max; c++)
                {
                    // A skipped slot still uses up its place, so fewer than max pieces can result.
                    if (ctx.Chance(0.15f)) continue; // The odd gap in the grid.
                    // Offsets are symmetric about the centre. Five columns at 3.3 give -6.6 to
                    // 6.6.
                    float a = (c - (cols - 1) / 2f) * colStep;
                    float b = (r - (rows - 1) / 2f) * rowStep;
                    Vector2 off = along ? new Vector2(a, b) : new Vector2(b, a);
                    // With flip set, odd rows turn 180° so neighbouring rows face opposite ways.
                    float pieceRot = rot + ((flip && r % 2 == 1) ? 180f : 0f);
                    if (PlaceAt(st, Cached(ctx, "rows/" + name, make), off, pieceRot, true)) placed++;
                }
            Plugin.Log.LogInfo($"[Office] {ctx.Root.name}: {placed} piece(s) in rows ({cols} x {rows} grid).");
            return placed;
        }

        /// <summary>One desk toward the north or south wall, whichever has no more doors than
        /// the other; the big variant gets a chair behind it.</summary>
        private static void OneDesk(State st)
        {
            var ctx = st.Ctx;
            int south = 0, north = 0;
            foreach (var slot in ctx.Spec.Doors)
            {
                if (slot.Side == Side.North) north++;
                else if (slot.Side == Side.South) south++;
            }
            // Ties go to the north wall.
            bool backNorth = north <= south;
            float wallZ = (backNorth ? 1f : -1f) * ctx.HalfD * 0.25f;
            float rot = backNorth ? 0f : 180f;
            // The variant is chosen once, so every position tried uses the same desk type.
            bool big = ctx.Chance(0.5f);

            // Centred first, then shifted sideways and a little toward or away from the wall.
            foreach (float x in new[] { 0f, 1f, -1f, 2f, -2f })
                foreach (float z in new[] { 0f, 0.8f, -0.8f })
                {
                    Vector2 off = new Vector2(x, wallZ + z);
                    if (PlaceAt(st, big ? OfficeMore.TankerDesk(ctx) : OfficePieces.DeskUnit(ctx), off, rot, false))
                    {
                        // A chair behind the big desk, facing it.
                        if (big)
                            PlaceAt(st, OfficePieces.Chair(ctx), off + new Vector2(0f, backNorth ? 0.95f : -0.95f), rot + 180f, false);
                        return;
                    }
                }
        }
    }
}
