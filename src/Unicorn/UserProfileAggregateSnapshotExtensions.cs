/*
 * Reads per-case values from a profile snapshot with fallbacks, so callers get zero instead of a
 * lookup failure when a case or scene has no data yet.
 */
using Unicorn.Gateway.Api.Dto;

namespace Unicorn
{
    public static class UserProfileAggregateSnapshotExtensions
    {
        public static int GetCaseCurrency(this UserProfileAggregateSnapshot snapshot, string caseId)
        {
            if (snapshot.Cases.ContainsKey(caseId))
            {
                CaseData caseData = snapshot.Cases[caseId];
                return caseData.CaseCurrency;
            }
            // Cases that are not in the snapshot count as holding no currency.
            return 0;
        }

        public static float GetStarProgress(this UserProfileAggregateSnapshot snapshot, string caseId, string sceneId)
        {
            // Zero is returned at every missing level: no case table, no case, no scene table or
            // no scene.
            if (snapshot.Cases == null)
            {
                return 0f;
            }
            if (snapshot.Cases.ContainsKey(caseId))
            {
                CaseData caseData = snapshot.Cases[caseId];
                if (caseData.Scenes == null)
                {
                    return 0f;
                }
                if (caseData.Scenes.ContainsKey(sceneId))
                {
                    SceneData sceneData = caseData.Scenes[sceneId];
                    return sceneData.StarProgress;
                }
            }
            return 0f;
        }
    }
}
