/*
 * Builds the meshes, colliders and fittings for corridors that bridge two dungeon doorways.
 * BuildCorridor takes a candidate's knot path and end half-widths, derives a ceiling height per
 * knot and a sideways wall offset per knot, fills floor, ceiling, wall and trim meshes, then adds
 * mouth fills, raised floor blocks, piers, colliders, a ceiling light and an AI node. Because
 * WallPier writes into the wall mesh and RaiseOverPokes into the floor mesh before those are
 * copied into colliders, the piers and raised blocks are solid. Join marks two doorways as
 * connected and records the tile link both ways. Random choices are seeded from the round's map
 * seed and the corridor index.
 */
using System;
using System.Collections.Generic;
using DunGen;
using LethalLevelLoader;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Unity.Netcode;
using UnityEngine.AI;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using UnityEngine.InputSystem;
using UnityEngine.Audio;
using System.Linq;
using Object = UnityEngine.Object;

namespace BackroomsLevel0
{
    internal static partial class BridgeCorridors
    {
        /// <summary>
        /// Connect two doorways and record the joint on both tiles that hold them.
        /// </summary>
        private static void Join(Doorway a, Doorway b)
        {
            // Adds y to x's neighbour list, creating the list on first use; the Contains check
            // keeps repeat joins from adding duplicates.
            void Link(DunGen.Tile x, DunGen.Tile y)
            {
                if (!NeighbourOpenings.Links.TryGetValue(x, out var l)) NeighbourOpenings.Links[x] = l = new List<DunGen.Tile>();
                if (!l.Contains(y)) l.Add(y);
            }

            // Both ends get the same treatment, and each doorway is recorded as connected to the
            // other one.
            foreach (var d in new[] { a, b })
            {
                Connected.SetValue(d, d == a ? b : a);
                // The doorway moves from unused to used; the Contains check stops a second Join
                // from listing it twice.
                d.Tile.UnusedDoorways.Remove(d);
                if (!d.Tile.UsedDoorways.Contains(d)) d.Tile.UsedDoorways.Add(d);
                // Null entries in the blocker and connector lists are skipped rather than
                // throwing.
                foreach (var g in d.BlockerSceneObjects) if (g != null) g.SetActive(false);
                foreach (var g in d.ConnectorSceneObjects) if (g != null) g.SetActive(true);
                // A blast door goes only on entrance tiles, and only when the doorway has no child
                // named after the prefab plus "(Clone)", which is the name Unity gives an
                // instantiated copy, so joining again does not stack doors.
                if (IsEntrance(d.Tile) && TileFactory.BlastDoorPrefab != null &&
                    d.transform.Find(TileFactory.BlastDoorPrefab.name + "(Clone)") == null)
                {
                    // Parented to the doorway with zero local offset and rotation, so the door
                    // takes the doorway's own frame.
                    var s = Object.Instantiate(TileFactory.BlastDoorPrefab, d.transform);
                    s.transform.localPosition = Vector3.zero;
                    s.transform.localRotation = Quaternion.identity;
                    s.SetActive(true);
                }
            }
            // The link is recorded in both directions so either tile can find the other.
            Link(a.Tile, b.Tile);
            Link(b.Tile, a.Tile);
        }

        private static TileSpec SpecOf(DunGen.Tile t)
        {
            // Strips the "(Clone)" suffix so an instance name matches its template's name; the
            // first matching template wins, destroyed or null keys are skipped, and no match gives
            // null.
            string name = t.name.Replace("(Clone)", "").Trim();
            foreach (KeyValuePair<GameObject, TileSpec> entry in TileFactory.TemplateSpec)
                if (entry.Key && entry.Key.name == name)
                    return entry.Value;
            return null;
        }

        /// <summary>The ceiling over each knot: a doorway's height over its floor, or with straight
        /// one slope from end to end that still leaves 2.4 m over every knot.</summary>
        private static float[] CeilingProfile(Vector3[] path, bool straight)
        {
            // s is the path distance up to knot i. line is the height of a straight slope from the
            // first knot's y to the last knot's y, plus MaxDrop. Example: ends at y 0 and 4 with a
            // knot halfway at y 0 give a line of 2 + MaxDrop there, raised only if that is under
            // 2.4.
            int n = path.Length;
            var up = new float[n];
            float total = Length(path), s = 0f;
            for (int i = 0; i < n; i++)
            {
                if (i > 0) s += Vector3.Distance(path[i - 1], path[i]);
                // A zero-length path uses fraction 0 instead of dividing by zero.
                float line = Mathf.Lerp(path[0].y, path[n - 1].y, total > 0f ? s / total : 0f) + MaxDrop;
                up[i] = straight ? Mathf.Max(line, path[i].y + 2.4f) : path[i].y + MaxDrop;
            }
            return up;
        }

