/*
 * Adds a rounded-box extension for MeshBuilder and keeps running build-time totals per piece name
 * and per stage in static dictionaries, which are turned into one-line text reports.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    // Rounded-edge helpers for the mesh builder.
    internal static class MeshBuilderRealism
    {
        // A box with rounded edges, built as a piece and appended to the mesh.
        public static void RoundedBox(this MeshBuilder mb, Vector3 centre, Vector3 size, float edge = 0.008f, Quaternion? rotation = null)
        {
            // A throwaway piece is built only to reuse Top's rounded geometry. Its part "k" is
            // appended unmoved, and if there is no such part nothing is appended.
            var p = new FurniturePiece("rounded_box");
            p.Top("k", centre, size, edge, rotation);
            if (p.Parts.TryGetValue("k", out var whole))
                mb.Append(whole, Matrix4x4.identity);
        }
    }

    // Build times per piece and per stage, summed for a report.
    internal static class FurnitureTiming
    {
        static readonly System.Collections.Generic.Dictionary<string, (double ms, int n)> totals = new();
        static readonly System.Collections.Generic.Dictionary<string, double> stages = new();

        public static void Add(string name, double ms)
        {
            // A new name leaves cur at (0, 0), so its sum and count start from zero. Null names
            // are pooled under "?".
            totals.TryGetValue(name ?? "?", out var cur);
            totals[name ?? "?"] = (cur.ms + ms, cur.n + 1);
        }

        public static void AddStage(string name, double ms)
        {
            stages.TryGetValue(name, out var cur);
            stages[name] = cur + ms;
        }

        public static string StageReport() => string.Join(", ",
            System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderByDescending(stages, kv => kv.Value),
                kv => $"{kv.Key} {kv.Value:0} ms"));

        /// <summary>
        /// Lists the top entries by total time with their call counts. The closing total sums every
        /// piece, not only the ones listed.
        /// </summary>
        public static string Report(int top = 20) => string.Join(", ",
            System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending(totals, kv => kv.Value.ms), top),
                kv => $"{kv.Key} {kv.Value.ms:0} ms x{kv.Value.n}"))
            + $" | all furniture {System.Linq.Enumerable.Sum(totals.Values, v => v.ms):0} ms";
    }
}
