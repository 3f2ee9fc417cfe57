/*
 * Turns per-star point thresholds into star progress math and picks per-star settings for a hidden
 * object scene. Threshold arrays are built from each progression step's scaled points, or passed
 * in ready made. They are read cumulatively: entry N is the score for star N+1, and a fractional
 * star count means a share of the way through the current bucket. Other helpers choose the
 * progression step, items and find count for a star total, or map a sprite id to a display name.
 */
using System;
using System.Linq;

using Rennelor;
using CMS;
using UnityEngine;

namespace CMS
{
    public class HiddenObjectSceneDefinitionUtils
    {
        /// <summary>
        /// Returns the points left to the next whole star, or -1 once every boundary is passed.
        /// E.g. boundaries [100, 300] at 0.25 stars give lower 0, upper 100 and position 25, so 75
        /// are left.
        /// </summary>
        public static int GetPointsUntilNextBoundary(float currentStars, int[] boundaries)
        {
            int integerStars = (int)currentStars;

            // integer stars is always rounded down
            // indexed at 0 but stars are indexed at 1. the alignment is such that it is correct to look for the "next" value in the boundaries array based on the rounded down number of stars
            // ie. if we are at 1.5 stars, the correct index will be 1
            if (integerStars >= boundaries.Length)
            {
                // maxed out, we don't need to know this
                return -1;
            }
            
            int currentAbsoluteProgress = 0;
            int lowerBound = 0;
            // Below one star the bucket starts at zero points, since there is no earlier boundary.
            if (integerStars > 0)
            {
                lowerBound = boundaries[integerStars - 1];
            }

            int upperBound = boundaries[integerStars];

            int rangeLength = upperBound - lowerBound;

            float decimalProgress = currentStars - (float)Math.Truncate(currentStars);
            currentAbsoluteProgress = lowerBound + (int)(rangeLength * decimalProgress);
            int amountLeft = upperBound - currentAbsoluteProgress;

            return amountLeft;
        }

        /// <summary>
        /// Clamps to the last step, so star totals past the list reuse the final step. An empty
        /// list gives index -1 and the array access throws, as does a negative star count.
        /// </summary>
        public static ProgressionDefinition GetProgressionDefinitionFromStarsEarned(HiddenObjectSceneDefinition hiddenObjectSceneDefinition, int starsEarned)
        {
            int index = Math.Min(hiddenObjectSceneDefinition.Progression.Length - 1, starsEarned);
            return hiddenObjectSceneDefinition.Progression[index];
        }

        public static HiddenObjectSceneItems GetItemsFromStarsEarned(HiddenObjectSceneDefinition hiddenObjectSceneDefinition, int starsEarned)
        {
            return GetProgressionDefinitionFromStarsEarned(hiddenObjectSceneDefinition, starsEarned).ItemsToDisplay;
        }

        public static int GetPointsUntilNextStar(HiddenObjectSceneDefinition hiddenObjectSceneDefinition, float currentStars)
        {
            var boundaries = GetScoreBoundaries(hiddenObjectSceneDefinition);

            return GetPointsUntilNextBoundary(currentStars, boundaries);
        }

        /// <summary>
        /// Builds a new array from each step's scaled threshold. It reads the CMS settings and
        /// throws if they are not loaded.
        /// </summary>
        private static int[] GetScoreBoundaries(HiddenObjectSceneDefinition sceneDef)
        {
            var boundaries = new int[sceneDef.Progression.Length];
            for (int ix = 0; ix < boundaries.Length; ++ix)
            {
                boundaries[ix] = sceneDef.Progression[ix].ModifiedPointsToUnlockStars;
            }
            return boundaries;
        }

        public static float CalculateStarDeltaForScore(HiddenObjectSceneDefinition sceneDef, float currentStarProgress, int score)
        {
            var boundaries = GetScoreBoundaries(sceneDef);

            return CalculateStarDeltaForScore(boundaries, currentStarProgress, score);
        }