        /// <summary>The corridor's half width at knot i, running from WA at A to WB at B.</summary>
        private static float WidthAt(Candidate c, Vector3[] path, int i)
        {
            // Sums segment lengths up to knot i and interpolates by that share of the total
            // length. Example: WA 1.7, WB 1.2 and a knot 3 m along a 6 m path give 1.45. Each call
            // walks the path again.
            float total = Length(path), s = 0f;
            for (int k = 0; k < i; k++) s += Vector3.Distance(path[k], path[k + 1]);
            return Mathf.Lerp(c.WA, c.WB, total > 0f ? s / total : 0f);
        }

        /// <summary>Closes the corridor's end round its doorway: the wall above the opening's top up
        /// to the corridor ceiling, and beside the opening where the corridor is wider.</summary>
        private static void MouthFill(GameObject go, Doorway d, Vector3 end, float half, float top, float ceil, string key)
        {
            var mb = new MeshBuilder();
            Vector3 across = Flat(d.transform.right), into = Flat(d.transform.forward);
            // Maps a point given across the doorway (x) and up (y) to world space, set 5 mm along
            // the doorway's forward axis so the fill stands just off the doorway plane.
            Vector3 At(float x, float y) => end + across * x + Vector3.up * y + into * 0.005f;
            void Piece(float x0, float x1, float y0, float y1)
            {
                // Strips thinner than 5 mm are dropped; for example, the strip above the opening
                // disappears when the opening's top reaches the ceiling.
                if (x1 - x0 < 0.005f || y1 - y0 < 0.005f) return;
                SafeQuad(mb, At(x0, y0), At(x0, y1), At(x1, y1), At(x1, y0), into,
                    new Vector2(x0 / 2f, y0 / RoomMinDim), new Vector2(x0 / 2f, y1 / RoomMinDim), new Vector2(x1 / 2f, y1 / RoomMinDim), new Vector2(x1 / 2f, y0 / RoomMinDim));
            }
            // The full-width strip from the opening's top up to the corridor ceiling.
            Piece(-half, half, top, ceil);
            // Side strips outside the fixed ±1.7 opening, up to the lower of top and ceiling; with
            // half 2.2 each is 0.5 m wide, and with half at or below 1.7 both are dropped by the
            // size check.
            Piece(-half, -1.7f, 0f, Mathf.Min(top, ceil));
            Piece(1.7f, half, 0f, Mathf.Min(top, ceil));
            Part(go, key, mb);
        }

        /// <summary>The height of the plane through a quad's first three corners, under p.</summary>
        private static float SurfaceHeight(Vector3[] cover, Vector3 p)
        {
            // The normal of the plane through the first three corners; solving the plane equation
            // for y gives the height under p. Example: a flat quad at y 3 has a normal along y
            // only, so the result is 3.
            Vector3 n = Vector3.Cross(cover[1] - cover[0], cover[2] - cover[0]);
            // A near-vertical plane cannot be solved for y, so the average of all four corners is
            // used instead.
            if (Mathf.Abs(n.y) < 1e-4f) return (cover[0].y + cover[1].y + cover[2].y + cover[3].y) / 4f;
            return cover[0].y - (n.x * (p.x - cover[0].x) + n.z * (p.z - cover[0].z)) / n.y;
        }

        /// <summary>p brought onto the ceiling quad and r below it.</summary>
        private static Vector3 CoverPoint(Vector3[] cover, Vector3 p, float r) => new Vector3(p.x, SurfaceHeight(cover, p) - r, p.z);

        /// <summary>
        /// Uses the template spec's tags when a spec is found; only when there is no spec does it
        /// fall back to the tile name containing "_Entrance".
        /// </summary>
        private static bool IsEntrance(DunGen.Tile t) =>
            t != null && (SpecOf(t)?.Tags.Contains("syncentrance") ?? t.name.Contains("_Entrance"));

