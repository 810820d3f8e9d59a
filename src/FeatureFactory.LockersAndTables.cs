/*
 * Builds office furniture into a tile: filing cabinets with sliding drawers, runs of lockers with
 * hinged doors, and couches, plus the logic that picks wall spans for lockers and the wall
 * fixtures along a ramp. Each builder makes one root object with ctx.Child and turns it so local
 * +z points along the wall normal. Static panels of the same material key are merged into one
 * MeshBuilder and emitted as a single mesh at the end. Each moving part gets its own
 * door→Hinge→Slab chain with meshes, a collider, an interact trigger and a HomeDoor.
 * PoolLockersRoll decides how many locker runs a tile gets; PoolLockers claims floor and wall for
 * each run before BuildLockers draws it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DunGen;
using DunGen.Adapters;
using LethalLevelLoader;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using UnityEngine.Video;
using Object = UnityEngine.Object;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
        // A filing cabinet against a wall, drawers facing the room. Every drawer opens on its
        // own hinge and may hold a piece of scrap.
        private static void BuildFileCabinet(TileBuildContext ctx, bool lateral, Vector3 origin, Vector3 normal, int index)
        {
            // Every dimension is scaled by k, including the base sizes, so the upright cabinet's
            // 0.46 × 1.33 × 0.71 becomes about 0.62 × 1.80 × 0.96.
            float k = 1.35F;
            Vector3 size = (lateral ? FileLateral : FileUpright) * k;
            float ox = size.x, oy = size.y, oz = size.z;
            float th = 0.012F * k, hx = ox / 2;
            float deskTop = 0.04f * k;                    // the drawers' skirt
            // A lateral cabinet gets 2 drawers and an upright one gets 4; all drawers share the
            // stack height equally.
            int n = lateral ? 2 : 4;

            string steel = "off_cabinet_grey";
            string black = GapKey;

            // After the rotation, local z = 0 is the wall side and z = oz is the front face toward
            // the room.
            GameObject cabinet = ctx.Child("FileCabinet_" + index, origin, null, new int?(ctx.Root.layer));
            cabinet.transform.localRotation = Quaternion.LookRotation(normal, Vector3.up);   // drawers face the room

            Dictionary<string, MeshBuilder> parts = new Dictionary<string, MeshBuilder>();
            // Creates one builder per material key the first time that key is asked for, so every
            // static panel of one material ends up in a single mesh in the loop after the drawers.
            MeshBuilder Body(string key) => parts.TryGetValue(key, out MeshBuilder b) ? b : (parts[key] = new MeshBuilder());

            // A box of sheet metal: a drawn mesh whose body panels carry the collider.
            void Board(Vector3 center, Vector3 extents) { Body(steel).RoundedBox(center, extents, 0.008F); GameObject col = new GameObject("Col_Clear") { layer = ctx.Root.layer }; col.transform.SetParent(cabinet.transform, false); col.transform.localPosition = center; col.AddComponent<BoxCollider>().size = extents; }

            // Board draws a rounded steel box and adds a child BoxCollider with the same center
            // and full size. The sides are set in by th/2 so their outer faces lie flush at ±hx.
            foreach (float sx in new[] { -1F, 1F })                          // the sides, full-depth
                Board(new Vector3(sx * (hx - th / 2), oy / 2, (oz / 2)), new Vector3(th, oy, oz));
            Board(new Vector3(0, oy - th / 2, oz / 2), new Vector3(ox, th, oz));                 // top
            // The back panel fills z from 0 to th, against the wall, between the two sides.
            Board(new Vector3(0, oy / 2, th / 2), new Vector3(ox - 2 * th, oy, th));        // back
            // The bottom panel rests on top of the skirt; its upper face is where the drawer stack
            // begins.
            Board(new Vector3(0, deskTop + th / 2, oz / 2), new Vector3(ox - 2 * th, th, oz));   // bottom panel over the skirt
            // The skirt is drawn straight into the black builder rather than through Board, so it
            // has no collider. It is 0.02 narrower on each side than the body.
            Body(black).RoundedBox(new Vector3(0, deskTop / 2, oz / 2 - PanelLift), new Vector3(ox - 0.04f, deskTop, oz - 0.04f), 0.004F);   // the dark skirt

            // This is the interior height between the bottom panel and the top panel. For an
            // upright cabinet: 1.7955 − 0.0162 − 0.054 − 0.0162 ≈ 1.709, so each of the 4 mouths
            // is about 0.427.
            float StackTop = oy - th - deskTop - th;                  // the drawers' vertical span
            float mouth = StackTop / n;
            // n − 1 thin rails mark the boundaries between mouths. SolidBox adds no collider, so
            // they are visual only.
            for (int i = 1; i < n; i++)                              // rails between the drawer mouths
                Body(steel).SolidBox(new Vector3(0, deskTop + th + i * mouth, oz - 0.01F), new Vector3(ox - 2 * th, 0.01F, PanelLift));
            int layer = LayerMask.NameToLayer("InteractableObject");
            // m is the gap left around each drawer inside its mouth. front is how far the drawer
            // box reaches back from the front face: 0.06 short of the full depth, about 0.90 for
            // an upright cabinet.
            float m = VoidLift, w = ox - 2 * th - 2 * m, dh = mouth - 2 * m, depth = 0.018F * k, front = oz - 0.06F;
            for (int d = 0; d < n; d++)
            {
                float y0 = deskTop + th + d * mouth + m;             // a little less than the mouth; the gap stays black
                GameObject door = new GameObject("CabinetDoorDrawer" + d) { layer = 0 };
                door.transform.SetParent(cabinet.transform, false);
                // The door sits on the front plane at the drawer's mid-height. Its HomeDoor moves
                // this object, carrying the hinge and slab with it.
                door.transform.localPosition = new Vector3(0F, y0 + dh / 2, oz);
                GameObject hinge = new GameObject("Hinge") { layer = 0 };
                hinge.transform.SetParent(door.transform, false);
                GameObject leaf = new GameObject("Slab") { layer = 0 };
                leaf.transform.SetParent(hinge.transform, false);
                // This cancels the door's height, so the slab's local y matches the cabinet's y.
                // Geometry below is written with y0-based heights; z is measured from the front
                // face, and negative z runs into the cabinet.
                leaf.transform.localPosition = new Vector3(0, -(y0 + dh / 2), 0);
                MeshBuilder slab = new MeshBuilder(), fittings = new MeshBuilder(), pulls = new MeshBuilder(), paper = new MeshBuilder(), beige = new MeshBuilder();
                // The front is mostly behind the front plane and stands 0.004 proud of it.
                Vector3 center = new Vector3(0, y0 + dh / 2, -depth / 2 + 0.004F);
                slab.RoundedBox(center, new Vector3(w, dh, depth), 0.006F);                                 // drawer front
                slab.RoundedBox(center + new Vector3(0, 0, depth / 2 + 0.002F), new Vector3(w - 0.03F, dh - 0.03F, 0.004F), 0.0025F);   // inset panel

                // The drawer box behind the front: two sides, a rear panel and a bottom panel.
                float iw = w - 0.03F, depthDr = dh - 0.05F;
                // The drawer floor is raised by PanelLift above the drawer's bottom edge. The
                // sides, rear and bottom panels are all placed from this height.
                float floorY = y0 + PanelLift;
                foreach (float sx in new[] { -1F, 1F })
                    fittings.SolidBox(new Vector3(sx * (iw / 2 - 0.004F), floorY + depthDr / 2, -depth - front / 2), new Vector3(0.008F, depthDr, front));
                fittings.SolidBox(new Vector3(0, floorY + depthDr / 2, -depth - front + 0.004F), new Vector3(iw, depthDr, 0.008F)); // rear panel
                fittings.SolidBox(new Vector3(0, floorY + 0.004F, -depth - front / 2), new Vector3(iw, 0.008F, front));       // bottom panel
                // The floor collider is a child of the slab, so it travels with the drawer and
                // anything resting on it stays supported when the drawer opens.
                GameObject dFloor = new GameObject("DrawerFloor") { layer = ctx.Root.layer };
                dFloor.transform.SetParent(leaf.transform, false);
                BoxCollider dCol = dFloor.AddComponent<BoxCollider>();
                dCol.center = new Vector3(0, floorY + 0.004F, -depth - front / 2);
                dCol.size = new Vector3(iw, 0.008F, front);

                // At most one scrap point per drawer, rolled with chance Tread. It sits within the
                // middle 40% of the width, 0.03 above the floor, at a random fraction of the box
                // depth between TbSlab and GreatRoomFurred.
                if (ctx.Chance(Tread))
                {
                    GameObject tb = new GameObject("ScrapSpawn_Drawer" + index + "_" + d + "_Small") { layer = 0 };
                    tb.transform.SetParent(leaf.transform, false);
                    tb.transform.localPosition = new Vector3(ctx.Range(-iw * 0.2f, iw * 0.2f), floorY + 0.03F,
                        -depth - front * ctx.Range(TbSlab, GreatRoomFurred));
                    // itemSpawnRange 0 puts the item exactly on the point. spawnWithParent ties it
                    // to the point, which rides the slab.
                    RandomScrapSpawn sp = tb.AddComponent<RandomScrapSpawn>(); sp.spawnedItemsCopyPosition = true; sp.itemSpawnRange = 0F; sp.spawnWithParent = tb.transform;
                }

                // The handle sits at 62% of the drawer height on a lateral cabinet and 72% on an
                // upright one.
                float tx = lateral ? y0 + dh * 0.62F : y0 + dh * 0.72F;      // handle height
                float tw = lateral ? TbSlab : 0.16F;
                foreach (float sx in new[] { -1F, 1F })
                    pulls.Tube(new Vector3(sx * tw / 2, tx, 0.004F), new Vector3(sx * tw / 2, tx, 0.032F), 0.006F, 6, true);
                pulls.Tube(new Vector3(-tw / 2 - 0.01F, tx, 0.032F), new Vector3(tw / 2 + 0.01F, tx, 0.032F), 0.009F, 8, true);
                // A label holder above the handle, with its paper card 0.004 further out so it
                // shows in front.
                pulls.SolidBox(new Vector3(0, tx + 0.055F, 0.008F), new Vector3(0.09F, 0.04f, 0.006F), 0F, 1F, true, false);
                paper.SolidBox(new Vector3(0, tx + 0.055F, 0.012F), new Vector3(0.075F, 0.028F, 0.002F), 0F, 1F, true, false);

                // Two entries share the steel key, so the mesh name below adds the builder's hash
                // code to tell them apart. Empty builders are skipped and get no object.
                foreach ((string key, MeshBuilder part) in new[] { (steel, slab), (steel, fittings), (MetalKey, pulls), (PaperKey, paper), ("off_beige", beige) })
                {
                    if (part.IsEmpty) continue;
                    GameObject src = new GameObject("Mesh_" + key) { layer = 0 };
                    src.transform.SetParent(leaf.transform, false);          // rides the slab
                    src.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(part.ToMesh(ctx.Root.name + "_FileDrawer" + index + "_" + d + key + part.GetHashCode()));
                    src.AddComponent<MeshRenderer>();
                }
                // One collider covers the front and the box behind it. It is in the slab frame, so
                // its y is the cabinet's y, like the meshes.
                BoxCollider dc = leaf.AddComponent<BoxCollider>();           // front + box, in the drawer's own frame
                dc.center = new Vector3(0, y0 + dh / 2, -(depth + front) / 2 + 0.004F);
                dc.size = new Vector3(w, dh, depth + front);

                // NameToLayer returns −1 when the layer is missing, and 9 is used instead. Setting
                // an undefined tag throws, so the try lets the trigger exist untagged.
                GameObject grip = new GameObject("DoorInteract") { layer = layer >= 0 ? layer : 9 };   // the tag needs its own child so a storage box can't eat the pull
                grip.transform.SetParent(leaf.transform, false);
                grip.transform.localPosition = center;
                try { grip.tag = "InteractTrigger"; } catch (Exception) { }
                BoxCollider gc = grip.AddComponent<BoxCollider>();
                // The trigger is TbSlab deeper than the front, so the pull sticking out from the
                // face still lies inside it.
                gc.isTrigger = true; gc.size = new Vector3(w, dh, depth + TbSlab);
                // Travel is 80% of the box depth, about 0.72 for an upright cabinet. The locker
                // doors below set no Travel.
                door.AddComponent<HomeDoor>().Travel = front * 0.8f;
            }

            // Runs after the drawer loop, once every Board and Body call has filled the shared
            // builders. These body meshes go on the root's layer; drawer meshes are on layer 0.
            foreach (KeyValuePair<string, MeshBuilder> part in parts)                      // the body: one drawn mesh, no per-panel cost
            {
                GameObject src = new GameObject("Mesh_" + part.Key) { layer = ctx.Root.layer };
                src.transform.SetParent(cabinet.transform, false);
                src.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(part.Value.ToMesh(ctx.Root.name + "_FileCabinet" + index + part.Key));
                src.AddComponent<MeshRenderer>();
            }
        }

        // Tries to stand up to 'want' rows of lockers against free walls; returns how many were built.
        private static int PoolLockers(TileBuildContext ctx, WallPlan plan, int want)
        {
            float k = 1.35F;
            int built = 0;
            // At most 14 attempts. A failed span or floor claim uses up an attempt; a missing face
            // or too little height ends the search.
            for (int attempt = 0; attempt < 14 && built < want; attempt++)
            {
                int n = ctx.RangeInt(3, 6);
                // For example, n = 4 gives 4 × 0.52 × 1.35 ≈ 2.81 m.
                float width = n * 0.52F * k;              // 0.52 m lockers, standing on the floor
                float height = ThermoY * k, depth = LockerD * k;
                // Height does not depend on n, so if one run is too tall every later one would be
                // too, and the loop stops.
                if (height > ctx.H - TbSlab) break;                  // the room has no height for this
                // The face must allow 0.8 more than the run, while the span search below asks for
                // only 0.2 more.
                WallFace face = PickFace(ctx, plan, width + 0.8f, false);
                if (face == null) break;
                if (!FindSpan(ctx, plan, face, width + 0.2f, 0f, height + 0.1f, TbSlab, out float t0))
                    continue;
                // t is the middle of the span found, so the run is centered on it.
                float t = t0 + (width + 0.2f) / 2f;
                // The floor claim covers the cabinet depth plus one locker pitch in front of it,
                // plus WallBand.
                float boxDepth = depth + 0.52f * k + WallBand;
                Vector3 floor = face.Point(t, WallBand + boxDepth / 2, 0f);
                // When the wall normal points mostly along z, the run lies along x, so the claim's
                // x extent is the width and its z extent is the depth. Otherwise the two are
                // swapped.
                bool along = Mathf.Abs(face.N.z) > 0.5f;
                // If the floor claim fails, the wall is left unclaimed and the next attempt tries
                // again.
                if (!ctx.TryClaim(floor.x, floor.z, along ? width + TbSlab : boxDepth, along ? boxDepth : width + TbSlab)) continue;
                plan.ClaimWall(face, t0, t0 + width + 0.2f, 0f, height + 0.1f);   // keep the thermostat off them
                // The count built so far serves as the index, so each run in this call gets its
                // own object and mesh names.
                BuildLockers(ctx, n, face.Point(t, 0.01f, 0f), face.N, built);
                built++;
            }
            return built;
        }

        private static void PoolLockersRoll(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // Tiles tagged hall, stairs or lockers return before any random number is drawn.
            bool dead = ctx.Spec.Tags.Contains("hall") || ctx.Spec.Tags.Contains("stairs") || ctx.Spec.Tags.Contains("lockers");   // funnel axis/climb: never lockers
            if (dead) return;
            double r = ctx.Rng.NextDouble();
            // Small tiles: 75% none, 25% one run. Other tiles: 55% none, 33% one, 12% two. The
            // count actually built is not used.
            int add = size == TileSize.Small ? (r < 0.75 ? 0 : 1)
                : (r < 0.55 ? 0 : (r < 0.88 ? 1 : 2));
            if (add > 0) PoolLockers(ctx, plan, add);
        }

        // n lockers standing on the floor against a wall, doors open, body centered on o.
        private static void BuildLockers(TileBuildContext ctx, int n, Vector3 o, Vector3 normal, int index)
        {
            float k = 1.35F;
            // About 0.70 m per bay after scaling.
            float pitch = 0.52F * k;                      // the wall unit's own 0.52 m, scaled
            float H = LockerH * k, depth = LockerD * k;
            float width = n * pitch;
            float panel = PanelLift * k;                            // panel thickness
            float hx = width / 2F;
            float plinth = 0.08F * k, bodyTop = plinth + H;   // column tops
            // As with the cabinet, z = 0 is the wall and +z faces the room.
            GameObject box = ctx.Child("Lockers_" + index, o, null, new int?(ctx.Root.layer));
            box.transform.localRotation = Quaternion.LookRotation(normal, Vector3.up);
            Dictionary<string, MeshBuilder> parts = new Dictionary<string, MeshBuilder>();
            MeshBuilder M(string key) => parts.TryGetValue(key, out MeshBuilder mb) ? mb : (parts[key] = new MeshBuilder());
            // A panel of the unit: mesh and collider together.
            void Board(string key, Vector3 center, Vector3 size) { M(key).SolidBox(center, size); GameObject col = new GameObject("Col_Clear") { layer = ctx.Root.layer }; col.transform.SetParent(box.transform, false); col.transform.localPosition = center; col.AddComponent<BoxCollider>().size = size; }

            // The whole run of lockers is one piece: a full-height column at every seam and
            // at both ends, one cap, one base rail, one back panel, and a door per bay.
            for (int i = 0; i <= n; i++)
            {
                // n + 1 columns: one at each seam, plus two end columns moved inward by half a
                // panel so their outer faces sit flush at ±hx. For n = 3 they stand at −hx +
                // panel/2, −hx + pitch, −hx + 2·pitch and hx − panel/2.
                float cx = -hx + i * pitch + (i == 0 ? panel / 2F : i == n ? -panel / 2F : 0F);
                Board(LockerBody, new Vector3(cx, (plinth + bodyTop) / 2, depth / 2), new Vector3(panel, bodyTop - plinth, depth));
            }
            Board(LockerBody, new Vector3(0, bodyTop - panel / 2, depth / 2), new Vector3(width, panel, depth));    // cap over the run
            Board(LockerBody, new Vector3(0, plinth + panel / 2, depth / 2), new Vector3(width, panel, depth));     // base rail of the run
            Board(LockerBody, new Vector3(0, (plinth + bodyTop) / 2, panel / 2), new Vector3(width, bodyTop - plinth, panel)); // back of the run
            // The dark plinth goes straight into its builder without Board, so it has no collider.
            // It is set in 0.02 at the sides and 0.03 from the front.
            M(GapKey).SolidBox(new Vector3(0, plinth / 2, depth / 2 - 0.03F), new Vector3(width - 0.04f, plinth, depth - 0.06F), 0F, 1F, true, false);  // dark plinth

            // A shelf inside each bay.
            float rootY = plinth + 1.45F * k;
            // One shelf per bay at rootY, narrowed by a panel's width to fit between the columns.
            for (int i = 0; i < n; i++)
                Board(LockerBody, new Vector3(-hx + (i + 0.5F) * pitch, rootY - panel / 2, depth / 2),
                    new Vector3(pitch - panel, panel, depth - panel - 0.02F));

            // b is the gap around each door, so a door is pitch − 2b wide and the full body height
            // H minus 2b tall.
            float reveal = 0.015F * k, b = 0.004F, w = pitch - 2 * b, dh = H - 2 * b;
            int layer = LayerMask.NameToLayer("InteractableObject");
            for (int d = 0; d < n; d++)
            {
                GameObject door = new GameObject("CabinetDoorLocker") { layer = 0 };
                door.transform.SetParent(box.transform, false);
                // The door origin is at the bay's left edge, so the leaf spans x from 0 to w away
                // from its pivot and swings about that edge.
                door.transform.localPosition = new Vector3(-hx + d * pitch + b, 0F, depth + reveal / 2);
                GameObject hinge = new GameObject("Hinge") { layer = 0 };
                hinge.transform.SetParent(door.transform, false);
                GameObject leaf = new GameObject("Slab") { layer = 0 };
                leaf.transform.SetParent(hinge.transform, false);
                // The hinge is moved out to the door's outer face and the slab moved back by the
                // same amount, so the slab's origin matches the door's.
                hinge.transform.localPosition = new Vector3(0F, 0F, reveal / 2F);
                leaf.transform.localPosition = new Vector3(0F, 0F, -reveal / 2F);
                MeshBuilder slab = new MeshBuilder(), pulls = new MeshBuilder();
                Vector3 doorCenter = new Vector3(w / 2, plinth + b + dh / 2, 0F);
                slab.SolidBox(doorCenter, new Vector3(w, dh, reveal));
                float offset = reveal / 2F;
                // Two groups of four slots, one near the top and one low on the door, each group
                // stepping down 0.045. Every slot is a dark inset with a steel lip just above it.
                foreach (float beadY in new[] { bodyTop - 0.2F * k, plinth + OutpostWall * k })
                    for (int v = 0; v < 4; v++)                         // narrow slots, riding the front
                    { float ry = beadY - v * 0.045F; pulls.SolidBox(new Vector3(w / 2, ry, offset + 0.001F), new Vector3(w * 0.55f, 0.022f, 0.002f), 0F, 1F, true, false); slab.SolidBox(new Vector3(w / 2, ry + 0.012f, offset + 0.006f), new Vector3(w * 0.57f, 0.008f, 0.01f), 0F, 1F, true, false); }
                // The handle goes 0.07 in from the free edge, on the side opposite the pivot.
                Vector3 dhx = new Vector3(w - 0.07F, plinth + 1.05F * k, offset);
                pulls.SolidBox(dhx + new Vector3(0, 0, 0.012F), new Vector3(ThermoD, 0.16f, 0.024F));        // the short plastic paddle
                pulls.SolidBox(dhx + new Vector3(0, 0, 0.002F), new Vector3(0.05F, 0.2f, 0.004F));              // the grip plate it flips out on
                slab.SolidBox(new Vector3(w / 2, bodyTop - BeamT * k, offset + VoidLift), new Vector3(0.09F, 0.05f, 0.006f));
                // The door is drawn in the locker body material and its slots and handle in the
                // gap material.
                foreach ((string key, MeshBuilder part) in new[] { (LockerBody, slab), (GapKey, pulls) })
                {
                    if (part.IsEmpty) continue;
                    GameObject src = new GameObject("Mesh_" + key) { layer = 0 };
                    src.transform.SetParent(leaf.transform, false);
                    src.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(part.ToMesh(ctx.Root.name + "_LockerDoor" + index + "_" + d + key));
                    src.AddComponent<MeshRenderer>();
                }
                // The slab collider matches the door panel exactly, so it swings with the leaf.
                BoxCollider dc = leaf.AddComponent<BoxCollider>();
                dc.center = new Vector3(w / 2, plinth + b + dh / 2, 0F);
                dc.size = new Vector3(w, dh, reveal);
                GameObject grip = new GameObject("DoorInteract") { layer = layer >= 0 ? layer : 9 };   // the tag needs its own child so a storage box can't eat the pull
                grip.transform.SetParent(leaf.transform, false);
                grip.transform.localPosition = doorCenter;
                try { grip.tag = "InteractTrigger"; } catch (Exception) { }
                BoxCollider gc = grip.AddComponent<BoxCollider>();
                gc.isTrigger = true; gc.size = new Vector3(w, dh, reveal + TbSlab);
                // No Travel is set here, unlike the drawers, so HomeDoor keeps whatever default it
                // has.
                door.AddComponent<HomeDoor>();
            }

            // Emitted only after all Board and M calls, so each material becomes one mesh for the
            // whole run.
            foreach (KeyValuePair<string, MeshBuilder> part in parts)
            {
                GameObject src = new GameObject("Mesh_" + part.Key) { layer = ctx.Root.layer };
                src.transform.SetParent(box.transform, false);
                src.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(part.Value.ToMesh(ctx.Root.name + "_Lockers" + index + part.Key));
                src.AddComponent<MeshRenderer>();
            }

            // Scrap on the floor of every bay, and on the shelf of every other bay.
            Transform home = ctx.Root.transform;
            // A running count over every point in the run, bays and tiers together, so the
            // Small/General alternation does not restart in each bay.
            int k2 = 0;
            for (int i = 0; i < n; i++)
            {
                float cx = -hx + (i + 0.5f) * pitch;
                // The floor tier is the top of the base rail. Odd bays (1, 3, …) also get a point
                // on their shelf.
                var tiers = new List<float> { plinth + panel };
                if (i % 2 == 1) tiers.Add(rootY);
                foreach (float ry in tiers)
                {
                    // The point is the middle of the bay's depth, 0.03 above the surface,
                    // converted to world space.
                    Vector3 p = box.transform.TransformPoint(new Vector3(cx, ry + 0.03f, depth / 2));
                    // Points move from the lockers' frame into the root's. Small and General
                    // alternate over all points in order. For n = 4 there are four floor points
                    // and two shelf points, so CupboardSpots grows by 6.
                    ctx.AddScrapPoint(home.InverseTransformPoint(p), k2++ % 2 == 0 ? ScrapKind.Small : ScrapKind.General, true, 1.5F);
                    // Counted once per scrap point added.
                    ctx.CupboardSpots++;
                }
            }
        }

        internal static void AngledRampDetails(TileBuildContext ctx, WallPlan plan, float lowY)
        {
            // An even chance of an extinguisher, rolled on its own before the other fixtures.
            if (ctx.Chance(0.5F)) FireExtinguisher(ctx, plan);
            if (ctx.Chance(DivingRimH))                 // at most one of thermostat, pull station or evacuation plan
            {
                // After the shuffle, fixtures are tried in random order, and the first one that
                // places stops the rest.
                List<Func<TileBuildContext, WallPlan, bool>> fixtures = new List<Func<TileBuildContext, WallPlan, bool>> { Thermostat, PullStation, EvacuationPlan };
                Shuffle(ctx, fixtures);
                foreach (Func<TileBuildContext, WallPlan, bool> a in fixtures)
                    if (a(ctx, plan)) break;
            }
            // At most one water dispenser. Only walls whose origin is within 0.1 of lowY are used;
            // a wall must be at least 1.4 long and have a 0.7 × 1.6 span free. It is placed
            // OutpostWall along the span and TbSlab out from the wall, turned to face along the
            // normal, and then that span is claimed.
            if (ctx.Chance(WallBand))
                foreach (WallFace fc in plan.Faces)
                    if (Mathf.Abs(fc.O.y - lowY) > 0.1f) continue;   // a ramp supports no console on its raised leg
                    else if (fc.Len < 1.4F || !FindSpan(ctx, plan, fc, 0.7f, 0f, 1.6f, 0.3F, out float st)) continue;
                    else { Vector3 p = fc.Point(st + OutpostWall, TbSlab, 0F); FurnitureFactory.PlaceFixed(ctx, OfficeMore.WaterDispenser(ctx), new Vector2(p.x, p.z), Mathf.Atan2(fc.N.x, fc.N.z) * Mathf.Rad2Deg, lowY, true); plan.ClaimWall(fc, st, st + 0.7f, 0f, 1.6f); break; }
        }

        private static readonly FeatureFn[] DetailFns =
        {
            WallOutlets, SwitchPlate, DoorPlate, FloorDrain, HangingTile,
        };

        private static readonly HashSet<FeatureFn> VoidFeatures = new HashSet<FeatureFn>
        {
            Pit, MissingCeilingTiles, CeilingShaft, StairsDown, DoorwayToWall,
            WindowToNowhere, CorridorIllusion, StairToNowhere, ShiftCeilingLoss, ShiftDoorwayAppears,
        };

        private static readonly float[] RunOffSources = { 0.84F, 0.62F, 0.55F, 0.5F };

        /// <summary>
        /// Three x offsets, symmetric about 0 and 7.35 apart.
        /// </summary>
        internal static readonly float[] PrivateOfficeX = { -7.35F, 0F, 7.35F };

        /// <summary>
        /// Membership uses the default string comparer, so matches are case-sensitive.
        /// </summary>
        private static readonly HashSet<string> OfrWorkRooms = new HashSet<string>
        {
            "Bullpen", "Suite", "OfficeHub", "Cubes", "CubicleBay", "CubicleFarm",
            "OpenPlan", "OpenOffice", "OpenFloor", "WidePassage", "ConferenceHall",
        };

        /// <summary>
        /// Each entry pairs a material key with its base color.
        /// </summary>
        internal static readonly (string, Color)[] OfficePaints =
        {
            ("off_paint_blue", new Color(0.62F, 0.72F, 0.86F)),
            ("off_paint_sage", new Color(0.74F, 0.84F, 0.72F)),
            ("off_paint_taupe", new Color(0.86F, 0.78F, 0.7F)),
            ("off_paint_slate", new Color(0.6F, 0.62F, 0.66F)),
            ("off_paint_terra", new Color(0.92F, 0.66F, 0.55F)),
            ("off_paint_navy", new Color(0.36F, 0.42F, 0.55F)),
        };

        internal static readonly (string, Color)[] OfficeFabrics =
        {
            ("off_acoustic_charcoal", new Color(0.28F, 0.29F, 0.31F)),
            ("off_acoustic_blue", new Color(0.38F, 0.44F, 0.52F)),
            ("off_acoustic_oat", new Color(0.72F, 0.67F, 0.58F)),
            ("off_acoustic_teal", new Color(0.3F, 0.45F, 0.46F)),
        };

        private static readonly string Leaf = "pr_leaf";

        /// <summary>
        /// Each entry is a builder plus the tags it applies to. PillarGrove appears twice with
        /// different tag sets.
        /// </summary>
        private static readonly SetEntry[] SetPieceList =
        {
            new SetEntry(StairToNowhere, "hall", "large"), new SetEntry(DoorToNowhere), new SetEntry(LoneColumn),
            new SetEntry(HalfHeightWall, "lounge", "large"), new SetEntry(PillarGrove, "lounge", "large"),
            new SetEntry(WetFloor, "storage", "institutional"), new SetEntry(ColumnOfLight, "lounge", "office", "large"),
            new SetEntry(PillarGrove, "large", "storage"),
        };
        private static readonly FeatureFn[] ShiftFns = { ShiftDoorAppears };

        // Two cabinets: the upright one and the wide, low lateral one.
        private static readonly Vector3 FileUpright = new Vector3(0.46F, 1.33F, 0.71F);
        /// <summary>
        /// The lateral cabinet is wider and lower than the upright one; scaled by 1.35 it is about
        /// 1.24 × 0.97 × 0.68.
        /// </summary>
        private static readonly Vector3 FileLateral = new Vector3(0.92F, 0.72F, 0.5F);

        // What BuildCouch reads of the method it belongs to (not in this source): the piece the
        // couch goes into, its floor height and the tile.
        private struct CouchBuild
        {
            public FurniturePiece couch;
            public float floor;
            public TileBuildContext ctx;
        }

        // One couch run: its start, its direction along the wall and the inward direction.
        private struct CouchFrame
        {
            public Vector3 a, along, inward;
        }

        // A couch along a wall from a to b, seat facing inward. Arms stand at the ends that ask
        // for them; backA/backB carry the backrest past the seat at that end.
        private static void BuildCouch(Vector3 a, Vector3 b, Vector3 inward, bool armAtA, bool armAtB,
            [Optional, DefaultParameterValue(0F)] float backA, [Optional, DefaultParameterValue(0F)] float backB, ref CouchBuild c)
        {
            // along is the unit direction from a to b. When a equals b it comes out as zero and
            // len is 0.
            CouchFrame i = new CouchFrame { a = a, inward = inward }; i.along = (b - i.a).normalized;
            float len = Vector3.Distance(i.a, b), yaw = WallPlan.Yaw(i.along);
            Quaternion rot = Quaternion.LookRotation(i.inward, Vector3.up);
            // The backrest cushions use this rotation, tipped back 9° about the couch's local x.
            Quaternion lean = rot * Quaternion.Euler(-9F, 0F, 0F);                // backrest tilted back
            float dropped = -0.23F;
            c.couch.SoftBox("home_sofa_charcoal", CouchPoint(len / 2, 0.34F, c.floor + 0.04f, ref i), new Vector3(len - 0.06F, 0.08F, 0.5F), 0.02F, rot, 2);
            c.couch.SoftBox("home_sofa_charcoal", CouchPoint(len / 2, 0.31f, (c.floor + 0.08f + dropped) / 2, ref i), new Vector3(len, dropped - c.floor - 0.08f + 0.02f, 0.62f), 0.05f, rot, 2);
            // The collider runs from c.floor up to −0.08, centered halfway, and reaches 0.62
            // inward.
            c.ctx.Collider(CouchPoint(len / 2, 0.31f, (c.floor + -0.08f) / 2, ref i), new Vector3(len, -0.08f - c.floor, 0.62f), yaw);
            // Cushion count is the length divided by 1.1, rounded, with a minimum of one. For
            // example, 2.5 m gives 2.27 → 2 cushions of 1.25 m, and 0.4 m gives one.
            int n = Mathf.Max(1, Mathf.RoundToInt(len / 1.1f));   // cushions come in runs of about 1.1 m
            float w = len / n;
            for (int s = 0; s < n; s++)
            {
                // d is the middle of cushion s measured along the run.
                float d = w * (s + 0.5f);
                c.couch.SoftBox("home_sofa_rust", CouchPoint(d, 0.34f, dropped + 0.075f, ref i), new Vector3(w - PanelLift, CurbH, 0.56f), 0.06f, rot, 2);
                c.couch.SoftBox("home_sofa_rust", CouchPoint(d, 0.13f, 0.13f, ref i), new Vector3(w - PanelLift, PlatH, 0.19f), 0.08f, lean, 2);
            }
            // Back extensions lie outside the seat: backA before a (negative s) and backB past b.
            if (backA > 0) c.couch.SoftBox("home_sofa_rust", CouchPoint(-backA / 2, 0.13f, 0.13f, ref i), new Vector3(backA, PlatH, 0.19f), 0.08f, lean, 2);
            if (backB > 0) c.couch.SoftBox("home_sofa_rust", CouchPoint(len + backB / 2, 0.13f, 0.13f, ref i), new Vector3(backB, PlatH, 0.19f), 0.08f, lean, 2);
            // Centered at (len + backB − backA)/2 with length len + backA + backB, so the rail
            // covers every backrest segment, from −backA to len + backB.
            c.couch.SoftBox("home_sofa_charcoal", CouchPoint((len + backB - backA) / 2, 0.03f, 0.08f, ref i), new Vector3(len + backA + backB, BeamT, 0.06f), 0.025f, rot, 2);
            // Arms are 0.18 wide and centered 0.09 from each end, so they sit flush with the couch
            // ends.
            foreach ((bool arm, float s) in new[] { (armAtA, 0.09F), (armAtB, len - 0.09F) })
                if (arm) c.couch.SoftBox("home_sofa_rust", CouchPoint(s, 0.31f, (c.floor + 0.08f + -0.08f + 0.19f) / 2, ref i), new Vector3(0.18F, 0.11f - c.floor - 0.08f, 0.64f), 0.08f, rot, 2);
        }

        /// <summary>
        /// Turns a distance s along the wall, a depth d inward and a height y into a point in the
        /// frame where a, along and inward are given. The frame is passed by reference and only
        /// read.
        /// </summary>
        private static Vector3 CouchPoint(float s, float d, float y, ref CouchFrame frame) { return frame.a + frame.along * s + frame.inward * d + Vector3.up * y; }
    }
}
