using UnityEngine;
namespace BackroomsLevel0
{
    /// <summary>Small cut-profile and fitting helpers shared by the furniture generator.</summary>
    internal static class Kit
    {
        // ------------------------------------------------------------------ fittings

        /// <summary>
        /// Cylinder handle set proud of a drawer/cupboard surface, joined to the door by two thin
        /// standoff posts. <paramref name="vertical"/> makes a drop handle.
        /// </summary>
        public static void BarHandle(FurniturePiece p, string key, Vector3 surface, float length = 0.12f, bool vertical = false,
            float standoff = 0.028f, float radius = 0.008f)
        {
            Vector3 along = vertical ? Vector3.up : Vector3.right;
            // Handles always stand out along +z, so the surface point must lie on a front facing
            // +z.
            Vector3 away = Vector3.forward;
            Vector3 a = surface - along * (length / 2f);
            Vector3 b = surface + along * (length / 2f);
            p.Rod(key, a + away * standoff, b + away * standoff, radius, 6, true);
            p.Rod(key, a + away * 0.004f, a + away * standoff, radius * 0.8f, 6, false);
            p.Rod(key, b + away * 0.004f, b + away * standoff, radius * 0.8f, 6, false);
        }

        /// <summary>Single round knob proud of a door, standing on a short neck.</summary>
        public static void Knob(FurniturePiece p, string key, Vector3 surface, float radius = 0.016f, float length = 0.028f)
        {
            p.Rod(key, surface + Vector3.forward * 0.003f, surface + Vector3.forward * (length * 0.6f), radius * 0.45f, 6, false);
            p.Rod(key, surface + Vector3.forward * (length * 0.6f), surface + Vector3.forward * length, radius, 8, true);
        }

        // ------------------------------------------------------------------ legs

        /// <summary>Stubby square feet at the four corners, for cabinets.</summary>
        public static void Feet(FurniturePiece p, string key, float w, float d, float h, float inset = 0.05f, float size = 0.05f)
        {
            foreach (float sx in new[] { -w / 2f + inset, w / 2f - inset })
                foreach (float sz in new[] { -d / 2f + inset, d / 2f - inset })
                    p.Top(key, new Vector3(sx, h / 2f, sz), new Vector3(size, h, size), Mathf.Min(0.01f, size * 0.2f));
        }

        /// <summary>Four round pipes from the floor up to the rim height.</summary>
        public static void RoundLegs(FurniturePiece p, string key, float w, float d, float top, float inset, float radius)
        {
            foreach (float sx in new[] { -w / 2f + inset, w / 2f - inset })
                foreach (float sz in new[] { -d / 2f + inset, d / 2f - inset })
                    p.Rod(key, new Vector3(sx, 0f, sz), new Vector3(sx, top, sz), radius, 8, true);
        }

        /// <summary>Turned cup-and-round leg standing until a rim height.</summary>
        public static void TurnedLeg(FurniturePiece p, string key, float x, float z, float top, float r, float block = 0.12f)
        {
            p.Top(key, new Vector3(x, top - block / 2f, z), new Vector3(r * 2.2f, block, r * 2.2f), 0.004f);
            // Profile points are (radius, height above the floor), and the last one meets the
            // block's underside. Heights only keep rising while top exceeds block + 0.1.
            p.Lathe(key, new Vector3(x, 0f, z), new[]
            {
                new Vector2(r * 0.7f, 0f), new Vector2(r * 0.85f, 0.02f), new Vector2(r * 0.72f, 0.05f),
                new Vector2(r * 0.95f, top - block - 0.05f), new Vector2(r * 1.15f, top - block - 0.03f),
                new Vector2(r * 0.95f, top - block - 0.01f), new Vector2(r * 1.05f, top - block),
            }, 10);
        }

        /// <summary>Four square-section legs inset from the corners, running from the rim height to the floor.</summary>
        public static void SquareLegs(FurniturePiece p, string key, float w, float d, float top, float s, float inset = 0.03f)
        {
            // Here inset is measured to the leg's outer face, so leg centres sit inset + s/2 from
            // each edge. In Feet the inset reaches the foot centre instead.
            foreach (float sx in new[] { -w / 2f + inset + s / 2f, w / 2f - inset - s / 2f })
                foreach (float sz in new[] { -d / 2f + inset + s / 2f, d / 2f - inset - s / 2f })
                    p.Leg(key, new Vector3(sx, top, sz), new Vector3(sx, 0f, sz), s, s * 0.72f);
        }

