/*
 * Procedurally builds storage furniture against tile walls: cabinets with two hinged doors, steel
 * file cabinets with sliding drawers, and rows of lockers. OfficeCupboards and PoolLockersRoll
 * skip some tiles by tag and roll a count from tile size and RNG. For each piece, they pick a wall
 * face, find a free span on it, claim floor and wall space, and then call a builder. The builders
 * orient a child object along the wall normal and gather the static panels into one MeshBuilder
 * per material key. Each movable front gets its own door → Hinge → Slab hierarchy with meshes, a
 * collider, an interact trigger and a HomeDoor component. The builders also register scrap spots
 * in tile-root space.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
        // ---- cabinets -----------------------------------------------------------------
        // A carcass with two hinged doors, shelves inside and scrap spots on every shelf level.

        private static void BuildCabinet(TileBuildContext ctx, CabinetKind kind, Vector3 origin, Vector3 normal, int index, bool old, bool level0 = false)
        {
            // Every catalogue size and most fixed offsets are multiplied by this 1.35 factor.
            // OfficeCupboards applies the same factor when it measures fit, so the two must change
            // together.
            float k = 1.35f;
            Vector3 sz = CabinetSize(kind) * k;
            float W = sz.x, H = sz.y, D = sz.z;
            float R = PanelLift * k;
            // cw is the half-width. Side boards are centred at ±(cw − R/2), so their outer faces
            // sit flush at ±cw.
            float cw = W / 2;
            // single only picks the hardware style (bar pull and no raised panel). The door loop
            // below still builds two doors for every kind.
            bool single = kind == CabinetKind.SteelCabinet || kind == CabinetKind.Credenza;
            // back is the plinth height. The bottom board rests on it, and the kick plate fills
            // the space below it.
            float back = kind == CabinetKind.SteelCabinet ? SlabD * k : kind == CabinetKind.Wardrobe ? 0.08f * k : 0.1f * k;
            float top = kind == CabinetKind.Kitchen ? H - 0.04f * k : H;
            // The material key depends on kind and age. The level0 override and then the
            // SteelCabinet and Credenza overrides run after this, so those two kinds always end up
            // with their fixed keys.
            string plank = old ? (kind == CabinetKind.Wardrobe ? "old_wood_dark" : kind == CabinetKind.Sideboard ? "old_wood" : "old_paint")
                : kind == CabinetKind.Wardrobe ? "old_wood_dark" : kind == CabinetKind.Sideboard ? WoodKey : PlateKey;
            if (level0) plank = kind == CabinetKind.Wardrobe ? "l0_cab_wood_dark" : kind == CabinetKind.Sideboard ? "l0_cab_wood" : "l0_cab_paint";
            if (kind == CabinetKind.SteelCabinet) plank = "off_cabinet_grey";
            if (kind == CabinetKind.Credenza) plank = "off_cabinet";
            string metal = old ? "old_rust" : MetalKey;
            string wood = old ? "old_wood_dark" : level0 ? "l0_cab_wood_dark" : WoodKey;
            // Credenza doors use a different key from their carcass. Every other kind's doors
            // match the carcass material.
            string doorKey = kind == CabinetKind.Credenza ? "off_desktop" : plank;

            GameObject box = ctx.Child("Cabinet_" + index, origin, null, ctx.Root.layer);
            // LookRotation(normal) makes local +z the wall normal. Local z = 0 is the wall plane
            // and z = D is the open front.
            box.transform.localRotation = Quaternion.LookRotation(normal, Vector3.up);
            var parts = new Dictionary<string, MeshBuilder>();
            // P lazily creates one builder per material key, so every board sharing a key ends up
            // in a single mesh object at the end.
            MeshBuilder P(string key) => parts.TryGetValue(key, out var b) ? b : parts[key] = new MeshBuilder();

            // Every board gets its own clearance box.
            void Board(string key, Vector3 hz, Vector3 size)
            {
                // Each board also gets a matching Col_Clear BoxCollider on the root layer, with
                // the same centre and size as the mesh box.
                P(key).SolidBox(hz, size, 0, 1f, true, true);
                var clear = new GameObject("Col_Clear") { layer = ctx.Root.layer };
                clear.transform.SetParent(box.transform, false);
                clear.transform.localPosition = hz;
                clear.AddComponent<BoxCollider>().size = size;
            }

            // These are two full-height side panels. The next three calls add the top board, the
            // bottom board between the sides (resting on the plinth), and the back panel against
            // the wall at z = R/2.
            foreach (float side in new[] { -1f, 1f })
                Board(plank, new Vector3(side * (cw - R / 2), top / 2, D / 2), new Vector3(R, top, D));
            Board(plank, new Vector3(0, top - R / 2, D / 2), new Vector3(W, R, D));
            Board(plank, new Vector3(0, back + R / 2, D / 2), new Vector3(W - 2 * R, R, D));
            Board(plank, new Vector3(0, top / 2, R / 2), new Vector3(W - 2 * R, top, R));
            // Kick plate under the bottom board.
            P(plank).SolidBox(new Vector3(0, back / 2, D - SlabD), new Vector3(W - 2 * R, back, R), 0, 1f, true, false);

            // levels[0] is the carcass floor. It gets no board because the loop starts at 1, but
            // it still receives scrap spots. For example, a steel cabinet ends up with three
            // levels: floor, 36% and 68% of the space above the plinth. Kitchen bases keep only
            // the floor.
            var levels = new List<float> { back + R };
            if (kind == CabinetKind.Wardrobe) levels.Add(1.15f * k);                       // hanging level
            else if (kind == CabinetKind.Sideboard || kind == CabinetKind.Credenza) levels.Add(back + (top - back) / 2);
            else if (kind == CabinetKind.SteelCabinet) { levels.Add(back + (top - back) * 0.36f); levels.Add(back + (top - back) * 0.68f); }
            for (int l = 1; l < levels.Count; l++)
                Board(plank, new Vector3(0, levels[l] - R / 2, D / 2), new Vector3(W - 2 * R, R, D - R - PanelLift));

            // Worktop over a kitchen base.
            if (kind == CabinetKind.Kitchen)
                Board(wood, new Vector3(0, H - PanelLift * k, D / 2 + 0.015f * k), new Vector3(W + 0.03f * k, 0.04f * k, D + 0.04f * k));

            // Cornice strip along the top of a wardrobe.
            if (kind == CabinetKind.Wardrobe)
            {
                P(plank).SolidBox(new Vector3(0, H - PanelLift * k, D / 2 + 0.01f * k), new Vector3(W + 0.04f * k, 0.04f * k, D + 0.03f * k), 0, 1f, true, false);
            }

            // Only old cabinets get stains. Each stain lies flat on the carcass top, 0.05 above
            // it, within the middle half of the width and the given depth band.
            if (old) for (int s = ctx.RangeInt(1, 3); s > 0; s--)
            {
                // Stains on the carcass top.
                float d = ctx.Range(0.25f, 0.55f) * k;
                // The decal set index passed to StainDecal is one of two base values plus a random
                // multiple of 6.
                int set = ctx.Chance(0.5f) ? 5 + (6 * ctx.RangeInt(0, 2)) : 2 + (6 * ctx.RangeInt(0, 2));
                var where = new Vector3(ctx.Range(-cw * 0.5f, cw * 0.5f), H + 0.05f,
                                        ctx.Range(D * OutpostWall, D * 0.65f));
                // The rotation points the decal straight down onto the top with a random spin. Its
                // second extent is 60–100% of the first, so stains vary from round to oval.
                StainDecal(ctx, box.transform, set, where, Quaternion.LookRotation(Vector3.down, Vector3.forward) * Quaternion.Euler(0, 0, ctx.Range(0, 360)), d, d * ctx.Range(0.6f, 1f), ctx.Range(0.7f, 0.95f));
            }

            // Two doors. Each door root sits at its hinge edge and holds a hinge empty with the slab
            // under it; the slab carries the meshes, the collider and the interact trigger.
            float lift = PanelLift * k, void0 = VoidLift;
            // The doors fill the opening from the top of the bottom board to the underside of the
            // top board.
            float doorBack = back, doorTop = top - R;
            // Each door covers half the inner width minus a VoidLift gap on both sides.
            float dw = cw - R - void0 * 2;
            float dh = doorTop - doorBack - 0.004f;
            float handleY = kind == CabinetKind.Wardrobe ? 1f * k : doorTop - 0.08f * k;
            // NameToLayer returns −1 when the layer isn't defined. The trigger falls back to layer
            // 9 in that case.
            int trigLayer = LayerMask.NameToLayer("InteractableObject");
            foreach (float sign in new[] { 1f, -1f })
            {
                var door = new GameObject(sign > 0 ? "CabinetDoor" : "CabinetDoorR") { layer = 0 };
                door.transform.SetParent(box.transform, false);
                // The door root sits at the inner face of a side board, at mid door thickness in
                // front of the carcass. For sign +1 that is x = −(cw − R) (left); for sign −1 it
                // is +(cw − R) (right).
                door.transform.localPosition = new Vector3(-sign * (cw - R), 0, D + lift / 2);
                // Cross(right·sign, up) gives +z for sign +1 and −z for sign −1. The right door is
                // therefore turned 180°, so its local +x also runs from its hinge toward the
                // centre, and its local outward direction is −z.
                door.transform.localRotation = Quaternion.LookRotation(Vector3.Cross(Vector3.right * sign, Vector3.up), Vector3.up);
                var hinge = new GameObject("Hinge") { layer = 0 };
                hinge.transform.SetParent(door.transform, false);
                var slab = new GameObject("Slab") { layer = 0 };
                slab.transform.SetParent(hinge.transform, false);
                // The hinge is moved to the door's outward face (local +lift/2 on the left door,
                // −lift/2 on the right, both outward in carcass space). The slab is shifted back
                // by the same amount, so the panel stays put but rotates about its outer edge.
                float off = sign > 0 ? lift / 2 : -lift / 2;
                hinge.transform.localPosition = new Vector3(void0, 0, off);
                slab.transform.localPosition = new Vector3(0, 0, -off);

                var panel = new MeshBuilder();
                var hardware = new MeshBuilder();
                // The panel centre is at x = dw/2, so the slab extends from the hinge toward the
                // middle. y is measured from the carcass floor because the door root sits at y =
                // 0.
                var centre = new Vector3(dw / 2, doorBack + dh / 2, 0);
                panel.SolidBox(centre, new Vector3(dw, dh, lift), 0, 1f, true, true);
                // z flips the hardware onto the outward face. On the rotated right door, outward
                // is local −z.
                float z = sign > 0 ? 1f : -1f;
                // The knob sits 0.06 in from the free edge at handleY.
                var knob = new Vector3(dw - 0.06f, handleY, z * lift / 2);
                if (single)
                {
                    // Bar pull: upright on a steel cabinet, level on a credenza.
                    bool steel = kind == CabinetKind.SteelCabinet;
                    // On steel cabinets the bar is vertical near the free edge. On credenzas it is
                    // horizontal, 0.16 in from the edge and just under the top.
                    float barLen = steel ? 0.26f : 0.2f;
                    float barX = steel ? dw - SlabD : dw - 0.16f;
                    float barY = steel ? 1f * k : doorTop - 0.06f * k;
                    var barAt = new Vector3(barX, barY, z * lift / 2);
                    var barDir = steel ? Vector3.up : Vector3.right;
                    var reach = new Vector3(0, 0, z * 0.035f);
                    foreach (float end in new[] { -1f, 1f })
                        hardware.Tube(barAt + barDir * (end * barLen / 2), barAt + barDir * (end * barLen / 2) + reach, 0.006f, 6, true);
                    hardware.Tube(barAt - barDir * (barLen / 2 + 0.01f) + reach, barAt + barDir * (barLen / 2 + 0.01f) + reach, 0.009f, 8, true);
                    // Lock cylinder above the pull on one steel cabinet door.
                    if (steel && sign > 0)
                        hardware.Tube(new Vector3(dw - SlabD, barY + barLen / 2 + 0.08f, z * lift / 2), new Vector3(dw - SlabD, barY + barLen / 2 + 0.08f, z * (lift / 2 + 0.012f)), 0.014f, 10, true);
                }
                else
                {
                    // Raised centre panel.
                    panel.SolidBox(new Vector3(dw / 2, doorBack + dh / 2, z * (lift / 2 + 0.004f)), new Vector3(dw - CurbT, dh - CurbT, 0.008f), 0, 1f, true, false);
                }
                // Knob; some are missing on old cabinets.
                if (!single && (!old || !ctx.Chance(0.3f)))
                {
                    // Single kinds never get a knob. Old cabinets lose it 30% of the time, which
                    // can leave hardware empty so that no metal mesh is made.
                    hardware.Tube(knob, knob + new Vector3(0, 0, z * 0.03f), 0.012f, 8, true);
                    hardware.Tube(knob + new Vector3(0, 0, z * 0.03f), knob + new Vector3(0, 0, z * 0.045f), 0.022f, 10, true);
                }
                if (old)
                {
                    // Old doors get a drip-style stain running up from the door bottom. Its width
                    // is randomly mirrored by a negative size, and it is placed 0.03 outside the
                    // face so it sits above the panel.
                    float runH = ctx.Range(WallBand, 0.5f) * k;
                    float runW = dw * ctx.Range(0.8f, 1.1f);
                    int mark = ctx.Chance(0.6f) ? 4 + 6 * ctx.RangeInt(0, 2) : 6 * ctx.RangeInt(0, 2);
                    StainDecal(ctx, slab.transform, mark, new Vector3(dw / 2 + ctx.Range(-0.04f, 0.04f), doorBack + runH / 2, z * (lift / 2 + 0.03f)),
                        Quaternion.LookRotation(new Vector3(0, 0, -z), Vector3.up), runW * (ctx.Chance(0.5f) ? 1f : -1f), runH, ctx.Range(0.75f, 1f));
                }

                // Door meshes are parented to the slab so they move with it. Empty builders are
                // skipped so no renderer without geometry is created.
                foreach (var (mat, mb) in new[] { (doorKey, panel), (metal, hardware) })
                {
                    if (mb.IsEmpty) continue;
                    var go = new GameObject("Mesh_" + mat) { layer = 0 };
                    go.transform.SetParent(slab.transform, false);
                    go.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep<Mesh>(mb.ToMesh($"{ctx.Root.name}_CabinetDoor{index}{mat}"));
                    go.AddComponent<MeshRenderer>();
                }

                // The solid collider matches the panel exactly. The trigger is the same face area
                // but 0.3 deeper, so it reaches out in front of the door.
                var body = slab.AddComponent<BoxCollider>();
                body.center = centre;
                body.size = new Vector3(dw, dh, lift);
                var trigger = new GameObject("DoorInteract") { layer = trigLayer >= 0 ? trigLayer : 9 };
                trigger.transform.SetParent(slab.transform, false);
                trigger.transform.localPosition = centre;
                // Assigning an undefined tag throws in Unity. The exception is swallowed so the
                // build continues with the trigger untagged.
                try { trigger.tag = "InteractTrigger"; } catch (Exception) { }
                var hit = trigger.AddComponent<BoxCollider>();
                hit.isTrigger = true;
                hit.size = new Vector3(dw, dh, lift + 0.3f);
                // HomeDoor goes on the door root, above Hinge and Slab, with default settings.
                // Cabinet doors never set Travel, unlike drawers.
                door.AddComponent<HomeDoor>();
            }

            // The static carcass meshes go on the tile root's layer, while door parts use layer 0.
            foreach (var pt in parts)
            {
                var go = new GameObject("Mesh_" + pt.Key) { layer = ctx.Root.layer };
                go.transform.SetParent(box.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep<Mesh>(pt.Value.ToMesh($"{ctx.Root.name}_Cabinet{index}{pt.Key}"));
                go.AddComponent<MeshRenderer>();
            }

            // Two scrap spots per shelf level, alternating between the two loot kinds.
            var parent = ctx.Root.transform; int si = 0;
            // Each shelf level gets two spots at ±W/4, 0.03 above the level and at mid depth. si
            // alternates the kinds, so a steel cabinet yields six spots: Cupboard, Pantry,
            // Cupboard, Pantry, Cupboard, Pantry. Positions go from cabinet-local to world and
            // then into tile-root space.
            foreach (float y in levels)
                foreach (float x in new[] { -W / 4f, W / 4f })
                {
                    Vector3 pos = box.transform.TransformPoint(new Vector3(x, y + 0.03f, D / 2));
                    ctx.AddScrapPoint(parent.InverseTransformPoint(pos), si++ % 2 == 0 ? ScrapKind.Cupboard : ScrapKind.Pantry, true, 1.5f);
                    ctx.CupboardSpots++;
                }
        }

        // Office carcasses against a wall, claimed through ClaimWall and TryClaim so nothing else is
        // placed over them or in front of their doors.
        private static void OfficeCupboards(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // Tiles tagged hall, stairs, authored or ramp get no office cupboards.
            var tags = ctx.Spec.Tags;
            if (tags.Contains("hall") || tags.Contains("stairs") || tags.Contains("authored") || tags.Contains("ramp"))
                return;
            double r = ctx.Rng.NextDouble();
            // Block tiles get none 55% of the time and one otherwise. Other sizes get none 30%,
            // one 45% and two 25% of the time.
            int want = size == TileSize.Block ? (r < 0.55 ? 0 : 1) : r < 0.3 ? 0 : r < 0.75 ? 1 : 2;
            // Each failed attempt still uses one of the 14 tries, so crowded tiles may end with
            // fewer pieces than wanted.
            for (int made = 0, tries = 0; tries < 14 && made < want; tries++)
            {
                // The roll splits 35% steel cabinet, 30% credenza, 25% upright file and 10%
                // lateral file.
                float roll = ctx.Range(0f, 1f);
                // 0 steel cabinet, 1 credenza, 2 upright file, 3 lateral file
                int pick = roll < 0.35f ? 0 : roll < 0.65f ? 1 : roll < 0.90f ? 2 : 3;
                Vector3 meas = pick == 0 ? new Vector3(0.9f, LockerH, 0.46f)
                    : pick == 1 ? new Vector3(1.6f, 0.74f, 0.5f)
                    : pick == 2 ? FileUpright : FileLateral;

                var fs = meas * 1.35f;
                // A piece too tall to fit under the tile height with 0.3 to spare is skipped, and
                // another pick is tried.
                if (fs.y > ctx.H - 0.3f) continue;

                // When no face is available, the whole routine returns instead of retrying.
                var face = PickFace(ctx, plan, fs.x + 0.8f, false);
                if (face == null) return;
                // The wall span needed is the scaled width plus 0.2, at fs.y + 0.1 high. x is the
                // centre of that span.
                if (!FindSpan(ctx, plan, face, fs.x + 0.2f, 0, fs.y + 0.1f, 0.3f, out float x0)) continue;
                float x = x0 + (fs.x + 0.2f) / 2;
                // Swing room in front of the carcass is claimed too.
                float depth = fs.z + (pick >= 2 ? fs.z * 0.75f + 0.5f : 1f);
                // The claimed depth includes swing room: 1.0 extra for hinged cabinets, or 75% of
                // the depth plus 0.5 for files to allow drawer travel. For example, a credenza is
                // 0.675 deep, so 1.675 is claimed. Only the x and z of o are used as the claim
                // centre.
                var o = face.Point(x, WallBand + depth / 2, 0);
                // The claim extents are swapped by the wall's axis so the width always runs along
                // the wall and the depth away from it.
                bool zfacing = Mathf.Abs(face.N.z) > 0.5f;
                if (!ctx.TryClaim(o.x, o.z, zfacing ? fs.x + 0.3f : depth, zfacing ? depth : fs.x + 0.3f))
                    continue;
                // The wall span is only claimed after the floor claim succeeds, so a rejected
                // attempt leaves the plan untouched. Cabinets get index 100 + made for their
                // names.
                plan.ClaimWall(face, x0, x0 + fs.x + 0.2f, 0, fs.y + 0.1f);
                if (pick < 2)
                    BuildCabinet(ctx, pick == 0 ? CabinetKind.SteelCabinet : CabinetKind.Credenza, face.Point(x, 0.01f, 0), face.N, 100 + made, false);
                else
                    BuildFileCabinet(ctx, pick == 3, face.Point(x, 0.01f, 0), face.N, made);
                made++;
            }
        }

        // Steel file cabinets: four drawers (two on a lateral file) in one carcass, each its own door so
        // one can open while the others stay shut. Every drawer holds a tray of hanging folders.
        private static void BuildFileCabinet(TileBuildContext ctx, bool lateral, Vector3 origin, Vector3 normal, int index)
        {
            float sc = 1.35f;
            // sc and this literal are the same 1.35 factor used elsewhere in this file.
            Vector3 f = (lateral ? FileLateral : FileUpright) * 1.35f;
            float W = f.x, H = f.y, D = f.z;
            float plateT = 0.012f * sc;
            // t is the plinth height, taken from SunPaintingChance scaled. The same constant also
            // insets the plinth block.
            float inner = W / 2, t = SunPaintingChance * sc;
            // Upright files get four drawers, and lateral files get two.
            int n = lateral ? 2 : 4;
            string steel = "off_cabinet_grey", metal = GapKey;

            GameObject box = ctx.Child("FileCabinet_" + index, origin, null, ctx.Root.layer);
            box.transform.localRotation = Quaternion.LookRotation(normal, Vector3.up);
            var parts = new Dictionary<string, MeshBuilder>();
            MeshBuilder P(string key) => parts.TryGetValue(key, out var b) ? b : parts[key] = new MeshBuilder();
            void Board(Vector3 hz, Vector3 size)
            {
                P(steel).SolidBox(hz, size, 0, 1f, true, true);
                var clear = new GameObject("Col_Clear") { layer = ctx.Root.layer };
                clear.transform.SetParent(box.transform, false);
                clear.transform.localPosition = hz;
                clear.AddComponent<BoxCollider>().size = size;
            }

            foreach (float s in new[] { -1f, 1f })
                Board(new Vector3(s * (inner - plateT / 2), H / 2, D / 2), new Vector3(plateT, H, D));
            Board(new Vector3(0, H - plateT / 2, D / 2), new Vector3(W, plateT, D));
            Board(new Vector3(0, H / 2, plateT / 2), new Vector3(W - 2 * plateT, H, plateT));
            Board(new Vector3(0, t + plateT / 2, D / 2), new Vector3(W - 2 * plateT, plateT, D));
            // The plinth is a metal block inset by SunPaintingChance in width and depth and
            // shifted back by PanelLift.
            P(metal).SolidBox(new Vector3(0, t / 2, D / 2 - PanelLift), new Vector3(W - SunPaintingChance, t, D - SunPaintingChance), 0, 1f, true, false);

            // Rails between the drawers.
            float pitch = (H - plateT - t - plateT) / n;
            // pitch splits the height between the bottom board and the top board evenly among the
            // drawers. With four drawers, rails go at pitch 1, 2 and 3 above the bottom board,
            // just behind the front.
            if (n > 1)
                for (int k = 1; k < n; k++)
                    P(steel).SolidBox(new Vector3(0, t + plateT + k * pitch, D - 0.01f), new Vector3(W - 2f * plateT, 0.01f, PanelLift), 0, 1f, true, true);

            int trigLayer = LayerMask.NameToLayer("InteractableObject");
            // Each drawer front is the inner width minus a VoidLift gap on each side, and its
            // height is pitch minus the same gap top and bottom.
            float w = VoidLift, drawerW = W - 2f * plateT - 2f * w;
            float drawerH = pitch - 2f * w;
            float pT = 0.018f * sc;
            // travel is the depth of the drawer body, 0.06 short of the carcass. HomeDoor later
            // gets 80% of it as its travel.
            float travel = D - 0.06f;
            for (int k = 0; k < n; k++)
            {
                // Drawer 0 is the lowest. Each drawer starts one gap above its pitch band.
                float localBottom = t + plateT + k * pitch + w;
                float mid = localBottom + drawerH / 2;
                var door = new GameObject("CabinetDoorDrawer" + k) { layer = 0 };
                door.transform.SetParent(box.transform, false);
                door.transform.localPosition = new Vector3(0, mid, D);
                var hinge = new GameObject("Hinge") { layer = 0 };
                hinge.transform.SetParent(door.transform, false);
                var slab = new GameObject("Slab") { layer = 0 };
                slab.transform.SetParent(hinge.transform, false);
                // The door root sits at the drawer's mid height, and the slab is shifted down by
                // mid. Slab-local coordinates therefore equal carcass-local ones, so the drawer
                // geometry below uses localBottom and mid directly.
                slab.transform.localPosition = new Vector3(0, -mid, 0);

                var front = new MeshBuilder();
                var tray = new MeshBuilder();
                var pull = new MeshBuilder();
                var paper = new MeshBuilder();
                var tabs = new MeshBuilder();
                // The front is centred so it stands 0.004 proud of the carcass front. The inset
                // panel sits on its outer face.
                var centre = new Vector3(0, mid, -pT / 2 + 0.004f);
                front.SolidBox(centre, new Vector3(drawerW, drawerH, pT), 0, 1f, true, true);
                front.SolidBox(centre + new Vector3(0, 0, pT / 2 + 0.002f), new Vector3(drawerW - 0.03f, drawerH - 0.03f, 0.004f), 0, 1f, true, false);

                // Open-topped tray behind the front, filled with hanging folders.
                float trayW = drawerW - 0.03f, trayH = drawerH - 0.05f, trayY = localBottom + 0.02f;
                // The tray is open-topped: two sides, a back and a floor, extending travel behind
                // the front so it stays inside the carcass when shut.
                foreach (float s in new[] { -1f, 1f })
                    tray.SolidBox(new Vector3(s * (trayW / 2 - 0.004f), trayY + trayH / 2, -pT - travel / 2), new Vector3(0.008f, trayH, travel), 0, 1f, true, true);
                tray.SolidBox(new Vector3(0, trayY + trayH / 2, -pT - travel + 0.004f), new Vector3(trayW, trayH, 0.008f), 0, 1f, true, true);
                tray.SolidBox(new Vector3(0, trayY + 0.004f, -pT - travel / 2), new Vector3(trayW, 0.008f, travel), 0, 1f, true, true);
                // The folder count is about one per 0.035 of travel, minus 2–8 at random, with a
                // minimum of 4.
                int folders = Mathf.Max(4, Mathf.RoundToInt(travel / 0.035f) - ctx.RangeInt(2, 8));
                for (int i = 0; i < folders; i++)
                {
                    // Folders start 0.04 behind the front and spread over travel − 0.08. Every
                    // third folder uses the tabs mesh, the others the paper mesh. Each gets a
                    // random value from −2 to 2 as its fourth SolidBox argument, and even-indexed
                    // folders also get a small tab at a random x along the top.
                    float fz = -pT - 0.04f - i * (travel - 0.08f) / folders;
                    float fh = trayH * ctx.Range(0.78f, 0.92f);
                    (i % 3 == 0 ? tabs : paper).SolidBox(new Vector3(0, trayY + 0.01f + fh / 2, fz), new Vector3(trayW - 0.04f, fh, 0.006f), ctx.Range(-2f, 2f), 1f, true, false);
                    if (i % 2 == 0)
                        tabs.SolidBox(new Vector3(ctx.Range(-trayW * 0.3f, trayW * 0.3f), trayY + 0.01f + fh + 0.015f, fz), new Vector3(0.06f, 0.03f, 0.007f), 0, 1f, true, false);
                }

                // The pull sits at 72% of the drawer height on upright files and 62% on lateral
                // ones, and lateral pulls are wider.
                float handleY = lateral ? localBottom + drawerH * 0.62f : localBottom + drawerH * 0.72f;
                float pullW = lateral ? 0.3f : 0.16f;
                foreach (float s in new[] { -1f, 1f })
                    pull.Tube(new Vector3(s * pullW / 2, handleY, 0.004f), new Vector3(s * pullW / 2, handleY, 0.032f), 0.006f, 6, true);
                pull.Tube(new Vector3(-pullW / 2 - 0.01f, handleY, 0.032f), new Vector3(pullW / 2 + 0.01f, handleY, 0.032f), 0.009f, 8, true);
                // Label holder and card above the pull.
                pull.SolidBox(new Vector3(0, handleY + 0.055f, 0.008f), new Vector3(0.09f, 0.04f, 0.006f), 0, 1f, true, false);
                paper.SolidBox(new Vector3(0, handleY + 0.055f, 0.012f), new Vector3(0.075f, 0.028f, 0.002f), 0, 1f, true, false);

                // steel is listed twice, so front and tray become separate objects with the same
                // material. The builder's hash code is added to the mesh name to keep the two
                // names apart.
                foreach (var (mat, mb) in new[] { (steel, front), (steel, tray), (MetalKey, pull), (PaperKey, paper), ("off_beige", tabs) })
                {
                    if (mb.IsEmpty) continue;
                    var go = new GameObject("Mesh_" + mat) { layer = 0 };
                    go.transform.SetParent(slab.transform, false);
                    go.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep<Mesh>(mb.ToMesh($"{ctx.Root.name}_FileDrawer{index}_{k}{mat}{mb.GetHashCode()}"));
                    go.AddComponent<MeshRenderer>();
                }

                var body = slab.AddComponent<BoxCollider>();
                // The collider covers the front plus the whole tray depth, so the drawer body
                // collides when pulled out.
                body.center = new Vector3(0, mid, -(pT + travel) / 2 + 0.004f);
                body.size = new Vector3(drawerW, drawerH, pT + travel);
                var trigger = new GameObject("DoorInteract") { layer = trigLayer >= 0 ? trigLayer : 9 };
                trigger.transform.SetParent(slab.transform, false);
                trigger.transform.localPosition = centre;
                try { trigger.tag = "InteractTrigger"; } catch (Exception) { }
                var hit = trigger.AddComponent<BoxCollider>();
                hit.isTrigger = true;
                hit.size = new Vector3(drawerW, drawerH, pT + 0.3f);
                // Travel is set to 80% of the tray depth.
                door.AddComponent<HomeDoor>().Travel = travel * 0.8f;
            }

            foreach (var pt in parts)
            {
                var go = new GameObject("Mesh_" + pt.Key) { layer = ctx.Root.layer };
                go.transform.SetParent(box.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep<Mesh>(pt.Value.ToMesh($"{ctx.Root.name}_FileCabinet{index}{pt.Key}"));
                go.AddComponent<MeshRenderer>();
            }
            // Half of file cabinets get one Tabletop scrap spot on top, converted into tile-root
            // space like the cabinet spots.
            if (ctx.Chance(0.5f))
                ctx.AddScrapPoint(ctx.Root.transform.InverseTransformPoint(box.transform.TransformPoint(new Vector3(0, H + 0.03f, D / 2))), ScrapKind.Tabletop, true, 1.5f);
        }

        // Rows of lockers against a wall, claimed the same way as the office cupboards.
        private static int PoolLockers(TileBuildContext ctx, WallPlan plan, int want)
        {
            float k = 1.35f;
            int made = 0;
            for (int tries = 0; tries < 14 && made < want; tries++)
            {
                // A row holds a random number of locker units, each 0.52 wide before scaling.
                int count = ctx.RangeInt(3, 6);
                float width = count * 0.52f * k;
                float height = 1.95f * k;
                float depth = LockerD * k;
                // The height doesn't change between tries, so a row too tall for the tile ends the
                // routine at once.
                if (height > ctx.H - 0.3f) return made;

                var face = PickFace(ctx, plan, width + 0.8f, false);
                if (face == null) return made;
                // The span and centre work as in OfficeCupboards: width plus 0.2 along the wall,
                // height plus 0.1.
                if (!FindSpan(ctx, plan, face, width + 0.2f, 0, height + 0.1f, 0.3f, out float x0)) continue;
                float x = x0 + (width + 0.2f) / 2;
                // Room for the locker doors to swing is claimed too.
                float reach = depth + 0.52f * k + WallBand;
                // The claimed depth covers the lockers, one scaled unit width for the door swing,
                // and WallBand.
                var o = face.Point(x, WallBand + reach / 2, 0);
                bool zfacing = Mathf.Abs(face.N.z) > 0.5f;
                if (!ctx.TryClaim(o.x, o.z, zfacing ? width + 0.3f : reach, zfacing ? reach : width + 0.3f))
                    continue;
                plan.ClaimWall(face, x0, x0 + width + 0.2f, 0, height + 0.1f);
                // The count of rows already built is used as the row index.
                BuildLockers(ctx, count, face.Point(x, 0.01f, 0), face.N, made);
                made++;
            }
            // Returns how many rows were built, which can be fewer than want.
            return made;
        }

        private static void PoolLockersRoll(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            var tags = ctx.Spec.Tags;
            // Tiles tagged hall, stairs or lockers get no pool lockers.
            if (tags.Contains("hall") || tags.Contains("stairs") || tags.Contains("lockers"))
                return;
            double r = ctx.Rng.NextDouble();
            // Block tiles get one row 25% of the time. Other sizes get none 55%, one 33% and two
            // 12% of the time. The count PoolLockers returns is ignored.
            int want = size == TileSize.Block ? (r < 0.75 ? 0 : 1) : r < 0.55 ? 0 : r < 0.88 ? 1 : 2;
            if (want > 0)
                PoolLockers(ctx, plan, want);
        }
    }
}
