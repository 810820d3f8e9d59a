/*
 * Builds a bank of wall-mounted lockers and decorates angled ramp walls, and holds the feature
 * tables the factory draws from. BuildLockers scales every locker size by one factor. It gathers
 * the carcass into per-key mesh builders, with a box collider for each board. Each cell then gets
 * its own door hierarchy with meshes, a collider, an interaction trigger and a HomeDoor. Finally
 * it registers scrap spawn points in the tile root's space. AngledRampDetails rolls separate
 * chances for an extinguisher, one of three wall signs and a water dispenser on the first fitting
 * low wall face.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
        /// <summary>
        /// Lays n locker cells side by side along local x, centred on origin, with the back at
        /// local z 0 and the fronts at depth d facing along normal. For n = 3 each cell is 0.702
        /// wide and the row spans 2.106, from -1.053 to 1.053.
        /// </summary>
        private static void BuildLockers(TileBuildContext ctx, int n, Vector3 origin, Vector3 normal, int index)
        {
            // Every size is multiplied by bearing, so this one value rescales the carcass, doors,
            // shelves and scrap heights together.
            float bearing = 1.35f, lw = 0.52f * bearing, h = LockerH * bearing, d = LockerD * bearing;
            float span = n * lw, board = PanelLift * bearing, half = span / 2f;
            float liftOff = 0.08f * bearing, topY = liftOff + h;

            GameObject box = ctx.Child("Lockers_" + index, origin, null, ctx.Root.layer);
            box.transform.localRotation = Quaternion.LookRotation(normal, Vector3.up);
            Dictionary<string, MeshBuilder> parts = new Dictionary<string, MeshBuilder>();
            // Returns the builder for a key and creates it on first use, so all boards of one key
            // end up in a single mesh.
            MeshBuilder M(string key) => parts.TryGetValue(key, out MeshBuilder v) ? v : (parts[key] = new MeshBuilder());
            // Each board gets geometry and its own child BoxCollider, so the carcass collides
            // piece by piece and the cells stay hollow.
            void Board(string key, Vector3 c, Vector3 sz)
            {
                M(key).SolidBox(c, sz, 0f, 1f, true, true);
                GameObject col = new GameObject("Col_Clear") { layer = ctx.Root.layer };
                col.transform.SetParent(box.transform, false);
                col.transform.localPosition = c;
                col.AddComponent<BoxCollider>().size = sz;
            }
            for (int i = 0; i <= n; ++i)
            {
                // There are n + 1 uprights, one on each cell boundary; the outer two are pulled
                // inward by half a board so they stay inside the span.
                float px = -half + i * lw + (i == 0 ? board / 2f : i == n ? -board / 2f : 0f);
                Board(LockerBody, new Vector3(px, (liftOff + topY) / 2f, d / 2f), new Vector3(board, topY - liftOff, d));
            }
            Board(LockerBody, new Vector3(0f, topY - board / 2f, d / 2f), new Vector3(span, board, d));     // ceiling deck, full depth at the TOP.
            Board(LockerBody, new Vector3(0f, liftOff + board / 2f, d / 2f), new Vector3(span, board, d)); // base rail.
            Board(LockerBody, new Vector3(0f, (liftOff + topY) / 2f, board / 2f), new Vector3(span, topY - liftOff, board)); // back panel (thin, a skin; the face runs along the wall).
            // Fills the liftOff gap under the carcass, slightly narrower and shallower than it,
            // with no collider because it goes straight to M rather than through Board.
            M(GapKey).SolidBox(new Vector3(0f, liftOff / 2f, d / 2f - 0.03f), new Vector3(span - 0.04f, liftOff, d - 0.06f), 0f, 1f, true, false);
            // Mid shelf height; the scrap loop below reuses it so items rest on these shelves.
            float bandY0 = liftOff + HalfWallH * bearing;
            for (int i = 0; i < n; ++i)
            {
                // Shelves are one board narrower than a cell so they fit between the uprights.
                Board(LockerBody, new Vector3(-half + (i + 0.5f) * lw, bandY0 - board / 2f, d / 2f), new Vector3(lw - board, board, d - board - PanelLift));
            }

            // Doors: one HomeDoor per cell.
            float GapM = 0.015f * bearing, t0 = 0.004f, td = lw - 2f * t0, h0 = h - 2f * t0;
            // NameToLayer returns -1 for an undefined layer, which is why the trigger falls back
            // to layer 9.
            int doorLayer = LayerMask.NameToLayer("InteractableObject");
            for (int i = 0; i < n; ++i)
            {
                GameObject dh = new GameObject("CabinetDoorLocker") { layer = 0 };
                dh.transform.SetParent(box.transform, false);
                // Each door pivot sits at its cell's left edge, inset by t0, just in front of the
                // carcass face; the leaf mesh extends in +x from there.
                dh.transform.localPosition = new Vector3(-half + i * lw + t0, 0, d + GapM / 2f);
                GameObject hinge = new GameObject("Hinge") { layer = 0 };
                hinge.transform.SetParent(dh.transform, false);
                GameObject slab = new GameObject("Slab") { layer = 0 };
                slab.transform.SetParent(hinge.transform, false);
                // The hinge and slab offsets cancel, so the slab stays at the holder's origin
                // while Hinge sits half the door thickness forward.
                hinge.transform.localPosition = new Vector3(0, 0, GapM / 2f);
                slab.transform.localPosition = new Vector3(0f, 0, -GapM / 2f);
                MeshBuilder slabMb = new MeshBuilder();
                MeshBuilder sym = new MeshBuilder();
                // Centre of the leaf, which is the cell opening less a t0 margin on each side.
                Vector3 cc = new Vector3(td / 2f, liftOff + t0 + h0 / 2f, 0);
                slabMb.SolidBox(cc, new Vector3(td, h0, GapM), 0, 1f, true, true);
                float fz0 = GapM / 2f;
                // Two vent groups, one near the top and one near the bottom. Each has four rows
                // stepping down 0.045, drawn as GapKey strips with a thin lip above each strip in
                // the body mesh.
                float[] bands = { topY - 0.2f * bearing, liftOff + 0.35f * bearing };
                foreach (float sy in bands)
                {
                    for (int r = 0; r < 4; ++r)
                    {
                        float ry = sy - r * 0.045f;
                        sym.SolidBox(new Vector3(td / 2f, ry, fz0 + 0.001f), new Vector3(td * ColumnW, 0.022f, 0.002f), 0, 1f, true, false);
                        slabMb.SolidBox(new Vector3(td / 2f, ry + 0.012f, fz0 + 0.006f), new Vector3(td * 0.57f, 0.008f, 0.01f), 0, 1f, true, false);
                    }
                }
                Vector3 hp = new Vector3(td - 0.07f, liftOff + 1.05f * bearing, fz0);
                sym.SolidBox(hp + new Vector3(0, 0, 0.012f), new Vector3(0.035f, 0.16f, 0.024f), 0, 1f, true, true);
                sym.SolidBox(hp + new Vector3(0, 0, 0.002f), new Vector3(SlabD, 0.2f, 0.004f), 0, 1f, true, true);
                slabMb.SolidBox(new Vector3(td / 2f, topY - BeamT * bearing, fz0 + VoidLift), new Vector3(0.09f, SlabD, 0.006f), 0, 1f, true, true);
                // Door meshes are parented to the slab so they move with it; empty builders are
                // skipped.
                foreach ((string key, MeshBuilder mb) in new[] { (LockerBody, slabMb), (GapKey, sym) })
                {
                    if (mb.IsEmpty)
                    {
                        continue;
                    }
                    GameObject mn = new GameObject("Mesh_" + key) { layer = 0 };
                    mn.transform.SetParent(slab.transform, false);
                    mn.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(mb.ToMesh(ctx.Root.name + "_LockerDoor" + index + "_" + i + key));
                    mn.AddComponent<MeshRenderer>();
                }
                BoxCollider dc = slab.AddComponent<BoxCollider>();
                dc.center = cc;
                dc.size = new Vector3(td, h0, GapM);
                // The trigger is 0.3 deeper than the leaf, so it reaches out in front of the door.
                GameObject btn = new GameObject("DoorInteract") { layer = doorLayer >= 0 ? doorLayer : 9 };
                btn.transform.SetParent(slab.transform, false);
                btn.transform.localPosition = cc;
                // Unity throws when a tag isn't defined in the project; the empty catch lets the
                // build continue without the tag.
                try { btn.tag = "InteractTrigger"; }
                catch (Exception)
                {
                }
                BoxCollider bc = btn.AddComponent<BoxCollider>();
                bc.isTrigger = true;
                bc.size = new Vector3(td, h0, GapM + 0.3f);
                dh.AddComponent<HomeDoor>();
            }
            // Body meshes are built only after every board is added, one object per key in parts.
            foreach (KeyValuePair<string, MeshBuilder> kv in parts)
            {
                GameObject mn = new GameObject("Mesh_" + kv.Key) { layer = ctx.Root.layer };
                mn.transform.SetParent(box.transform, false);
                mn.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(kv.Value.ToMesh(ctx.Root.name + "_Lockers" + index + kv.Key));
                mn.AddComponent<MeshRenderer>();
            }
            Transform ar = ctx.Root.transform;
            int k = 0;
            // Adds one point on each cell's base shelf, plus one on the mid shelf of every odd
            // cell, so n = 3 gives four points. Because k runs across all points, the kinds go
            // Tool, Smallprop, Tool, Smallprop.
            for (int i = 0; i < n; ++i)
            {
                float px = -half + (i + 0.5f) * lw;
                List<float> ys = new List<float> { liftOff + board };
                if (i % 2 == 1)
                {
                    ys.Add(bandY0);
                }
                foreach (float py in ys)
                {
                    // Goes from box-local space through world space into the tile root's local
                    // space.
                    Vector3 wp = box.transform.TransformPoint(new Vector3(px, py + 0.03f, d / 2f));
                    ctx.AddScrapPoint(ar.InverseTransformPoint(wp), k++ % 2 == 0 ? ScrapKind.Tool : ScrapKind.Smallprop, true, 1.5f);
                    ctx.CupboardSpots++;
                }
            }
        }

        /// <summary>
        /// The three chances are rolled independently, so a ramp wall may get none, some or all of
        /// these details.
        /// </summary>
        internal static void AngledRampDetails(TileBuildContext ctx, WallPlan plan, float lowY)
        {
            if (ctx.Chance(0.5f))
            {
                FireExtinguisher(ctx, plan);
            }
            if (ctx.Chance(0.45f))
            {
                // The sign placers are tried in shuffled order until one returns true, so at most
                // one of them is placed.
                var pool = new List<Func<TileBuildContext, WallPlan, bool>> { Thermostat, PullStation, EvacuationPlan };
                Shuffle(ctx, pool);
                foreach (Func<TileBuildContext, WallPlan, bool> f in pool)
                {
                    if (f(ctx, plan))
                    {
                        break;
                    }
                }
            }
            if (ctx.Chance(WallBand))
            {
                foreach (WallFace f in plan.Faces)
                {
                    // A face qualifies only if its origin is within 0.1 of lowY, it is at least
                    // ClosetW long and FindSpan finds room; the first match wins.
                    if (Mathf.Abs(f.O.y - lowY) <= 0.1f && f.Len >= ClosetW &&
                        FindSpan(ctx, plan, f, 0.7f, 0f, 1.6f, 0.3f, out float a))
                    {
                        // Yaw comes from the face normal: a normal of (1, 0, 0) gives Atan2(1, 0),
                        // which is 90 degrees.
                        Vector3 p = f.Point(a + OutpostWall, 0.3f);
                        FurnitureFactory.PlaceFixed(ctx, OfficeMore.WaterDispenser(ctx),
                            new Vector2(p.x, p.z), Mathf.Atan2(f.N.x, f.N.z) * Mathf.Rad2Deg, lowY);
                        // Claims 0.7 along the wall and 1.6 in height so later placements can
                        // avoid it; the return limits each call to one dispenser.
                        plan.ClaimWall(f, a, a + 0.7f, 0f, 1.6f);
                        return;
                    }
                }
            }
        }
        private static readonly FeatureFn[] DetailFns =
        {
            WallOutlets, SwitchPlate, ExitSign, DoorPlate, FloorDrain, VentGrille, HangingTile
        };

        private static readonly HashSet<FeatureFn> VoidFeatures = new HashSet<FeatureFn>
        {
            Pit, MissingCeilingTiles, CeilingShaft, StairsDown, DoorwayToWall, WindowToNowhere,
            CorridorIllusion, StairToNowhere, ShiftCeilingLoss, ShiftDoorwayAppears
        };

        private static readonly string Leaf = "pr_leaf";

        /// <summary>
        /// PillarGrove is listed twice, with different preference tags.
        /// </summary>
        private static readonly SetEntry[] SetPieceList =
        {
            new SetEntry(StairToNowhere, "hall", "large"),
            new SetEntry(DoorToNowhere),
            new SetEntry(LoneColumn),
            new SetEntry(HalfHeightWall, "lounge", "large"),
            new SetEntry(LowSoffit, "office", "institutional"),
            new SetEntry(PillarGrove, "lounge", "large"),
            new SetEntry(WetFloor, "storage", "institutional"),
            new SetEntry(ColumnOfLight, "lounge", "office", "large"),
            new SetEntry(RoomInRoom, "large", "lounge"),
            new SetEntry(PillarGrove, "large", "storage")
        };

        private struct SetEntry
        {
            public readonly FeatureFn Fn;
            public readonly string[] Prefer;
            /// <summary>
            /// Because of params, entries given no tags, such as DoorToNowhere, get an empty Prefer
            /// array.
            /// </summary>
            public SetEntry(FeatureFn fn, params string[] prefer) { Fn = fn; Prefer = prefer; }
        }

        private static readonly FeatureFn[] ShiftFns = { ShiftDoorAppears, ShiftSignMoves };

        private static readonly Vector3 FileUpright = new Vector3(0.46f, 1.33f, 0.71f);
        private static readonly Vector3 FileLateral = new Vector3(0.92f, 0.72f, 0.5f);
    }
}
