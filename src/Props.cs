using UnityEngine;

namespace BackroomsLevel0;

static class SpeakerPieces
{
    const string Cab = "speaker_cab", Grille = "speaker_grille";
    public const string AudioMarker = "speaker_audio";   // local-space mark where the source plays from

    /// PA speaker: rubber-footed cabinet with a grille, a badge and red and yellow jacks on the side.
    /// With a top it carries a second, freely turned cabinet on a 0.55-0.75 m pole; the audio marker sits
    /// just in front of that cabinet's cone.
    public static FurniturePiece PASpeaker(TileBuildContext ctx, bool withTop, bool tall = false)
    {
        var p = new FurniturePiece(withTop ? "pa_stack" : "pa_cabinet");
        // Tall cabinets trade width and depth for height; the feet lift the box 0.03 m, so every
        // cabinet part starts at y = feet.
        float W = tall ? 0.46f : 0.50f, H = tall ? 1.05f : 0.86f, D = tall ? 0.42f : 0.48f;
        const float feet = 0.03f;
        Kit.Feet(p, "furn_rubber", W - 0.06f, D - 0.06f, feet, 0.04f, 0.05f);
        Box(p, new Vector3(0, feet, 0), W, H, D, Quaternion.identity);
        float top = feet + H;
        // Two rubber strips on the cabinet lid, 0.24 m apart, sit 0.002 m proud so they don't
        // fight the lid surface.
        foreach (var dx in new[] { -0.12f, 0.12f })
            p.BevelBox("furn_rubber", new Vector3(dx, top + 0.002f, 0), new Vector3(0.12f, 0.004f, 0.05f), 0.008f);
        p.Cylinder("furn_metal", new Vector3(0, top, 0.02f), 0.028f, 0.012f, 12);
        // jack panel with a red and a yellow jack
        p.BevelBox("furn_rubber", new Vector3(W / 2 + 0.003f, 0.23f - feet, -D * 0.25f), new Vector3(0.006f, 0.12f, 0.08f), 0.008f);
        p.Rod("speaker_jack_red", new Vector3(W / 2, 0.26f - feet, -D * 0.25f), new Vector3(W / 2 + 0.03f, 0.26f - feet, -D * 0.25f), 0.009f, 8);
        p.Rod("speaker_jack_yellow", new Vector3(W / 2, 0.20f - feet, -D * 0.25f), new Vector3(W / 2 + 0.03f, 0.20f - feet, -D * 0.25f), 0.009f, 8);
        p.Collide(new Vector3(0, top / 2, 0), new Vector3(W, top, D));
        if (withTop)
        {
            // The pole length is drawn before the yaw, so changing the order of these calls
            // reshuffles every speaker built from the same seed.
            float rod = ctx.Range(0.55f, 0.75f);            // pole up to the top cabinet
            p.Rod("furn_metal", new Vector3(0, top, 0.02f), new Vector3(0, top + rod, 0.02f), 0.018f, 10);
            // The top cabinet turns about its own base centre, up to 18 degrees either way.
            var score = Quaternion.Euler(0, ctx.Range(-18f, 18f), 0);
            Box(p, new Vector3(0, top + rod, 0.02f), 0.42f, 0.48f, 0.36f, score);
            // The marker sits 0.26 m up the top cabinet and 0.2 m forward along its turned facing.
            // With a yaw of 0 and a 0.6 m pole on a short cabinet it lands at (0, 0.89 + 0.6 +
            // 0.26, 0.22).
            p.AddMarker(AudioMarker, new Vector3(0, top + rod + 0.26f, 0.02f) + score * new Vector3(0, 0, 0.2f));
            // The pole and the top cabinet get their own unturned colliders. The top box is 0.45 m
            // square, so it covers the 0.42 x 0.36 cabinet at any yaw the range allows.
            p.Collide(new Vector3(0, top + rod / 2, 0.02f), new Vector3(0.06f, rod, 0.06f));
            p.Collide(new Vector3(0, top + rod + 0.25f, 0.02f), new Vector3(0.45f, 0.50f, 0.45f));
        }
        return p;
    }