        /// <summary>Build one corridor. Returns true when its two ends differ in height by more
        /// than a metre.</summary>
        private static bool BuildCorridor(Transform root, Candidate c, int index)
        {
            // Planar UVs from world x and z divided by the tile size, so the texture runs on
            // unbroken across segment joins.
            Vector2 Uv(Vector3 p, float u) => new Vector2(p.x / u, p.z / u);

            var path = c.Path;
            var up = CeilingProfile(path, c.StraightCeiling);
            // The end that supplies the look is B when only A is an entrance tile, and A
            // otherwise.
            var entrance = (IsEntrance(c.A.Tile) && !IsEntrance(c.B.Tile)) ? c.B : c.A;
            var other = entrance == c.A ? c.B : c.A;
            // Biome from that end's tile, else from the other end's; a spec with its own look
            // overrides both.
            var look = TileFactory.BiomeOf(entrance.Tile.gameObject) ?? TileFactory.BiomeOf(other.Tile.gameObject);
            var spec = SpecOf(entrance.Tile);
            if (spec?.Look != null) look = spec.Look;
            float half = 1.7f, drop = MaxDrop;
            // ceilH is the vertical span of one wall texture repeat: fixed at 2 for "PR",
            // RoomMinDim when there is no look.
            float ceilH = look == null ? RoomMinDim : look.Id == "PR" ? 2f : look.CeilingHeight;
            float fU = look != null && look.FloorUvScale > 0 ? look.FloorUvScale : 2f;
            // Ceiling UV scale: the explicit value, else twice CeilingTile, else 1.2.
            float cU = look != null && look.CeilingUvScale > 0 ? look.CeilingUvScale : look != null && look.CeilingTile > 0 ? 2f * look.CeilingTile : 1.2f;

            int n = path.Length;
            var w = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                // At the ends prev and next are the same direction, so the offset there is square
                // to the single segment. The path needs at least two knots, since path[1] is read
                // at i = 0.
                var prev = i > 0 ? Flat(path[i] - path[i - 1]) : Flat(path[1] - path[0]);
                var next = i < n - 1 ? Flat(path[i + 1] - path[i]) : prev;
                // The offset direction bisects the perpendiculars of the incoming and outgoing
                // segments. Dividing the width by the cosine keeps each wall parallel to both
                // segments; the 0.4 floor caps the stretch at 2.5 times. Example: a 90° turn gives
                // cos ≈ 0.707, so the offset is about 1.41 times the half-width.
                var miter = (Vector3.Cross(Vector3.up, prev) + Vector3.Cross(Vector3.up, next)).normalized;
                float cos = Mathf.Max(0.4f, Vector3.Dot(miter, Vector3.Cross(Vector3.up, next)));
                w[i] = miter * (WidthAt(c, path, i) / cos);
            }
            // With only two knots the walls are squared to the chord's larger xz axis; for a chord
            // of (3, 0, -1), x wins and the walls lie along x.
            if (n == 2)
            {
                // Two knots: square both walls to the chord's dominant xz axis.
                var axis = Flat(path[1] - path[0]);
                var chord = Mathf.Abs(axis.x) >= Mathf.Abs(axis.z) ? new Vector3(Mathf.Sign(axis.x), 0, 0) : new Vector3(0, 0, Mathf.Sign(axis.z));
                w[0] = Vector3.Cross(Vector3.up, chord) * c.WA;
                w[1] = Vector3.Cross(Vector3.up, chord) * c.WB;
            }

            var floor = new MeshBuilder();
            var ceiling = new MeshBuilder();
            var wall = new MeshBuilder();
            var trim = new MeshBuilder();
            // d is the running horizontal texture coordinate along the walls, carried from segment
            // to segment.
            float d = 0;
            for (int i = 0; i + 1 < n; i++)
            {
                var a = path[i]; var b = path[i + 1];
                var aL = a + w[i]; var bL = b + w[i + 1];
                var aR = a - w[i]; var bR = b - w[i + 1];
                SafeQuad(floor, aL, bL, bR, aR, Vector3.up, Uv(aL, fU), Uv(bL, fU), Uv(bR, fU), Uv(aR, fU));

                // cA and cB lift a floor corner to the ceiling at each knot, so the ceiling
                // follows the profile rather than the floor.
                var cA = Vector3.up * (up[i] - a.y); var cB = Vector3.up * (up[i + 1] - b.y);
                // Wall V runs from 0 at the floor to the ceiling height divided by ceilH.
                float vA = (up[i] - a.y) / ceilH, vB = (up[i + 1] - b.y) / ceilH;
                SafeQuad(ceiling, aL + cA, aR + cA, bR + cB, bL + cB, Vector3.down, Uv(aL, cU), Uv(aR, cU), Uv(bR, cU), Uv(bL, cU));

                // U advances by half the longer side's flat length, and both walls share the same
                // U range so their textures line up.
                float oA = Vector3.Distance(Flat2(aL), Flat2(bL)), oB = Vector3.Distance(Flat2(aR), Flat2(bR));
                var wR =  -w[i].normalized;
                var wL =   w[i].normalized;
                float e = d + Mathf.Max(oA, oB) / 2f;
                // The two walls are wound in opposite orders, and each gets the normal pointing
                // back across the corridor.
                SafeQuad(wall, aL, aL + cA, bL + cB, bL, wR, new Vector2(d, 0), new Vector2(d, vA), new Vector2(e, vB), new Vector2(e, 0));
                SafeQuad(wall, bR, bR + cB, aR + cA, aR, wL,
                    new Vector2(e, 0), new Vector2(e, vB), new Vector2(d, vA), new Vector2(d, 0));
                d = e;

                // Trim strips are skipped for the L0, L0D and PR looks.
                if (!(look != null && (look.Id == "L0" || look.Id == "L0D" || look.Id == "PR")))
                    foreach (var (from, to, facing) in new[] { (aL, bL, wR), (bR, aR, wL) })
                    {
                        // The strip stands 2 cm off the wall and is 13.5 cm tall; the second quad
                        // caps the gap between the wall and the strip's top.
                        var o = facing * 0.02f;
                        var up8 = Vector3.up * 0.135f;
                        trim.Quad(from + o, from + o + up8, to + o + up8,
                            to + o, facing, Vector2.zero, new Vector2(0, 0.10f), new Vector2(1, 0.10f), new Vector2(1, 0f));
                        // and a cap across the top of the trim strip
                        trim.Quad(from + up8, from + o + up8, to + o + up8, to + up8, Vector3.up,
                            Vector2.zero, new Vector2(0, 0.02f), new Vector2(1, 0.02f), new Vector2(1, 0f));
                    }
            }

