/*
 * Holds a snapshot of one hidden object scene for display: its definition, optional bonus scene,
 * stars earned, points to the next star and state flags, all settable only from inside the struct.
 */
namespace Unicorn
{
    public struct HiddenObjectSceneEntry
    {
        public HiddenObjectSceneEntry(CMS.HiddenObjectSceneDefinition definition, Flag flags, float starsEarned, int pointsUntilNextStar, CMS.HiddenObjectBonusScene bonusScene = null)
        {
            Definition = definition;
            BonusScene = bonusScene;
            Flags = flags;
            StarsEarned = starsEarned;
            PointsUntilNextStar = pointsUntilNextStar;
        }

        [System.Flags]
        public enum Flag
        {
            /// <summary>
            /// Each flag is a separate bit (1, 2, 4, 8, 16), so any combination fits in one value.
            /// </summary>
            Locked                  = 1,
            Played                  = 2,
            IsBonus                 = 4,
            HasNewEvidence          = 8,
            IsRecentlyUnlocked      = (1 << 4)
        }

        public CMS.HiddenObjectSceneDefinition Definition { get; private set; }
        public CMS.HiddenObjectBonusScene BonusScene { get; private set; }
        public Flag Flags { get; private set; }
        public float StarsEarned { get; private set; }
        public int PointsUntilNextStar { get; private set; }

        /// <summary>
        /// True when any bit of the argument is set, so a combined mask matches if either flag is
        /// present.
        /// </summary>
        public bool IsSet(Flag flag) { return (Flags & flag) != 0; }

        /// <summary>
        /// Being a struct, this changes only the copy it is called on, not, for example, an entry
        /// read out of a list.
        /// </summary>
        public void Unset(Flag flag) { Flags = Flags & ~flag;  } 
    }
}