    // cabinet skin shared by the lower cabinet and the one on the pole
    static void Box(FurniturePiece p, Vector3 baseCentre, float w, float h, float d, Quaternion turn)
    {
        // Every offset is turned with the cabinet and then added to its base centre, so the front
        // panel, grille and badge stay on the face when the cabinet is turned.
        Vector3 At(float x, float y, float z) => baseCentre + turn * new Vector3(x, y, z);
        // The bevel is capped at 8% of the width, so a narrow box doesn't get a bevel that eats
        // its faces.
        p.BevelBox(Cab, At(0, h / 2, 0), new Vector3(w, h, d), Mathf.Min(0.04f, w * 0.08f), turn);
        p.BevelBox(Cab, At(0, h / 2, d / 2 + 0.005f), new Vector3(w - 0.04f, h - 0.05f, 0.012f), 0.008f, turn);
        p.BevelBox(Grille, At(0, h / 2 + 0.005f, d / 2 + 0.012f), new Vector3(w - 0.09f, h - 0.12f, 0.012f), 0.004f, turn);
        p.BevelBox("speaker_badge", At(w * 0.28f, 0.042f, d / 2 + 0.014f), new Vector3(0.07f, 0.016f, 0.006f), 0.002f, turn);
    }
    public static readonly Vector3 CableBack = new(0, 0.04f, -0.26f);
}

static class StoragePieces
{
    /// Four-shelf metal utility shelving with an X brace at the back. 60% of the shelves carry one to
    /// three cardboard cartons; the first empty shelf gets a small scrap spot.
    public static FurniturePiece Shelving(TileBuildContext ctx)
    {
        var p = new FurniturePiece("shelving");
        // The posts are inset 0.02 m from the shelf edge, and the half depth of 0.205 gives a 0.41
        // m deep frame inside the 0.45 m collider.
        float W = ctx.Pick(1.0f, 1.2f), hw = W / 2 - 0.02f, hd = 0.205f;
        foreach (float sx in new[] { -hw, hw }) foreach (float sz in new[] { -hd, hd })
        {
            float ox = Mathf.Sign(sx), oz = Mathf.Sign(sz);
            // The two plates at each corner form an L-shaped angle post. The ox * 0 and oz * 0
            // terms leave one leg of the L exactly on the corner.
            p.BevelBox("furn_metal", new Vector3(sx + ox * 0f, 2f / 2, sz - oz * 0.012f), new Vector3(0.04f, 2, 0.006f), 0.008f);
            p.BevelBox("furn_metal", new Vector3(sx - ox * 0.012f, 2f / 2, sz + oz * 0f), new Vector3(0.006f, 2, 0.04f), 0.008f);
            p.BevelBox("furn_rubber", new Vector3(sx, 0.006f + 0.006f, sz), new Vector3(0.06f, 0.024f, 0.06f), 0.006f);
        }
        p.Rod("furn_metal", new Vector3(-hw, 0.35f, -hd - 0.01f), new Vector3(hw, 0.35f + 1.4f, -hd - 0.01f), 0.006f, 4);   // signature X backbrace
        p.Rod("furn_metal", new Vector3(hw, 0.35f, -hd - 0.014f), new Vector3(-hw, 0.35f + 1.4f, -hd - 0.014f), 0.006f, 4);
        int soulSlot = -1;
        for (int s = 0; s < 4; s++)
        {
            // The shelves sit at 0.3, 0.8, 1.3 and 1.8 m.
            float y = 0.3f + 0.5f * s;
            p.BevelBox("furn_metal", new Vector3(0, y - 0.008f, 0), new Vector3(W - 0.03f, 0.016f, hd * 2 + 0.01f), 0.008f);
            foreach (float fz in new[] { -hd - 0.01f, hd + 0.01f })
                p.BevelBox("furn_metal", new Vector3(0, y - 0.025f, fz), new Vector3(W - 0.07f, 0.05f, 0.012f), 0.008f);
            // The lower three shelves have 0.44 m of clearance up to the next shelf. The top shelf
            // only has the room left under the 2 m post tops: 2 - 1.8 - 0.04 = 0.16 m.
            float cap = s < 3 ? 0.44f : 2f - y - 0.04f;
            // An empty shelf still draws from the random stream, so the chance roll must stay
            // before any carton rolls. Only the first empty shelf is remembered.
            if (!ctx.Chance(0.6f)) { if (soulSlot < 0) soulSlot = s; continue; }   // first empty shelf takes the spot
            float x = -W / 2 + 0.07f;
            // The upper bound is exclusive, giving one to three cartons.
            int n = ctx.RangeInt(1, 4);
            for (int i = 0; i < n; i++)                      // cartons packed shoulder to shoulder
            {
                // The height range is capped by the clearance. On the top shelf that is 0.12 to
                // 0.16 m.
                float sw = ctx.Range(0.18f, 0.34f), sh = ctx.Range(0.12f, Mathf.Min(0.34f, cap)), sd = ctx.Range(0.20f, 0.33f);
                // A carton that would overrun the right edge ends the row, so a shelf may hold
                // fewer cartons than drawn, though always at least... only if the first fits; 0.07
                // + 0.34 fits even the 1.0 m shelf.
                if (x + sw > W / 2 - 0.05f) break;
                var at = new Vector3(x + sw / 2, y + sh / 2 + 0.002f, 0);
                var size = new Vector3(sw, sh, sd);
                p.BevelBox("furn_cardboard", at, size, 0.008f);
                Kit.Tape(p, at, size, Quaternion.identity);
                x += sw + 0.03f;
            }
        }
        // The spot goes on the shelf surface itself. If every shelf has cartons, no spot is added.
        if (soulSlot >= 0) p.AddSpot(new Vector3(0, 0.3f + 0.5f * soulSlot, 0), ScrapKind.Small);
        p.Collide(new Vector3(0, 1, 0), new Vector3(W, 2, 0.45f));
        return p;
    }

