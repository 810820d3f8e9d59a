// Stand-in for UnityEngine's Resources, LayerMask and UnityEngine.Profiling (Unity's own engine is not
// available here): Resources answers from every live object (assets and prefabs included), LayerMask from the
// project's layer names (Unity's built-in ones and the game's).
using System;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.AllLiveObjects().OfType<T>().ToArray();
    }

    public struct LayerMask
    {
        // Unity's built-in layers and the game's layers that src names (its project settings).
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI";
            names[8] = "Room"; names[9] = "InteractableObject"; names[13] = "Triggers"; names[14] = "MapRadar";
        }

        int mask;

        public int value { get => mask; set => mask = value; }

        public static implicit operator int(LayerMask mask) => mask.mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) m |= 1 << l;
            }
            return m;
        }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
    }
}