        // ------------------------------------------------------------------ structure

        /// <summary>
        /// Inward-offset apron on all four sides, sitting with its top edge at <paramref name="underTop"/>.
        /// The side pieces reach the end pieces' faces but do not overlap their length.
        /// </summary>
        public static void Apron(FurniturePiece p, string key, float w, float d, float underTop, float h, float inset = 0.04f, float t = 0.02f)
        {
            float y = underTop - h / 2f;
            // Both pairs share one inset, so each piece ends at the centreline of the pieces
            // crossing it.
            foreach (float dir in new[] { -1f, 1f })
                p.Top(key, new Vector3(0f, y, dir * (d / 2f - inset)), new Vector3(w - 2f * inset, h, t), 0.003f);
            foreach (float dir in new[] { -1f, 1f })
                p.Top(key, new Vector3(dir * (w / 2f - inset), y, 0f), new Vector3(t, h, d - 2f * inset), 0.003f);
        }

        /// <summary>A table-style slab: a full-width top over a slightly narrower lower layer.</summary>
        public static void Top(FurniturePiece p, string key, Vector3 centreTop, float w, float d, float t)
        {
            // The two layers stack to exactly t: the upper covers the top 0.7t and the lower the
            // last 0.3t, 5 mm narrower on each side. The bevel cap of 0.32t stays under half the
            // upper layer's height.
            p.Top(key, centreTop - Vector3.up * (t * 0.35f), new Vector3(w, t * 0.7f, d), Mathf.Min(0.012f, t * 0.32f));
            p.Top(key, centreTop - Vector3.up * (t * 0.85f), new Vector3(w - 0.02f, t * 0.3f, d - 0.02f), 0.003f);
        }

        /// <summary>
        /// Raised panel proud of a door or drawer front: a sunken field with a frame.
        /// </summary>
        public static void PanelFront(FurniturePiece p, string key, Vector3 centre, float w, float h, float t = 0.02f, float frame = 0.05f)
        {
            // field sits back, frame pieces stand proud
            p.Top(key, centre - Vector3.forward * (t * 0.25f), new Vector3(w, h, t * 0.5f), 0.002f);
            // Capping the frame at a quarter of the smaller side leaves an open field. For
            // example, w = 0.3 and h = 0.15 give f = 0.0375.
            float f = Mathf.Min(frame, Mathf.Min(w, h) * 0.25f);
            // The field spans z from -t/2 to 0 and the frame from 0 to t/2, so the frame stands
            // exactly t/2 proud of the field.
            float zo = t * 0.25f;
            // vertical stiles
            foreach (float sx in new[] { -1f, 1f })
                p.Top(key, centre + new Vector3(sx * (w - f) / 2f, 0f, zo), new Vector3(f, h, t * 0.5f), 0.003f);
            // horizontal rails
            foreach (float sy in new[] { -1f, 1f })
                p.Top(key, centre + new Vector3(0f, sy * (h - f) / 2f, zo), new Vector3(w - 2f * f, f, t * 0.5f), 0.003f);
            // thin inner bead line
            p.Top(key, centre + new Vector3(0f, 0f, zo * 0.4f), new Vector3(w - 2f * f - 0.01f, h - 2f * f - 0.01f, t * 0.3f), 0.006f);
        }

        /// <summary>
        /// Horizontal moulding band around the carcass. <paramref name="y"/> is the band centre.
        /// </summary>
        public static void Moulding(FurniturePiece p, string key, float w, float d, float y, float proud = 0.02f, float h = 0.04f, bool down = false)
        {
            // Both layers are laid outward from y. With h = 0.04 the band covers y to y + 0.02 and
            // the fillet y + 0.02 to y + 0.036, so y is the band's edge; down mirrors them below
            // it. Centring at proud / 2 keeps the back face flush at -d / 2, so only the front
            // stands out.
            float sign = down ? -1f : 1f;
            // main band
            p.Top(key, new Vector3(0f, y + sign * h * 0.25f, proud / 2f), new Vector3(w + proud * 2f, h * 0.5f, d + proud), 0.006f);
            // fillet proud
            p.Top(key, new Vector3(0f, y + sign * h * 0.7f, proud), new Vector3(w + proud * 3f, h * 0.4f, d + proud * 2f), 0.008f);
        }

