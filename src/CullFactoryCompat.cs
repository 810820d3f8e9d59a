/*
 * Makes CullFactory treat the mod's corridor spans as part of the tiles at their ends. Ensure runs
 * once: it finds CullFactory's types by reflection, postfixes the point-to-tile lookup with
 * Postfix, then PatchItems postfixes the item-picking methods with ItemsPostfix. Both postfixes
 * read BridgeCorridors.Spans and map a point to a span through SpanAt. Postfix turns the chosen
 * end tile into CullFactory's tile contents through whichever lookup this CullFactory offers.
 * ItemsPostfix adds back the items lying in a span that has a drawn end tile. Reflection handles
 * are cached in static fields when patching and reused on every call.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace BackroomsLevel0
{
    // CullFactory draws a tile only when its own room lookup finds the camera inside a tile's
    // volume (DungeonCullingInfo.GetTileContents). The mod's corridors belong to no tile, so
    // the lookup came back empty while walking them. A postfix on that lookup fills in the
    // tile at one end of the corridor span the point lies in. Applied only if CullFactory is
    // installed.
    internal static class CullFactoryCompat
    {
        /// <summary>
        /// Set before the attempt, so a missing CullFactory or a failed patch is not tried again.
        /// </summary>
        private static bool tried;
        /// <summary>
        /// Postfix uses this only when tryGetTileContents was not found.
        /// </summary>
        private static System.Reflection.PropertyInfo tileContentsForTile;
        private static System.Reflection.MethodInfo tryGetTileContents;

        // Corridor cross-section used when testing whether a point lies in a span.
        private const float HalfWidth = 2.1f, Height = 4.2f;

        internal static void Ensure()
        {
            if (tried)
            {
                return;
            }
            tried = true;
            try
            {
                var info = HarmonyLib.AccessTools.TypeByName("CullFactory.Data.DungeonCullingInfo");
                if (info == null)
                {
                    return;
                }
                var getTileContents = HarmonyLib.AccessTools.Method(info, "GetTileContents", new[] { typeof(Vector3) });
                tileContentsForTile = HarmonyLib.AccessTools.Property(info, "TileContentsForTile");
                // 2.x offers TryGetTileContentsForTile; 1.x only the dictionary property.
                tryGetTileContents = HarmonyLib.AccessTools.Method(info, "TryGetTileContentsForTile");
                // Patching needs the lookup itself and at least one way to turn a tile into its
                // contents.
                if (getTileContents == null || (tileContentsForTile == null && tryGetTileContents == null))
                {
                    Plugin.Log.LogWarning("[CullFactory] installed, but its room lookup wasn't found: corridors not supported.");
                    return;
                }
                var harmony = new Harmony("backrooms.level0.interior.cullfactory");
                harmony.Patch(getTileContents, postfix: new HarmonyMethod(typeof(CullFactoryCompat), nameof(Postfix)));
                // Item support runs only after the room lookup is patched; if it fails, the room
                // patch stays in place.
                PatchItems(harmony);
                Plugin.Log.LogInfo("[CullFactory] found (" + (tryGetTileContents != null ? "2.x" : "1.x") + " lookup): rooms stay drawn while walking the forced corridors.");
            }
            catch (Exception e)
            {
                // Any exception from reflection or patching ends up here, and the game runs
                // without this support.
                Plugin.Log.LogWarning("[CullFactory] support not applied: " + e.Message);
            }
        }

        private static void Postfix(Vector3 point, ref object __result)
        {
            // A non-null result means CullFactory found a tile itself, and it is left alone; with
            // no spans there is nothing to add.
            if (__result != null || BridgeCorridors.Spans.Count == 0)
            {
                return;
            }
            try
            {
                var tile = EndFor(point);
                if (tile == null)
                {
                    return;
                }
                // 2.x: the try-lookup; 1.x: the dictionary, only if it holds the tile.
                if (tryGetTileContents != null)
                {
                    // Reflection writes the out parameter back into tryArgs[1] after Invoke.
                    var tryArgs = new object[] { tile, null };
                    if ((bool)tryGetTileContents.Invoke(null, tryArgs) && tryArgs[1] != null)
                    {
                        __result = tryArgs[1];
                    }
                }
                else if (tileContentsForTile.GetValue(null) is System.Collections.IDictionary dict && dict.Contains(tile))
                {
                    __result = dict[tile];
                }
            }
            catch (Exception)
            {
                // CullFactory's own result stands.
            }
        }

        // The end tile of the span the point lies in: when the camera itself is at the point,
        // the end it is looking towards; otherwise the end nearer along the span.
        private static DunGen.Tile EndFor(Vector3 p)
        {
            // SpanAt also reports how far along the span's spine the point lies and the spine's
            // total length.
            int i = SpanAt(p, out float at, out float total);
            if (i < 0)
            {
                return null;
            }
            var span = BridgeCorridors.Spans[i];
            var cam = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : Camera.main;
            // Within 10 cm counts as the camera's own position, since the squared distance is
            // below 0.01.
            if (cam != null && (cam.transform.position - p).sqrMagnitude < 0.01f)
            {
                var path = span.path;
                var dir = path[path.Length - 1] - path[0];
                // The spine's direction is its chord from first to last point; looking against it
                // (negative dot product) picks span.a, otherwise span.b.
                return Vector3.Dot(cam.transform.forward, dir) < 0f ? span.a : span.b;
            }
            // Exactly halfway goes to a: with total 20, at = 10 gives a and at = 10.5 gives b.
            return at <= total / 2f ? span.a : span.b;
        }

        // The planned span a point lies in (segment containment, else the room a
        // ramp reaches through), and where along the spine.
        private static int SpanAt(Vector3 p, out float at, out float total)
        {
            // Spans are tested in list order and the first match is returned.
            var spans = BridgeCorridors.Spans;
            for (int i = 0; i < spans.Count; i++)
            {
                var s = spans[i];
                var path = s.path;
                if (path == null || path.Length < 2 || s.a == null || s.b == null)
                {
                    continue;
                }
                // acc is the spine length before the current segment, so at measures from the
                // span's start.
                float acc = 0;
                total = 0;
                at = -1;
                for (int k = 0; k < path.Length - 1; k++)
                {
                    var v0 = path[k];
                    var len = path[k + 1] - v0;
                    float sl = len.magnitude;
                    total += sl;
                    // Once the point is placed, the loop only finishes summing total. Very short
                    // segments are skipped for the test, which keeps sl * sl from being near zero.
                    if (at >= 0 || sl < 0.01f)
                    {
                        continue;
                    }
                    // The point is projected onto the segment and clamped to its ends. For a
                    // segment from (0,0,0) to (10,0,0) and p = (4,1,1.5): t = 0.4, foot = (4,0,0),
                    // horizontal offset 1.5 ≤ 2.1 and dy = 1, so at = acc + 4.
                    float t = Mathf.Clamp01(Vector3.Dot(p - v0, len) / (sl * sl));
                    var foot = v0 + len * t;
                    var rel = p - foot;
                    float dy = rel.y;
                    rel.y = 0;
                    // The point is inside when within HalfWidth sideways and from half a metre
                    // below to Height above the spine.
                    if (rel.magnitude <= HalfWidth && dy > -0.5f && dy < Height)
                    {
                        at = acc + t * sl;
                    }
                    acc += sl;
                }
                if (at < 0 && BridgeCorridors.InRoom(i, p))
                {
                    var chord = path[path.Length - 1] - path[0];
                    // When only the room test matches, the point is projected onto the
                    // start-to-end chord, clamped, and scaled to the spine's length; Max keeps a
                    // zero-length chord from dividing by zero.
                    at = Mathf.Clamp01(Vector3.Dot(p - path[0], chord) / Mathf.Max(0.01f, chord.sqrMagnitude)) * total;
                }
                if (at >= 0)
                {
                    return i;
                }
            }
            // No span holds the point: -1 tells callers to do nothing.
            at = -1;
            total = 0;
            return -1;
        }

        // --- Items: CullFactory's culling methods pick the visible items in AddVisibleObjects.
        // A postfix there collects the tiles drawn this pass and adds back every item that lies
        // in a corridor span whose end tile is among them.
        private static readonly System.Collections.Generic.HashSet<DunGen.Tile> drawnEnds = new System.Collections.Generic.HashSet<DunGen.Tile>();
        /// <summary>
        /// CullFactory's static item collections, read once when patching and kept.
        /// </summary>
        private static System.Collections.IEnumerable interiorItems, outsideItems;
        /// <summary>
        /// Found the first time ItemsPostfix runs, from the items set's own runtime type.
        /// </summary>
        private static System.Reflection.MethodInfo itemsAdd;
    /// <summary>
    /// One argument array is reused for every Add call rather than allocating one per item.
    /// </summary>
    private static readonly object[] addArg = new object[1];
        private static System.Reflection.FieldInfo visDirect, visIndirect, visItems, tcTile, itemObj, itemBounds;

        private static void PatchItems(Harmony harmony)
        {
            try
            {
                // The '+' names a type nested inside CullingMethod, as reflection names nested
                // types.
                var vis = HarmonyLib.AccessTools.TypeByName("CullFactory.Behaviours.CullingMethods.CullingMethod+VisibilitySets");
                var tc = HarmonyLib.AccessTools.TypeByName("CullFactory.Data.TileContents");
                var gobj = HarmonyLib.AccessTools.TypeByName("CullFactory.Data.GrabbableObjectContents");
                var dyn = HarmonyLib.AccessTools.TypeByName("CullFactory.Data.DynamicObjects");
                if (vis == null || tc == null || gobj == null || dyn == null)
                {
                    Plugin.Log.LogWarning("[CullFactory] item types not found: items in corridors may be hidden.");
                    return;
                }
                visDirect = HarmonyLib.AccessTools.Field(vis, "directTiles");
                visIndirect = HarmonyLib.AccessTools.Field(vis, "indirectTiles");
                visItems = HarmonyLib.AccessTools.Field(vis, "items");
                tcTile = HarmonyLib.AccessTools.Field(tc, "tile");
                itemObj = HarmonyLib.AccessTools.Field(gobj, "item");
                itemBounds = HarmonyLib.AccessTools.Field(gobj, "bounds");
                interiorItems = HarmonyLib.AccessTools.Field(dyn, "AllGrabbableObjectContentsInInterior")?.GetValue(null) as System.Collections.IEnumerable;
                outsideItems = HarmonyLib.AccessTools.Field(dyn, "AllGrabbableObjectContentsOutside")?.GetValue(null) as System.Collections.IEnumerable;
                // itemBounds is not required; AddCorridorItems then measures an item at its
                // transform.
                if (visDirect == null || visIndirect == null || visItems == null || tcTile == null || itemObj == null || interiorItems == null || outsideItems == null)
                {
                    Plugin.Log.LogWarning("[CullFactory] item fields not found: items in corridors may be hidden.");
                    return;
                }
                int n = 0;
                foreach (var m in new[] { "PortalOcclusionCuller", "DepthCuller" })
                {
                    // Each culling method's own AddVisibleObjects is patched when found; n counts
                    // how many were, and may be zero.
                    var meth = HarmonyLib.AccessTools.DeclaredMethod(HarmonyLib.AccessTools.TypeByName("CullFactory.Behaviours.CullingMethods." + m), "AddVisibleObjects");
                    if (meth == null)
                    {
                        continue;
                    }
                    harmony.Patch(meth, postfix: new HarmonyMethod(typeof(CullFactoryCompat), nameof(ItemsPostfix)));
                    n++;
                }
                Plugin.Log.LogInfo($"[CullFactory] items in corridors stay drawn ({n} culling methods).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[CullFactory] item support not applied: " + e.Message);
            }
        }

        private static void ItemsPostfix(object[] __args)
        {
            // Harmony passes the patched method's arguments as __args; the second is the
            // visibility sets being filled.
            if (BridgeCorridors.Spans.Count == 0 || __args == null || __args.Length < 2 || __args[1] == null)
            {
                return;
            }
            try
            {
                // Only while the current dungeon is ours.
                if (!DungeonDiagnostics.CurrentIsOurs())
                {
                    return;
                }
                var state = __args[1];
                // drawnEnds is shared across calls, so it is emptied before each pass.
                drawnEnds.Clear();
                foreach (var set in new[] { visDirect.GetValue(state), visIndirect.GetValue(state) })
                {
                    if (!(set is System.Collections.IEnumerable en))
                    {
                        continue;
                    }
                    foreach (var tc in en)
                    {
                        if (tc == null)
                        {
                            continue;
                        }
                        // The explicit t != null also skips tiles Unity has destroyed.
                        if (tcTile.GetValue(tc) is DunGen.Tile t && t != null)
                        {
                            drawnEnds.Add(t);
                        }
                    }
                }
                if (drawnEnds.Count == 0)
                {
                    return;
                }
                var items = visItems.GetValue(state);
                if (items == null)
                {
                    return;
                }
                // Cached after the first call, on the assumption that every pass fills the same
                // kind of set.
                itemsAdd = itemsAdd ?? items.GetType().GetMethod("Add");
                var add = itemsAdd;
                if (add == null)
                {
                    return;
                }
                // Both interior and outside items are checked against the spans.
                AddCorridorItems(interiorItems, items, add);
                AddCorridorItems(outsideItems, items, add);
            }
            catch (Exception)
            {
                // The base list stands; items in corridors may not be drawn.
            }
        }

        private static void AddCorridorItems(System.Collections.IEnumerable all, object items, System.Reflection.MethodInfo add)
        {
            foreach (var obj in all)
            {
                if (obj == null)
                {
                    continue;
                }
                var g = itemObj.GetValue(obj) as GrabbableObject;
                if (g == null || g == null)
                {
                    continue;
                }
                Bounds b;
                var bv = itemBounds != null ? itemBounds.GetValue(obj) : null;
                Vector3 pos;
                // Stored bounds whose centre is NaN are not used; the item's transform position
                // stands in.
                if (bv is Bounds bb && !float.IsNaN(bb.center.x))
                {
                    b = bb;
                    pos = b.center;
                }
                else
                {
                    pos = g.transform.position;
                }
                // The span the item's bounds centre (else its position) lies in.
                int hit = SpanAt(pos, out float at, out float total);
                if (hit < 0)
                {
                    continue;
                }
                var span = BridgeCorridors.Spans[hit];
                // An item is drawn when either end of its span is drawn this pass.
                if (drawnEnds.Contains(span.a) || drawnEnds.Contains(span.b))
                {
                    addArg[0] = obj;
                    add.Invoke(items, addArg);
                }
            }
        }
    }
}
