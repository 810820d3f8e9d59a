/*
 * Gives about one in ten furniture pieces in a generated dungeon a deterministic distorted look,
 * chosen from the map seed and each piece's rounded world position. Apply rebuilds every piece: it
 * removes the last run's distorted child, shows the plain model again, rolls the chance and, on a
 * hit, calls Build. Build picks one or two transforms (stretch, resize, offset copy, cut, flipped
 * twin, shrinking trail) as a list of matrix/cut instances. It then bakes one merged mesh per part
 * key plus one box collider per instance under a new child named DistortOdd. Apply finds and
 * destroys that child on its next run, so Apply can be called again on the same dungeon.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using DunGen;
using DunGen.Adapters;
using DunGen.Graph;
using LethalLevelLoader;
using UnityEngine;

namespace BackroomsLevel0;

internal static class DistortSwitch
{
    /// <summary>
    /// Probability per piece, compared against the seeded NextDouble in Apply.
    /// </summary>
    private const double Chance = 0.1;

    /// <summary>
    /// Logs a summary such as "3 of 40" followed by counts per description string, e.g. "stretch +
    /// fused 1".
    /// </summary>
    internal static void Apply(Dungeon dungeon)
    {
        if (dungeon == null || StartOfRound.Instance == null) return;
        // Build uses CheckBox and Raycast queries, so colliders must match the transforms placed
        // during generation before any piece is tested.
        Physics.SyncTransforms();
        int key = StartOfRound.Instance.randomMapSeed;
        int applied = 0, total = 0;
        Dictionary<string, int> names = new();
        foreach (DistortPiece piece in dungeon.GetComponentsInChildren<DistortPiece>(true))
        {
            total++;
            Transform plain = piece.transform.Find("DistortPlain");
            Transform old = piece.transform.Find("DistortOdd");
            // Removing the previous distorted child first means a second run starts from the plain
            // model instead of stacking copies.
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);
            if (plain != null) plain.gameObject.SetActive(true);
            // World centre of the piece's bounds: Lo/Hi are in part-mesh space, M maps them into
            // piece space and the transform maps that into the world.
            Vector3 wp = piece.transform.TransformPoint(piece.M.MultiplyPoint3x4((piece.Lo + piece.Hi) / 2f));
            // The seed is the map seed times 53 plus a hash of the centre rounded to tenths of a
            // metre, e.g. x = 12.34 gives 123. The same map therefore always distorts the same
            // pieces in the same way, and this same generator then drives every choice in Build.
            System.Random rng = new(key * 53 +
                MusicSpeaker.StableHash("distort" + Mathf.RoundToInt(wp.x * 10f) + "," +
                    Mathf.RoundToInt(wp.y * 10f) + "," + Mathf.RoundToInt(wp.z * 10f)));
            // Pieces without a DistortPlain child are never distorted, because Apply would have
            // nothing to hide or restore.
            if (rng.NextDouble() >= Chance || plain == null) continue;
            if (!FurnitureFactory.DistortParts.TryGetValue(piece.Id, out Dictionary<string, MeshBuilder> parts)) continue;
            // The plain model is hidden before Build, and shown again if Build returns null, so
            // exactly one of the two versions stays visible.
            plain.gameObject.SetActive(false);
            string made = Build(piece, parts, rng);
            if (made == null) { plain.gameObject.SetActive(true); continue; }
            applied++;
            names[made] = names.TryGetValue(made, out int c) ? c + 1 : 1;
        }
        List<string> summary = new();
        foreach (KeyValuePair<string, int> kv in names) summary.Add(kv.Key + " " + kv.Value);
        Plugin.Log.LogInfo($"[Distort] this map: {applied} of {total} furniture pieces distorted ({string.Join(", ", summary)}).");
    }

    /// <summary>
    /// One placed copy of the piece. M maps part-mesh space into piece space. CutY is the
    /// mesh-space height above which geometry and collider are dropped, and float.MaxValue means no
    /// cut.
    /// </summary>
    private struct Inst { public Matrix4x4 M; public float CutY; }

    /// <summary>
    /// Uniform float in [a, b).
    /// </summary>
    private static float R(System.Random r, float a, float b) => a + (float)r.NextDouble() * (b - a);

    // Build a distorted copy of the piece's visual. Returns a description, or null to keep the
    // plain model. The distorted visual always ships with matching solid colliders, so it is never
    // just a picture: you bump into it and can stand on what's left.
    private static string Build(DistortPiece dp, Dictionary<string, MeshBuilder> parts, System.Random rng)
    {
        Vector3 lo = dp.Lo, hi = dp.Hi;
        Vector3 cen = (lo + hi) / 2f;
        Vector3 size = hi - lo;
        // budget (dp.Room) is the tallest height allowed, and budgetLeft is the current height
        // after earlier scalings, so budget / budgetLeft is the largest further vertical factor
        // that still fits.
        float height = size.y, budget = dp.Room, budgetLeft = height;
        Tile tile = dp.GetComponentInParent<Tile>();
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;

        // Scales about the bottom centre of the bounds, so a scaled copy keeps standing on the
        // same floor point. Because it is right-multiplied onto M, it acts in mesh space before M.
        Matrix4x4 AboutBase(Vector3 mul) =>
            Matrix4x4.Translate(new Vector3(cen.x, lo.y, cen.z)) *
            Matrix4x4.Scale(mul) *
            Matrix4x4.Translate(-new Vector3(cen.x, lo.y, cen.z));

        // Instance 0 is the base that later copies (the offset copy, the twin and the trail)
        // derive their matrices from.
        List<Inst> insts = new() { new Inst { M = dp.M, CutY = float.MaxValue } };
        // 15% of pieces get two distortions and the rest get one.
        int ops = rng.NextDouble() < 0.15 ? 2 : 1;
        HashSet<int> used = new();
        List<string> made = new();
        for (int op = 0; op < ops; op++)
        {
            bool changed = false;
            for (int attempt = 0; attempt < 10 && !changed; attempt++)
            {
                int kind = rng.Next(6);
                // used is shared across both ops, so no kind repeats. A repeated draw still spends
                // one of the 10 attempts, so an op can end with nothing changed.
                if (!used.Add(kind)) continue;
                switch (kind)
                {
                    case 0: // stretched upward (budget permitting)
                        {
                            // Example: height 1, Room 1.5 and a draw of 1.9 give f = 1.5. If Room
                            // only allows under 1.25, the kind is dropped.
                            float f = Mathf.Min(R(rng, 1.5f, 2.1f), budget / budgetLeft);
                            if (f < 1.25f) continue;
                            for (int i = 0; i < insts.Count; i++) { Inst x = insts[i]; x.M = x.M * AboutBase(new Vector3(1, f, 1)); insts[i] = x; }
                            // Records the new height so that later budget checks see it.
                            budgetLeft *= f;
                            changed = true;
                            made.Add("stretch");
                            continue;
                        }
                    case 1: // mostly smaller, otherwise bigger (budget permitting)
                        {
                            // Shrinks always pass the check below. A grow capped by the budget to
                            // within 0.15 of 1 is rejected as too subtle.
                            float f = rng.NextDouble() < 0.65 ? R(rng, 0.45f, 0.7f) : Mathf.Min(R(rng, 1.25f, 1.45f), budget / budgetLeft);
                            if (Mathf.Abs(f - 1f) < 0.15f) continue;
                            for (int i = 0; i < insts.Count; i++) { Inst x = insts[i]; x.M = x.M * AboutBase(Vector3.one * f); insts[i] = x; }
                            budgetLeft *= f;
                            changed = true;
                            made.Add("size");
                            continue;
                        }
                    case 2: // something that should not be there: a copy of the cabinet, knocked slightly off
                        {
                            float side = rng.NextDouble() < 0.5 ? 1 : -1;
                            Matrix4x4 tilt = Matrix4x4.TRS(
                                new Vector3(side * R(rng, 0.04f, 0.08f), 0f, R(rng, -0.04f, 0.04f)),
                                Quaternion.Euler(0f, side * R(rng, 2f, 5f), 0f), Vector3.one);
                            // The copy is shifted 4–8 cm sideways and yawed 2–5° toward the same
                            // side. It inherits instance 0's matrix and any cut already made.
                            insts.Add(new Inst { M = insts[0].M * tilt, CutY = insts[0].CutY });
                            changed = true;
                            made.Add("added part");
                            continue;
                        }
                    case 3: // only the bottom is left
                        {
                            if (height < 0.5f) continue;
                            // The cut sits at 50–60% of the original height. Only instances that
                            // exist at this moment get it, though later offset copies and trails
                            // copy instance 0's cut.
                            float cut = lo.y + height * R(rng, 0.5f, 0.6f);
                            // Mathf.Min keeps an earlier, lower cut.
                            for (int i = 0; i < insts.Count; i++) { Inst x = insts[i]; x.CutY = Mathf.Min(x.CutY, cut); insts[i] = x; }
                            changed = true;
                            made.Add("removed part");
                            continue;
                        }
                    case 4: // an upside-down twin fused on top of it (budget permitting)
                        {
                            float joint = lo.y + height * R(rng, 0.42f, 0.55f);
                            float twinTop = hi.y + joint;
                            // Flipping the part about X and translating by twinTop maps y to
                            // twinTop − y, so the twin's top lands at joint and its base at
                            // twinTop − lo.y. Example: lo.y 0, height 1, joint 0.5 gives a total
                            // of 1.5, which is rejected when budgetLeft is 1 and Room is 1.4.
                            if ((twinTop - lo.y - lo.y) / height * budgetLeft > budget) continue;
                            // The 2·cen.z term mirrors z about the centre, so the flipped twin
                            // keeps the original footprint.
                            Matrix4x4 twin = Matrix4x4.Translate(new Vector3(0f, twinTop, 2f * cen.z)) *
                                             Matrix4x4.Rotate(Quaternion.Euler(180f, 0f, 0f));
                            insts.Add(new Inst { M = insts[0].M * twin, CutY = float.MaxValue });
                            changed = true;
                            made.Add("fused");
                            continue;
                        }
                    default: // a trail of ever smaller copies off in some direction, maybe sinking and tilting
                        {
                            bool sinking = rng.NextDouble() < 0.7;
                            float lean = R(rng, -50f, 50f);
                            float gap = R(rng, 0.35f, 0.9f);
                            double u = rng.NextDouble();
                            // Copy cap: 5 with 5%, 4 with 13%, 3 with 24%, 2 with 30% and 1 with
                            // 28% probability.
                            int maxCopies = u < 0.05 ? 5 : u < 0.18 ? 4 : u < 0.42 ? 3 : u < 0.72 ? 2 : 1;

                            Matrix4x4 baseM = insts[0].M;
                            Vector3 pivot = new Vector3(cen.x, lo.y, cen.z);
                            // a trail stops at the first copy that would leave the tile, hit something,
                            // or have nothing solid right under its base
                            List<Matrix4x4> Trail(float ang0)
                            {
                                List<Matrix4x4> found = new();
                                float prev = 1f, ang = ang0;
                                float lastTwist = 0f; Vector2 at = Vector2.zero;
                                // Half-width of the unscaled box footprint along cs.
                                float Ext(Vector2 cs) => Mathf.Abs(cs.x) * size.x / 2f + Mathf.Abs(cs.y) * size.z / 2f;
                                for (int n = 0; n < maxCopies; n++)
                                {
                                    if (n > 0) ang += R(rng, -3f, 3f);
                                    Vector2 dir = new Vector2(Mathf.Cos(ang * Mathf.Deg2Rad), Mathf.Sin(ang * Mathf.Deg2Rad));
                                    float scale = prev * 0.75f;
                                    // Each copy is 0.75 of the last, and edges stay gap apart.
                                    // Example: size.x 1, direction +x, gap 0.5 gives a first step
                                    // of 0.5 + 0.5 + 0.375 = 1.375.
                                    Vector2 at2 = at + dir * (Ext(dir) * prev + gap + Ext(dir) * scale);
                                    Matrix4x4 candidate = baseM * Matrix4x4.Translate(new Vector3(at2.x, 0, at2.y)) *
                                                          AboutBase(Vector3.one * scale);
                                    Vector3 world = dp.transform.TransformPoint(candidate.MultiplyPoint3x4(cen));
                                    Vector3 onPart = dp.transform.TransformPoint(candidate.MultiplyPoint3x4(pivot));
                                    Vector3 half = new Vector3(size.x * scale, size.y * scale, size.z * scale) / 2f +
                                                   Vector3.one * 0.02f;
                                    // Fit is tested on the upright, unsunk pose. The box is raised
                                    // 3 cm and padded 2 cm, so contact with the floor itself does
                                    // not count as a hit.
                                    bool inside = tile == null || tile.Bounds.Contains(world);
                                    bool clear = !Physics.CheckBox(world + Vector3.up * 0.03f, half,
                                                       dp.transform.rotation * candidate.rotation, mask,
                                                       QueryTriggerInteraction.Ignore);
                                    // The base point must have a surface within 8 cm of it, found
                                    // by a ray cast from 0.2 m above.
                                    bool supported = Physics.Raycast(onPart + Vector3.up * 0.2f, Vector3.down, out RaycastHit hit,
                                                         0.5f, mask, QueryTriggerInteraction.Ignore) &&
                                                     Mathf.Abs(hit.point.y - onPart.y) < 0.08f;
                                    // The first failing copy ends the trail, so no later copy is
                                    // placed past a gap.
                                    if (!inside || !clear || !supported) break;
                                    if (sinking) lastTwist += R(rng, 3f, 7f);
                                    // Each copy sinks deeper by 16% of its own scaled height,
                                    // capped at 70%: 0.16, 0.32, … and the fifth copy is capped
                                    // from 0.8 to 0.7.
                                    float sinkAmt = sinking ? height * scale * Mathf.Min(0.7f, 0.16f * (n + 1)) : 0f;
                                    float twist = (ang + lean) * Mathf.Deg2Rad;
                                    // A horizontal axis perpendicular to the direction ang + lean.
                                    // The accumulated lastTwist tilts each copy a bit further
                                    // about its base pivot.
                                    Vector3 axis = Vector3.Cross(Vector3.up,
                                        new Vector3(Mathf.Cos(twist), 0f, Mathf.Sin(twist)));
                                    Matrix4x4 placed = baseM *
                                           Matrix4x4.Translate(new Vector3(at2.x, -sinkAmt, at2.y)) *
                                           Matrix4x4.Translate(pivot) *
                                           Matrix4x4.Rotate(Quaternion.AngleAxis(lastTwist, axis)) *
                                           Matrix4x4.Scale(Vector3.one * scale) *
                                           Matrix4x4.Translate(-pivot);
                                    found.Add(placed);
                                    at = at2;
                                    prev = scale;
                                }
                                return found;
                            }

                            List<Matrix4x4> copies = null;
                            float start = R(rng, 0f, 360f);
                            // Up to eight headings 45° apart are tried from a random start. The
                            // longest trail is kept, and a tie keeps the earlier one.
                            for (int turn = 0; turn < 8; turn++)
                            {
                                List<Matrix4x4> t = Trail(start + turn * 45f);
                                if (copies == null || t.Count > copies.Count) copies = t;
                                if (copies.Count >= maxCopies) break; // the full row fits this way, stop looking
                            }
                            // If no heading fits even one copy, this kind is spent and another
                            // attempt is drawn.
                            if (copies == null || copies.Count == 0) continue;

                            foreach (Matrix4x4 m in copies) insts.Add(new Inst { M = m, CutY = insts[0].CutY });
                            Plugin.Log.LogInfo($"[Distort]   evolution{(sinking ? " (sinking)" : "")}: " +
                                $"{dp.Name} in {(tile != null ? tile.name.Replace("(Clone)", "") : "?")} at {dp.transform.position:F1}, " +
                                $"{copies.Count} cop{(copies.Count == 1 ? "y" : "ies")} (cap {maxCopies}), {gap:0.00} m apart.");
                            changed = true;
                            made.Add(sinking ? "evolution (sinking)" : "evolution");
                        }
                        break;
                }
            }
        }
        // Null tells Apply to show the plain model again.
        if (made.Count == 0) return null;

        // The name must match what Apply searches for, so the next run can delete this child.
        GameObject holder = new GameObject("DistortOdd") { layer = dp.gameObject.layer };
        holder.transform.SetParent(dp.transform, false);

        foreach (KeyValuePair<string, MeshBuilder> kv in parts)
        {
            MeshBuilder mb = new();
            // Every instance contributes to the same mesh for each part key. Cut instances use
            // only the geometry below their CutY.
            foreach (Inst d in insts) mb.Append(d.CutY < float.MaxValue ? kv.Value.Below(d.CutY) : kv.Value, d.M);
            // A part that lies entirely above every cut produces no object.
            if (mb.VertexList.Count == 0) continue;
            GameObject go = new GameObject("Mesh_" + kv.Key) { layer = holder.layer };
            go.transform.SetParent(holder.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = OwnedMeshes.Own(go, mb.ToMesh("BR_Distort_" + kv.Key));
            // The part key names the mesh and is also the material lookup key.
            go.AddComponent<MeshRenderer>().sharedMaterial = MaterialLibrary.GetOr(kv.Key, null);
        }
        // A box collider for every instance, reaching from its base up to its cut (or its top).
        foreach (Inst d in insts)
        {
            // The box runs from the base to the cut or to the top, in mesh space, and covers the
            // whole bounds box rather than the mesh shape.
            float top = Mathf.Min(hi.y, d.CutY);
            Vector3 ctr = new Vector3(cen.x, (lo.y + top) / 2f, cen.z);
            Vector3 boxSize = new Vector3(size.x, top - lo.y, size.z);
            // The collider object gets only position and rotation from M, so M's scale is folded
            // into the box size. For example, a stretch of 2 doubles the box height, and Abs keeps
            // the flipped twin's size positive.
            Vector3 lossy = d.M.lossyScale;
            GameObject go = new GameObject("Col_Clear") { layer = holder.layer };
            go.transform.SetParent(holder.transform, false);
            go.transform.localPosition = d.M.MultiplyPoint3x4(ctr);
            go.transform.localRotation = d.M.rotation;
            go.AddComponent<BoxCollider>().size = new Vector3(boxSize.x * Mathf.Abs(lossy.x),
                boxSize.y * Mathf.Abs(lossy.y), boxSize.z * Mathf.Abs(lossy.z));
        }
        // For example, "stretch + added part", which Apply then counts in the summary log.
        return string.Join(" + ", made);
    }
}
