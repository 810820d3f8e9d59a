/*
 * Static helpers that add furniture detail to a FurniturePiece by composing its BevelBox, Box, Rod
 * and Lathe primitives into knobs, feet, legs, aprons, tops, panels, mouldings, handles, holed
 * slabs and box tape. Sizes are in metres in the piece's local space, with y up. Knobs, handles
 * and panel fronts stand out along +z. The helpers share no state, so callers may combine them in
 * any order.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    internal static class Kit
    {
        #region Edges: beads, mouldings, round legs

        // A thin shaft with a bead on its end
        public static void Knob(FurniturePiece p, string key, Vector3 surface, float radius = 0.016f, float length = 0.028f)
        {
            // With the defaults the shaft runs from 3 mm to 16.8 mm off the surface at radius
            // 0.0072. The bead then carries on to 28 mm at the full radius.
            p.Rod(key, surface + Vector3.forward * 0.003f, surface + Vector3.forward * (length * 0.6f), radius * 0.45f, 6, false);  // shaft
            p.Rod(key, surface + Vector3.forward * (length * 0.6f), surface + Vector3.forward * length, radius, 8, true);          // bead
        }

        // Square block feet, one near each corner
        public static void Feet(FurniturePiece p, string key, float w, float d, float h, float inset = 0.05f, float size = 0.05f)
        {
            // The inset pulls each foot in from both edges. With w = 1 and inset 0.05 the feet sit
            // at x = ±0.45. Centring at h/2 makes each block span y from 0 to h.
            foreach (float x in new float[] { -w / 2 + inset, w / 2 - inset })
            foreach (float z in new float[] { -d / 2 + inset, d / 2 - inset })
                p.BevelBox(key, new Vector3(x, h / 2, z), new Vector3(size, h, size), 0.006f);
        }

        // Plain round legs, one near each corner
        public static void RoundLegs(FurniturePiece p, string key, float w, float d, float top, float inset, float radius)
        {
            // Each leg rises from the floor at y = 0 to the height given by top.
            foreach (float x in new float[] { -w / 2 + inset, w / 2 - inset})
            foreach (float z in new float[] { -d / 2 + inset, d / 2 - inset })
                p.Rod(key, new Vector3(x, 0f, z), new Vector3(x, top, z), radius, 8, true);
        }

        // A lathed leg with a square block at its top
        public static void TurnedLeg(FurniturePiece p, string key, float x, float z, float top, float r, float block = 0.12f)
        {
            // The block is centred at top - block/2, so its upper face is flush with top.
            p.BevelBox(key, new Vector3(x, top - block / 2, z), new Vector3(r * 2.2f, block, r * 2.2f), 0.004f);
            // The first component of each point scales with r, and the second is a height from the
            // floor up to top - block, where the block's underside is. The heights only ascend
            // when top exceeds block by more than 0.05.
            Vector2[] profile =
            {
                new Vector2(r * 0.7f, 0f),
                new Vector2(r * 0.85f, 0.02f),
                new Vector2(r * 0.72f, 0.05f),
                new Vector2(r * 0.95f, top - block - 0.05f),
                new Vector2(r * 1.15f, top - block - 0.03f),
                new Vector2(r * 0.95f, top - block - 0.01f),
                new Vector2(r * 1.05f, top - block),
            };
            p.Lathe(key, new Vector3(x, 0f, z), profile, 10, 0f);
        }

        #endregion

        #region Aprons, tops

        // Square legs: an upper block over a narrower foot set towards the outer corner.
        public static void SquareLegs(FurniturePiece p, string key, float w, float d, float top, float s, float inset = 0.03f)
        {
            // Centres are set in by inset + s/2, so each leg's outer face lies inset from the
            // edge. With w = 1, inset 0.03 and s = 0.06, the legs sit at x = ±0.44 and their outer
            // faces at ±0.47.
            foreach (float x in new float[] { -w / 2 + inset + s / 2, w / 2 - inset - s / 2 })
            foreach (float z in new float[] { -d / 2 + inset + s / 2, d / 2 - inset - s / 2 })
            {
                // These signs push each foot towards its own outer corner.
                float sx = Mathf.Sign(x), sz = Mathf.Sign(z);
                float foot = s * 0.72f;
                p.BevelBox(key, new Vector3(x, top * 0.75f, z), new Vector3(s, top * 0.5f, s), 0.004f);           // leg proper
                // A shift of (s - foot)/2 = 0.14s lines the foot's outer faces up with the leg's.
                // The extra 2 mm of height overlaps the leg by 1 mm at the joint.
                p.BevelBox(key, new Vector3(x + sx * (s - foot) / 2, top * 0.25f, z + sz * (s - foot) / 2),
                    new Vector3(foot, top * 0.5f + 2e-3f, foot), 0.004f);                                          // foot
            }
        }

        // Frame panels on all four sides under a top.
        public static void Apron(FurniturePiece p, string key, float w, float d, float underTop, float h, float inset = 0.04f, float t = 0.02f)
        {
            // Centring at underTop - h/2 puts each panel's upper edge against the underside of the
            // top.
            float y = underTop - h / 2;
            foreach (float z in new float[] { -1f, 1f })
                p.BevelBox(key, new Vector3(0f, y, z * (d / 2 - inset)), new Vector3(w - 2 * inset, h, t), 0.003f);
            // Side panels sit on the ends of the front and back panels and overlap them by t/2.
            foreach (float x in new float[] { -1f, 1f })
                p.BevelBox(key, new Vector3(x * (w / 2 - inset), y, 0f), new Vector3(t, h, d - 2 * inset), 0.003f);
        }

        // Tabletop: a thick top with a slightly smaller step beneath it.
        public static void Top(FurniturePiece p, string key, Vector3 centreTop, float w, float d, float t)
        {
            // The upper slab takes the top 70% of t. Its bevel is capped at 10 mm, or 30% of t
            // when that is smaller.
            p.BevelBox(key, centreTop - Vector3.up * (t * 0.35f), new Vector3(w, t * 0.7f, d), Mathf.Min(0.010f, t * .3f));
            p.BevelBox(key, centreTop - Vector3.up * (t * 0.85f), new Vector3(w - 0.02f, t * 0.3f, d - 0.02f), 0.003f, null); // the step under the proud edge
        }

        #endregion

        #region Joinery detail

        // A sunken field framed on four sides, with a raised panel in the middle
        public static void PanelFront(FurniturePiece p, string key, Vector3 centre, float w, float h, float t = 0.02f, float frame = 0.05f)
        {
            // The field lies from -t/2 to 0 behind centre. The frame pieces below lie from 0 to
            // t/2 in front of it.
            p.BevelBox(key, centre - Vector3.forward * (t * 0.25f), new Vector3(w, h, t * .5f), 2e-3f);                        // sunken field
            // The frame width is limited to a quarter of the smaller side. For w = 0.3 and h =
            // 0.16, f = min(0.05, 0.04) = 0.04.
            float f = Mathf.Min(frame, Mathf.Min(w, h) * 0.25f), rz = t * 0.25f;
            foreach (float s in new float[] { -1f, 1f })
                p.BevelBox(key, centre + new Vector3(s * (w - f) / 2, 0f, rz), new Vector3(f, h, t * .5f), 0.003f);
            foreach (float s in new float[] { -1f, 1f })
                p.BevelBox(key, centre + new Vector3(0f, s * (h - f) / 2, rz), new Vector3(w - 2 * f, f, t * .5f), 0.003f);
            // The panel is 10 mm narrower and shorter than the opening, which leaves a 5 mm reveal
            // on every side.
            p.BevelBox(key, centre + new Vector3(0, 0, rz * .4f), new Vector3(w - 2 * f - 0.010f, h - 2 * f - 0.010f, t * .3f), 0.006f); // raised bevel
        }

        // Moulding on a carcass edge: two bands stepped proud
        public static void Moulding(FurniturePiece p, string key, float w, float d, float y, float proud = 0.02f, float h = 0.04f, bool down = false)
        {
            // Setting down mirrors both bands below y instead of above it.
            float s = down ? -1f : 1f;
            p.BevelBox(key, new Vector3(0f, y + s * h * 0.25f, proud / 2), new Vector3(w + proud * 2, h * .5f, d + proud), 0.006f);
            // The upper band juts a further proud/2 on each side and at the front, which gives the
            // stepped profile.
            p.BevelBox(key, new Vector3(0f, y + s * h * 0.70f, proud), new Vector3(w + proud * 3, h * .4f, d + proud * 2), 0.008f);
        }

        // A grip bar standing off the surface on two posts.
        public static void BarHandle(FurniturePiece p, string key, Vector3 surface, float length, bool vertical = false, float standoff = 0.028f, float radius = 0.008f)
        {
            Vector3 along = vertical ? Vector3.up : Vector3.right, proud = Vector3.forward;
            Vector3 a = surface - along * (length / 2), b = surface + along * (length / 2);
            p.Rod(key, a + proud * standoff, b + proud * standoff, radius, 6, true);            // grip bar
            // Each post runs from 4 mm off the surface out to the bar, one at each end.
            p.Rod(key, a + proud * 0.004f, a + proud * standoff, radius * 0.8f, 6, false);      // ...on two posts
            p.Rod(key, b + proud * 0.004f, b + proud * standoff, radius * 0.8f, 6, false);
        }

        // A slab with a rectangular opening, built from up to four boxes around the hole.
        public static void SlabWithHole(FurniturePiece p, string key, Vector3 topCentre, float w, float d, float t, Vector2 hole, float hx, float hz)
        {
            // y is the slab's mid-height.
            float y = topCentre.y - t / 2;
            void Piece(float x0, float x1, float z0, float z1)
            {
                // Strips thinner than 1 mm are skipped. A hole that reaches an edge of the slab
                // therefore yields fewer than four boxes.
                if (x1 - x0 > 0.001f && z1 - z0 > 0.001f)
                    p.Box(key, new Vector3((x0 + x1) / 2, y, (z0 + z1) / 2), new Vector3(x1 - x0, t, z1 - z0), null);
            }
            float left = topCentre.x - w / 2, right = topCentre.x + w / 2;
            float back = topCentre.z - d / 2, front = topCentre.z + d / 2;
            // hx and hz are half-extents. The hole centre is given as (x, z) in the same space as
            // topCentre.
            float holeLeft = hole.x - hx, holeRight = hole.x + hx;
            float holeBack = hole.y - hz, holeFront = hole.y + hz;
            // The left and right strips take the full depth, while the back and front strips span
            // only the hole's width, so none of them overlap.
            Piece(left, holeLeft, back, front);
            Piece(holeRight, right, back, front);
            Piece(holeLeft, holeRight, back, holeBack);
            Piece(holeLeft, holeRight, holeFront, front);
        }

        // Packing tape across the top of a box and down both ends, sometimes with a label.
        public static void Tape(FurniturePiece p, Vector3 boxCentre, Vector3 boxSize, Quaternion rot)
        {
            // A 6 cm strip runs front to back across the lid, between 0 and 4 mm above it.
            p.Box("furn_paper", boxCentre + rot * new Vector3(0f, boxSize.y / 2 + 0.002f, 0f), new Vector3(0.06f, 0.004f, boxSize.z + 0.004f), rot);
            p.Box("furn_rubber", boxCentre + rot * new Vector3(0f, boxSize.y / 2 + 0.0005f, 0f), new Vector3(boxSize.x - 0.01f, 0.001f, 0.004f), rot);
            // Flaps 8 cm long hang down each z end, 2 mm out from the face.
            foreach (float s in new float[] { -1f, 1f })
                p.Box("furn_paper", boxCentre + rot * new Vector3(0f, boxSize.y / 2 - 0.04f, s * (boxSize.z / 2 + 0.002f)), new Vector3(0.06f, 0.08f, 0.004f), rot);
            // The label choice depends only on the box's position, so a given placement always
            // gives the same result. For x = 0.5 and z = 0, 6.55 % 1 = 0.55 > 0.4, so a label is
            // added. For x = 1, 0.1 gives none.
            if (Mathf.Abs(boxCentre.x * 13.1f + boxCentre.z * 7.7f) % 1f > 0.4f)
                p.Box("furn_paper", boxCentre + rot * new Vector3(boxSize.x * 0.22f, -boxSize.y * 0.12f, boxSize.z / 2 + 0.002f), new Vector3(0.1f, 0.07f, 0.002f), rot);
        }

        #endregion
    }
}
