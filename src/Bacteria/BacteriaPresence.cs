namespace BackroomsLevel0.Bacteria
{
    // How a player gives themselves away to the Bacteria, as the noise id it is heard under.
    internal static class BacteriaPresence
    {
        // A player speaking: the game's noise id for a voice, the one BacteriaHearing relays from clients.
        internal const int Voice = BacteriaHearing.VoiceNoise;
    }
}
