/*
 * Builds the geometry and placement for several tile features: a wall lever panel assembled from
 * separate meshes, one per material key, a gabled vault ceiling with a fake window and fan, and
 * cabinets set against free walls. The vault helpers all come from one slope: VaultTan gives rise
 * over run, VaultY the ceiling height at x, and VaultSnapX and VaultPanel move objects onto that
 * slope. Wall features first check a span with WallPlan (WallFree or FindSpan) and claim it only
 * once placement succeeds. Floor space is reserved through ctx.TryClaim or grid marks, so later
 * features keep clear of it. Random choices draw from the context's generators, so the order of
 * the draws shapes the result.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using LethalLevelLoader;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
        /// <summary>
        /// Every part is a child of root, whose local +z is n, so the z values below measure
        /// distance out from the wall.
        /// </summary>
        private static void PingLever(TileBuildContext ctx, Vector3 wall, Vector3 n)
        {
            // Each call makes its own child object, even for a repeated key such as
            // async_cabinet_dark. The vertices are already placed in the parent's frame, so the
            // child sits at the parent's origin.
            void Part(GameObject parent, string key, Action<MeshBuilder> build)
            {
                MeshBuilder mb = new MeshBuilder();
                build(mb);
                GameObject g = ctx.Child("Mesh_" + key, Vector3.zero, parent, 0);
                g.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(mb.ToMesh("BR_PingLever_" + key));
                g.AddComponent<MeshRenderer>();
            }

            // Lever panel against the wall
            GameObject root = ctx.Child("SyncPingLever", wall + Vector3.up * 1.55f, null, 0);
            root.transform.localRotation = Quaternion.LookRotation(n, Vector3.up);   // mechanism faces inward, +x -> left, +y -> up
            Part(root, "async_cabinet_dark", mb =>
            {
                mb.SolidBox(new Vector3(0f, 0f, 0.01f), new Vector3(0.50f, 0.80f, PanelLift));              // plate
                mb.SolidBox(new Vector3(0f, -0.05f, 0.08f), new Vector3(0.34f, 0.50f, 0.12f));              // lever channel
                mb.SolidBox(new Vector3(0f, 0.205f, 0.085f), new Vector3(0.36f, PanelLift, 0.135f));               // neutral block above the channel
                foreach (float x in new[] { -0.075f, 0.075f })                                               // guide flanges
                {
                    mb.SolidBox(new Vector3(x, -0.05f, 0.175f), new Vector3(0.018f, 0.26f, 0.07f));
                }
            });
            Part(root, "async_hazard", mb =>
            {
                mb.SolidBox(new Vector3(0f, -0.05f, 0.148f - 0.006f), new Vector3(0.16f, 0.46f, 0.006f));
            });
            Part(root, MetalKey, mb =>
            {
                mb.SolidBox(new Vector3(0f, -0.05f, 0.147f), new Vector3(0.10f, BeamT, 0.01f));     // pivot boss
                foreach (float x in new[] { -0.21f, 0.21f })                                                 // mounting lugs
                {
                    foreach (float y in new[] { -0.35f, 0.35f })
                    {
                        mb.Tube(new Vector3(x, y, PanelLift), new Vector3(x, y, ThermoD),
                            0.012f, 6);
                    }
                }
                mb.Tube(new Vector3(-0.09f, -0.05f, 0.175f), new Vector3(0.09f, -0.05f, 0.175f),
                    0.026f, 12);                                                                               // pivot pin
                mb.Tube(new Vector3(-0.17f, 0.12f, 0.03f), new Vector3(0.17f, 0.12f, 0.03f),            // cable run above the channel
                    0.006f, 6);
            });
            Part(root, "sync_white", mb =>
            {
                mb.SolidBox(new Vector3(0f, -0.05f - 0.31f, 0.024f), new Vector3(RiseH, 0.07f, 0.006f));    // arm travel line
            });
            Part(root, "async_cabinet_dark", mb =>
            {
                for (int i = 0; i < 3; i++)
                {
                    float x = -0.06f + i * 0.06f;
                    mb.SolidBox(new Vector3(x, -0.05f - 0.31f, 0.0275f), new Vector3(0.045f, 0.012f, 0.002f), 0f, 1f, true, false);
                }
            });
            // The arm pivots at the pin built above, (0, -0.05, 0.175). The 140° turn about x
            // sends its local +y shaft down and out from the wall, roughly (0, -0.77, 0.64).
            GameObject arm = ctx.Child("LeverArm", new Vector3(0f, -0.05f, 0.175f), root, 0);
            arm.transform.localRotation = Quaternion.Euler(140f, 0f, 0f);
            Part(arm, MetalKey, mb =>
            {
                mb.SolidBox(new Vector3(0f, 0.02f, 0f), new Vector3(0.05f, 0.08f, 0.05f));                   // pivot block
                mb.Tube(new Vector3(0f, 0.05f, 0f), new Vector3(0f, 0.33f, 0f), 0.017f, 10);               // metal shaft
            });
            Part(arm, "sync_red_grip", mb =>
            {
                mb.Tube(new Vector3(0f, 0.31f, 0f), new Vector3(0f, 0.47f, 0f), 0.029f, 14);               // red grip
                mb.Tube(new Vector3(0f, 0.47f, 0f), new Vector3(0f, 0.49f, 0f), 0.024f, 14);               // end knob
            });
            // Each lamp's housing is a plain part on root, but its lens goes under its own named
            // child (LampOff or LampOn), so it can be found by name apart from the panel.
            foreach ((float x, string lamp, string name) in new[] { (-0.10f, "async_led_red", "LampOff"), (0.10f, "async_led_green", "LampOn") })
            {
                Part(root, "async_cabinet_dark", mb => mb.Tube(new Vector3(x, TbSlab, 0.02f), new Vector3(x, TbSlab, 0.05f), ThermoD, 12));
                GameObject l = ctx.Child(name, Vector3.zero, root, 0);
                Part(l, lamp, mb => mb.Tube(new Vector3(x, TbSlab, 0.05f), new Vector3(x, TbSlab, 0.075f), 0.026f, 12));
            }

            // The collider is world-aligned, so the abs of n swaps its extents. n=(0,0,1) gives
            // (0.34, 0.5, 0.16), and n=(1,0,0) gives (0.16, 0.5, 0.34). Only axis-aligned normals
            // give a tight box.
            ctx.Collider(wall + Vector3.up * 1.5f + n * 0.08f, new Vector3(Mathf.Abs(n.z) * 0.34f + Mathf.Abs(n.x) * 0.16f, 0.5f,
                Mathf.Abs(n.x) * 0.34f + Mathf.Abs(n.z) * 0.16f));
            int mask = LayerMask.NameToLayer("InteractableObject");
            // NameToLayer returns -1 for an unknown layer name, so the trigger falls back to layer
            // 9.
            GameObject trigger = ctx.Child("LeverInteract", new Vector3(0f, 0f, WallBand), root, mask >= 0 ? mask : 9);
            TileFactory.SafeTag(trigger, "InteractTrigger");
            BoxCollider col = trigger.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.size = new Vector3(0.5f, 0.9f, Tread);
            // The component is added after every child exists.
            root.AddComponent<SyncPingLever>();
            // Blocks the 1×1 cell centred 0.5 in front of the wall.
            ctx.Grid.Mark(new Rect(wall.x + n.x * 0.5f - 0.5f, wall.z + n.z * 0.5f - 0.5f, 1f, 1f),
                Cell.Blocked);                                                                              // never under a path
        }

        internal static bool IsVault(TileBuildContext ctx)
        {
            return ctx.Spec.Tags.Contains(VaultTag);
        }

        /// <summary>
        /// The eave is the biome ceiling height, capped to at least 0.5 below the peak H, so the
        /// slope never goes flat.
        /// </summary>
        internal static float VaultEave(TileBuildContext ctx)
        {
            return Mathf.Min(ctx.Biome.CeilingHeight, ctx.H - 0.5f);
        }

        internal static float VaultTan(TileBuildContext ctx)
        {
            // Rise over run. For example, H=4, eave=3 and HalfW=2 give 0.5.
            return (ctx.H - VaultEave(ctx)) / ctx.HalfW;
        }

        internal static float VaultY(TileBuildContext ctx, float x)
        {
            // With those numbers, x=1 gives 3.5, and x=±HalfW gives the eave, 3.
            return ctx.H - Mathf.Abs(x) * VaultTan(ctx);
        }

        internal static float VaultSnapX(TileBuildContext ctx, float x, float tile)
        {
            // Converts horizontal x to a distance along the slope, snaps it to the centre of a
            // tile, with a minimum of 1.5 tiles, and projects it back. With tan 0.5 (cos≈0.894),
            // x=1 and tile=0.5: a=1.118, floor(2.236)=2, so a=1.25 and the result is about 1.118.
            // x=0 counts as positive.
            float cos = Mathf.Cos(Mathf.Atan(VaultTan(ctx)));
            float a = Mathf.Abs(x) / cos;
            a = Mathf.Max((Mathf.Floor(a / tile) + 0.5f) * tile, 1.5f * tile);
            return Mathf.Sign(x == 0f ? 1f : x) * a * cos;
        }

        /// <summary>
        /// Moves the pivot (x, flatY) to the origin, tilts about z by the slope angle (negative for
        /// x≥0), then moves it to (x, drop). Since drop = flatY − (H − VaultY), the gap below the
        /// ceiling stays the same. H=4, flatY=3.9 and VaultY=3.5 give 3.4, still 0.1 under the
        /// slope.
        /// </summary>
        internal static Matrix4x4 VaultPanel(TileBuildContext ctx, float x, float flatY)
        {
            float tau = Mathf.Atan(VaultTan(ctx)) * Mathf.Rad2Deg;
            float angle = tau * (x >= 0f ? -1f : 1f);
            float drop = VaultY(ctx, x) - (ctx.H - flatY);
            return Matrix4x4.Translate(new Vector3(x, drop, 0f)) * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, angle))
                   * Matrix4x4.Translate(new Vector3(-x, -flatY, 0f));
        }

        /// <summary>
        /// Each side gets one quad from the ridge line at x=0 down to its eave, across the full
        /// depth. u runs along the slope length and v along depth, both in ceiling tiles.
        /// </summary>
        internal static void VaultCeiling(TileBuildContext ctx)
        {
            float hw = ctx.HalfW, hd = ctx.HalfD, h = ctx.H, eave = VaultEave(ctx), tan = VaultTan(ctx);
            float tile = TileFactory.CeilUv(ctx.Biome);
            float slope = Mathf.Sqrt(hw * hw + (h - eave) * (h - eave));          // the flat's slope length
            float tau = Mathf.Atan(tan) * Mathf.Rad2Deg;

            MeshBuilder ceiling = ctx.Mesh(ctx.CeilingKey);
            foreach (float side in new[] { -1f, 1f })
            {
                Vector3 flat = new Vector3(0f, h, -hd);
                Vector3 flatEnd = new Vector3(0f, h, hd);
                Vector3 edgeEnd = new Vector3(side * hw, eave, hd);
                Vector3 edge = new Vector3(side * hw, eave, -hd);
                // This is perpendicular to the slope direction (side·hw, eave−h) and has negative
                // y, so it faces down into the room.
                Vector3 normal = new Vector3(-side * (h - eave), -hw, 0f).normalized;            // toward the room
                ceiling.Quad(flat, flatEnd, edgeEnd, edge, normal,
                    new Vector2(0f, -hd / tile), new Vector2(0f, hd / tile), new Vector2(slope / tile, hd / tile),
                    new Vector2(slope / tile, -hd / tile));
                // The tilt sign follows the side, matching the angle convention used by
                // VaultPanel.
                Quaternion rot = Quaternion.Euler(0f, 0f, -side * tau);
                // Subtracting the normal pushes the collider 0.06 behind the surface. The extra
                // 0.2 in length lets the two braces overlap at the ridge and eave.
                Vector3 c = new Vector3(side * hw / 2f, (h + eave) / 2f, 0f) - normal * 0.06f;
                GameObject col = ctx.Child("Col_Vault", c, ctx.Colliders);
                col.transform.localRotation = rot;                                         // the brace hugs the slope
                col.AddComponent<BoxCollider>().size = new Vector3(slope + 0.2f, 0.12f, 2f * hd);
            }
        }

        // Fake window on a free perimeter wall of a vault tile.
        private static void VaultWindow(TileBuildContext ctx, WallPlan plan)
        {
            // The window is 2.2 wide and spans from the sill to the head, measured up the wall.
            const float HalfW = 1.1f;
            const float Sill = 0.74999994f, Head = 3.05f;
            List<Tuple<WallFace, float>> slots = new List<Tuple<WallFace, float>>();
            foreach (WallFace face in plan.Faces)
            {
                // A face needs length of at least 2·(1.1+0.9)+0.5 = 4.5. It offers two centres,
                // each 2.0 in from one end.
                if (!face.Perimeter || face.Len < 2f * (HalfW + 0.9f) + 0.5f)
                {
                    continue;
                }
                slots.Add(Tuple.Create(face, 0.9f + HalfW));
                slots.Add(Tuple.Create(face, face.Len - 0.9f - HalfW));
            }
            // A Fisher–Yates shuffle, so the first free slot found is random among the candidates.
            for (int i = slots.Count - 1; i > 0; i--)                                 // shuffle
            {
                int j = ctx.RangeInt(0, i + 1);
                var s = slots[i]; slots[i] = slots[j]; slots[j] = s;
            }
            foreach (Tuple<WallFace, float> slot in slots)
            {
                WallFace face = slot.Item1;
                float x = slot.Item2, l = x - HalfW, r = x + HalfW;
                // The test asks for 0.6 of margin on each side, but only 0.2 is claimed, which
                // leaves a gap to later wall features.
                if (!plan.WallFree(face, l - 0.6f, r + 0.6f, Sill, Head, 0.6f, 0.12f))
                {
                    continue;
                }

                plan.ClaimWall(face, l - 0.2f, r + 0.2f, Sill, Head);
                GameObject g = ctx.Child("VanillaClone|BedroomWindow|wall", face.Point(x, 0f, HallHW), null);
                g.transform.localRotation = Quaternion.LookRotation(face.N, Vector3.up);
                g.transform.localScale = new Vector3(2f * HalfW + 0.1f, 2f, 0.165f);
                ctx.Collider(face.Point(x, 0.0825f, HallHW), new Vector3(2f * HalfW, 1.9000001f, 0.165f), WallPlan.Yaw(face.A));
                // Stops at the first window placed, so a call adds at most one. The log line runs
                // only when no slot fits.
                return;
            }

            Plugin.Log.LogInfo("[Vault] " + ctx.Root.name + ": no wall free for the fake window.");
        }

        // A ceiling fan on the vault's central line near the gable end.
        private static void VaultFan(TileBuildContext ctx)
        {
            // Sets the fan back from the +z end by at most 5, or half the half-depth. HalfD=6
            // gives z=3, and HalfD=12 gives z=7.
            float z = ctx.HalfD - Mathf.Min(5f, ctx.HalfD * 0.5f);
            Geo.CeilingFan(ctx, 0f, z, ctx.H - 0.03f, 1.15f, true);
            Plugin.Log.LogInfo("[L0Ref] " + ctx.Root.name + ": vaulted ceiling, a fan at the peak.");
        }

        // Cabinets, wardrobes and sideboards against free walls.
        private static void Cupboards(TileBuildContext ctx, WallPlan plan, TileSize size, bool old = false, bool level0 = false)
        {
            // Hall and stairs tiles get no cabinets.
            if (ctx.Spec.Tags.Contains("hall") || ctx.Spec.Tags.Contains("stairs"))
            {
                return;
            }
            double roll = ctx.Rng.NextDouble();
            // For old or level0 tiles: Small gets 0 (75%) or 1; larger sizes get 0/1/2 at
            // 45/43/12%. Otherwise: Small gets 0 (60%) or 1; larger sizes get 0–3 at 30/35/25/10%.
            int target = (old || level0)
                ? (size == TileSize.Small ? (roll < 0.75 ? 0 : 1) : roll < 0.45 ? 0 : roll < 0.88 ? 1 : 2)
                : (size == TileSize.Small ? (roll < 0.6 ? 0 : 1) : roll < 0.3 ? 0 : roll < 0.65 ? 1 : roll < 0.9 ? 2 : 3);
            bool kitchen = ctx.Spec.Tags.Contains("kitchen");
            int done = 0;
            // Up to 14 attempts. A failed fit moves on to the next try, but having no usable face
            // ends the whole call.
            for (int tries = 0; tries < 14 && done < target; tries++)
            {
                float roll2 = ctx.Range(0f, 1f);
                CabinetKind kind = kitchen
                    ? (roll2 < SkylightWell ? CabinetKind.SteelCabinet : CabinetKind.Sideboard)
                    : (roll2 < Tread ? CabinetKind.Sideboard : roll2 < 0.75f ? CabinetKind.Wardrobe : CabinetKind.SteelCabinet);
                // Base sizes are scaled by 1.35. A kind taller than H − TbSlab is skipped.
                Vector3 s = CabinetSize(kind) * 1.35f;
                if (s.y > ctx.H - TbSlab)
                {
                    continue;
                }
                WallFace face = PickFace(ctx, plan, s.x + 0.8f, false);
                if (face == null)
                {
                    return;
                }
                // Asks for a wall span of width s.x+0.2, from the floor to s.y+0.1. a receives the
                // start of the span along the face.
                if (!FindSpan(ctx, plan, face, s.x + 0.2f, 0f, s.y + 0.1f, TbSlab, out float a))
                {
                    continue;
                }
                // Centres the cabinet in the span. depth adds 1 of clearance in front, and pos is
                // the centre of that floor footprint out from the wall.
                float center = a + (s.x + 0.2f) / 2f, depth = s.z + 1f;
                Vector3 pos = face.Point(center, WallBand + depth / 2f, 0f);
                // The floor extents swap with the wall's orientation. A wall facing along z runs
                // its width along x.
                bool alongZ = Mathf.Abs(face.N.z) > 0.5f;
                if (!ctx.TryClaim(pos.x, pos.z, alongZ ? s.x + TbSlab : depth, alongZ ? depth : s.x + TbSlab))
                {
                    continue;
                }
                // The wall is claimed only after the floor claim succeeds, so a failed TryClaim
                // leaves the plan untouched.
                plan.ClaimWall(face, a, a + s.x + 0.2f, 0f, s.y + 0.1f);
                // The count so far, done, is passed as the cabinet index.
                BuildCabinet(ctx, kind, face.Point(center, 0.01f, 0f), face.N, done, old, level0);
                done++;
            }
        }

        /// <summary>
        /// Builds straight away, with no wall or floor claim. The flags are old=false and
        /// level0=true, and the default index is 60.
        /// </summary>
        internal static void CabinetAt(TileBuildContext ctx, Vector3 origin, Vector3 normal, bool wardrobe, int index = 60)
        {
            BuildCabinet(ctx, wardrobe ? CabinetKind.Wardrobe : CabinetKind.Sideboard, origin, normal, index, false, true);
        }

        /// <summary>
        /// Returns unscaled width, height and depth; Cupboards multiplies these by 1.35.
        /// </summary>
        private static Vector3 CabinetSize(CabinetKind kind)
        {
            switch (kind)
            {
                case CabinetKind.Wardrobe: return new Vector3(1f, HallHW, 0.55f);
                case CabinetKind.Sideboard: return new Vector3(1.5f, 0.8f, DivingRimH);
                case CabinetKind.SteelCabinet: return new Vector3(0.9f, 1.85f, 0.46f);
                case CabinetKind.Credenza: return new Vector3(1.6f, 0.74f, 0.50f);
                default: return new Vector3(1.2f, 0.9f, GreatRoomFurred);
            }
        }

        /// <summary>
        /// Makes an empty object named after the prefix and variant v, parented without keeping
        /// world position, so the local values apply as given. Scale z holds the opacity rather
        /// than a depth.
        /// </summary>
        private static void StainDecal(TileBuildContext ctx, Transform parent, int v, Vector3 localPos, Quaternion localRot, float w, float h, float opacity)
        {
            GameObject go = new GameObject(GrimePrefix + v) { layer = 0 };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;
            go.transform.localScale = new Vector3(w, h, opacity);
        }
    }
}
