using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// A quiet looping water sound for a pool, played from one spot a little above the middle of
/// its surface, occluded and culled like the interior's other sounds.
/// </summary>
internal sealed class PoolSlosh : MonoBehaviour
{
  public const string Name = "PoolSlosh";

  /// <param name="r">The pool's area.</param>
  /// <param name="y">The top surface of the pool.</param>
  public static void Build(TileBuildContext ctx, Rect r, float y)
  {
    // A tile local spot 0.3 above the middle of the pool's surface.
    GameObject h = ctx.Child(Name, new Vector3(r.center.x, y + 0.3f, r.center.y), null, 0);
    AudioSource src = h.AddComponent<AudioSource>();
    src.playOnAwake = false;
    src.loop = true;
    src.spatialBlend = 1f;
    src.rolloffMode = AudioRolloffMode.Linear;
    // Full volume within half the pool's shorter side, at least 2 units; a 6 by 10 pool gives 3
    // units and fades out by 17.
    src.minDistance = Mathf.Max(2f, Mathf.Min(r.width, r.height) * 0.5f);
    src.maxDistance = Mathf.Max(r.width, r.height) * 0.5f + 12f;
    src.volume = 0.45f;
    src.dopplerLevel = 0f;
    AudioOcclusion.Add(h, false);
    AudioCull.Add(h, 210);
    h.AddComponent<PoolSlosh>();
  }

  private void Start()
  {
    AudioSource src = GetComponent<AudioSource>();
    if (src == null || HumLibrary.PoolWater == null)
    {
      return;
    }

    src.clip = HumLibrary.PoolWater;
    // The salts 81 and 82 keep pitch and start time from sharing one draw for the same spot.
    src.pitch = SharedRandom.Range(transform.position, 81, 0.94f, 1.04f);
    src.time = SharedRandom.LoopTime(transform.position, 82, src.clip.length);
    src.Play();
  }
}
