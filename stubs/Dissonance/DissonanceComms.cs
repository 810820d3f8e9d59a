// Stand-in for Dissonance voice chat (the package is not available here): the local player's comms and the
// state of each speaking player.
using UnityEngine;

namespace Dissonance
{
    public class DissonanceComms : MonoBehaviour
    {
        public string LocalPlayerName { get; set; }
        public bool IsMuted { get; set; }
    }

    public class VoicePlayerState
    {
        public bool IsSpeaking { get; internal set; }
        public float Amplitude { get; internal set; }
    }
}
