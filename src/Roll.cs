/*
 * Turns a landing's map seed and level into a repeatable day roll. The two are folded into one
 * seed for System.Random, and Roll draws a kind, a percentage and a lore index from it in a fixed
 * order, so the same inputs and chances give the same day.
 */
using System;

namespace TimeDilation
{
    internal struct RollConfig
    {
        public int SlowChance;
        public int FastChance;
        public int SlowMin;
        public int SlowMax;
        public int FastMin;
        public int FastMax;
    }

    internal struct RollResult
    {
        public int Kind;
        public int DayPercent;
        public float Speed;
        public int LoreIndex;
    }

    internal static class RollMath
    {
        internal static int Seed(int randomMapSeed, int levelId)
            => randomMapSeed * 31 + levelId * 7919 + 1301;

        internal static RollResult Roll(int randomMapSeed, int levelId,
            RollConfig c, int slowLoreCount, int fastLoreCount)
        {
            RollResult result = new RollResult { Kind = DayKind.Normal, DayPercent = 0, Speed = 1f, LoreIndex = -1 };
            System.Random rng = new System.Random(Seed(randomMapSeed, levelId));
            double r = rng.NextDouble() * 100.0;

            // Fast gets first claim and slow is limited to what remains: fast 30 and slow 90
            // become 30 and 70, so r in [0,30) is short, [30,100) long, and no day stays normal.
            int fastChance = Clamp(c.FastChance, 0, 100);
            int slowChance = Clamp(c.SlowChance, 0, 100 - fastChance);

            if (r < fastChance)
            {
                int min = Math.Min(c.FastMin, c.FastMax);
                int max = Math.Max(c.FastMin, c.FastMax);
                // Picks a whole percentage between the bounds, both ends included; swapped bounds
                // are tolerated by the Min and Max above.
                int pct = min + (int)Math.Round(rng.NextDouble() * (max - min));
                pct = Clamp(pct, 1, 80);
                result.Kind = DayKind.Short;
                result.DayPercent = pct;
                // Percent 25 shortens the day by a quarter: speed 1/(1-0.25) ≈ 1.333.
                result.Speed = 1f / (1f - pct / 100f);
                result.LoreIndex = rng.Next(fastLoreCount);
            }
            else if (r < fastChance + slowChance)
            {
                int min = Math.Min(c.SlowMin, c.SlowMax);
                int max = Math.Max(c.SlowMin, c.SlowMax);
                int pct = min + (int)Math.Round(rng.NextDouble() * (max - min));
                pct = Clamp(pct, 1, 200);
                result.Kind = DayKind.Long;
                result.DayPercent = pct;
                // Percent 100 makes the day twice as long: speed 1/(1+1) = 0.5.
                result.Speed = 1f / (1f + pct / 100f);
                result.LoreIndex = rng.Next(slowLoreCount);
            }

            return result;
        }

        internal static int Clamp(int value, int min, int max)
        {
            if (value < min) value = min;
            else if (value > max) value = max;
            return value;
        }
    }
}
