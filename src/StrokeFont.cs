/*
 * Paints onto a flat Color array that stores rows bottom-up, while callers give every position
 * top-down in pixels. Text lays out a row of glyphs, takes each glyph's polylines from Strokes and
 * draws them with Polyline at the cap-height scale. Fill and Polyline both flip y as they index
 * the array, through (h - 1 - y) * w + x, so the array's row order stays hidden from callers. Fill
 * overwrites pixels with the colour. Polyline blends toward it by coverage, so strokes drawn over
 * a fill keep soft edges.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Painting on a sign face held as float Colors, row 0 at the bottom as the texture stores it.
    /// Callers place everything in pixels measured from the top-left corner, y down: lettering as
    /// stroke-drawn capitals, filled polygons and thick polylines.
    /// </summary>
    internal static class StrokeFont
    {
        // Glyph box in cap heights: 0.5 wide, glyphs 0.7 apart. Weight 1 strokes 5% of the cap height.
        const float GlyphW = 0.5f, Advance = 0.7f, StrokePerWeight = 0.05f;

        /// <summary>Capitals of cap height size, centred on cx, their top at y; weight thickens the strokes.</summary>
        internal static void Text(Color[] px, int w, int h, string text, float cx, float y, float size, Color col, float weight)
        {
            // The whole line is (n-1) advances plus one glyph box wide, and it is centred on cx.
            // For four letters at size 20 that is (3 * 0.7 + 0.5) * 20 = 52 px, so x0 = cx - 26.
            // An empty string draws nothing.
            float x0 = cx - ((text.Length - 1) * Advance + GlyphW) * size / 2f;
            // Stroke width is weight * 0.05 * size pixels, so weight 1 at size 20 gives a 1 px
            // stroke.
            for (int i = 0; i < text.Length; i++)
                foreach (var pl in Strokes(text[i]))
                    Polyline(px, w, h, pl, new Vector2(x0 + i * Advance * size, y), size, weight * StrokePerWeight * size, col);
        }

        /// <summary>Fills a polygon (even-odd rule at pixel centres).</summary>
        internal static void Fill(Color[] px, int w, int h, Vector2[] poly, Color col)
        {
            // The polygon's bounding box limits the pixels tested.
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            foreach (var p in poly)
            {
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y);
            }
            // The box is clamped to the texture, so any part of the polygon off the face is
            // clipped rather than written out of range.
            int x1 = Mathf.Max(0, Mathf.FloorToInt(minX)), x2 = Mathf.Min(w - 1, Mathf.CeilToInt(maxX));
            int y1 = Mathf.Max(0, Mathf.FloorToInt(minY)), y2 = Mathf.Min(h - 1, Mathf.CeilToInt(maxY));
            for (int y = y1; y <= y2; y++)
                for (int x = x1; x <= x2; x++)
                {
                    float qx = x + .5f, qy = y + .5f;
                    bool inside = false;
                    // Standard crossing test: for each edge j→i that straddles the row's centre
                    // line, a crossing to the right of the sample flips inside. The straddle check
                    // guarantees the two y values differ, so the division is never by zero.
                    for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                        if ((poly[i].y > qy) != (poly[j].y > qy) &&
                            qx < poly[j].x + (qy - poly[j].y) * (poly[i].x - poly[j].x) / (poly[i].y - poly[j].y))
                            inside = !inside;
                    // Row y counts down from the top, so it is stored at array row h - 1 - y.
                    if (inside) px[(h - 1 - y) * w + x] = col;
                }
        }

        /// <summary>
        /// Strokes the line through origin + pts[i] * scale, width pixels wide with round ends and
        /// a one-pixel soft edge.
        /// </summary>
        internal static void Polyline(Color[] px, int w, int h, Vector2[] pts, Vector2 origin, float scale, float width, Color col)
        {
            float r = width / 2f;
            for (int k = 0; k + 1 < pts.Length; k++)
            {
                Vector2 a = origin + pts[k] * scale, b = origin + pts[k + 1] * scale;
                // The segment's box is widened by the half width plus one pixel to cover the round
                // ends and the soft edge.
                int x1 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, b.x) - r - 1)), x2 = Mathf.Min(w - 1, Mathf.CeilToInt(Mathf.Max(a.x, b.x) + r + 1));
                int y1 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, b.y) - r - 1)), y2 = Mathf.Min(h - 1, Mathf.CeilToInt(Mathf.Max(a.y, b.y) + r + 1));
                var ab = b - a;
                for (int y = y1; y <= y2; y++)
                    for (int x = x1; x <= x2; x++)
                    {
                        var q = new Vector2(x + .5f, y + .5f);
                        // Projecting onto the segment and clamping t to 0..1 gives the nearest
                        // point on it, which is what makes the ends round. The 1e-6 floor turns a
                        // zero-length segment into a dot around a.
                        float t = Mathf.Clamp01(Vector2.Dot(q - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
                        // Coverage is full within r - 0.5 of the line, falls linearly to zero at r
                        // + 0.5, and is clamped to 0..1. With r = 1, a pixel 1.2 px away gets 0.3.
                        float ink = Mathf.Clamp01(r - (q - (a + ab * t)).magnitude + .5f);
                        int i = (h - 1 - y) * w + x;
                        // Pixels near a shared vertex are reached by both segments and so are
                        // blended twice.
                        if (ink > 0f) px[i] = Color.Lerp(px[i], col, ink);
                    }
            }
        }

        /// <summary>Glyph strokes as polylines in the box (0,0)-(0.5,1), y down from the cap line.</summary>
        static List<Vector2[]> Strokes(char c)
        {
            Vector2 V(float x, float y) => new Vector2(x, y);
            Vector2[] Arc(Vector2 centre, float rx, float ry, float a0, float a1)
            {
                // Angles in degrees; with y down they turn clockwise.
                var arc = new Vector2[17];
                // 17 points give 16 chords per arc.
                for (int i = 0; i <= 16; i++)
                {
                    float a = Mathf.Lerp(a0, a1, i / 16f) * Mathf.Deg2Rad;
                    arc[i] = centre + new Vector2(Mathf.Cos(a) * rx, Mathf.Sin(a) * ry);
                }
                return arc;
            }
            // Only the capitals and digit the signs spell have strokes; anything else, the space
            // included, keeps its slot and draws nothing.
            var s = new List<Vector2[]>();
            switch (c)
            {
                case 'A':
                    s.Add(new[] { V(0, 1), V(.25f, 0), V(.5f, 1) });
                    s.Add(new[] { V(.1f, .62f), V(.4f, .62f) });
                    break;
                case 'C':
                    // Going from -40° down to -320° covers 280° and leaves an 80° gap centred on
                    // the right side.
                    s.Add(Arc(V(.26f, .5f), .25f, .5f, -40f, -320f));
                    break;
                case 'D':
                    s.Add(new[] { V(.22f, 0), V(0, 0), V(0, 1), V(.22f, 1) });
                    // The bowl runs through 0°, from the top (.22, 0) out to x = .5 and back to
                    // the bottom (.22, 1), closing onto the stem's end strokes.
                    s.Add(Arc(V(.22f, .5f), .28f, .5f, -90f, 90f));
                    break;
                case 'E':
                    s.Add(new[] { V(.5f, 0), V(0, 0), V(0, 1), V(.5f, 1) });
                    s.Add(new[] { V(0, .5f), V(.38f, .5f) });
                    break;
                case 'F':
                    s.Add(new[] { V(.5f, 0), V(0, 0), V(0, 1) });
                    s.Add(new[] { V(0, .5f), V(.38f, .5f) });
                    break;
                case 'G':
                    // Like C, but the arc closes down to 0°, ending at mid height on the right
                    // where the inward bar starts.
                    s.Add(Arc(V(.26f, .5f), .25f, .5f, -40f, -360f));
                    s.Add(new[] { V(.51f, .5f), V(.28f, .5f) });
                    break;
                case 'I':
                    s.Add(new[] { V(.25f, 0), V(.25f, 1) });
                    break;
                case 'K':
                    s.Add(new[] { V(0, 0), V(0, 1) });
                    s.Add(new[] { V(.5f, 0), V(0, .6f) });
                    s.Add(new[] { V(.16f, .42f), V(.5f, 1) });
                    break;
                case 'L':
                    s.Add(new[] { V(0, 0), V(0, 1), V(.5f, 1) });
                    break;
                case 'M':
                    s.Add(new[] { V(0, 1), V(0, 0), V(.25f, .6f), V(.5f, 0), V(.5f, 1) });
                    break;
                case 'N':
                    s.Add(new[] { V(0, 1), V(0, 0), V(.5f, 1), V(.5f, 0) });
                    break;
                case 'O':
                    // From 0° to 360°, the first and last points coincide, closing the ring.
                    s.Add(Arc(V(.25f, .5f), .25f, .5f, 0f, 360f));
                    break;
                case 'R':
                    s.Add(new[] { V(0, 1), V(0, 0), V(.26f, 0) });
                    // The bowl starts at the top (.26, 0) and ends at (.26, .52), where the middle
                    // bar and the leg begin.
                    s.Add(Arc(V(.26f, .26f), .24f, .26f, -90f, 90f));
                    s.Add(new[] { V(.26f, .52f), V(0, .52f) });
                    s.Add(new[] { V(.22f, .52f), V(.5f, 1) });
                    break;
                case 'T':
                    s.Add(new[] { V(0, 0), V(.5f, 0) });
                    s.Add(new[] { V(.25f, 0), V(.25f, 1) });
                    break;
                case 'U':
                    s.Add(new[] { V(0, 0), V(0, .75f) });
                    // Decreasing angle from 180° to 0° passes 90°, the bottom point (.25, 1),
                    // joining the two uprights.
                    s.Add(Arc(V(.25f, .75f), .25f, .25f, 180f, 0f));
                    s.Add(new[] { V(.5f, .75f), V(.5f, 0) });
                    break;
                case 'V':
                    s.Add(new[] { V(0, 0), V(.25f, 1), V(.5f, 0) });
                    break;
                case 'W':
                    s.Add(new[] { V(0, 0), V(.12f, 1), V(.25f, .35f), V(.38f, 1), V(.5f, 0) });
                    break;
                case '3':
                    // The upper bowl ends at (.25, .5) and the lower one starts at (.25, .48), so
                    // the two meet near mid height.
                    s.Add(Arc(V(.25f, .26f), .24f, .24f, -160f, 90f));
                    s.Add(Arc(V(.25f, .74f), .25f, .26f, -90f, 160f));
                    break;
            }
            return s;
        }
    }
}
