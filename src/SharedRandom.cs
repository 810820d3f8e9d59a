using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Random values that every client computes the same way: each is derived from a hash of a
/// position, a salt and the round's map seed, so no state is kept.
/// </summary>
internal static class SharedRandom
{
  /// <summary>The shared clock that loop positions follow.</summary>
  public static double Clock => MusicSpeaker.Clock;

  /// <summary>The same integer on every client for the same spot.</summary>
  public static int Seed(Vector3 p, int salt)
  {
    int round = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
    // Positions rounded to 0.1 units so tiny float drift between clients gives the same hash; the
    // sums may overflow and wrap.
    int pos = Mathf.RoundToInt(p.x * 10f) * 73856093 ^ Mathf.RoundToInt(p.y * 10f) * 19349663 ^ Mathf.RoundToInt(p.z * 10f) * 83492791;
    // The same spot and salt give a new value each round.
    return round * 31 + pos + salt * 40503;
  }

  /// <summary>A number in [0, 1) that matches on every client.</summary>
  public static float Value(Vector3 p, int salt)
  {
    return (float)new System.Random(Seed(p, salt)).NextDouble();
  }

  /// <summary>A number in [min, max) that matches on every client.</summary>
  public static float Range(Vector3 p, int salt, float min, float max)
  {
    return min + Value(p, salt) * (max - min);
  }

  /// <summary>
  /// A time into a clip that matches on every client: the shared clock plus a per spot
  /// offset, wrapped to the clip's length.
  /// </summary>
  public static float LoopTime(Vector3 p, int salt, float length)
  {
    // Clips of 0.05 s or less always start at 0.
    if (length <= 0.05f)
    {
      return 0f;
    }

    double t = (Clock + Value(p, salt) * length) % length;
    // The clock may be negative, so the remainder is shifted up; the clamp keeps 0.05 s before the
    // end.
    return Mathf.Clamp((float)(t < 0 ? t + length : t), 0f, length - 0.05f);
  }
}