            // Piers and stretched furniture are added only when both ends are within 1 cm of the
            // standard 1.7 half-width.
            bool even = Mathf.Abs(c.WA - half) < 0.01f && Mathf.Abs(c.WB - half) < 0.01f;
            if (even) WallPier(path, w, up, wall, trim, look, ceilH, index);
            // Runs after the main floor quads so its raised blocks land in the same floor mesh,
            // and later in the floor collider.
            RaiseOverPokes(root, path, w, floor, fU, index);

            // A thin floor lip reaching out of each mouth that sits level with its doorway
            foreach (var (end, outward) in new[] { (path[0], -Flat(Vector3.Cross(w[0], Vector3.up))), (path[n - 1], Flat(Vector3.Cross(w[n - 1], Vector3.up))) })
            {
                var door = end == path[0] ? c.A : c.B;
                // A lip is added only where the end knot is within 2 cm of its doorway's height.
                if (Mathf.Abs(end.y - door.transform.position.y) > 0.02f) continue;
                // The lip is 5 cm narrower than the corridor on each side, reaches L0RoomDim
                // outward, and sits 4 mm low so it lies under the room floor where the two
                // overlap.
                var across = Vector3.Cross(Vector3.up, outward) * ((end == path[0] ? c.WA : c.WB) - 0.05f);
                var sink = Vector3.down * 0.004f;
                var reach = outward * L0RoomDim;
                var m0 = end + across + sink;
                var m1 = end - across + sink;
                var m2 = end - across + reach + sink;
                var m3 = end + across + reach + sink;
                SafeQuad(floor, m0, m1, m2, m3, Vector3.up, Uv(m0, fU), Uv(m1, fU), Uv(m2, fU), Uv(m3, fU));
            }

            // Uses the "Room" layer when it exists, otherwise layer 8; every collider child copies
            // this layer.
            var row = LayerMask.NameToLayer("Room");
            var go = new GameObject("Bridge_" + index) { layer = (row >= 0 ? row : 8) };
            go.transform.SetParent(root, false);
            Part(go, SurfaceKey(entrance, look?.FloorKey), floor);
            Part(go, SurfaceKey(entrance, look?.CeilingKey), ceiling);
            Part(go, SurfaceKey(entrance, look?.WallKey, wall: true), wall);
            Part(go, SurfaceKey(entrance, look?.TrimKey), trim);
            // The opening top falls back to MaxDrop when the candidate gives none (zero or less);
            // the ceiling argument is the clearance over the end knot.
            MouthFill(go, c.A, path[0], c.WA, c.TopA > 0 ? c.TopA : MaxDrop, up[0] - path[0].y,
                SurfaceKey(entrance, look?.WallKey, wall: true));
            MouthFill(go, c.B, path[n - 1], c.WB, c.TopB > 0 ? c.TopB : MaxDrop, up[n - 1] - path[n - 1].y,
                SurfaceKey(entrance, look?.WallKey, wall: true));
            // Adds a BR_AmbientFloor marker for L0, or for any look with an ambient strength; the
            // strength, when there is one, is carried in a child object's name.
            if (look != null && (look.Id == "L0" || AmbientFloor.StrengthFor(look.Id) != null))
            {
                var ambientFloorRoot = new GameObject("BR_AmbientFloor").transform;
                ambientFloorRoot.SetParent(go.transform, false);
                string strength = AmbientFloor.StrengthFor(look.Id);
                if (strength != null) new GameObject("Strength|" + strength).transform.SetParent(ambientFloorRoot, false);
            }

