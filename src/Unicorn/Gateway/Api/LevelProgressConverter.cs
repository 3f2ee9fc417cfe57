using System;
using System.Collections.Generic;

namespace Unicorn.Gateway.Api
{
    /// <summary>
    /// Turns experience into level progress: whole levels completed plus the fraction of the
    /// current level. thresholds[i] is the experience needed to finish level i + 1; experience
    /// past the last level is returned as overflow.
    /// </summary>
    public static class LevelProgressConverter
    {
        public struct LevelProgress
        {
            /// <summary>Level progress gained (to add to the progress passed in).</summary>
            public float Progress;

            public int XpOverflow;
        }

        public static LevelProgress ConvertXpToLevelProgress(float currentLevelProgress, int xp, IList<int> thresholds)
        {
            int count = thresholds.Count;
            int level = Math.Max(0, Math.Min((int)Math.Floor(currentLevelProgress), count));
            double xpInLevel = level < count ? (currentLevelProgress - level) * thresholds[level] : 0.0;
            double total = xpInLevel + xp;
            while (level < count && total >= thresholds[level])
            {
                total -= thresholds[level];
                level++;
            }

            LevelProgress result = new LevelProgress();
            if (level >= count)
            {
                result.Progress = Math.Max(0f, count - currentLevelProgress);
                result.XpOverflow = (int)Math.Round(total);
            }
            else
            {
                result.Progress = (float)(level + total / thresholds[level]) - currentLevelProgress;
            }
            return result;
        }

        /// <summary>
        /// Experience needed to finish the given level (1 = first level); levels past the table use
        /// its last entry.
        /// </summary>
        public static int GetXpInLevel(int level, IList<int> thresholds)
        {
            if (thresholds.Count == 0)
            {
                return 0;
            }
            return thresholds[Math.Max(0, Math.Min(level - 1, thresholds.Count - 1))];
        }
    }
}
