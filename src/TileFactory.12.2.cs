/*
 * Bundles parameters for stepped and chasm room geometry into small value types, with helpers that
 * read them. StepProfile pairs a polyline of (z, height) points with the drop and ceiling values
 * that CeilingOver and ProfileHeight use. ChasmStyle copies a biome's material keys and scales,
 * with fallbacks for unset scales.
 */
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


        /// <summary>
        /// Rotates a horizontal direction a quarter turn about the vertical axis and drops its y,
        /// so (1, 0, 0) gives (0, 0, 1).
        /// </summary>
        internal static Vector3 SideOf(Vector3 d) => new Vector3(-d.z, 0f, d.x);

        /// <summary>
        /// A point at or below the lower floor, within 0.001, gets the fixed lower ceiling; any
        /// higher point gets its own height plus H.
        /// </summary>
        private static float CeilingOver(float py, ref StepProfile start)
            => py <= -start.drop + 0.001f ? start.lowerCeil : py + start.H;

        /// <summary>
        /// Points must be sorted by ascending x; with (0, 0) and (4, -2), z = 1 gives -0.5, and z
        /// before the first point gives its height.
        /// </summary>
        private static float ProfileHeight(float z, ref StepProfile start)
        {
            for (int i = 1; i < start.prof.Count; i++)
                if (z <= start.prof[i].x)
                    return Mathf.Lerp(start.prof[i - 1].y, start.prof[i].y,
                        Mathf.InverseLerp(start.prof[i - 1].x, start.prof[i].x, z));
            // Reached when z lies past the last point or the profile has fewer than two points.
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

            /// <summary>
            /// CeilUv prefers twice CeilingTile, then CeilingUvScale, then NarrowRampHalf; FloorUv
            /// falls back to 2.
            /// </summary>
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