            // The collision shell covers the walls and the ceiling together
            var shellMesh = new MeshBuilder();
            // The shell copies the wall mesh after WallPier has added its piers, so piers collide
            // as well.
            shellMesh.Append(wall, Matrix4x4.identity);
            shellMesh.Append(ceiling, Matrix4x4.identity);

            var col = new GameObject("Collision") { layer = go.layer };
            col.transform.SetParent(go.transform, false);
            // The floor collider uses the floor mesh, which by now holds the raised blocks and the
            // mouth lips too; only this collider gets the look's floor tag.
            col.AddComponent<MeshCollider>().sharedMesh = OwnedMeshes.Own(col, floor.ToMesh("BR_Bridge_Col_" + index));
            var ftag = look?.FloorTag;
            if (!string.IsNullOrEmpty(ftag)) TileFactory.SafeTag(col, ftag);

            var shell = new GameObject("CollisionShell") { layer = go.layer };
            shell.transform.SetParent(go.transform, false);
            shell.AddComponent<MeshCollider>().sharedMesh = OwnedMeshes.Own(shell, shellMesh.ToMesh("BR_Bridge_Shell_" + index));

            for (int i = 0; i + 1 < n; i++)
            {
                var q0 = path[i]; var q1 = path[i + 1]; var seg = q1 - q0;
                // Segments under 0.1 m are skipped, since LookRotation needs a non-zero direction.
                if (seg.sqrMagnitude < 0.01f) continue;
                var rot = Quaternion.LookRotation(seg.normalized, Vector3.up);
                var ramp = new GameObject("FloorSlab_" + i) { layer = go.layer };
                ramp.transform.SetParent(go.transform, false);
                // A box per segment, aligned with the slope and sunk MinStraight below the
                // segment's midpoint along the segment's own down direction, as wide as the wider
                // end and Tread thick.
                ramp.transform.SetPositionAndRotation((q0 + q1) / 2 + rot * Vector3.down * MinStraight, rot);
                var sb = ramp.AddComponent<BoxCollider>();
                sb.size = new Vector3(2 * Mathf.Max(c.WA, c.WB), Tread, seg.magnitude);
                // The tag copy may throw when the tag is undefined; the slab is kept untagged.
                try { ramp.tag = col.tag; } catch (UnityException) { }
            }

            if (even) StretchedFurniture(go, path, w, spec, look, index);

