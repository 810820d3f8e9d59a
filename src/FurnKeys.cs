using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    // One build step for a tile.
    internal delegate bool FeatureFn(TileBuildContext ctx, WallPlan plan, TileSize size);

    // Keys of the furniture material classes.
    internal static class FurnKeys
    {
        /// <summary>
        /// These strings are lookup keys for the material classes. A rename has to match wherever
        /// the same key is used.
        /// </summary>
        public const string Wood = "furn_wood", Metal = "furn_metal", Fabric = "furn_fabric", FabricWarm = "furn_fabric_warm",
            Plastic = "furn_plastic", Cardboard = "furn_cardboard", Paper = "furn_paper", Screen = "furn_screen", Rubber = "furn_rubber";
    }
}
