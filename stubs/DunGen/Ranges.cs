// Stand-in for DunGen's value ranges (DunGen is not available here): inclusive integer and float ranges
// with a seeded pick.
using System;

namespace DunGen
{
    [Serializable]
    public class IntRange
    {
        public int Min;
        public int Max;

        public IntRange() { }
        public IntRange(int min, int max) { Min = min; Max = max; }

        /// <summary>A value from Min to Max, both included.</summary>
        public int GetRandom(System.Random random) => Max <= Min ? Min : random.Next(Min, Max + 1);

        public override string ToString() => Min + " - " + Max;
    }

    [Serializable]
    public class FloatRange
    {
        public float Min;
        public float Max;

        public FloatRange() { }
        public FloatRange(float min, float max) { Min = min; Max = max; }

        public float GetRandom(System.Random random) => Min + (float)random.NextDouble() * (Max - Min);

        public override string ToString() => Min + " - " + Max;
    }
}
