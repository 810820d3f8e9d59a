/*
 * Hides objects tied to tiles while none of those tiles is visible. Register records an object
 * with its tiles, and Apply, called with the current visible list, flips a group only when its
 * visibility changes. Hiding snapshots the enabled flags of every renderer and light under the
 * object, inactive ones included, and showing writes those flags back.
 */
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    // Objects tied to one or more tiles: while none of those tiles is in the visible set, every
    // renderer and light under the object is switched off, and restored to its earlier state
    // once one of them becomes visible again.
    internal static class ForcedCulling
    {
        private sealed class Group
        {
            public GameObject Go;
            public Tile[] Ends;
            public Renderer[] Renderers;
            public bool[] RendWas;
            public Light[] Lights;
            public bool[] LightWas;
            /// <summary>
            /// Starts true, so the first Apply in which none of the group's tiles is visible hides
            /// it.
            /// </summary>
            public bool Shown = true;
        }
        private static readonly List<Group> groups = new List<Group>();

        internal static void Register(GameObject go, params Tile[] ends)
        {
            // Calls with a null object or no tiles are ignored; nothing is hidden until the next
            // Apply.
            if (go != null && ends != null && ends.Length > 0) groups.Add(new Group { Go = go, Ends = ends });
        }

        internal static void Clear()
        {
            // Groups are dropped without restoring anything they hid.
            groups.Clear();
        }

        internal static void Apply(List<Tile> visible)
        {
            // A null visible list changes nothing, rather than hiding every group.
            if (visible == null || groups.Count == 0) return;
            // Walking backwards lets groups whose object was destroyed be removed in place without
            // skipping the next entry.
            for (int i = groups.Count - 1; i >= 0; i--)
            {
                Group g = groups[i];
                if (g.Go == null) { groups.RemoveAt(i); continue; }
                bool shown = false;
                foreach (Tile e in g.Ends) if (e != null && visible.Contains(e)) { shown = true; break; }
                if (shown == g.Shown) continue;
                g.Shown = shown;
                if (!shown)
                {
                    // The component lists are fetched again on every hide, so renderers and lights
                    // added while the group was shown are included.
                    g.Renderers = g.Go.GetComponentsInChildren<Renderer>(true);
                    g.RendWas = new bool[g.Renderers.Length];
                    for (int r = 0; r < g.Renderers.Length; r++)
                    {
                        Renderer rend = g.Renderers[r];
                        if (rend == null) continue;
                        g.RendWas[r] = rend.enabled;
                        rend.enabled = false;
                    }
                    g.Lights = g.Go.GetComponentsInChildren<Light>(true);
                    g.LightWas = new bool[g.Lights.Length];
                    for (int l = 0; l < g.Lights.Length; l++)
                    {
                        Light lt = g.Lights[l];
                        if (lt == null) continue;
                        g.LightWas[l] = lt.enabled;
                        lt.enabled = false;
                    }
                }
                else
                {
                    // Restores the flags saved at the last hide; components destroyed since then
                    // are skipped.
                    if (g.Renderers != null)
                        for (int r = 0; r < g.Renderers.Length; r++) if (g.Renderers[r] != null) g.Renderers[r].enabled = g.RendWas[r];
                    if (g.Lights != null)
                        for (int l = 0; l < g.Lights.Length; l++) if (g.Lights[l] != null) g.Lights[l].enabled = g.LightWas[l];
                }
            }
        }
    }
}
