/*
 * Holds the Still Life's tunable settings as BepInEx config entries, grouped into sections of the
 * config file. Bind creates every entry; until it runs, each field is null and reading its Value
 * throws. StillLifeBehaviour reads the height entry when a Still Life starts and the voice entries
 * each time a click is rolled, so a changed voice value shows on the next click rolled.
 */
using BepInEx.Configuration;

namespace BackroomsLevel0.StillLife
{
    internal static class StillLifeConfig
    {
        internal static ConfigEntry<int> VanillaRarity;
        internal static ConfigEntry<int> MaxPerRound;
        internal static ConfigEntry<float> ExtraHeight;
        /// <summary>
        /// Read by ApplyRandomHeight, which first raises it to the base factor with Math.Max, so a
        /// value below the base factor gives no extra height; it then lerps between the two, e.g. a
        /// base factor of 1.2, this at 1.309 and a roll of 0.5 give 1.2545, a scale of about 1.045
        /// on the stretch axis.
        /// </summary>
        internal static ConfigEntry<float> MaxStretch;
        /// <summary>
        /// NextGap uses this pair while chasing and the idle pair otherwise; it lifts the maximum
        /// to the minimum, so a maximum set below its minimum gives a fixed gap, and with 5 and 14
        /// a roll of 0.5 gives 9.5 s.
        /// </summary>
        internal static ConfigEntry<float> VoiceIntervalMin;
        internal static ConfigEntry<float> VoiceIntervalMax;
        internal static ConfigEntry<float> IdleIntervalMin;
        internal static ConfigEntry<float> IdleIntervalMax;
        /// <summary>
        /// Lerped by a roll between 0 and 1, so a minimum set above the maximum still works, only
        /// with the ends swapped.
        /// </summary>
        internal static ConfigEntry<float> VoicePitchMin;
        internal static ConfigEntry<float> VoicePitchMax;
        internal static ConfigEntry<float> VoiceVolume;
        /// <summary>
        /// Compared as roll &lt; value against a roll in [0, 1), so 0 never stretches and 1 always
        /// does; ReversedChance is rolled separately and applied after the stretch, so one click
        /// can be both.
        /// </summary>
        internal static ConfigEntry<float> StretchChance;
        internal static ConfigEntry<float> StretchMin;
        internal static ConfigEntry<float> StretchMax;
        internal static ConfigEntry<float> StretchPitchMin;
        internal static ConfigEntry<float> StretchPitchMax;
        internal static ConfigEntry<float> ReversedChance;
        internal static ConfigEntry<float> RunSeconds;
        internal static ConfigEntry<float> WindedSeconds;

        // Held item is not configurable: always random.
        internal static string ForcedHeldItem => "Random";

        /// <summary>
        /// Must run before any entry is read. The section and key strings are the names stored in
        /// the config file; renaming one makes BepInEx bind a fresh entry at its default value.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            VanillaRarity = cfg.Bind("Still Life", "VanillaInteriorRarity", 1,
                "Spawn weight of the Crewmate Still Life inside other (vanilla or modded) interiors, next to the moon's own enemies. 1 = very rare, 0 = never. In The Complex it takes over the Masked's spawn weight instead.");
            MaxPerRound = cfg.Bind("Still Life", "MaxPerRound", 2,
                "Most Crewmate Still Lifes that can spawn in one round (its enemy type's MaxCount). It was copied from the Masked's, which let six or more turn up on one moon.");
            ExtraHeight = cfg.Bind("Still Life Body", "ExtraHeight", 0.35f,
                "Shortest a Still Life stands, in metres taller than a player. The body is stretched vertically only. Takes effect after restarting the game.");
            MaxStretch = cfg.Bind("Still Life Body", "MaxStretch", 1.309f,
                "Tallest a Still Life can be, as a vertical stretch of the player body (1.309 is about 0.75 m taller than a player). Each one rolls a height between ExtraHeight and this.");
            VoiceIntervalMin = cfg.Bind("Still Life Voice", "IntervalMin", 5f,
                "Shortest gap between walkie clicks while it is chasing someone (s).");
            VoiceIntervalMax = cfg.Bind("Still Life Voice", "IntervalMax", 14f,
                "Longest gap between walkie clicks while it is chasing someone (s).");
            IdleIntervalMin = cfg.Bind("Still Life Voice", "IdleIntervalMin", 60f,
                "Shortest gap between clicks while it isn't chasing anyone (s): rare, so it can pass for a real player.");
            IdleIntervalMax = cfg.Bind("Still Life Voice", "IdleIntervalMax", 180f,
                "Longest gap between clicks while it isn't chasing anyone (s).");
            VoicePitchMin = cfg.Bind("Still Life Voice", "PitchMin", 0.65f,
                "Lowest random pitch of a normal click.");
            VoicePitchMax = cfg.Bind("Still Life Voice", "PitchMax", 1.35f,
                "Highest random pitch of a normal click.");
            VoiceVolume = cfg.Bind("Still Life Voice", "Volume", 1f,
                "Volume of the clicks.");
            StretchChance = cfg.Bind("Still Life Voice", "StretchedChance", 0.20f,
                "Share of clicks (0-1) that come out unnaturally stretched out and pitched down.");
            StretchMin = cfg.Bind("Still Life Voice", "StretchMin", 2.5f,
                "Shortest stretch: how many times longer than the real click.");
            StretchMax = cfg.Bind("Still Life Voice", "StretchMax", 4.5f,
                "Longest stretch.");
            StretchPitchMin = cfg.Bind("Still Life Voice", "StretchedPitchMin", 0.80f,
                "Lowest pitch of a stretched click.");
            StretchPitchMax = cfg.Bind("Still Life Voice", "StretchedPitchMax", 0.93f,
                "Highest pitch of a stretched click.");
            ReversedChance = cfg.Bind("Still Life Voice", "ReversedChance", 0.15f,
                "Share of clicks (0-1) that play backwards (stretched or normal ones alike).");
            RunSeconds = cfg.Bind("Still Life Chase", "RunSeconds", 4f,
                "How long it can run before it is winded (s). A player can sprint for about 5 s when carrying nothing.");
            WindedSeconds = cfg.Bind("Still Life Chase", "WindedSeconds", 8f,
                "How long it must walk once winded before it can run again (s). A player needs about 9 s of walking to refill their sprint.");
        }

        /// <summary>
        /// Builds a new array on each read holding the same entry objects Bind made, so reading it
        /// before Bind yields nulls; it covers the body and voice entries but not the spawn or
        /// chase ones.
        /// </summary>
        internal static ConfigEntryBase[] LockedInShip => new ConfigEntryBase[]
        {
            ExtraHeight, MaxStretch,
            VoiceIntervalMin, VoiceIntervalMax,
            IdleIntervalMin, IdleIntervalMax,
            VoicePitchMin, VoicePitchMax,
            StretchChance, StretchMin, StretchMax, StretchPitchMin, StretchPitchMax,
            ReversedChance,
        };
    }
}
