/*
 * Places grandfather clocks in rooms and makes some of them chime once per round. Piece builds the
 * clock furniture, using the textured model with its glass triangles removed, or primitives when
 * the model is missing; both carry a marker child. After generation, Apply finds each marker,
 * attaches an L0DClock and arms about a third of them from the map seed and the marker's position.
 * An armed clock loads the shared chime clips in Start, then polls in Update until a living player
 * is within Reach, plays one clip and switches itself off.
 */
using System.Collections.Generic;
using DunGen;
using GameNetcodeStuff;
using UnityEngine;

namespace BackroomsLevel0
{
    // A grandfather clock that may chime once when a living player comes within reach.
    internal sealed class L0DClock : MonoBehaviour
    {
        internal const string MarkerName = "L0DClockChime";
        /// <summary>
        /// Chance that a clock is armed: a hash value below 0.33 arms it.
        /// </summary>
        private const float ArmedShare = 0.33f;
        /// <summary>
        /// Metres for the trigger distance in Update, and also the multiplier that rounds positions
        /// to tenths in Apply's hash.
        /// </summary>
        private const float Reach = 10f;

        /// <summary>
        /// The first two names are preferred; the third is only a fallback when neither is loaded.
        /// </summary>
        private static readonly string[] ClipNames = new string[] { "Clock1", "Clock2", "BellChimeAmbience" };

        /// <summary>
        /// Shared by every clock and filled by the first armed Start. An empty array stays cached,
        /// so if no clip is found, later clocks do not search again.
        /// </summary>
        private static AudioClip[] clips;
        /// <summary>
        /// Cache for Glassless.
        /// </summary>
        private static MeshBuilder glassless;

        private AudioSource src;
        private bool armed;
        private bool rung;
        private float nextCheck;

        internal static void Apply(Dungeon dungeon)
        {
            if (dungeon == null) return;
            int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
            int total = 0;
            int armedCount = 0;
            foreach (Transform marker in dungeon.GetComponentsInChildren<Transform>(true))
            {
                // Markers that already have a clock are skipped, so running Apply again adds no
                // second component and does not count them again.
                if (marker.name != MarkerName || marker.GetComponent<L0DClock>() != null) continue;
                L0DClock clock = marker.gameObject.AddComponent<L0DClock>();
                Vector3 p = marker.position;
                // Position is rounded to tenths and mixed with the round seed, so every machine
                // with the same seed arms the same clocks. For example, a marker at (1.23, 0,
                // 4.56) hashes the integers 12, 0 and 46. Integer overflow wraps here.
                int hash = seed
                    ^ Mathf.RoundToInt(p.x * Reach) * 73856093
                    ^ Mathf.RoundToInt(p.y * Reach) * 19349663
                    ^ Mathf.RoundToInt(p.z * Reach) * 83492791;
                clock.armed = new System.Random(hash).NextDouble() < ArmedShare;
                total++;
                if (clock.armed) armedCount++;
            }
            if (total > 0)
                Plugin.Log.LogInfo(string.Format("[L0DClock] {0} grandfather clock(s), {1} armed to chime this round.", total, armedCount));
        }

        private void Start()
        {
            // An unarmed clock turns off its Update at once and never adds an audio source.
            if (!armed)
            {
                enabled = false;
                return;
            }
            if (clips == null)
            {
                List<AudioClip> found = new List<AudioClip>();
                foreach (AudioClip clip in Resources.FindObjectsOfTypeAll<AudioClip>())
                {
                    if (clip != null && (clip.name == ClipNames[0] || clip.name == ClipNames[1]))
                        found.Add(clip);
                }
                // The bell ambience is searched for only when neither clock clip is loaded.
                if (found.Count == 0)
                {
                    foreach (AudioClip clip in Resources.FindObjectsOfTypeAll<AudioClip>())
                    {
                        if (clip != null && clip.name == ClipNames[2])
                            found.Add(clip);
                    }
                }
                clips = found.ToArray();
                Plugin.Log.LogInfo("[L0DClock] chime clips: " + (clips.Length != 0
                    ? string.Join(", ", System.Array.ConvertAll(clips, x => x.name))
                    : "none found"));
            }
            if (clips.Length == 0)
            {
                enabled = false;
                return;
            }
            src = gameObject.AddComponent<AudioSource>();
            // Fully 3D sound that falls off linearly from 2 m to silence at 28 m.
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 2f;
            src.maxDistance = 28f;
            src.playOnAwake = false;
            src.volume = 0.85f;
            Tile tile = GetComponentInParent<Tile>();
            Transform hum = tile != null ? tile.transform.Find("Hum") : null;
            // Routes the chime through the same mixer group as the tile's Hum source, when the
            // tile has one.
            if (hum != null && hum.TryGetComponent(out AudioSource humSource))
                src.outputAudioMixerGroup = humSource.outputAudioMixerGroup;
        }

        private void Update()
        {
            // Player distances are checked at most every 0.25 s, not every frame.
            if (rung || Time.time < nextCheck) return;
            nextCheck = Time.time + 0.25f;
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return;
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
                // Compares squared distances against 100, which is Reach squared, to avoid a
                // square root.
                if ((player.transform.position - transform.position).sqrMagnitude > Reach * Reach) continue;
                rung = true;
                // The clip index comes from the position, so the same clock always plays the same
                // clip. For example, x = 2 and z = 3 give 14 + 39 = 53, and 53 % 2 picks clip 1.
                int pick = Mathf.Abs(Mathf.RoundToInt(transform.position.x * 7f + transform.position.z * 13f)) % clips.Length;
                src.PlayOneShot(clips[pick]);
                enabled = false;
                return;
            }
        }

