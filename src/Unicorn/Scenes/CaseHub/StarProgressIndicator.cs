/*
 * Shows one star as either complete or partly filled. A ratio of 1 or more shows the active node;
 * a lower ratio shows the inactive node with a progress bar and, above zero, a floored percentage
 * label.
 */
using UnityEngine;
using Unicorn;
using Localisation;
using System;

namespace Unicorn.Scenes.CaseHub
{
    class StarProgressIndicator : MonoBehaviour
    {
        [SerializeField] private GameObject ActiveNode;
        [SerializeField] private GameObject InactiveNode;
        [SerializeField] private tk2dUIProgressBar Progress;
        [SerializeField] private TMPro.TextMeshPro ProgressText;

        public void Init(float completionRatio)
        {
            // Clamping makes negative input behave as 0 and anything above 1 behave as complete.
            completionRatio = Mathf.Clamp01(completionRatio);

            ActiveNode.SetActive(false);
            InactiveNode.SetActive(false);

            if (completionRatio < 1f)
            {
                // Incomplete
                // Update Progress
                InactiveNode.SetActive(true);
                Progress.Value = completionRatio;
                if (completionRatio > 0f)
                {
                    // Display Progress Percentage
                    if (ProgressText != null)
                    {
                        string progressPercentage = Localiser.Localise("progress_bar_percentage_format");
                        // The localised format is filled with the floored percentage, so 0.456
                        // gives 45.
                        ProgressText.text = string.Format(progressPercentage, Mathf.FloorToInt(100f * completionRatio));
                        ProgressText.gameObject.SetActive(true);
                    }
                }
                else
                {
                    // ProgressText is optional, so every use checks it for null.
                    if (ProgressText != null)
                    {
                        ProgressText.gameObject.SetActive(false);
                    }
                }
            }
            else
            {
                ActiveNode.SetActive(true);
                if (ProgressText != null)
                {
                    ProgressText.gameObject.SetActive(false);
                }
            }
        }
    }
}
