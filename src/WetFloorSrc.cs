using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0;

static class WetFloorSign
{
    public const string GroupName = "WetFloorSigns";

    const float H = 0.64f, W = 0.30f, L = 0.60f, T = 0.022f;   // A-frame dimensions
    const float Splay = 11f;                                     // degrees each panel leans out from the ridge

    /// One wet-floor A-frame sign: two yellow panels leaning out from the ridge, a ridge cap, a carry
    /// handle with pin heads, and the stamped warning face on each panel.
    public static FurniturePiece Piece()
    {
        var p = new FurniturePiece("wet_floor_sign");
        p.Merge(Panel(), Vector3.zero);
        // The second panel is the first turned 180 degrees about Y, which gives the opposite side
        // of the A-frame.
        p.Merge(Panel(), Vector3.zero, 180);
        p.BevelBox("pr_safety_yellow", new Vector3(0, H + 0.012f, 0), new Vector3(0.27f, 0.030f, 0.050f), 0.008f);   // ridge cap
        foreach (float dx in new[] { -1f, 1f })
            p.BevelBox("pr_safety_yellow", new Vector3(dx * 0.07f, 0.70f, 0), new Vector3(0.040f, 0.075f, 0.045f), 0.008f);   // handle pads
        p.BevelBox("pr_safety_yellow", new Vector3(0, 0.745f, 0), new Vector3(0.19f, 0.030f, 0.045f), 0.010f);
        foreach (float dx in new[] { -1f, 1f })
            p.Cylinder("furn_metal_black", new Vector3(dx * 0.14f, 0.652f, 0), 0.008f, 0.012f, 8);   // pin heads
        // Each panel's 0.6 m length splayed 11 degrees reaches about 0.6 × sin 11° ≈ 0.114 m.
        // Adding the margin gives a span of about 0.145 m, so the collider is about 0.29 m deep.
        float span = L * Mathf.Sin(Splay * Mathf.Deg2Rad) + 0.03f;     // splayed base half-depth + foot margin
        p.Collide(new Vector3(0, 0.38f, 0), new Vector3(W, 0.76f, 2 * span));
        return p;
    }

    /// One side: the tilted yellow panel, its raised edge frame, the stamped warning face and two feet
    /// at the bottom.
    static FurniturePiece Panel()
    {
        var p = new FurniturePiece("wet_floor_panel");
        var tilt = Quaternion.Euler(-Splay, 0, 0);
        // d runs down the panel's face and n is the panel's outward normal, both tilted by the
        // splay.
        var d = tilt * Vector3.down, n = tilt * Vector3.forward;
        var top = new Vector3(0, H, 0.012f);
        Vector3 Out(float x, float along, float proud) => top + d * along + Vector3.right * x + n * (T + proud);
        // The panel centre is placed W down the slope. Because W is 0.30 = L/2, this is the middle
        // of the panel, so it depends on that ratio holding.
        var centre = top + d * W + n * 0.011f;
        p.BevelBox("pr_safety_yellow", centre, new Vector3(W, L, T), 0.006f, tilt);
        foreach (float ex in new[] { -0.142f, 0.142f })                                 // raised edge frame around the field
            p.BevelBox("pr_safety_yellow", Out(ex, W, 0.003f), new Vector3(0.016f, L, 0.006f), 0.002f, tilt);
        p.BevelBox("pr_safety_yellow", Out(0, 0.018f, 0.003f), new Vector3(W, 0.016f, 0.006f), 0.002f, tilt);
        p.BevelBox("pr_safety_yellow", Out(0, 0.592f, 0.003f), new Vector3(W, 0.016f, 0.006f), 0.002f, tilt);
        var stamp = new MeshBuilder();
        const float mh = 0.13f, my0 = 0.032f, my1 = 0.578f;            // stamped face inside the frame
        // The quad is lifted 0.0025 m off the face, inside the frame, and its UVs map the whole
        // texture onto it.
        stamp.Quad(Out(mh, my1, 0.0025f), Out(mh, my0, 0.0025f), Out(-mh, my0, 0.0025f), Out(-mh, my1, 0.0025f),
            n, new(0, 0), new(0, 1), new(1, 1), new(1, 0));
        p.Model("pr_wetfloor", stamp);
        foreach (float dx in new[] { -1f, 1f })                        // two feet at the bottom edge
            p.BevelBox("pr_safety_yellow", top + d * 0.588f + Vector3.right * dx * 0.12f + n * 0.011f + Vector3.forward * 0.010f,
                new Vector3(0.060f, 0.024f, 0.050f), 0.006f, tilt);
        return p;
    }

