/*
 * Builds poolside furniture: the lounger and lifeguard chair hand off to the PoolroomsPieces
 * builders with this file's white material. The towel bench and palm are assembled here from
 * primitives, with random towel counts, trunk height and frond angles.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    internal static class PoolPieces
    {
        const string White = "home_trim";

        public static FurniturePiece Lounger(TileBuildContext ctx)
        {
            return PoolroomsPieces.Lounger(ctx, White, true);
        }

        public static FurniturePiece LifeguardChair(TileBuildContext ctx)
        {
            return PoolroomsPieces.LifeguardChair(ctx, White);
        }

        public static FurniturePiece TowelBench(TileBuildContext ctx)
        {
            // the poolside bench with a neat stack of folded towels on it
            FurniturePiece p = new FurniturePiece("towel_bench");
            // Four slats 0.1 m apart, from z -0.15 to 0.15, make a seat whose top is at 0.425 m.
            for (int i = 0; i < 4; i++)
                p.Top("furn_wood", new Vector3(0f, 0.41f, -0.15f + i * 0.1f), new Vector3(1.4f, 0.03f, 0.08f), 0.006f);
            foreach (float lx in new[] { -0.6f, 0.6f })
            {
                p.Top("furn_wood", new Vector3(lx, 0.2f, 0f), new Vector3(0.06f, 0.4f, 0.36f), 0.008f);
                p.Top("furn_wood", new Vector3(lx, 0.05f, 0f), new Vector3(0.07f, 0.04f, 0.38f), 0.008f);
            }
            int towels = ctx.RangeInt(2, 5);
            // Towels stack at x -0.3, the first starting at the slat top (0.465 - 0.04); each one
            // rises 0.082 m, is 0.01 m narrower and gets a small twist.
            for (int i = 0; i < towels; i++)
                p.Top(White, new Vector3(-0.3f, 0.465f + i * 0.082f, 0f), new Vector3(0.45f - i * 0.010f, 0.08f, 0.3f), 0.03f, Quaternion.Euler(0f, ctx.Range(-6f, 6f), 0f));
            p.Collide(new Vector3(0f, 0.25f, 0f), new Vector3(1.4f, 0.5f, 0.4f), 0f);
            // The spot is on the other half, at x 0.35, clear of the towels.
            p.AddSpot(new Vector3(0.35f, 0.44f, 0f), ScrapKind.Small);
            return p;
        }

        public static FurniturePiece Palm(TileBuildContext ctx)
        {
            // tall palm in a square tub
            FurniturePiece p = new FurniturePiece("palm");
            p.Top(White, new Vector3(0f, 0.30f, 0f), new Vector3(0.55f, 0.6f, 0.55f), 0.030f);
            p.Top(White, new Vector3(0f, 0.6f, 0f), new Vector3(0.6f, 0.04f, 0.6f), 0.015f);
            float trunkH = ctx.Range(1.4f, 2.0f);
            // The segment count follows trunk height: 1.4 m gives 8 and 2.0 m gives 11; each
            // segment fills 0.9 of its pitch and thins by 0.002 m, so the trunk reads as ringed.
            int segs = Mathf.RoundToInt(trunkH / 0.18f);
            for (int i = 0; i < segs; i++)
                p.Rod("furn_wood", new Vector3(0f, 0.6f + i * trunkH / segs, 0f), new Vector3(0f, 0.6f + (i + 0.9f) * trunkH / segs, 0f), 0.05f - i * 0.002f, 8, true);
            // radiating palm fronds
            for (int i = 0; i < 7; i++)
            {
                float az = i * 51f + ctx.Range(-10f, 10f);
                // Negative pitch lifts the inner leaf 20° above horizontal, while the outer leaf
                // droops 30° below it.
                Quaternion outward = Quaternion.Euler(-20f, az, 0f), droop = Quaternion.Euler(30f, az, 0f);
                Vector3 crown = new Vector3(0f, 0.6f + trunkH, 0f);
                p.Top("furn_plant", crown + outward * new Vector3(0f, 0f, 0.25f), new Vector3(0.24f, 0.02f, 0.5f), 0.006f, outward);
                // The outer leaf starts at the inner leaf's tip, 0.5 m out, and is centred 0.2 m
                // further along the droop.
                p.Top("furn_plant", crown + outward * new Vector3(0f, 0f, 0.5f) + droop * new Vector3(0f, 0f, 0.2f), new Vector3(0.2f, 0.02f, 0.42f), 0.006f, droop);
            }
            // Only the tub collides; the trunk and fronds have no collider.
            p.Collide(new Vector3(0f, 0.3f, 0f), new Vector3(0.55f, 0.6f, 0.55f), 0f);
            return p;
        }
    }
}
