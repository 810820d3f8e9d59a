using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Sign boards with a fan behind them. About a quarter of them show on
    /// any given map, chosen from the map seed and each sign's position.
    /// </summary>
    internal static class SignFanSwitch
    {
        public const string Name = "SignFan";

        private const float KeepChance = 0.25f;

        public static void Apply(Dungeon dungeon)
        {
            if (dungeon == null) return;
            // With no round the seed is 0, so every map draws the same signs.
            int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
            int shown = 0, total = 0;
            foreach (Transform tr in dungeon.GetComponentsInChildren<Transform>(true))
            {
                if (tr.name != Name) continue;
                total++;
                MeshFilter mf = tr.GetComponentInChildren<MeshFilter>(true);
                // Keying on the mesh centre rather than the transform lets signs whose pivots
                // coincide still draw separately.
                Vector3 p = (mf != null && mf.sharedMesh != null)
                    ? mf.transform.TransformPoint(mf.sharedMesh.bounds.center)
                    : tr.position;
                // Position is rounded to tenths of a metre, so small float differences between
                // clients still hash the same.
                var rng = new System.Random(seed * 31 + MusicSpeaker.StableHash("sign"
                    + Mathf.RoundToInt(p.x * 10f) + "," + Mathf.RoundToInt(p.z * 10f)));
                bool keep = rng.NextDouble() < KeepChance;
                tr.gameObject.SetActive(keep);
                if (keep) shown++;
            }
            if (total > 0)
                Plugin.Log.LogInfo($"[Signs] {shown} of {total} McKee Rd sign fan(s) shown this map.");
        }
    }

    /// <summary>Spins whatever it is put on.</summary>
    internal sealed class FanSpin : MonoBehaviour
    {
        private const float DegreesPerSecond = 55f;

        private void Update()
        {
            transform.Rotate(0f, DegreesPerSecond * Time.deltaTime, 0f, Space.Self);
        }
    }
}
