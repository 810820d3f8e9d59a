using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Called repeatedly; only sources this class paused are ever resumed, so sounds paused by the game
/// stay paused.
/// </summary>
internal static class ScrapAudioCull
{
  private const float Margin = 3f;
  private static readonly HashSet<AudioSource> paused = new();

  /// <summary>
  /// Pauses the looping sounds of grabbable objects that are farther from the listener than
  /// their maximum distance plus a small margin, and resumes them once the listener is back
  /// within range.
  /// </summary>
  internal static void Tick()
  {
    AudioListener? listener = StartOfRound.Instance != null ? StartOfRound.Instance.audioListener : null;
    if (listener == null)
    {
      return;
    }

    Vector3 at = listener!.transform.position;
    foreach (GrabbableObject obj in Object.FindObjectsOfType<GrabbableObject>())
    {
      if (obj == null)
      {
        continue;
      }

      foreach (AudioSource src in obj.GetComponentsInChildren<AudioSource>())
      {
        if (src == null || !src.loop || src.clip == null)
        {
          // Only looping sources with a clip are culled.
          continue;
        }

        float dist = src.maxDistance + Margin;
        // Squared distances avoid a square root per source; with maxDistance 20 the cut off is 23
        // units.
        bool away = (at - src.transform.position).sqrMagnitude > dist * dist;
        if (away && src.isPlaying)
        {
          src.Pause();
          paused.Add(src);
        }
        else if (!away && paused.Remove(src))
        {
          src.UnPause();
        }
      }
    }

    // Forget sources that were destroyed while paused.
    paused.RemoveWhere(s => s == null);
  }

  /// <summary>Resumes every source this paused and forgets them.</summary>
  internal static void ReleaseAll()
  {
    foreach (AudioSource src in paused)
    {
      if (src != null)
      {
        src.UnPause();
      }
    }

    paused.Clear();
  }
}
