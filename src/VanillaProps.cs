using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// The game's own props (server racks, containers) standing in our rooms: a template asks for
    /// one by mesh name with a marker child, the vanilla interiors are scanned for that mesh, and
    /// the marker is given a copy fitted to its footprint.
    /// </summary>
    internal static class VanillaProps
    {
        private const string Prefix = "VanillaProp|";
        private static readonly HashSet<string> Wanted = new HashSet<string>();
        private static readonly Dictionary<string, MeshFilter> Sources = new Dictionary<string, MeshFilter>();

        /// <summary>
        /// The name of a marker for the vanilla mesh, w wide, d deep and h tall. The marker stands at
        /// the wall with +z pointing into the room.
        /// </summary>
        internal static string Marker(string mesh, float w, float d, float h)
        {
            Wanted.Add(mesh);
            return Prefix + mesh + "|" + w.ToString("R", CultureInfo.InvariantCulture) + "|"
                + d.ToString("R", CultureInfo.InvariantCulture) + "|" + h.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>Keeps the first renderable mesh of each wanted name found in a vanilla tile.</summary>
        internal static void Scan(GameObject tile)
        {
            foreach (MeshFilter mf in tile.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null || mf.GetComponent<MeshRenderer>() == null) continue;
                string name = Wanted.Contains(mf.sharedMesh.name) ? mf.sharedMesh.name : Wanted.Contains(mf.name) ? mf.name : null;
                if (name != null && !Sources.ContainsKey(name)) Sources[name] = mf;
            }
        }

        /// <summary>Fills every prop marker of a template with its vanilla copy and a box collider.</summary>
        internal static void AttachAll(GameObject tmpl)
        {
            foreach (Transform marker in tmpl.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith(Prefix)).ToList())
            {
                // Running again on a filled marker adds nothing.
                if (marker.childCount > 0) continue;
                string[] p = marker.name.Substring(Prefix.Length).Split('|');
                if (p.Length < 4 || !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float w)
                    || !float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float d)
                    || !float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float h)) continue;
                if (!Sources.TryGetValue(p[0], out MeshFilter source) || source == null)
                {
                    Plugin.Log.LogWarning($"[Props] no vanilla '{p[0]}' found: {tmpl.name} keeps an empty spot.");
                    continue;
                }
                // The prop's footprint runs from the wall at z = 0 to z = d.
                var spot = new GameObject("Prop") { layer = marker.gameObject.layer };
                spot.transform.SetParent(marker, false);
                spot.transform.localPosition = new Vector3(0f, 0f, d / 2f);
                var copy = new GameObject(source.name) { layer = marker.gameObject.layer };
                copy.transform.SetParent(spot.transform, false);
                copy.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
                copy.AddComponent<MeshRenderer>().sharedMaterials = source.GetComponent<MeshRenderer>().sharedMaterials;
                if (!VanillaBridge.Fit(copy, spot.transform, new Vector3(w, h, d), true, false)) continue;
                var box = spot.AddComponent<BoxCollider>();
                box.center = new Vector3(0f, h / 2f, 0f);
                box.size = new Vector3(w, h, d);
            }
        }
    }
}