            // Longest segment = the run's middle.
            int donor = 0;
            // Picks the longest segment in 3D, starting from segment 0, to hold the light and the
            // AI node.
            for (int k = 1; k + 1 < n; k++)
                if (Vector3.Distance(path[k], path[k + 1]) > Vector3.Distance(path[donor], path[donor + 1])) donor = k;
            var mid = (path[donor] + path[donor + 1]) / 2;
            var sn = (path[donor + 1] - path[donor]).normalized;
            // bd is the horizontal perpendicular of the segment, and sn is the direction of the
            // ceiling line over it.
            var bd = Vector3.Cross(Vector3.up, Flat(path[donor + 1] - path[donor])).normalized;
            // the segment itself, raised to the ceiling
            var p0 = new Vector3(path[donor].x, up[donor], path[donor].z);
            var p1 = new Vector3(path[donor + 1].x, up[donor + 1], path[donor + 1].z);
            sn = (p1 - p0).normalized;
            // For a level run along z, sn is (0,0,1) and bd is (1,0,0); their cross product is up,
            // so it is flipped to point down.
            var downward = Vector3.Cross(sn, bd).normalized;
            if (downward.y > 0) downward = -downward;          // faces down, into the corridor
            // the ceiling quad over that segment
            var oP0 = Vector3.up * (up[donor] - path[donor].y); var oP1 = Vector3.up * (up[donor + 1] - path[donor + 1].y);
            // The ceiling quad over the chosen segment; the light's position is set on its plane.
            var cover = new[]
            {
                path[donor] + w[donor] + oP0, path[donor] - w[donor] + oP0,
                path[donor + 1] - w[donor + 1] + oP1, path[donor + 1] + w[donor + 1] + oP1,
            };
            var pos = (p0 + p1) / 2; pos.y = SurfaceHeight(cover, pos);
            // The seed mixes the map seed with the corridor index, so the same seed and index give
            // the same result; without StartOfRound the base is 0.
            var rng = new System.Random((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) + 3301 * (index + 1));
            bool notatedL0 = look != null && look.NoCeilingLights;
            // A light has a 45% chance on L0D and an 80% chance on every other look.
            bool roll = rng.NextDouble() < (look != null && look.Id == "L0D" ? 0.45 : 0.8);
            if (Flat2(path[donor] - path[donor + 1]).magnitude < 2f) roll = false;    // short hops get no light
            // walk is the ceiling slope and rise the floor slope; over 2° on either means no
            // light. Example: 0.1 m of rise over 4 m is about 1.43°, so that segment can still be
            // lit.
            var walk = Mathf.Asin(Mathf.Abs(sn.y));
            var rise = Mathf.Asin(Mathf.Abs((path[donor + 1] - path[donor]).normalized.y));
            if (Mathf.Max(walk, rise) * Mathf.Rad2Deg > 2f) roll = false;
            // The fixture comes from the look end's tile first, then from the other end's.
            var fixture = roll
                ? (CeilingLight(entrance.Tile, notatedL0) ?? CeilingLight(other.Tile, notatedL0))
                : null;
            if (fixture != null)
            {
                var light = UnityEngine.Object.Instantiate(fixture.gameObject, go.transform);
                light.name = "PoweredLight";
                if (notatedL0)
                {
                    var sourceLight = fixture.GetComponentInChildren<Light>(true);
                    var lightPivotOffset = sourceLight != null ? sourceLight.transform.position - fixture.position : Vector3.zero;
                    // Placed 1.45 m to the side of the floor midpoint and 0.7 × MaxDrop up, less
                    // the Light child's offset, so the light source itself lands there.
                    light.transform.position = mid + bd * 1.45f + Vector3.up * (drop * 0.7f) - lightPivotOffset;
                }
                else
                {
                    var staticHolder = fixture.parent;
                    // Turns the fixture so its down direction matches the ceiling's downward
                    // normal, rotates its offset from its parent (or Clear straight down) the same
                    // way, and sets it 3 cm below the ceiling.
                    var align = Quaternion.FromToRotation(Vector3.down, downward);
                    var pivotOffset = staticHolder != null ? fixture.position - staticHolder.position : Vector3.down * Clear;
                    light.transform.SetPositionAndRotation(pos + downward * 0.03f + align * pivotOffset, align * fixture.rotation);
                }
                // Every HD light under the copy is dimmed to 75% of the source.
                foreach (var hld in light.GetComponentsInChildren<HDAdditionalLightData>(true))
                    hld.lightDimmer *= 0.75f;
                light.SetActive(true);
                if (!notatedL0 && look != null)
                    CorridorFixture(go, look, pos, sn, bd, downward, (p, r) => CoverPoint(cover, p, r));
            }
            try
            {
                // If the AINode tag cannot be set, the exception is caught and this corridor gets
                // no node.
                var node = new UnityEngine.GameObject("AINode") { tag = "AINode" };
                Nodes.Add(node);
                node.transform.SetParent(go.transform, false);
                node.transform.position = mid + Vector3.up * 0.2f;
            }
            catch (UnityException) { }

            // Compares only the two end knots, not the heights between them.
            return Mathf.Abs(path[n - 1].y - path[0].y) > 1f;
        }

        // ------------------------------ raised passage where the room below pokes through --

