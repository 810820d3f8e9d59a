/*
 * Yields three anomaly room specs, each started by Room as a tile with a door slot centred on
 * every side and a shared low weight, then given its own floor holes before it is returned.
 */
using System.Collections.Generic;
using DunGen;

namespace BackroomsLevel0;

/// <summary>
/// Anomaly tiles are rooms whose floors are cut by holes of various sizes and depths.
/// </summary>
internal static class AnomalyLayouts
{
    /// <summary>
    /// Used for both the main and branch weight of every anomaly room.
    /// </summary>
    private const float Weight = 0.3f;

    /// <summary>
    /// This is an iterator, so each enumeration builds new TileSpec objects rather than reusing
    /// earlier ones.
    /// </summary>
    public static IEnumerable<TileSpec> Specs()
    {
        var pits = Room("AnomalyPits", 12f, 12f);
        pits.Holes.Add(new FloorHole(3f, 3.2f, 1.6f, 1.6f, 0.15f));
        pits.Holes.Add(new FloorHole(-3.4f, -2.8f, 2.2f, 1.8f, 0.55f));
        pits.Holes.Add(new FloorHole(3.6f, -3.4f, 1f, 1f, 0.3f));
        yield return pits;

        var shaft = Room("AnomalyShaft", 12f, 14f);
        shaft.Holes.Add(new FloorHole(-3f, 3.6f, 2.6f, 2.6f, 45f));
        shaft.Holes.Add(new FloorHole(3.5f, -3.2f, 1.2f, 1.2f, 0.12f));
        yield return shaft;

        // Only this room gets an extra tag beyond the shared "anomaly" tag.
        var sunken = Room("AnomalySunken", 14f, 12f, "sunken");
        sunken.Holes.Add(new FloorHole(3.8f, -3f, 2f, 2f, 1.2f));
        sunken.Holes.Add(new FloorHole(-4.2f, 3f, 1.4f, 2.4f, 0.25f));
        yield return sunken;
    }

    /// <summary>
    /// Tags passed by a caller are added after "anomaly"; with none given, an empty array is passed
    /// on.
    /// </summary>
    private static TileSpec Room(string name, float w, float d, params string[] tags)
    {
        var spec = new TileSpec
        {
            Name = name, W = w, D = d, Role = TileRole.Main,
            MainWeight = Weight, BranchWeight = Weight, Repeat = TileRepeatMode.DisallowImmediate,
            Hazards = false, MinScrap = 2,
        };
        spec.Doors.Add(new Slot(Side.North, 0f));
        spec.Doors.Add(new Slot(Side.South, 0f));
        spec.Doors.Add(new Slot(Side.East, 0f));
        spec.Doors.Add(new Slot(Side.West, 0f));
        spec.Tag(new[] { "anomaly" });
        spec.Tag(tags);
        return spec;
    }
}