    /// One to maxLayers cartons stacked, each upper one no wider or deeper than the one under it.
    public static FurniturePiece CardboardStack(TileBuildContext ctx, int maxLayers = 3)
    {
        var p = new FurniturePiece("cardboard");
        // RangeInt's upper bound is exclusive here, so layers run from 1 to maxLayers.
        int layers = ctx.RangeInt(1, maxLayers + 1);
        float y = 0, pw = 0.6f, pd = 0.6f;
        for (int i = 0; i < layers; i++)
        {
            // Each carton is kept at least 0.03 m narrower and shallower than the one below it.
            // With pw and pd starting at 0.6, the cap would otherwise be 0.57.
            float w = Mathf.Min(ctx.Range(0.35f, 0.65f), pw - 0.03f);
            float d = Mathf.Min(ctx.Range(0.30f, 0.55f), pd - 0.03f);
            float h = ctx.Range(0.25f, 0.42f);
            // The bottom carton's size is redrawn, overriding the capped values. Those earlier
            // draws still use up random numbers, so removing them changes every later pick.
            if (i == 0) { w = ctx.Range(0.40f, 0.65f); d = ctx.Range(0.35f, 0.55f); }   // the bottom carton sets the footprint
            pw = w; pd = d;
            // Only upper cartons are nudged, by up to 0.03 m. Together with the 0.03 m shrink,
            // this keeps each carton's edge on the carton below.
            float jx = i == 0 ? 0 : ctx.Range(-0.03f, 0.03f), jz = i == 0 ? 0 : ctx.Range(-0.03f, 0.03f);
            var turn = Quaternion.Euler(0, ctx.Range(-6f, 6f), 0);
            var at = new Vector3(jx, y + h / 2, jz);
            var size = new Vector3(w, h, d);
            p.BevelBox("furn_cardboard", at, size, 0.01f, turn);
            Kit.Tape(p, at, size, turn);
            // The 0.004 m gap keeps touching faces from z-fighting.
            y += h + 0.004f;
        }
        p.CollideBounds();
        return p;
    }

    /// One or two wooden cargo crates with battens and bars, each under 0.85 m on a side.
    public static FurniturePiece WoodenCrates(TileBuildContext ctx)
    {
        var p = new FurniturePiece("crates");
        float s = ctx.Range(0.6f, 0.85f);
        int count = ctx.Chance(0.4f) ? 2 : 1;
        for (int c = 0; c < count; c++)
        {
            // The second crate sits on the full-size first crate, plus a 0.004 m gap.
            float y = c * (s + 0.004f);
            float f = c == 0 ? 1.0f : 0.92f;                 // the upper crate is a touch smaller
            float side = s * f;
            float jx = c == 0 ? 0 : ctx.Range(-0.03f, 0.03f), jz = c == 0 ? 0 : ctx.Range(-0.03f, 0.03f);
            var at = new Vector3(jx, y + side / 2, jz);
            // The core box is 0.04 m smaller than the crate so the battens stand proud of it.
            p.BevelBox("furn_cardboard", at, new Vector3(side - 0.04f, side - 0.04f, side - 0.04f), 0.004f);
            float q = side / 2 - 0.025f;
            // The four combinations of ±q place the twelve edge battens: four along each axis.
            foreach (float hy in new[] { -q, q })
                foreach (float hz in new[] { -q, q })
                {
                    p.BevelBox("furn_wood", at + new Vector3(0, hy, hz), new Vector3(side, 0.05f, 0.05f), 0.006f);
                    p.BevelBox("furn_wood", at + new Vector3(hy, 0, hz), new Vector3(0.046f, side - 0.004f, 0.046f), 0.006f);
                    p.BevelBox("furn_wood", at + new Vector3(hy, hz, 0), new Vector3(0.054f, 0.054f, side - 0.11f), 0.006f);
                }
            p.BevelBox("furn_wood", at + new Vector3(0, 0, side / 2 - 0.01f), new Vector3(side - 0.1f, 0.08f, 0.02f), 0.004f);
            // The bar spans the diagonal of the front board's square, so √2 × (side - 0.1). For a
            // 0.7 m crate that is about 0.85 m.
            float bar = Mathf.Sqrt(2) * (side - 0.1f);
            p.BevelBox("furn_wood", at + new Vector3(0, 0, side / 2 - 0.002f), new Vector3(bar, 0.06f, 0.016f), 0.004f, Quaternion.Euler(0, 0, 45));
        }
        p.CollideBounds();
        return p;
    }

