using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    // A wall <i>patch</i> is a rare accent — striped wallpaper or polka dots — at most one per tile.
    // Pick rolls it, then rolls ONE region it covers: a round something inside the tile (an inner
    // wall or a block), a corner, or one side — and each wall face just asks Covers. Faces outside
    // the region keep the tile's main wall material.
    internal static class WallPatches
    {
        const float StripeChance = 0.03f, DotChance = 0.03f;

        // Called once per tile.
        internal static void Pick(TileBuildContext ctx)
        {
            // Reset first, so a tile that rolls no patch carries nothing over from the previous
            // tile.
            ctx.PatchKey = null;
            ctx.PatchSides = 0;
            ctx.PatchRectOn = false;
            // Dots are rolled only when stripes miss: 3% stripes, 0.97 × 3% ≈ 2.91% dots, about
            // 94% neither.
            bool stripes = ctx.Chance(StripeChance), dots = !stripes && ctx.Chance(DotChance);
            if (!stripes && !dots) return;
            // L0_1 and W42 take the dark variants. Every other biome takes the l0 ones.
            ctx.PatchKey = stripes ? ctx.Biome.Id == "L0_1" || ctx.Biome.Id == "W42" ? "dark_stripes" : "l0_stripes"
                                   : ctx.Biome.Id == "L0_1" || ctx.Biome.Id == "W42" ? "dark_dots" : "l0_dots";
            var region = RollRegion(ctx);
            ctx.PatchSides = region.Sides;
            ctx.PatchRect = region.Rect;
            ctx.PatchRectOn = region.RectOn;
            Plugin.Log.LogInfo($"[WallPatch] {ctx.Root.name}: {(stripes ? "stripes" : "polka dots")} on {region.How}.");
        }

        // What one patched tile covers: a bit per perimeter side, and optionally a rect for inner faces.
        internal struct Region { public int Sides; public Rect Rect; public bool RectOn; public string How; }

        // One of a tile's three region kinds — a round something inside it, a corner, or one side.
        // A rect that reaches past the inset also claims the perimeter sides it touches.
        internal static Region RollRegion(TileBuildContext ctx)
        {
            var reg = new Region();
            // Inner walls and blocks as rects.
            var rects = new List<Rect>();
            foreach (var w in ctx.Spec.InteriorWalls)
                rects.Add(Rect.MinMaxRect(Mathf.Min(w.A.x, w.B.x), Mathf.Min(w.A.y, w.B.y), Mathf.Max(w.A.x, w.B.x), Mathf.Max(w.A.y, w.B.y)));
            // Block x,y is the centre and z,w the size.
            foreach (var b in ctx.Spec.Blocks) rects.Add(new Rect(b.x - b.z / 2f, b.y - b.w / 2f, b.z, b.w));
            float roll = ctx.Range(0f, 1f);
            // Odds: 30% host rect, 35% corner, 35% side. With no interior walls or blocks, rolls
            // under 0.30 fall through to a corner, making 65%.
            if (roll < 0.30f && rects.Count > 0)
            {
                var host = rects[ctx.RangeInt(0, rects.Count)];
                // The host rect grows by 1.8–3.2 m on every side.
                float gap = ctx.Range(1.8f, 3.2f);
                reg.Rect = Rect.MinMaxRect(host.xMin - gap, host.yMin - gap, host.xMax + gap, host.yMax + gap);
                reg.RectOn = true;
                // Example: HalfW 6 gives ex 5, so a rect past x = 5 also claims the east side.
                float ex = ctx.HalfW - 1f, ez = ctx.HalfD - 1f;   // beyond the inset, a perimeter only a side can name
                if (reg.Rect.yMax > ez) reg.Sides |= 1 << (int)Side.North;
                if (reg.Rect.yMin < -ez) reg.Sides |= 1 << (int)Side.South;
                if (reg.Rect.xMax > ex) reg.Sides |= 1 << (int)Side.East;
                if (reg.Rect.xMin < -ex) reg.Sides |= 1 << (int)Side.West;
                reg.How = "round something inside it";
            }
            else if (roll < 0.65f)
            {
                // Each pair is two sides that share a corner.
                var corner = new[] { new[] { Side.North, Side.East }, new[] { Side.East, Side.South }, new[] { Side.South, Side.West }, new[] { Side.West, Side.North } }[ctx.RangeInt(0, 4)];
                foreach (var s in corner) reg.Sides |= 1 << (int)s;
                reg.How = "a corner";
            }
            else
            {
                reg.Sides = 1 << ctx.RangeInt(0, 4);
                reg.How = "one side";
            }
            return reg;
        }

        // One FACE's claim on the tile's chosen region — a perimeter face belongs to its one side,
        // an inner face only to one its centre falls inside.
        internal static bool Covers(Region reg, WallFace f)
        {
            if (f.Perimeter)
            {
                // Perimeter normals point into the tile, so a −z normal marks the north (+z) wall,
                // matching the rect's yMax test. Any other normal falls through to West.
                Side s = f.N.z < -0.9f ? Side.North : f.N.z > 0.9f ? Side.South : f.N.x < -0.9f ? Side.East : Side.West;
                return (reg.Sides & 1 << (int)s) != 0;
            }
            Vector3 mid = f.O + f.A * (f.Len / 2f);
            // Rect y holds the plan z.
            return reg.RectOn && reg.Rect.Contains(new Vector2(mid.x, mid.z));
        }

        // A perimeter side's material: the patch when the side is covered, else the tile's main wall.
        internal static string SideKey(TileBuildContext ctx, Side side)
            => ctx.PatchKey != null && (ctx.PatchSides & 1 << (int)side) != 0 ? ctx.PatchKey : ctx.WallKey;

        // A point's material by plane coordinate: the patch inside the region's rect, else the
        // tile's main material.
        internal static string KeyAt(TileBuildContext ctx, float x, float z)
            => ctx.PatchKey != null && ctx.PatchRectOn && ctx.PatchRect.Contains(new Vector2(x, z))
                ? ctx.PatchKey : ctx.WallKey;
    }
}
