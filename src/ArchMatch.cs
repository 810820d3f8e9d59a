/*
 * Gives a square doorway an arch mesh when the doorway it connects to has an ArchMark child and it
 * does not, so both sides of the opening look alike. Apply walks every tile's doorways, pairs each
 * with its connection, skips pairs with a door prefab or a height difference, and passes the side
 * without an arch to Fill. Fill reads the material and texture offsets from the doorway's DoorInfo
 * child, builds the arch mesh in the doorway's local space and parents it under a new child named
 * FillName. That child's presence later marks the doorway as already filled.
 */
using System.Collections.Generic;
using System.Globalization;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    // Where two connected doorways at the same height (and without a door prefab)
    // disagree on having an arch, the square side gets an arch mesh built from its
    // DoorInfo marker, so both sides match.
    internal static class ArchMatch
    {
        internal const string FillName = "ArchMatch";

        internal static void Apply(Dungeon dungeon)
        {
            if (dungeon == null) return;
            int filled = 0;
            // Both ends of a connection go into this set, so each joined pair is handled once even
            // though the loop reaches it from both tiles.
            HashSet<Doorway> seen = new HashSet<Doorway>();
            foreach (Tile tile in dungeon.AllTiles)
            {
                if (tile == null) continue;
                foreach (Doorway d in tile.GetComponentsInChildren<Doorway>(true))
                {
                    Doorway other = d.ConnectedDoorway;
                    if (other == null || !seen.Add(d) || !seen.Add(other)) continue;
                    if (d.UsedDoorPrefabInstance != null || other.UsedDoorPrefabInstance != null) continue;   // real door
                    // Pairs whose doorways differ by more than 0.02 in world height are skipped.
                    if (Mathf.Abs(d.transform.position.y - other.transform.position.y) > 0.02f) continue;     // height step
                    bool arch = d.transform.Find("ArchMark") != null, otherArch = other.transform.Find("ArchMark") != null;
                    if (arch == otherArch) continue;
                    Doorway hole = arch ? other : d;
                    // An existing fill child means this doorway was already done, so running Apply
                    // again adds no second arch.
                    if (hole.transform.Find(FillName) != null) continue;
                    if (Fill(hole)) filled++;
                }
            }
            if (filled > 0) Plugin.Log.LogInfo($"[ArchMatch] {filled} square doorway(s) given the arch of the doorway they join.");
        }

        static bool Fill(Doorway d)
        {
            Transform info = null;
            foreach (Transform c in d.transform) if (c.name.StartsWith("DoorInfo|")) { info = c; break; }
            if (info == null) return false;
            // The marker name is "DoorInfo|" followed by material, a horizontal texture offset and
            // a texture scale, separated by bars; fewer than three fields gives no arch.
            string[] p = info.name.Substring("DoorInfo|".Length).Split('|');
            if (p.Length < 3) return false;
            string material = p[0];
            if (!float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float ox)) return false;
            // A missing or non-positive scale falls back to 4.2.
            if (!float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float mat) || mat <= 0f) mat = 4.2f;   // arch art's size
            Material mtl = MaterialLibrary.Get(material);
            if (mtl == null) return false;
            // A semicircular arch of radius RX topping out at HW: a front face filling the
            // space above the curve, and the curve's underside running back to Back.
            const float RX = 1.7f, HW = 3.6f;
            // With RX 1.7 and HW 3.6 the curve springs at 1.9, so Y(0) is 3.6 at the crown and
            // Y(±1.7) is 1.9 at the sides.
            float spring = HW - RX;
            float Y(float x) { return spring + Mathf.Sqrt(Mathf.Max(0f, RX * RX - x * x)); }
            const float Front = -0.1f, Back = 0.001f;
            MeshBuilder mb = new MeshBuilder();
            float drawn = 0f;
            const int Segs = 14;
            for (int i = 0; i < Segs; i++)
            {
                // Fourteen equal steps across the 3.4 span, so the first runs from -1.7 to about
                // -1.457.
                float x0 = -RX + 2f * RX * i / Segs, x1 = -RX + 2f * RX * (i + 1) / Segs;
                float y0 = Y(x0), y1 = Y(x1);
                float len = Vector2.Distance(new Vector2(x0, y0), new Vector2(x1, y1));
                // Front quad from the curve up to HW, pushed 0.001 in front of the underside's
                // edge.
                mb.Quad(new Vector3(x0, y0, Front - 0.001f), new Vector3(x0, HW, Front - 0.001f), new Vector3(x1, HW, Front - 0.001f), new Vector3(x1, y1, Front - 0.001f),
                        Vector3.back, new Vector2((ox + x0) / 2f, y0 / mat), new Vector2((ox + x0) / 2f, HW / mat), new Vector2((ox + x1) / 2f, HW / mat), new Vector2((ox + x1) / 2f, y1 / mat));
                // Points from the segment's midpoint toward the circle's centre, so the underside
                // faces into the opening.
                Vector3 out_ = new Vector3(-(x0 + x1) / 2f, spring - (y0 + y1) / 2f, 0f).normalized;
                if (out_.sqrMagnitude < 0.5f) out_ = Vector3.down;
                // The underside's u follows the accumulated arc length so its texture does not
                // stretch along the curve.
                mb.Quad(new Vector3(x0, y0, Front), new Vector3(x0, y0, Back), new Vector3(x1, y1, Back), new Vector3(x1, y1, Front),
                        out_, new Vector2(drawn / 2f, 0f), new Vector2(drawn / 2f, (Back - Front) / mat), new Vector2((drawn + len) / 2f, (Back - Front) / mat), new Vector2((drawn + len) / 2f, 0f));
                drawn += len;
            }

            GameObject go = new GameObject(FillName);
            go.layer = d.gameObject.layer;
            // Keeping local coordinates places the mesh, built in doorway space, directly on the
            // doorway.
            go.transform.SetParent(d.transform, false);
            GameObject meshObj = new GameObject("Mesh_" + material) { layer = d.gameObject.layer };
            meshObj.transform.SetParent(go.transform, false);
            MeshFilter f = meshObj.AddComponent<MeshFilter>();
            f.sharedMesh = mb.ToMesh("ArchMatch_" + material);
            MeshRenderer r = meshObj.AddComponent<MeshRenderer>();
            r.sharedMaterial = mtl;
            return true;
        }
    }
}