    /// One or two lathed steel drums side by side, some of them rusty, with rolled chimes, a lid, a
    /// filler plug and a bung; 0.88 m tall.
    public static FurniturePiece OilDrums(TileBuildContext ctx)
    {
        var p = new FurniturePiece("oil_drums");
        int count = ctx.Chance(0.5f) ? 2 : 1;
        for (int d = 0; d < count; d++)
        {
            // The offset centres the group: one drum sits at x = 0, two sit at x = ±0.32.
            float cx = d * 0.64f - (count - 1) * 0.32f;     // side by side, 0.64 m apart
            string skin = ctx.Chance(0.4f) ? "old_rust" : "furn_metal";
            // Profile points are (radius, height), running from the base up the wall and finally
            // in across the lid to a near-zero radius. The 0.001 at the end leaves no hole in the
            // lid.
            p.Lathe(skin, new Vector3(cx, 0, 0), new Vector2[]
            {
                new(0.270f, 0.000f), new(0.292f, 0.008f), new(0.300f, 0.030f), new(0.290f, 0.050f),   // flared bottom bead, then the straight body
                new(0.288f, 0.280f), new(0.300f, 0.290f), new(0.288f, 0.300f),                          // bottom chime rolls in
                new(0.288f, 0.570f), new(0.300f, 0.580f), new(0.288f, 0.590f),                          // middle chime
                new(0.288f, 0.830f), new(0.300f, 0.860f), new(0.302f, 0.880f), new(0.285f, 0.885f),    // lid chime beads over
                new(0.280f, 0.865f), new(0.001f, 0.865f),                                                // the lid
            }, 20, 0);
            p.Lathe(skin, new Vector3(cx + 0.15f, 0.865f, 0.06f), new Vector2[] { new(0.035f, 0), new(0.035f, 0.012f), new(0.001f, 0.014f) }, 8, 0);   // filler plug
            p.Lathe(skin, new Vector3(cx - 0.17f, 0.865f, -0.05f), new Vector2[] { new(0.022f, 0), new(0.022f, 0.010f), new(0.001f, 0.012f) }, 6, 0);   // bung
            // The collider is 0.60 m wide, matching the widest chime radius of 0.30 m.
            p.Collide(new Vector3(cx, 0.44f, 0), new Vector3(0.60f, 0.88f, 0.60f));
        }
        return p;
    }

    /// Wood pallet: three bottom boards, three stringers and five top boards, 0.125 m thick, with a
    /// carton stack on it 70% of the time.
    public static FurniturePiece Pallet(TileBuildContext ctx)
    {
        var p = new FurniturePiece("pallet");
        for (int s = -1; s <= 1; s++)
            p.BevelBox("furn_wood", new Vector3(0, 0.010f, s * 0.42f), new Vector3(1.180f, 0.020f, 0.120f), 0.003f);
        for (int b = -1; b <= 1; b++)
            p.BevelBox("furn_wood", new Vector3(b * 0.54f, 0.060f, 0), new Vector3(0.09f, 0.080f, 0.98f), 0.006f);
        for (int t = -2; t <= 2; t++)
            p.BevelBox("furn_wood", new Vector3(0, 0.1125f, t * 0.205f), new Vector3(1.200f, 0.025f, 0.150f), 0.004f);
        p.Collide(new Vector3(0, 0.0625f, 0), new Vector3(1.2f, 0.125f, 1f));
        if (ctx.Chance(0.7f))
        {
            var box = CardboardStack(ctx, 2);
            // The stack sits on the top-board surface at 0.125 m, plus 0.002 m against z-fighting.
            // The two-layer cap keeps it low.
            p.Merge(box, new Vector3(ctx.Range(-0.2f, 0.2f), 0.125f + 0.002f, ctx.Range(-0.2f, 0.2f)));
        }
        return p;
    }
}
