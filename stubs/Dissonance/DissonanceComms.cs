// Stand-in for Dissonance voice chat (the package is not available here): the local player's comms and the
// state of each player in the session. No audio is captured here, so nobody is ever heard speaking.
using System.Collections.Generic;
using UnityEngine;

namespace Dissonance
{
    public class DissonanceComms : MonoBehaviour
    {
        private readonly List<VoicePlayerState> players = new List<VoicePlayerState>();

        public string LocalPlayerName { get; set; } = "Player";
        public bool IsMuted { get; set; }

        /// <summary>The state of the named player; the local player's is made on first ask.</summary>
        public VoicePlayerState FindPlayer(string playerId)
        {
            var state = players.Find(p => p.Name == playerId);
            if (state == null && playerId == LocalPlayerName)
            {
                state = new VoicePlayerState(playerId);
                players.Add(state);
            }
            return state;
        }
    }

    public class VoicePlayerState
    {
        public VoicePlayerState(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public bool IsSpeaking { get; internal set; }
        public float Amplitude { get; internal set; }
    }
}