        /// <summary>Raise the corridor floor over the level stretches where the room below pokes up
        /// through it, closing the raised block with end and side faces.</summary>
        private static void RaiseOverPokes(
            Transform root, Vector3[] path, Vector3[] left, MeshBuilder floor, float floorUv, int index, float raised = 0f)
        {
            // Without StartOfRound the rays test every layer.
            var mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            // Probes and block sides use a half-width 2 cm inside the standard 1.7 walls.
            const float hwIn = 1.6800001f;

            Vector2 Uv(Vector3 p) => new Vector2(p.x / floorUv, p.z / floorUv);
            void Q(Vector3 q0, Vector3 q1, Vector3 q2, Vector3 q3, Vector3 normal) => SafeQuad(floor, q0, q1, q2, q3, normal, Uv(q0), Uv(q1), Uv(q2), Uv(q3));

            var total = Length(path);
            float s0 = 0;
            for (int i = 0; i + 1 < path.Length; i++)
            {
                bool mitre0, mitre1;
                float hw;
                Vector3 dir, side;
                var a = path[i]; var b = path[i + 1];
                var len = Vector3.Distance(Flat2(a), Flat2(b));

                // World position for a point along the flat; the mitred ends follow the corridor's own walls
                Vector3 P(float u, float s, float h)
                {
                    // At a mitred end the block's corner follows the corridor's own wall offset
                    // scaled by hw, so it meets the slanted wall; elsewhere it is square to the
                    // segment. The mitre flags and hw are set before any call to P.
                    if (mitre0 && u <= 0) return a + left[i] * (s * hw) + Vector3.up * h;
                    if (mitre1 && u >= len) return b + left[i + 1] * (s * hw) + Vector3.up * h;
                    return a + dir * u + side * (s * hwIn) + Vector3.up * h;
                }

                // stairs and very short segments are left alone
                if (len < 0.5f || Mathf.Abs(a.y - b.y) > 0.01f) { s0 += Vector3.Distance(a, b); continue; }
                dir = Flat(b - a);
                side = Vector3.Cross(Vector3.up, dir);
                float ry = a.y, minS = float.MaxValue, maxS = float.MinValue, lift = 0f;
                // Samples every 0.2 m along the flat at five points across it; each ray starts 0.9
                // m up and reaches 2 cm below the floor.
                for (float u = 0; u <= len; u += 0.2f)
                {
                    var here = s0 + u;
                    // The first and last 0.5 m of the whole path are not probed.
                    if (here < 0.5f || here > total - 0.5f) continue;   // the rooms' own floors at either end
                    foreach (var f in new[] { -0.85f, -0.4f, 0f, 0.4f, 0.85f })
                    {
                        foreach (var hit in Physics.RaycastAll(a + dir * u + side * (f * hwIn) + Vector3.up * 0.9f,
                                                               Vector3.down, 0.91999996f, mask, QueryTriggerInteraction.Ignore))
                        {
                            // Hits on the corridors' own colliders are ignored.
                            if (hit.collider.transform.IsChildOf(root)) continue;   // the corridor's own colliders
                            // Only surfaces 3 cm to 60 cm above the floor count. The sampled span
                            // and the highest lift are tracked.
                            float ob = hit.point.y - ry; if (ob < 0.03f || ob > 0.6f) continue;
                            minS = Mathf.Min(minS, u); maxS = Mathf.Max(maxS, u); lift = Mathf.Max(lift, ob);
                        }
                    }
                }
                s0 += Vector3.Distance(a, b);
                // A positive raised value forces the block over the whole flat, at least 4 cm
                // under that height.
                if (raised > 0) { minS = 0; maxS = len; lift = Mathf.Max(lift, raised - 0.04f); }
                // No counted hit leaves minS above maxS, and the segment is left alone.
                if (minS > maxS) continue;
                // Example: hits from u 2.0 to 3.4 with lift 0.3 give rise 0.34 and a span from
                // 1.75 to 3.65; with len 4, the span runs on to 4 whenever StairW exceeds the 0.35
                // left over.
                var rise = lift + 0.04f; var u0 = Mathf.Max(0f, minS - 0.25f); var u1 = Mathf.Min(len, maxS + 0.25f);
                // a span close to an end is carried all the way to it
                if (u0 < StairW) u0 = 0f;
                if (len - u1 < StairW) u1 = len;
                mitre0 = u0 <= 0; mitre1 = u1 >= len;
                hw = hwIn / 1.7f;

                // the raised top
                Q(P(u0, 1, rise), P(u1, 1, rise), P(u1, -1, rise), P(u0, -1, rise), Vector3.up);
                // the two end faces
                var e0 = P(u0, 1, 0) - P(u0, -1, 0); var e1 = P(u1, 1, 0) - P(u1, -1, 0);
                // Each end face's normal is flipped as needed so the start face points back along
                // dir and the end face forward.
                var nb = Vector3.Cross(Vector3.up, e0).normalized; var nc = -Vector3.Cross(Vector3.up, e1).normalized;
                if (Vector3.Dot(nb, dir) > 0) nb = -nb;
                if (Vector3.Dot(nc, dir) < 0) nc = -nc;
                Q(P(u0, -1, 0), P(u0, -1, rise), P(u0, 1, rise), P(u0, 1, 0), nb);
                Q(P(u1, 1, 0), P(u1, 1, rise), P(u1, -1, rise), P(u1, -1, 0), nc);
                // the two side faces
                foreach (var s in new[] { 1f, -1f })
                    Q(P(u0, s, 0), P(u0, s, rise), P(u1, s, rise), P(u1, s, 0), -side * s);
                Plugin.Log.LogWarning(string.Format("[Bridge] corridor {0}: floor raised {1:0.00} m over {2:0.0} m where the room below pokes through.", index, rise, maxS - minS + 0.5f));
            }
        }

        private static bool Level(Vector3[] path)
        {
            // Level means every consecutive pair of knots is within 1 cm in height.
            for (int i = 0; i + 1 < path.Length; i++)
                if (Mathf.Abs(path[i + 1].y - path[i].y) > 0.01f) return false;
            return true;
        }

