/*
 * Defines private helper types for the partial TileFactory: a per-room odd-shape kind, a planned
 * wall with door openings, and a biome-derived chasm style. It also adds two vector helpers for
 * building perimeter wall faces and horizontal perpendiculars.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0;

internal static partial class TileFactory
{
    /// <summary>The one shape-breaker HomeOdd gives a room; None when it has none.</summary>
    private enum OddKind { None, Skew, Ceiling, Corner, Bench, Level, Split, Arches, HalfWall }

    /// <summary>
    /// Wraps the kind in a class, so any holders of the same instance see each change to it.
    /// </summary>
    private sealed class OddState { public OddKind Kind; }

    private sealed class PlanWall
    {
        public bool AlongX;            // the wall runs along X; its centerline lies at Z == At
        public float At;
        public float From, To;
        public readonly List<(float Offset, float Half, float Sill)> Doors = new();
    }

    private sealed class ChasmStyle
    {
        public string Id, Wall, Floor, Ceiling, Trim, Panel, Dead;
        public float WallV, CeilUv, FloorUv;
        public PanelShape Panels;
        public bool NoPanels;

        /// <summary>
        /// WallV takes the ceiling height only for biome "PR" and 3.6 otherwise. CeilUv prefers
        /// twice CeilingTile (0.6 gives 1.2), then a positive CeilingUvScale, then 1.2.
        /// </summary>
        public static ChasmStyle Of(BiomeDef b) => new()
        {
            Id = b.Id, Wall = b.WallKey, Floor = b.FloorKey, Ceiling = b.CeilingKey,
            Trim = b.TrimKey, Panel = b.PanelKey, Dead = b.DeadPanelKey,
            WallV = b.Id == "PR" ? b.CeilingHeight : 3.6f,
            CeilUv = b.CeilingTile > 0f ? 2f * b.CeilingTile : b.CeilingUvScale > 0f ? b.CeilingUvScale : 1.2f,
            FloorUv = b.FloorUvScale > 0f ? b.FloorUvScale : 2f,
            Panels = b.Panels, NoPanels = b.NoCeilingLights,
        };
    }

    /// <summary>
    /// A is up crossed with the normal, so a normal of (0,0,1) gives A = (1,0,0).
    /// </summary>
    internal static WallFace PerimeterFace(Vector3 o, Vector3 nrm, float len) => new()
    {
        O = o, N = nrm, A = Vector3.Cross(Vector3.up, nrm), Len = len, Perimeter = true,
    };

    /// <summary>
    /// Rotates d a quarter turn in the XZ plane and drops y, so (1,0,0) becomes (0,0,1).
    /// </summary>
    internal static Vector3 Perp(Vector3 d) => new(-d.z, 0f, d.x);
}