        // The clock model with its glass triangles cut out, found by their texture area or by near-black texels.
        private static MeshBuilder Glassless()
        {
            if (glassless != null) return glassless;
            MeshBuilder mesh = ModelLibrary.Mesh("grandfather_clock.mesh");
            if (mesh == null) return null;
            Texture2D tex = new Texture2D(2, 2);
            byte[] bytes = ModelLibrary.Bytes("grandfather_clock_albedo.jpg");
            if (bytes == null || !ImageConversion.LoadImage(tex, bytes, false))
            {
                Object.Destroy(tex);
                Plugin.Log.LogWarning("[L0DClock] clock texture unreadable: glass left in");
                return glassless = mesh;
            }
            bool Dark(Vector2 uv)
            {
                Color c = tex.GetPixelBilinear(uv.x, uv.y);
                // A texel counts as dark when its brightest channel is below 0.06.
                return Mathf.Max(c.r, Mathf.Max(c.g, c.b)) < 0.06f;
            }
            glassless = mesh.WithoutUv((a, b, c) =>
            {
                Vector2 mid = (a + b + c) / 3f;
                // A triangle is removed if its UV centroid lies in the glass rectangle, or if all
                // three corners and the centroid are dark.
                return InGlassRegion(mid) || Dark(a) && Dark(b) && Dark(c) && Dark(mid);
            }, out int removed);
            Object.Destroy(tex);
            Plugin.Log.LogInfo(string.Format("[L0DClock] glass removed from the clock model: {0} triangle(s).", removed));
            return glassless;
        }

        /// <summary>
        /// Checks whether a UV point lies in the open rectangle where the glass sits in the
        /// texture; points on the edges are outside.
        /// </summary>
        internal static bool InGlassRegion(Vector2 uv)
        {
            return uv.x > 0.6f && uv.x < 0.71f && uv.y > 0.82f && uv.y < 0.98f;
        }

        internal static FurniturePiece Piece(TileBuildContext ctx)
        {
            MeshBuilder model = Glassless();
            if (model != null)
            {
                FurniturePiece piece = new FurniturePiece("l0d_grandfather_clock");
                // Each clock is scaled by 0.96 to 1.04 and turned 180° about Y. The marker and
                // collider offsets are multiplied by the same scale so they stay aligned with the
                // model.
                float scale = ctx.Range(0.96f, 1.04f);
                piece.Model("l0d_grandfather_clock", model,
                    Matrix4x4.Rotate(Quaternion.Euler(0f, 180f, 0f)) * Matrix4x4.Scale(Vector3.one * scale));
                // Apply looks for this marker name to attach the chime.
                piece.AddMarker(MarkerName, new Vector3(0f, 1.75f * scale, 0.2f * scale), Vector2.one, 0f);
                piece.Collide(new Vector3(0f, 1.095f * scale, 0f), new Vector3(0.63f, 2.19f, 0.43f) * scale, 0f);
                return piece;
            }

            // Built from primitives when the model is missing.
            FurniturePiece b = new FurniturePiece("l0d_grandfather_clock");
            float w = 0.5f;
            float d = 0.3f;
            // Half the body depth, 0.13 m, which puts the glass panel just in front of the body's
            // face.
            float front = (d - 0.04f) / 2f;
            b.BevelBox("old_wood_dark", new Vector3(0f, 0.18f, 0f), new Vector3(w + 0.06f, 0.36f, d + 0.06f), 0.015f, null);
            b.BevelBox("old_wood_dark", new Vector3(0f, 0.96f, 0f), new Vector3(w - 0.06f, 1.2f, d - 0.04f), 0.01f, null);
            b.Box("home_window", new Vector3(0f, 1.02f, front + 0.004f), new Vector3(w - 0.2f, 0.85f, 0.006f), null);
            b.Rod("home_brass", new Vector3(0f, 1.5f, front - 0.03f), new Vector3(0f, 0.75f, front - 0.03f), 0.006f, 6, true);
            b.Cylinder("home_brass", new Vector3(0f, 0.72f, front - 0.05f), 0.07f, 0.02f, 16, true, false);
            b.BevelBox("old_wood_dark", new Vector3(0f, 1.585f, 0f), new Vector3(w + 0.02f, 0.05f, d + 0.02f), 0.01f, null);
            b.BevelBox("old_wood_dark", new Vector3(0f, 1.86f, 0f), new Vector3(w, 0.5f, d), 0.012f, null);
            b.Cylinder("home_trim", new Vector3(0f, 1.86f, d / 2f), 0.17f, 0.006f, 24, true, false);
            b.Box("furn_metal", new Vector3(0.04f, 1.89f, d / 2f + 0.012f), new Vector3(0.012f, 0.11f, 0.004f), Quaternion.Euler(0f, 0f, -40f));
            b.Box("furn_metal", new Vector3(-0.02f, 1.83f, d / 2f + 0.012f), new Vector3(0.01f, 0.08f, 0.004f), Quaternion.Euler(0f, 0f, 65f));
            b.BevelBox("old_wood_dark", new Vector3(0f, 2.15f, 0f), new Vector3(w + 0.06f, 0.08f, d + 0.05f), 0.01f, null);
            b.Lathe("home_brass", new Vector3(0f, 2.19f, 0f), new Vector2[]
            {
                new Vector2(0.03f, 0f),
                new Vector2(0.035f, 0.03f),
                new Vector2(0.012f, 0.07f),
                new Vector2(0.001f, 0.1f)
            }, 10, 0f);
            // Placed on the dial face, matching the marker on the model path.
            b.AddMarker(MarkerName, new Vector3(0f, 1.86f, d / 2f), Vector2.one, 0f);
            b.Collide(new Vector3(0f, 1.1f, 0f), new Vector3(w + 0.06f, 2.2f, d + 0.06f), 0f);
            return b;
        }
    }
}
