/*
 * Builds door connector templates: a wall block with a door-sized opening, a trimmed reveal, and a
 * hinged door slab with a solid or glazed leaf and knob or lever hardware. BuildDoorConnector
 * collects geometry per material key in separate MeshBuilders, expressed in the coordinates of the
 * object it will hang under. It hands each builder to AddConnectorMesh, which turns non-empty
 * builders into child mesh objects. The finished root gets colliders and a HomeDoor component and
 * is added to ConnectorTemplates. WallBracket instead appends brass tubes to a builder shared
 * through the tile build context.
 */
using DunGen;
using UnityEngine;
using UnityEngine.AI;

namespace BackroomsLevel0
{
    internal static partial class TileFactory
    {
        private static UnityEngine.GameObject BuildDoorConnector(string name, string wallKey, string trimKey, string faceKey,
            string edgeKey, float doorW, float doorH, bool lever = false, string hardwareKey = "home_brass", bool visionLite = false)
        {
            var root = new GameObject(name) { layer = roomLayer };
            root.transform.SetParent(Root.transform, false);
            float halfE = OfficeDoorW;
            float backZ = 3.6f;
            float zHalf = Inset;
            float rimX0 = -doorW / 2f, rimX1 = doorW / 2f, rimTop = doorH;
            var wall = new MeshBuilder();
            // Adds one solid block of the surround to the shared wall mesh and a matching
            // BoxCollider child centred on it. The block spans x0..x1 by y0..y1 and is 2*Inset
            // deep about z = 0.
            void Infill(float x0, float x1, float y0, float y1)
            {
                var c = new Vector3((x0 + x1) / 2f, (y0 + y1) / 2f, 0f);
                var s = new Vector3(x1 - x0, y1 - y0, 2f * zHalf);
                wall.SolidBox(c, s, 0f, 1f, false, false);
                var infill = new GameObject("Infill") { layer = roomLayer };
                infill.transform.SetParent(root.transform, false);
                infill.transform.localPosition = c;
                infill.AddComponent<BoxCollider>().size = s;
            }
            // The three calls tile the area from -halfE to halfE and from 0 to backZ, leaving only
            // the opening rimX0..rimX1 by 0..rimTop uncovered.
            Infill(-halfE, rimX0, 0f, backZ);         // west of the door
            Infill(rimX1, halfE, 0f, backZ);          // east of the door
            Infill(rimX0, rimX1, rimTop, backZ);      // above the door
            const float inset = Inset;
            var trim = new MeshBuilder();
            // The two jamb reveals face into the opening (right on the west jamb, left on the
            // east) and the head faces down. Each runs the full surround depth, -inset to inset.
            trim.Quad(new Vector3(rimX0, 0f, -inset), new Vector3(rimX0, rimTop, -inset), new Vector3(rimX0, rimTop, inset), new Vector3(rimX0, 0f, inset),
                Vector3.right, Vector2.zero, new Vector2(0f, 1f), new Vector2(inset, 1f), new Vector2(inset, 0f));
            trim.Quad(new Vector3(rimX1, 0f, inset), new Vector3(rimX1, rimTop, inset), new Vector3(rimX1, rimTop, -inset), new Vector3(rimX1, 0f, -inset),
                Vector3.left, Vector2.zero, new Vector2(0f, 1f), new Vector2(inset, 1f), new Vector2(inset, 0f));
            trim.Quad(new Vector3(rimX0, rimTop, -inset), new Vector3(rimX0, rimTop, inset), new Vector3(rimX1, rimTop, inset), new Vector3(rimX1, rimTop, -inset),
                Vector3.down, Vector2.zero, new Vector2(0f, inset), new Vector2(1f, inset), new Vector2(1f, 0f));
            // The frame child has no offset, so the wall builder's root-space coordinates stay
            // valid under it.
            var frame = new GameObject(InfillVisualName) { layer = roomLayer };
            frame.transform.SetParent(root.transform, false);
            AddConnectorMesh(frame, wallKey, wall);
            AddConnectorMesh(root, trimKey, trim);
            // Door stops along the jambs and the head.
            foreach (float stopZ in new[] { -0.07f })
            {
                trim.SolidBox(new Vector3(rimX0 + 0.02f, rimTop / 2f, stopZ), new Vector3(0.04f, rimTop, 0.03f), 0f, 1f, true, false);
                trim.SolidBox(new Vector3(rimX1 - 0.02f, rimTop / 2f, stopZ), new Vector3(0.04f, rimTop, 0.03f), 0f, 1f, true, false);
                trim.SolidBox(new Vector3(0f, rimTop - 0.02f, stopZ), new Vector3(rimX1 - rimX0, 0.04f, 0.03f), 0f, 1f, true, false);
            }
            // ---- The door itself ----
            var hinge = new GameObject("Hinge") { layer = 0 };
            hinge.transform.SetParent(root.transform, false);
            var slab = new GameObject("Slab") { layer = 0 };
            slab.transform.SetParent(hinge.transform, false);
            // The slab is sized for clearances: sw leaves 4 mm on each side, and sh leaves a 6 mm
            // gap at the floor and 4 mm at the head. For doorH = 2.1 the slab runs from y 0.006 to
            // 2.096.
            float sw = doorW - 0.008f, sh = doorH - 0.004f - 0.006f;
            float t = 0.09f;
            // The hinge pivot sits on the west jamb at the slab's +z face, and the slab is shifted
            // back by half its thickness. The leaf is therefore centred on z = 0 while the pivot
            // stays on one edge.
            hinge.transform.localPosition = new Vector3(rimX0 + 0.004f, 0f, t / 2f);
            slab.transform.localPosition = new Vector3(0f, 0f, -t / 2f);
            var centre = new Vector3(sw / 2f, 0.006f + sh / 2f, 0f);
            // Maps slab-local points to 0..1 over the leaf, taking away the 6 mm floor gap so v
            // starts at the slab bottom.
            Vector2 Uv(float x, float y) => new Vector2(x / sw, (y - 0.006f) / sh);
            var edge = new MeshBuilder();
            var face = new MeshBuilder();
            float half = t / 2f;
            var metal = new MeshBuilder();
            // jx..hx is the window column, set back from the latch edge. lenY1 is capped at 2.856.
            // For doorH = 3.5, sh = 3.49, so 3.146 is capped and the window spans y 1.756 to
            // 2.856.
            float jx = sw - 0.42f, hx = sw - 0.14f, lenY0 = 1.756f, lenY1 = Mathf.Min(0.006f + sh - 0.35f, 2.856f);
            // With a vision panel, the leaf is built as four rectangles around the window: a
            // hinge-side strip, a latch-side strip, and pieces below and above the glass. Without
            // one, a single rectangle covers the whole leaf.
            var panels = visionLite
                ? new[] { (0f, jx, 0.006f, 0.006f + sh), (hx, sw, 0.006f, 0.006f + sh), (jx, hx, 0.006f, lenY0), (jx, hx, lenY1, 0.006f + sh) }
                : new[] { (0f, sw, 0.006f, 0.006f + sh) };
            foreach (var (left, right, bottom, top) in panels)
            {
                // Each rectangle's edge box is 4 mm thinner than t, so the face quads at ±half sit
                // just proud of it.
                edge.SolidBox(new Vector3((left + right) / 2f, (bottom + top) / 2f, 0f), new Vector3(right - left, top - bottom, t - 0.004f), 0f, 1f, true, true);
                face.Quad(new Vector3(right, bottom, half), new Vector3(right, top, half), new Vector3(left, top, half), new Vector3(left, bottom, half),
                    Vector3.forward, Uv(right, bottom), Uv(right, top), Uv(left, top), Uv(left, bottom));
                face.Quad(new Vector3(left, bottom, -half), new Vector3(left, top, -half), new Vector3(right, top, -half), new Vector3(right, bottom, -half),
                    Vector3.back, Uv(left, bottom), Uv(left, top), Uv(right, top), Uv(right, bottom));
            }
            if (visionLite)
            {
                var glass = new MeshBuilder();
                // The glass is a pair of quads 4 mm either side of the centre plane, each facing
                // outward.
                foreach (float side in new[] { 1f, -1f })
                    glass.Quad(new Vector3(jx, lenY0, side * 0.004f), new Vector3(jx, lenY1, side * 0.004f), new Vector3(hx, lenY1, side * 0.004f), new Vector3(hx, lenY0, side * 0.004f),
                        new Vector3(0f, 0f, side), Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
                AddConnectorMesh(slab, "feat_glass", glass);
                // Window reveal
                metal.SolidBox(new Vector3(jx + 0.006f, (lenY0 + lenY1) / 2f, 0f), new Vector3(0.012f, lenY1 - lenY0, t), 0f, 1f, true, true);
                metal.SolidBox(new Vector3(hx - 0.006f, (lenY0 + lenY1) / 2f, 0f), new Vector3(0.012f, lenY1 - lenY0, t), 0f, 1f, true, true);
                metal.SolidBox(new Vector3((jx + hx) / 2f, lenY0 + 0.006f, 0f), new Vector3(hx - jx, 0.012f, t), 0f, 1f, true, true);
                metal.SolidBox(new Vector3((jx + hx) / 2f, lenY1 - 0.006f, 0f), new Vector3(hx - jx, 0.012f, t), 0f, 1f, true, true);
                // Window frame on both faces
                foreach (float side in new[] { 1f, -1f })
                {
                    // The frame pieces sit 4 mm outside each face, overlapping the reveal bars by
                    // 3 cm around the opening.
                    float fz = side * (half + 0.004f);
                    metal.SolidBox(new Vector3(jx - 0.015f, (lenY0 + lenY1) / 2f, fz), new Vector3(0.03f, lenY1 - lenY0 + 0.06f, 0.008f), 0f, 1f, true, false);
                    metal.SolidBox(new Vector3(hx + 0.015f, (lenY0 + lenY1) / 2f, fz), new Vector3(0.03f, lenY1 - lenY0 + 0.06f, 0.008f), 0f, 1f, true, false);
                    metal.SolidBox(new Vector3((jx + hx) / 2f, lenY0 - 0.015f, fz), new Vector3(hx - jx, 0.03f, 0.008f), 0f, 1f, true, false);
                    metal.SolidBox(new Vector3((jx + hx) / 2f, lenY1 + 0.015f, fz), new Vector3(hx - jx, 0.03f, 0.008f), 0f, 1f, true, false);
                }
            }
            // Hinge barrels
            foreach (float hy in new[] { 0.35f, sh * 0.5f, sh - 0.35f })
                metal.Tube(new Vector3(0f, hy - 0.08f, t / 2f), new Vector3(0f, hy + 0.08f, t / 2f), 0.011f, 8, true);
            var hardware = new MeshBuilder();
            // The hardware is mirrored onto both faces. side flips the outward direction so the
            // rose sits flush on each face at the latch side, 1.27 up.
            foreach (float side in new[] { 1f, -1f })
            {
                var knob = new Vector3(sw - 0.15f, 1.27f, side * half);
                var outward = new Vector3(0f, 0f, side);
                hardware.Tube(knob - outward * 0.002f, knob + outward * 0.012f, 0.05f, 14, true);
                if (lever)
                {
                    var handle = new MeshBuilder();
                    // Each lever is its own child of the slab, with its origin at the rose's outer
                    // face. The handle is built from that origin: a short neck, then a grip
                    // running 0.15 toward the hinge, then a return back toward the face.
                    handle.Tube(Vector3.zero, outward * 0.038f, 0.013f, 10, false);
                    handle.Tube(outward * 0.038f + Vector3.right * 0.012f, outward * 0.038f + Vector3.left * 0.15f, 0.014f, 10, true);
                    handle.Tube(outward * 0.038f + Vector3.left * 0.15f, outward * 0.008f + Vector3.left * 0.15f, 0.014f, 10, true);
                    var leverGo = new GameObject("Lever") { layer = 0 };
                    leverGo.transform.SetParent(slab.transform, false);
                    leverGo.transform.localPosition = knob + outward * 0.012f;
                    AddConnectorMesh(leverGo, hardwareKey, handle);
                }
                else
                {
                    // Without a lever, the knob is a thin neck from the rose followed by a wider
                    // cap ending 0.095 from the face.
                    hardware.Tube(knob + outward * 0.012f, knob + outward * 0.05f, 0.013f, 10, false);
                    hardware.Tube(knob + outward * 0.05f, knob + outward * 0.095f, 0.038f, 14, true);
                }
            }
            AddConnectorMesh(slab, edgeKey, edge);
            AddConnectorMesh(slab, faceKey, face);
            AddConnectorMesh(slab, hardwareKey, hardware);
            AddConnectorMesh(slab, "furn_metal", metal);
            // The solid collider matches the leaf exactly. The trigger below is the same size but
            // 0.3 thicker, so it reaches 0.15 past each face.
            var solid = slab.AddComponent<BoxCollider>();
            solid.center = centre;
            solid.size = new Vector3(sw, sh, t);
            int interactLayer = LayerMask.NameToLayer("InteractableObject");
            // NameToLayer returns -1 when the layer is not defined, and then layer 9 is used
            // instead.
            var interact = new GameObject("DoorInteract") { layer = interactLayer >= 0 ? interactLayer : 9 };
            interact.transform.SetParent(slab.transform, false);
            interact.transform.localPosition = centre;
            SafeTag(interact, "InteractTrigger");
            var trigger = interact.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(sw, sh, t + 0.3f);
            root.AddComponent<HomeDoor>();
            ConnectorTemplates.Add(root);
            return root;
        }

        /// <summary>
        /// Empty builders are skipped, so for example no glass object appears on a door without a
        /// vision panel. The child takes its parent's layer, so slab meshes land on layer 0 and
        /// frame meshes on roomLayer.
        /// </summary>
        private static void AddConnectorMesh(GameObject parent, string key, MeshBuilder mb)
        {
            if (mb.IsEmpty) return;
            var go = new GameObject("Mesh_" + key) { layer = parent.layer };
            go.transform.SetParent(parent.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(mb.ToMesh("BR_HomeDoor_" + key));
            go.AddComponent<MeshRenderer>();
        }

        /// <summary>
        /// Appends a brass rail bracket to the tile's shared brass mesh. A 12 mm rose projects
        /// along +x from wallPt, and an arm runs level at wall height to above or below the rail. A
        /// final segment then changes only y to reach railPt. The arm starts 2 mm inside the rose
        /// so the pieces overlap.
        /// </summary>
        private static void WallBracket(TileBuildContext ctx, Vector3 wallPt, Vector3 railPt)
        {
            MeshBuilder brass = ctx.Mesh("home_brass");
            brass.Tube(wallPt, wallPt + Vector3.right * 0.012f, 0.03f, 10, true);
            brass.Tube(wallPt + Vector3.right * 0.01f, new Vector3(railPt.x, wallPt.y, railPt.z), 0.008f, 6, true);
            brass.Tube(new Vector3(railPt.x, wallPt.y, railPt.z), railPt, 0.008f, 6, true);
        }
    }
}