        /// <summary>
        /// Returns the fractional stars a score adds on top of the current progress, walking
        /// buckets from the current star. Traced with factor 1, boundaries [100, 300, 600],
        /// progress 0.5 and score 200: the first bucket spans 0 to 99, so the position is 49 and
        /// the target is 249. The first bucket adds 51/99, about 0.52, then 249 falls in the 100 to
        /// 299 bucket and adds 149/199, about 0.75, for a delta near 1.26.
        /// </summary>
        public static float CalculateStarDeltaForScore(int[] boundaries, float currentStarProgress, int score)
        {
            var factor = MainController.Instance.HappyHourController.GetStarProgressFactor();
            // The score is scaled by the happy hour progress factor and rounded up to whole
            // points. Despite its name, this value is a point count.
            var stars = (int) Math.Ceiling(score * factor);
            var integerStarsEarned = Mathf.FloorToInt(currentStarProgress);

            if (integerStarsEarned >= boundaries.Length)
            {
                // we're already at some uberstars or something -- returning 0 in that case
                return 0;
            }

            // let's figure out where we are on the curve
            // we have the integer star component, and we have the current progress. we need to use the original boundaries array and the integer stars to get the precise values on the score curve

            // this is the fraction of a star we have progressed into the current star
            var partialStarProgress = currentStarProgress - Math.Truncate(currentStarProgress);

            var lowerBucketBoundaryTypical = boundaries[integerStarsEarned];
            // Buckets end one point below the next boundary, so a bucket up to a boundary of 100
            // spans 99 points in the ratios below.
            var integerLowerBucketBoundary = lowerBucketBoundaryTypical - 1;
            var integerLowerBucketLowerBoundary = 0;

            if (integerStarsEarned > 0)
            {
                integerLowerBucketLowerBoundary = boundaries[integerStarsEarned - 1];
            }

            var lowerBoundaryInSamePointsAsStar = integerLowerBucketBoundary - integerLowerBucketLowerBoundary;
            var scoreDistanceTravelledIntoBucket = (int) (lowerBoundaryInSamePointsAsStar*partialStarProgress);
            var absoluteScorePosition = integerLowerBucketLowerBoundary + scoreDistanceTravelledIntoBucket;
            var newAbsoluteScorePosition = absoluteScorePosition + stars;

            var starDelta = 0f;

            var lowerBucketStartPosition = absoluteScorePosition;
            var lowerBucketEndPosition = integerLowerBucketBoundary;
            var sameBucketBoundaries = lowerBoundaryInSamePointsAsStar;
            // Each pass ends inside the current bucket, credits the rest of the starting bucket,
            // or credits one full star for a bucket passed over. If the target runs past the last
            // boundary, the loop ends without credit beyond it.
            for (int ix = integerStarsEarned; ix < boundaries.Length;)
            {
                // if the new absolute score position is before the next stage value, then we know that we've reached our new star position
                if (newAbsoluteScorePosition < lowerBucketEndPosition)
                {
                    var pointsGained = newAbsoluteScorePosition - lowerBucketStartPosition;
                    starDelta += (float) pointsGained/sameBucketBoundaries;
                    break;
                }
                else if (ix == integerStarsEarned)
                {
                    var pointsGainedInStart = lowerBucketBoundaryTypical - lowerBucketStartPosition;
                    var lowerBucketStarFraction = (float) pointsGainedInStart / sameBucketBoundaries;
                    starDelta += lowerBucketStarFraction;
                }
                else
                {
                    starDelta += 1;
                }

                // The next bucket starts one point after the previous bucket's end and ends one
                // point before its own boundary.
                if (++ix < boundaries.Length)
                {
                    var proposedBucketStart = lowerBucketEndPosition + 1;
                    lowerBucketStartPosition = proposedBucketStart;
                    lowerBucketEndPosition = boundaries[ix] - 1;
                    sameBucketBoundaries = lowerBucketEndPosition - lowerBucketStartPosition;
                }
            }

            return starDelta;
        }

        /// <summary>
        /// Gives the fill of one star slot for a fractional total. With starCount 2.4, stars 0 and
        /// 1 give 1, star 2 gives about 0.4 and star 3 gives 0.
        /// </summary>
        public static float GetProgressForStar(int star, float starCount)
        {
            int completeStars = (int) starCount;
            if (star < completeStars)
            {
                return 1f;
            }
            else if (star > completeStars)
            {
                return 0f;
            }
            else
            {
                double starAsDouble = starCount;
                return (float) (starAsDouble - Math.Truncate(starAsDouble));
            }
        }

        /// <summary>
        /// A step's own find count is used only below five stars and only while such a step exists.
        /// Otherwise the scene's find count applies, unlike the clamp to the last step used for
        /// items.
        /// </summary>
        public static int CalculateNumberOfItemsToFind(HiddenObjectSceneDefinition hiddenObjectSceneDefinition, int starsEarned)
        {
            int amountToFind = 0;
            if (starsEarned < 5)
            {
                if (starsEarned < hiddenObjectSceneDefinition.Progression.Length)
                {
                    amountToFind = hiddenObjectSceneDefinition.Progression[starsEarned].AmountOfItemsToFind;
                }
                else
                {
                    amountToFind = hiddenObjectSceneDefinition.AmountOfItemsToFind;
                }
            }
            else
            {
                amountToFind = hiddenObjectSceneDefinition.AmountOfItemsToFind;
            }

            return amountToFind;
        }

        /// <summary>
        /// Searches the displayed items first, then the clues, and returns the first match. A
        /// matching clue without a clue reference returns an empty string, as does no match at all.
        /// </summary>
        public static string GetDisplayNameFromSpriteId(HiddenObjectSceneDefinition hiddenObjectSceneDefinition, string spriteId)
        {
            var itemsGroup = hiddenObjectSceneDefinition.ItemsToDisplay;
            foreach (var item in itemsGroup.Items)
            {
                if (item.SpriteId == spriteId)
                {
                    return item.DisplayName;
                }
            }

            foreach (var clue in hiddenObjectSceneDefinition.Clues)
            {
                if (clue.SpriteId == spriteId)
                {
                    var clueDefinition = clue.Clue;
                    return clueDefinition != null ? clueDefinition.Name : string.Empty;
                }
            }

            return string.Empty;
        }
    }
}
