using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    //The folding "wet floor" caution sign: an A-frame of two angled yellow panels meeting at an apex,
    //with a carry handle on top. Signs are placed into a WetFloorSigns group per room; WetFloorSwitch
    //decides per map which groups stay visible.
    internal static class WetFloorSign
    {
        public const string GroupName = "WetFloorSigns";

        /// <summary>
        /// H is the apex height, W the panel width, L the panel length measured down its slope, T
        /// the panel thickness, and Splay the outward tilt of each panel in degrees.
        /// </summary>
        const float H = 0.64f, W = 0.30f, L = 0.60f;
        const float T = 0.022f;
        const float Splay = 11f;

        public static FurniturePiece Piece()
        {
            var m = ModelLibrary.Mesh("wetfloor.mesh");
            // Without the wetfloor.mesh asset the sign is assembled from primitives instead.
            if (m == null) return BuiltPiece();
            var p = new FurniturePiece("wet_floor_sign");
            p.Model("pr_wetfloor_model", m);
            p.CollideBounds();
            return p;
        }

        static FurniturePiece BuiltPiece()
        {
            var p = new FurniturePiece("wet_floor_sign");

            //two panels back to back; both sides carry the print
            p.Merge(Panel(), Vector3.zero, 0f);
            // The 180° copy mirrors the first panel's foot from +Z to -Z, which forms the A-frame.
            p.Merge(Panel(), Vector3.zero, 180f);

            //apex
            p.BevelBox("pr_safety_yellow", new Vector3(0f, H + 0.012f, 0f), new Vector3(0.27f, 0.030f, 0.05f), 0.008f);
            //two posts above the apex carrying the handle bar
            foreach (var s in new[] { -1f, 1f }) p.BevelBox("pr_safety_yellow", new Vector3(s * 0.07f, 0.70f, 0f), new Vector3(0.04f, 0.075f, 0.045f), 0.008f);

            //handle bar
            p.BevelBox("pr_safety_yellow", new Vector3(0f, 0.745f, 0f), new Vector3(0.19f, 0.03f, 0.045f), 0.010f);

            //hinge pins at both ends of the apex
            foreach (var s in new[] { -1f, 1f }) p.Cylinder("furn_metal_black", new Vector3(s * 0.14f, H + 0.012f, 0f), 0.008f, 0.012f, 8, top: true);

            //One collider covering the whole A-frame including the handle.
            float footZ = L * Mathf.Sin(Splay * Mathf.Deg2Rad) + 0.03f;
            // With L 0.6 and Splay 11°, footZ is 0.6·sin 11° + 0.03 ≈ 0.145, so the box is about
            // 0.29 deep. Its height of 0.76 ends at the top of the handle bar (0.745 + 0.015).
            p.Collide(new Vector3(0f, 0.38f, 0f), new Vector3(W, 0.76f, 2f * footZ));
            return p;
        }

        //One panel of the sign, tilted by the splay angle, with its rim, the printed face and two
        //small blocks near its foot.
        static FurniturePiece Panel()
        {
            var p = new FurniturePiece("wet_floor_panel");
            // Rotating by -Splay about X swings "down" toward +Z, so the foot of this panel lies
            // in front of the apex.
            var r = Quaternion.Euler(-Splay, 0f, 0f);
            Vector3 down = r * Vector3.down, into = r * Vector3.forward;
            var top = new Vector3(0f, H, 0.012f);
            // x runs across the panel, a runs down the slope from the top edge, and o runs outward
            // past the front face (T).
            Vector3 Around(float x, float a, float o) => top + down * a + Vector3.right * x + into * (T + o);

            //the yellow panel itself
            p.BevelBox("pr_safety_yellow", top + down * (0.5f * L) + into * (0.5f * T), new Vector3(W, L, T), 0.006f, r);
            //the raised rim around the face
            p.BevelBox("pr_safety_yellow", Around(-0.142f, 0.5f * L, 0.003f), new Vector3(0.016f, L, 0.006f), 0.002f, r);
            // The side rails sit at ±0.142 with a width of 0.016, so their outer edges meet the
            // panel edge at W/2 = 0.15.
            p.BevelBox("pr_safety_yellow", Around(0.142f, 0.5f * L, 0.003f), new Vector3(0.016f, L, 0.006f), 0.002f, r);
            p.BevelBox("pr_safety_yellow", Around(0f, 0.018f, 0.003f), new Vector3(W, 0.016f, 0.006f), 0.002f, r);
            // The end bars at 0.018 and 0.592 down the slope reach 0.6 = L, so the rim frame stays
            // inside the panel.
            p.BevelBox("pr_safety_yellow", Around(0f, 0.592f, 0.003f), new Vector3(W, 0.016f, 0.006f), 0.002f, r);

            //the print as a single quad just proud of the face
            float halfCap = 0.13f, bodyBottom = 0.032f, bodyTop = 0.578f;
            // The quad stays within the rim, since 0.13 is less than 0.134 and 0.032..0.578 lies
            // inside 0.026..0.584. At 2.5 mm off the face it sits under the 6 mm rim.
            Vector3 a = Around(halfCap, bodyTop, 0.0025f), b = Around(halfCap, bodyBottom, 0.0025f), c = Around(-halfCap, bodyBottom, 0.0025f), d = Around(-halfCap, bodyTop, 0.0025f);
            var mesh = new MeshBuilder();
            mesh.Quad(a, b, c, d, into, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f));
            p.Model("pr_wetfloor", mesh);

            //two small blocks near the foot of the panel
            foreach (var s in new[] { -1f, 1f }) p.BevelBox("pr_safety_yellow", top + down * 0.588f + Vector3.right * s * 0.12f + into * (0.5f * T) + Vector3.forward * 0.01f, new Vector3(0.06f, 0.024f, 0.05f), 0.006f, r);

            return p;
        }

        public static void Place(TileBuildContext ctx)
        {
            var th = ctx.Child(GroupName, Vector3.zero, null, 0);

            //merged meshes per material for this room; the colliders stay separate GameObjects
            var parts = new Dictionary<string, MeshBuilder>();
            MeshBuilder M(string key) { return parts.TryGetValue(key, out var b) ? b : (parts[key] = new MeshBuilder()); }

            int n = 0;
            // The target count comes from RangeInt(1, 3). Failed searches don't lower it, so tries
            // caps the loop at 20 whatever the outcome.
            for (int attempt = ctx.RangeInt(1, 3), tries = 0; attempt > 0 && tries < 20; tries++)
            {
                var p = Piece().Scale(1.35f);

                // The square searched for and then blocked is 2r wide, with 0.15 of clearance
                // around the larger half-extent.
                float r = Mathf.Max(p.HalfX, p.HalfZ) + 0.15f;

                if (!ctx.Grid.TryFind(ctx.Rng, 2f * r, 2f * r, out var spot, 6)) continue;
                float yaw = ctx.Range(0f, 360f);

                // 15% of signs lie fallen. They sink 30–55% of their height into the floor and
                // tilt up to ±14° about X and Z before the yaw is applied.
                bool fell = ctx.Chance(0.15f);
                Matrix4x4 local;
                if (!fell)
                    local = p.Placement(spot, yaw);
                else
                {
                    //Sunk partly into the floor and tilted a few degrees, pivoting about the piece's pivot.
                    float fallenDrop = p.Height * ctx.Range(0.3f, 0.55f);
                    // Translate(-Pivot) puts the piece's pivot at the spot.
                    local = Matrix4x4.TRS(
                                new Vector3(spot.x, -fallenDrop, spot.y),
                                Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(ctx.Range(-14f, 14f), 0f, ctx.Range(-14f, 14f)),
                                Vector3.one)
                            * Matrix4x4.Translate(-p.Pivot);
                }

                foreach (var kv in p.Parts)
                {
                    // Only fallen signs reach below the floor, so only their meshes go through
                    // AppendClipped.
                    if (!fell) M(kv.Key).Append(kv.Value, local);
                    else M(kv.Key).AppendClipped(kv.Value, local, -0.08f, -0.25f);
                }

                //the sign's colliders in the same pose, clipped at the floor; slivers thinner than 0.1 are skipped
                bool soundClear = ctx.SoundClear;
                // The previous SoundClear is put back after the colliders, so the change doesn't
                // carry over to later placements.
                ctx.SoundClear = true;
                foreach (var col in p.Cols)
                {
                    var center = local.MultiplyPoint3x4(col.Center);
                    // The bottom is clamped to the floor. For example, a span of -0.3..0.2 becomes
                    // 0..0.2 and is kept, while -0.3..0.05 leaves 0.05 and is dropped.
                    float lo = Mathf.Max(0f, center.y - col.Size.y * 0.5f), hi = center.y + col.Size.y * 0.5f;
                    if (hi - lo < 0.1f) continue;
                    ctx.Collider(new Vector3(center.x, (lo + hi) * 0.5f, center.z), new Vector3(col.Size.x, hi - lo, col.Size.z), yaw + col.Yaw).transform.SetParent(th.transform, true);
                }

                ctx.SoundClear = soundClear;
                // Blocking the square keeps later placements in this room off the sign.
                ctx.Grid.Mark(OccupancyGrid.RectFromCenter(spot.x, spot.y, 2f * r, 2f * r), Cell.Blocked);
                n++;
                attempt--;
            }
            foreach (var kv in parts)
            {
                var go = ctx.Child("Mesh_" + kv.Key, Vector3.zero, th);
                go.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(kv.Value.ToMesh(ctx.Root.name + "_WetFloor_" + kv.Key));
                go.AddComponent<MeshRenderer>();
            }
            // A room with no sign keeps no group, so WetFloorSwitch counts only rooms that
            // actually hold signs.
            if (n == 0) Object.DestroyImmediate(th);
        }
    }
}
