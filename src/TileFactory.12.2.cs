using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class TileFactory
    {
        private struct RoomOutline
        {
            public MeshBuilder trim;
            public float drop;
            public float hw;
            public float hd;
            public InteriorWall[] spots;
        }

        private struct ColumnWallSpec
        {
            public Vector3 room;
            public float gap;
            public float bt;
            public float bh;
        }

        private struct CeilingContext
        {
            public float fuv;
            public float cuv;
            public TileBuildContext ctx;
            public BiomeDef b;
            public float thx;
            public float thz;
        }

        private struct CeilingFrame
        {
            public Vector3 p;
            public float y;
            public float slopeY;
            public Vector3 s;
            public Vector3 d;
        }

        private struct StepProfile
        {
            public float drop;
            public float lowerCeil;
            public float H;
            public List<Vector2> prof;
        }

        private static void AddColumnWall(Vector3 a, Vector3 c, float wallHalf, float[] doorsAlong,
                                          ref RoomOutline room, ref ColumnWallSpec spec)
        {
            // Assumes a and c differ; a zero-length run divides by zero and leaves dir full of
            // NaN.
            Vector3 dir = (c - a); float total = dir.magnitude; dir /= total;
            Vector3 nrm = Vector3.Cross(Vector3.up, dir);
            // The side normal is flipped toward the room point so every wall box sits on the
            // room's side of the line.
            if (Vector3.Dot(nrm, spec.room - (a + c) * 0.5f) < 0f) nrm = -nrm;  // face the room
            // Yaw is negated because Unity's Y rotation runs clockwise seen from above, while
            // Atan2 measures counter-clockwise.
            float yaw = -Mathf.Atan2(dir.z, dir.x) * Mathf.Rad2Deg;

            // Each door at distance d along the run cuts a gap from d - gap to d + gap; sorting
            // lets one forward sweep fill the spans between them.
            var bays = new List<Vector2>();
            foreach (float d in doorsAlong) bays.Add(new Vector2(d - spec.gap, d + spec.gap));
            bays.Sort((p, q) => p.x.CompareTo(q.x));
            float cur = 0f;
            foreach (Vector2 b in bays)
            {
                // The piece ends at the next gap's start, clamped to the run length; gaps that
                // overlap or run past the end give empty pieces, which are skipped.
                ColumnWallPiece(a, dir, nrm, wallHalf, yaw, cur, Mathf.Min(b.x, total),
                                ref room, ref spec);
                // Max keeps cur from moving backwards when a gap lies inside an earlier one.
                cur = Mathf.Max(cur, b.y);
            }
            ColumnWallPiece(a, dir, nrm, wallHalf, yaw, cur, total, ref room, ref spec);
        }

        private static void ColumnWallPiece(Vector3 a, Vector3 dir, Vector3 nrm, float wallHalf,
                                            float yaw, float s0, float s1,
                                            ref RoomOutline room, ref ColumnWallSpec spec)
        {
            // Spans shorter than 2 cm are dropped, so no sliver boxes appear between gaps that
            // nearly touch.
            if (s1 - s0 < 0.02f) return;
            // The box stands off the wall by half its thickness past wallHalf and rests its base
            // on the lowered floor at -drop.
            Vector3 center = a + dir * ((s0 + s1) / 2f)
                             + nrm * (wallHalf + spec.bt / 2f)
                             + Vector3.up * (-room.drop + spec.bh / 2f);
            room.trim.SolidBox(center, new Vector3(s1 - s0, spec.bh, spec.bt), yaw, 1f, true, false);
        }

        private static bool InRoom(float x, float z, ref RoomOutline room)
        {
            // Each test rejects one region; a point counts only if it passes every test in turn.
            if (x < -4.1f && z > -3.9f) return false;
            // Sum of the normalised distances from the -hw/-hd corner toward x = -5.5 and z =
            // LbSwZ; below 1.15 the point lies in the cut-off corner wedge.
            float t = (x - -room.hw) / (-5.5f - -room.hw)
                    + (z - -room.hd) / (LbSwZ - -room.hd);
            if (t < 1.15f) return false;
            Vector2 corner = new Vector2(room.hw, LbTurnZ);
            Vector2 f = LbFrontE;
            // Cross-product sign against the line from the turn corner to LbFrontE; points past
            // that line, less 0.6 m, and beyond LbTurnZ are outside.
            if ((f.x - corner.x) * (z - corner.y) - (f.y - corner.y) * (x - corner.x)
                > -0.6f * (f - corner).magnitude && z > LbTurnZ)
                return false;
            foreach (InteriorWall iw in room.spots)
            {
                Vector2 p = new Vector2(x, z);
                Vector2 d = iw.B - iw.A;
                // Projection clamped to the segment gives the nearest point on each interior wall;
                // anything within 0.8 m of it is rejected.
                float tt = Mathf.Clamp01(Vector2.Dot(p - iw.A, d) / d.sqrMagnitude);
                if (Vector2.Distance(p, iw.A + d * tt) < 0.8f) return false;  // too close to an interior wall
            }
            // The front edge is sampled with x clamped to its ends, and a 0.5 m margin is kept
            // behind it.
            return z < L0FrontZ(Mathf.Clamp(x, LbFrontW.x, LbFrontE.x)) - 0.5f;
        }

        /// <summary>
        /// Rotates a horizontal direction 90 degrees in the XZ plane, so (1,0,0) gives (0,0,1).
        /// </summary>
        internal static Vector3 SideOf(Vector3 d) => new Vector3(-d.z, 0f, d.x);

        /// <summary>
        /// Points at the bottom level, within 1 mm, use the fixed lower ceiling; others keep a
        /// constant height H above the floor.
        /// </summary>
        private static float CeilingOver(float py, ref StepProfile start)
            => py <= -start.drop + 0.001f ? start.lowerCeil : py + start.H;

        /// <summary>
        /// Linear interpolation over the profile points, which must be sorted by x; a z past the
        /// last point falls to the bottom at -drop.
        /// </summary>
        private static float ProfileHeight(float z, ref StepProfile start)
        {
            for (int i = 1; i < start.prof.Count; i++)
                if (z <= start.prof[i].x)
                    return Mathf.Lerp(start.prof[i - 1].y, start.prof[i].y,
                        Mathf.InverseLerp(start.prof[i - 1].x, start.prof[i].x, z));
            return -start.drop;
        }


        private sealed class ChasmStyle
        {
            public string Id;
            public string Wall;
            public string Floor;
            public string Ceiling;
            public string Trim;
            public string Panel;
            public string Dead;
            public float WallV;
            public float CeilUv;
            public float FloorUv;
            public PanelShape Panels;
            public bool NoPanels;

            public static ChasmStyle Of(BiomeDef b)
            {
                return new ChasmStyle
                {
                    Id = b.Id,
                    Wall = b.WallKey,
                    Floor = b.FloorKey,
                    Ceiling = b.CeilingKey,
                    Trim = b.TrimKey,
                    Panel = b.PanelKey,
                    Dead = b.DeadPanelKey,
                    WallV = b.CeilingHeight,
                    CeilUv = b.CeilingTile > 0f ? 2f * b.CeilingTile
                           : b.CeilingUvScale > 0f ? b.CeilingUvScale
                           : NarrowRampHalf,
                    FloorUv = b.FloorUvScale > 0f ? b.FloorUvScale : 2f,
                    Panels = b.Panels,
                    NoPanels = b.NoCeilingLights
                };
            }
        }
    }
}
