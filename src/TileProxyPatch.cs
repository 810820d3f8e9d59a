using DunGen;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BackroomsLevel0
{
    // After DunGen builds a TileProxy from one of our tile templates, fill in its doorway proxies (with
    // entrance/exit membership and the disabled flag from the allowed-doorway predicate) when it has none.
    [HarmonyPatch(typeof(TileProxy), MethodType.Constructor, new[] { typeof(GameObject), typeof(System.Func<Doorway, int, bool>) })]
    internal static class TileProxyPatch
    {
        private static readonly AccessTools.FieldRef<TileProxy, List<DoorwayProxy>> DoorwaysRef = AccessTools.FieldRefAccess<TileProxy, List<DoorwayProxy>>("doorways");
        // This may be null, in which case the disabled flag is not set.
        private static readonly MethodInfo IsDisabledSetter = AccessTools.PropertySetter(typeof(DoorwayProxy), "IsDisabled");

        [HarmonyPostfix]
        private static void Postfix(TileProxy __instance, GameObject prefab, System.Func<Doorway, int, bool> allowedDoorwayPredicate)
        {
            // Only our templates get doorway proxies.
            if (!TileFactory.IsTemplate(prefab)) return;
            List<DoorwayProxy> list = DoorwaysRef(__instance);
            // Proxies the constructor already built are left alone, so none are duplicated.
            if (list.Count > 0) return;
            // true includes inactive doorways, keeping indices aligned with the prefab's full
            // doorway list.
            Doorway[] found = prefab.GetComponentsInChildren<Doorway>(true);
            for (int i = 0; i < found.Length; i++)
            {
                Doorway d = found[i];
                // The same index i goes to the proxy and to the predicate.
                DoorwayProxy p = new DoorwayProxy(__instance, i, d, d.transform.position, d.transform.rotation);
                list.Add(p);
                if (__instance.PrefabTile.Entrances.Contains(d)) __instance.Entrances.Add(p);
                if (__instance.PrefabTile.Exits.Contains(d)) __instance.Exits.Add(p);
                // A null predicate leaves every doorway enabled.
                if (allowedDoorwayPredicate != null && !allowedDoorwayPredicate(d, i)) IsDisabledSetter?.Invoke(p, new object[] { true });
            }
        }
    }
}