        /// <summary>Now and then, on a level corridor, stand one to three wall piers out of a side
        /// wall along its longest segment.</summary>
        private static void WallPier(Vector3[] path, Vector3[] left, float[] ceilY, MeshBuilder wall, MeshBuilder trim, BiomeDef look, float wallV, int index)
        {
            if (!Level(path)) return;
            int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
            // A separately seeded roll removes about 12% of corridors before the placement
            // generator is used; PierChance then gates the rest.
            if (new System.Random(seed + 7919 * (index + 1)).NextDouble() <= 0.12) return;
            var rng = new System.Random(seed + 6151 * (index + 1));

            float R(float lo, float hi) => lo + (float)rng.NextDouble() * (hi - lo);

            // A double-sided upright face, centred on its foot
            void Face(MeshBuilder mb, Vector3 centre, Vector3 normal, float width, float height, float uFrom)
            {
                // Two quads with opposite winding, so the face shows from both sides; U spans half
                // the width.
                var across = Vector3.Cross(Vector3.up, normal).normalized;
                var h = Vector3.up * height;
                var s = centre - across * (width / 2f);
                var t = centre + across * (width / 2f);
                float v = height / wallV;
                float uTo = uFrom + width / 2f;
                SafeQuad(mb, s, s + h, t + h, t, normal, new Vector2(uFrom, 0), new Vector2(uFrom, v), new Vector2(uTo, v), new Vector2(uTo, 0));
                SafeQuad(mb, t, t + h, s + h, s, -normal, new Vector2(uTo, 0), new Vector2(uTo, v), new Vector2(uFrom, v), new Vector2(uFrom, 0));
            }

            if (rng.NextDouble() >= PierChance) return;

            int longest = 0;
            for (int k = 1; k + 1 < path.Length; k++)
                if (Vector3.Distance(Flat2(path[k]), Flat2(path[k + 1])) > Vector3.Distance(Flat2(path[longest]), Flat2(path[longest + 1]))) longest = k;
            var dir = Flat(path[longest + 1] - path[longest]);
            float len = Vector3.Distance(Flat2(path[longest]), Flat2(path[longest + 1]));
            // Keeps Tread clear at a corridor end and 1.2 m at an inner knot; under 0.6 m of
            // usable room, no pier is placed.
            float lead = longest == 0 ? Tread : 1.2f;
            float tail = longest + 2 == path.Length ? Tread : 1.2f;
            float room = len - lead - tail;
            if (room < 0.6f) return;
            float half = 1.7f;
            var start = path[longest];
            // Piers take the lower ceiling clearance of the segment's two knots.
            float height = Mathf.Min(ceilY[longest] - path[longest].y, ceilY[longest + 1] - path[longest + 1].y);
            bool plain = look != null && (look.Id == "L0" || look.Id == "L0D" || look.Id == "PR");
            // One pier, plus one at 35% and one more at 12%: one to three in all.
            int count = 1 + (rng.NextDouble() < 0.35 ? 1 : 0) + (rng.NextDouble() < 0.12 ? 1 : 0);
            var taken = new List<Vector2>();
            for (int placed = 0, tries = 0; placed < count && tries < 12; tries++)
            {
                // At most 12 tries are made to place them all. Width runs from Tread up to the
                // usable room shared among the piers, but the upper bound is never under 0.31.
                float width = R(Tread, Mathf.Max(0.31f, count == 1 ? room : room / count));
                float t0 = lead + R(0f, Mathf.Max(0f, room - width));
                float t1 = t0 + width;
                // A pier within 0.6 m of one already placed is rejected and retried.
                if (taken.Exists(r => t0 < r.y + 0.6f && t1 > r.x - 0.6f)) continue;
                // Depth runs from MinStraight up to the smaller of 1.8 and 1.7 − Tread, with the
                // random draw raised to the power MinDrop.
                float depth = Mathf.Lerp(MinStraight, Mathf.Min(1.8000001f, half - Tread), Mathf.Pow((float)rng.NextDouble(), MinDrop));
                // Each pier picks its side wall at random.
                var outward = Vector3.Cross(Vector3.up, dir).normalized * (rng.NextDouble() < 0.5 ? 1f : -1f);
                taken.Add(new Vector2(t0, t1));
                placed++;
                // The front face stands depth in from the wall, and the two end faces sit midway
                // through that depth.
                var front = start + dir * ((t0 + t1) / 2f) + outward * (half - depth);
                var near = start + dir * t0 + outward * (half - depth / 2f);
                var far = start + dir * t1 + outward * (half - depth / 2f);
                Face(wall, front, -outward, width, height, 0f);
                Face(wall, near, -dir, depth, height, 0f);
                Face(wall, far, dir, depth, height, 0f);
                if (!plain)
                {
                    Face(trim, front - outward * 0.02f, -outward, width + 0.04f, 0.135f, 0f);
                    Face(trim, near - dir * 0.02f, -dir, depth, 0.135f, 0f);
                    Face(trim, far + dir * 0.02f, dir, depth, 0.135f, 0f);
                }
                // The logged clearance is the 3.4 m full width minus the pier's depth.
                Plugin.Log.LogInfo(string.Format("[Bridges] corridor {0}: a wall pier {1:0.00} m wide, {2:0.00} m deep ({3:0.00} m left clear).", index, width, depth, 3.4f - depth));
            }
        }
    }
}
