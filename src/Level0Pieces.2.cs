using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>Level-0-specific furniture: lounge chairs, recoloured
    /// couches and the cabinet materials.</summary>
    internal static class Level0Pieces
    {
        /// <summary>
        /// Material ids for this level. RegisterMaterials must run before any piece built here asks
        /// for them by name.
        /// </summary>
        public const string CouchRed   = "l0_couch_red";
        public const string CouchGreen = "l0_couch_green";
        public const string Wood       = "l0_cab_wood";
        public const string WoodDark   = "l0_cab_wood_dark";
        public const string Paint      = "l0_cab_paint";

        public static void RegisterMaterials()
        {
            // The texture is handed over as a delegate rather than read here. Only the
            // roughness-like value and the tint differ between the two fabric and two wood
            // entries.
            MaterialLibrary.Register(CouchRed,   () => FurnitureTextureGen.Fabric, 0.06f, 0f, false, new Color(0.38f, 0.15f, 0.13f));
            MaterialLibrary.Register(CouchGreen, () => FurnitureTextureGen.Fabric, 0.06f, 0f, false, new Color(0.19f, 0.27f, 0.19f));
            MaterialLibrary.Register(Wood,       () => FurnitureTextureGen.Wood,   0.30f, 0f, false, new Color(0.76f, 0.63f, 0.50f));
            MaterialLibrary.Register(WoodDark,   () => FurnitureTextureGen.Wood,   0.32f, 0f, false, new Color(0.53f, 0.39f, 0.29f));
            MaterialLibrary.Register(Paint,      () => FurnitureTextureGen.Plastic, 0.15f, 0f, false, new Color(0.84f, 0.81f, 0.70f));
        }

        /// <summary>Chair for the lounges: when the chair model meshes
        /// have been loaded, uses a wood frame part and an optional
        /// fabric part; otherwise the built-in OfficePieces.Chair.</summary>
        // Scale baked into the model matrix and applied to the
        // collider boxes as well.
        const float ChairScale = 0.72f;

        public static FurniturePiece Chair(TileBuildContext ctx)
        {
            // Both meshes are looked up on every call. Only the wood mesh is required.
            var model = ModelLibrary.Mesh("chair_wood.mesh");
            var fabric = ModelLibrary.Mesh("chair_fabric.mesh");
            // A missing fabric mesh alone does not trigger the fallback; the chair is then built
            // without its fabric part.
            if (model == null)
                return OfficePieces.Chair(ctx);
            FurniturePiece p = new FurniturePiece("l0_chair");
            // 180° about Y so the model's back sits against the
            // backrest collider
            var m = Matrix4x4.TRS(Vector3.zero,
                Quaternion.Euler(0f, 180f, 0f), Vector3.one * ChairScale);
            p.Model("l0_chair_wood", model, m);
            if (fabric != null)
                p.Model("l0_chair_fabric", fabric, m);
            // Centre and size are both multiplied by ChairScale, matching the model matrix. For
            // example, the seat box is 0.72 × 0.72 ≈ 0.52 wide and 0.5 × 0.72 = 0.36 tall, centred
            // at y 0.18.
            p.Collide(new Vector3(0f, 0.25f, -0.02f) * ChairScale,
                new Vector3(ChairScale, 0.5f, 0.68f) * ChairScale, 0f);
            // The backrest box is 1.4 × 0.72 ≈ 1.01 tall, centred at y ≈ 0.50 and z ≈ 0.20, behind
            // the seat.
            p.Collide(new Vector3(0f, 0.7f, 0.28f) * ChairScale,
                new Vector3(ChairScale, 1.4f, 0.16f) * ChairScale, 0f);
            return p;
        }

        // The two couch colour variants: a procedural lounge couch
        // of random size (50/50 big or small) whose "fabric_warm"
        // cushions and "fabric" body are both re-tinted to the
        // red or green couch material.
        public static FurniturePiece Couch(TileBuildContext ctx, bool red)
        {
            // A big couch passes 2f and 3 to LoungePieces.Couch; a small one passes 1.5f and 2.
            bool big = ctx.Chance(0.5f);
            var p = LoungePieces.Couch(ctx,
                big ? 2f : 1.5f, big ? 3 : 2);
            // Both source parts go to the same target. The second call finds that target already
            // present and appends into it rather than replacing it.
            Recolour(p, "furn_fabric_warm", red ? CouchRed : CouchGreen);
            Recolour(p, "furn_fabric", red ? CouchRed : CouchGreen);
            return p;
        }

        public static void Recolour(FurniturePiece p, string from,
            string to)
        {
            // If the piece has no part under the source name, nothing changes.
            if (!p.Parts.TryGetValue(from, out var part))
                return;
            p.Parts.Remove(from);
            // Geometry is merged with the identity matrix because the part is already in the
            // piece's own space.
            if (p.Parts.TryGetValue(to, out var existing))
                existing.Append(part, Matrix4x4.identity);
            else
                p.Parts[to] = part;
        }
    }
}
