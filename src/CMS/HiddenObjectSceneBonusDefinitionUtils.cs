/*
 * Answers star questions for bonus scenes through the shared scene helpers. It passes the bonus
 * definition's boundaries after its mode's score-modifier percentage is applied.
 */
using Rennelor;
using CMS;
using UnityEngine;

namespace CMS
{
	public class HiddenObjectSceneBonusDefinitionUtils
	{
	    public static int GetPointsUntilNextStar(HiddenObjectSceneBonusDefinition sceneDef, float currentStars)
	    {
	        // Each read of this property builds a new scaled array from the CMS settings.
	        var boundaries = sceneDef.ModifiedScoreBoundaries;

	        return HiddenObjectSceneDefinitionUtils.GetPointsUntilNextBoundary(currentStars, boundaries);
	    }

        public static float CalculateStarDeltaForScore(HiddenObjectSceneBonusDefinition sceneDef, float currentStarProgress, int score)
        {
            var boundaries = sceneDef.ModifiedScoreBoundaries;

            return HiddenObjectSceneDefinitionUtils.CalculateStarDeltaForScore(boundaries, currentStarProgress, score);
        }
	}
}
