/*
 * Lays out a row of five star indicators for a scene and fills each one from the total stars
 * earned. The first call clones the designer-placed first star four times, and later calls reuse
 * those stars.
 */
using UnityEngine;
using Unicorn;
using CMS;

namespace Unicorn.Scenes.CaseHub
{
    class SceneProgressIndicator : MonoBehaviour
    {
        const int kMaxStars = 5;

        [SerializeField] private StarProgressIndicator FirstStar;
        [SerializeField] private float StarOffset;

        /// <summary>
        /// Guards the cloning, so calling Init repeatedly updates the existing stars instead of
        /// adding more.
        /// </summary>
        private bool _starsCreated = false;
        private StarProgressIndicator[] _stars = new StarProgressIndicator[kMaxStars];

        public void Init(float starsEarned)
        {
            if (_starsCreated == false)
            {
                _stars[0] = FirstStar;
                // With the first star at x 0.5 and StarOffset 1, the clones are placed at x 1.5,
                // 2.5, 3.5 and 4.5, with y and z at zero.
                float spacing = FirstStar.transform.localPosition.x + StarOffset;
                for (int i = 1; i < kMaxStars; ++i)
                {
                    _stars[i] = Instantiate(FirstStar);
                    _stars[i].transform.parent = FirstStar.transform.parent;
                    _stars[i].transform.localPosition = new Vector3(spacing, 0f, 0f);
                    spacing += StarOffset;
                }

                _starsCreated = true;
            }

            // Update current stars
            for (int i = 0; i < kMaxStars; ++i)
            {
                // Set to complete/incomplete
                float progress = HiddenObjectSceneDefinitionUtils.GetProgressForStar(i, starsEarned);
                _stars[i].Init(progress);
            }
        }
    }
}