    /// Puts one or two signs on free ground at a random yaw, merging their meshes per material under one
    /// group; 15% lie knocked over and sunk partly into the floor.
    public static void Place(TileBuildContext ctx)
    {
        var group = ctx.Child(GroupName, Vector3.zero, null, 0);
        var parts = new Dictionary<string, MeshBuilder>();
        MeshBuilder M(string key) => parts.TryGetValue(key, out var mb) ? mb : (parts[key] = new MeshBuilder());
        int n = 0;
        // There are at most 20 tries, so a crowded room can end with fewer signs than wanted, or
        // none.
        for (int want = ctx.RangeInt(1, 3), tries = 0; want > 0 && tries < 20; tries++)
        {
            var piece = Piece().Scale(1.35f);
            // A reach covering the larger half-extent, kept for every yaw, means any rotation
            // stays inside the marked cell.
            float reach = Mathf.Max(piece.HalfX, piece.HalfZ) + 0.15f;   // footprint radius plus a margin
            if (!ctx.Grid.TryFind(ctx.Rng, 2 * reach, 2 * reach, out var cell, 6)) continue;
            float ry = ctx.Range(0f, 360f);
            Matrix4x4 m;
            bool flat = ctx.Chance(0.15f);
            if (flat)
            {
                // The sink uses W (0.30) as the low end of the range, so a fallen sign is driven
                // 30-55% of its height into the floor.
                float sink = piece.Height * ctx.Range(W, 0.55f);       // how far the model is driven into the floor
                m = Matrix4x4.TRS(new(cell.x, -sink, cell.y), Quaternion.Euler(0, ry, 0) * Quaternion.Euler(ctx.Range(-14f, 14f), 0, ctx.Range(-14f, 14f)), Vector3.one)
                    * Matrix4x4.Translate(-piece.Pivot);
                foreach (var (key, part) in piece.Parts)
                    M(key).AppendClipped(part, m, -0.08f, -0.25f);
            }
            else
            {
                m = piece.Placement(cell, ry, 0);
                foreach (var (key, part) in piece.Parts) M(key).Append(part, m);
            }
            bool was = ctx.SoundClear;
            // SoundClear is switched on only while these colliders are made, and the caller's
            // value is put back afterwards.
            ctx.SoundClear = true;
            foreach (var col in piece.Cols)
            {
                var c = col;
                var wc = m.MultiplyPoint3x4(c.Center);
                // A collider's bottom is clamped to the floor. A part sunk so far that less than
                // 0.10 m is left standing gets no collider.
                float b = Mathf.Max(0f, wc.y - c.Size.y / 2), t = wc.y + c.Size.y / 2;
                if (t - b < 0.10f)
                    { continue; }
                ctx.Collider(new(wc.x, (b + t) / 2, wc.z), new(c.Size.x, t - b, c.Size.z), ry + c.Yaw)
                    .transform.SetParent(group.transform, true);
            }
            ctx.SoundClear = was;
            ctx.Grid.Mark(OccupancyGrid.RectFromCenter(cell.x, cell.y, 2 * reach, 2 * reach), Cell.Blocked);   // the whole swing, legs and all
            n++; want--;
        }
        foreach (var (key, part) in parts)
        {
            var c = ctx.Child($"Mesh_{key}", Vector3.zero, group);
            c.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(part.ToMesh($"{ctx.Root.name}_WetFloor_{key}"));
            c.AddComponent<MeshRenderer>();
        }
        // When nothing could be placed, the empty group is removed so the switch never counts it
        // as a room.
        if (n == 0) { Object.DestroyImmediate(group); }
    }
}

static class WetFloorSwitch
{
    /// Caps how many of this dungeon's Poolrooms rooms show their wet-floor signs per map, so the signs
    /// move around from run to run. Seeded off the round seed so a join replays the same picks.
    public static void Apply(Dungeon dungeon)
    {
        if (dungeon == null) { return; }
        var rooms = new List<Transform>();
        foreach (var t in dungeon.GetComponentsInChildren<Transform>(true))
            if (t.name == WetFloorSign.GroupName) { rooms.Add(t); }
        if (rooms.Count == 0) { return; }
        // Sorting by position gives every machine the same order before the seeded shuffle, so the
        // same rooms are picked everywhere.
        rooms.Sort((a, b) => a.position.x != b.position.x ? a.position.x.CompareTo(b.position.x) : a.position.z.CompareTo(b.position.z));
        var pick = new System.Random((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) ^ 0x3E7F);
        // This is a Fisher-Yates shuffle. Changing how many draws it makes changes the later keep
        // value too.
        for (int i = rooms.Count - 1; i > 0; i--)
        {
            int j = pick.Next(i + 1);
            (rooms[i], rooms[j]) = (rooms[j], rooms[i]);
        }
        // The upper bound is exclusive, so keep is 1 to 3. When there are fewer rooms than that,
        // all of them stay on.
        int keep = pick.Next(1, 4);                                     // 1-3 rooms get signs this map
        for (int i = 0; i < rooms.Count; i++) { rooms[i].gameObject.SetActive(i < keep); }
        Plugin.Log.LogInfo($"[WetFloor] wet floor signs in {Mathf.Min(keep, rooms.Count)} of {rooms.Count} Poolrooms room(s) this map.");
    }
}
