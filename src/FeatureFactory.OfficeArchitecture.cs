/*
 * Decides whether an ordinary office tile gets wall panelling, picks its style from the tile's
 * tags, name and id, and then adds panel fixtures. Tiles carrying any of a long list of special
 * tags leave unchanged. The rest do their work inside two or three nested OwnStream blocks, each
 * keyed by a fixed number. A hall tile, one tile named outright and all other tiles each get a
 * different fixture step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
        /// <summary>Adds panelling and panel fixtures to ordinary office tiles; tiles tagged with their own feature sets are skipped.</summary>
        private static void OfficeArchitecture(TileBuildContext ctx, WallPlan plan,  bool hall) {
            HashSet<string> t = ctx.Spec.Tags;
            string n = ctx.Spec.Name;
            // Any one of these tags is enough to skip the tile entirely, with no panelling and no
            // fixtures.
            if (t.Contains(UnfinishedTag) || t.Contains(WindowFloorTag)
                || t.Contains(RedWindowsTag) || t.Contains(CheckInTag) || t.Contains(TallOfficesTag) || t.Contains("archive")
                || t.Contains("breakroom") || t.Contains("stairs") || t.Contains("ramp") || t.Contains("authored") || t.Contains("async") || t.Contains("speakerroom") || t.Contains(ChristmasTag)) return;
            ctx.OwnStream(1025988, () => {
                string sl = n.Substring(n.Length - 1), id = ctx.Spec.Id;
                // Low wins over tall: a tile that is both low and great gets "low" panelling.
                bool lo = t.Contains("low") || t.Contains("corridor") || id.StartsWith("mall_") || id.Contains("corr_");
                // sl is the name's last character; a great or gymatorium tile whose name ends in
                // "Y" falls through to "mod".
                bool hi = (t.Contains("great") || t.Contains("gymatorium")) && sl != "Y";
                string style = lo ? "low" : hi ? "tall" : "mod";
                // Low and tall tiles always use the default colour; a "mod" tile uses it on half
                // its rolls and otherwise takes PickCourse's key.
                string seed = (lo || hi || ctx.R.Float() < 0.5f) ? "" : PickCourse(ctx, id);
                AddPaneling(ctx, style, seed == "" ? Settings.M.Color : seed, hall);
                Plugin.Log.LogInfo($"[Office] {id}: {style} paneling ({ctx.Mesh(seed == "" ? Settings.M.Color : seed).Desc}).");
                // Hall tiles stop after the boss step, whose flag is set by a name ending in "P"
                // rather than by the style.
                if (hall) { ctx.OwnStream(15125, () => PhPanelBoss(ctx, plan, sl == "P")); return; }
                if (n == "S3B1-Entitled") { ctx.OwnStream(131319, () => EarlyOffice.PhCubes(ctx, plan, ctx.Handles["S2B1-Aftercare"].Keep(131327))); return; }
                // For every other tile the flag is true only for low panelling.
                PhPanelBoss(ctx, plan, style == "low");
            });
        }
    }
}
