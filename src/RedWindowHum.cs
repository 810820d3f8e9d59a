/*
 * Build sets up a looping, fully 3D, linearly fading audio source at a red window, with occlusion
 * and culling helpers, and stores which take to play. Start later picks the clip and sets pitch
 * and start offset from the object's position, so every window sounds a little different.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    // A looped, occluded warble at a red window. Each window picks its own pitch and loop
    // offset from its position, so neighbouring windows do not play in step.
    internal sealed class RedWindowHum : MonoBehaviour
    {
        public const string Name = "RedWindowHum";
        public int Take;

        public static void Build(TileBuildContext ctx, Vector3 at, int take)
        {
            GameObject go = ctx.Child(Name, at, null, 0);
            AudioSource a = go.AddComponent<AudioSource>();
            a.playOnAwake = false;
            a.loop = true;
            a.spatialBlend = 1f;
            a.rolloffMode = AudioRolloffMode.Linear;
            a.minDistance = 3f;
            a.maxDistance = 20f;
            a.volume = 0.42f;
            a.dopplerLevel = 0f;
            AudioOcclusion.Add(go, false, false);
            AudioCull.Add(go, 210);
            RedWindowHum h = go.AddComponent<RedWindowHum>();
            h.Take = take;
        }

        private void Start()
        {
            AudioSource a = GetComponent<AudioSource>();
            // A nonzero take prefers the second warble; either choice falls back to the other clip
            // if that one is missing.
            AudioClip c = Take != 0
                ? (HumLibrary.Warble2 ?? HumLibrary.Warble1)
                : (HumLibrary.Warble1 ?? HumLibrary.Warble2);
            // With no source or no clip loaded, the window stays silent.
            if (a == null || c == null)
                return;
            a.clip = c;
            // Pitch and start offset each use a different salt with the same position, so the two
            // values are drawn separately.
            a.pitch = SharedRandom.Range(transform.position, 0x7E1, 0.96f, 1.03f);
            a.time = SharedRandom.LoopTime(transform.position, 0x7E2, c.length);
            a.Play();
        }
    }
}