        /// <summary>
        /// Solid slab with a rectangular hole cut from it: four pieces sharing one top plane.
        /// </summary>
        public static void SlabWithHole(FurniturePiece p, string key, Vector3 topCentre, float w, float d, float t,
            Vector2 hole, float hx, float hz)
        {
            float y = topCentre.y - t / 2f;
            void Piece(float x0, float x1, float z0, float z1)
            {
                // Pieces thinner than 1 mm are dropped, so a hole touching a slab edge gives fewer
                // boxes instead of zero or negative sizes.
                if (x1 - x0 <= 0.001f || z1 - z0 <= 0.001f) return;
                p.Box(key, new Vector3((x0 + x1) / 2f, y, (z0 + z1) / 2f), new Vector3(x1 - x0, t, z1 - z0));
            }
            float x0 = topCentre.x - w / 2f, x1 = topCentre.x + w / 2f, z0 = topCentre.z - d / 2f, z1 = topCentre.z + d / 2f;
            // hx and hz are half-extents, and hole.y holds the z coordinate of the hole centre.
            float hx0 = hole.x - hx, hx1 = hole.x + hx, hz0 = hole.y - hz, hz1 = hole.y + hz;
            // The left and right pieces run the full depth, while the front and back pieces span
            // only the hole width, so no two pieces overlap.
            Piece(x0, hx0, z0, z1); Piece(hx1, x1, z0, z1);
            Piece(hx0, hx1, z0, hz0); Piece(hx0, hx1, hz1, z1);
        }

        // ------------------------------------------------------------------ clutter

        /// <summary>
        /// Tape closure for a cardboard box: two folded top flaps, a dark rubber strip over the seam,
        /// a paper label strip, two end bands and sometimes a paper tag — all laid in the box's own
        /// basis so it reads as a tape closure on any size.
        /// </summary>
        public static void Tape(FurniturePiece p, Vector3 boxCentre, Vector3 boxSize, Quaternion rot)
        {
            // orient to the larger horizontal sense x/z
            bool xLong = boxSize.x >= boxSize.z;
            float long1 = xLong ? boxSize.x : boxSize.z;
            float other = xLong ? boxSize.z : boxSize.x;
            float top = boxSize.y;
            // When z is the longer side the basis turns 90° about y, so local x always runs along
            // the long side and the seam follows it.
            Quaternion local = rot * (xLong ? Quaternion.identity : Quaternion.Euler(0f, 90f, 0f));
            // Offsets are taken from the box centre in the box's own frame; top / 2 is the lid
            // plane.
            Vector3 P(float lx, float ly, float lz) => boxCentre + local * new Vector3(lx, ly, lz);

            // Tilt angle that lifts one flap edge 4 mm over half the short side. With other = 0.4
            // it is atan2(0.004, 0.2) ≈ 1.15°. The sign s mirrors it for the opposite flap.
            float flapRise = Mathf.Atan2(0.004f, other / 2f) * Mathf.Rad2Deg;
            // Each flap is half the short side less 3 mm, centred so that a 1 mm gap stays open
            // along the seam for the rubber strip to cover.
            foreach (float s in new[] { -1f, 1f })
            {
                // top flap, tilted slightly towards the seam
                p.Box("furn_cardboard", P(0f, top / 2f + 0.0025f + 0.002f, s * (other / 4f - 0.001f)),
                    new Vector3(long1 - 0.004f, 0.005f, other / 2f - 0.003f), local * Quaternion.Euler(s * flapRise, 0f, 0f));
            }
            // dark rubber strip over the seam
            p.Box("furn_rubber", P(0f, top / 2f + 0.002f, 0f), new Vector3(long1 - 0.01f, 0.004f, 0.004f), local);
            // cream paper label across it
            p.Box("furn_paper", P(0f, top / 2f + 0.005f + 0.006f, 0f), new Vector3(long1 + 0.003f, 0.0015f, 0.048f), local);
            // wrap-around bands on the end faces
            foreach (float s in new[] { -1f, 1f })
                p.Box("furn_paper", P(s * (long1 / 2f + 0.00075f), top / 2f - 0.03f, 0f),
                    new Vector3(0.0015f, 0.075f, 0.048f), local);
            // occasionally a paper tag on the side
            if (Mathf.Abs(boxCentre.x * 13.1f + boxCentre.z * 7.7f) % 1f > 0.4f)
                p.Box("furn_paper", P(long1 * 0.2f, -top * 0.1f, other / 2f + 0.001f), new Vector3(0.10f, 0.07f, 0.002f), local);
        }
    }
}
