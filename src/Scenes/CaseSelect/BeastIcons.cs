/*
 * Shows a case's quest medal as bronze, silver and gold progress bars, either set straight to a
 * value or animated up through the tiers. Each IconData wraps one bar with its percent label and
 * holder, and its tween length scales with the percent reached. Chained completion actions hide
 * the finished tier, play a medal flash and start the next tier's tween. Init chooses between
 * hiding everything, a static display and the animation.
 */
using System;
using System.Collections;
using CMS;
using TMPro;
using UnityEngine;

namespace Scenes.CaseSelect {
    public class BeastIcons : MonoBehaviour {

        [Serializable]
        public class IconData {

            [SerializeField] GameObject Holder = null;
            [SerializeField] tk2dUIProgressBar Fill = null;
            [SerializeField] TextMeshPro PercentageText = null;

            const float kTweenTime = 1.0f;

            int _lastPercent = -1;

            /// <summary>
            /// Takes a value from 0 to 100 and maps it to the bar's 0 to 1. The label is rewritten
            /// only when the rounded-up value changes, so 42.1 and 42.9 both show 43 and set the
            /// text once.
            /// </summary>
            public void SetPercentFilled(float percent) {
                if (Fill != null) {
                    Fill.Value = percent / 100f;
                }
                if (PercentageText != null) {
                    int newPercentVal = Mathf.CeilToInt(percent);
                    if (newPercentVal != _lastPercent) {
                        _lastPercent = newPercentVal;
                        PercentageText.text = Localisation.Localiser.Localise(Localisation.LocString.Percentage_completion, newPercentVal.ToString());
                    }
                }
            }

            public void SetActive(bool active) {
                if (Holder != null) {
                    Holder.SetActive(active);
                }
            }

            public void TweenToValue(GameObject parentObj, float percent, Action onComplete) {
                SetActive(true);
                // A full bar takes kTweenTime, so tweening to 60 lasts 0.6 seconds.
                var timeToPlay = kTweenTime * (percent / 100f);
                var tween = LeanTween.value(parentObj, 0f, percent, timeToPlay);
                tween.setOnUpdate((float value) => {
                    SetPercentFilled(value);
                });
                if (onComplete != null) {
                    tween.setOnComplete(onComplete);
                }
            }

            public Vector3 GetSpritePos() {
                if (Fill != null && Fill.clippedSpriteBar != null) {
                    return Fill.clippedSpriteBar.transform.position;
                }
                // Falls back to the holder when there is no clipped bar.
                return Holder.transform.position;
            }
        }

        [SerializeField] IconData Gold = null;
        [SerializeField] IconData Silver = null;
        [SerializeField] IconData Bronze = null;
        [SerializeField] tk2dSprite Backing = null;

        private void SetBackingState(bool active) {
            if (Backing != null) {
                Backing.gameObject.SetActive(active);
            }
        }

        public void Init(Quest.QuestTier curTier, int percentageComplete, bool alreadyInitialisedOnce, bool fullyComplete) {
            // A Complete tier that is not fully complete is replayed as Gold at 100, so a first
            // run animates bronze to silver to gold in full.
            bool forceFullTween = (curTier == Quest.QuestTier.Complete && fullyComplete == false);

            if(forceFullTween){ 
                percentageComplete = 100;
                curTier = Quest.QuestTier.Gold; //This is so it will tween from silver->gold instead 
            }

            if (curTier == Quest.QuestTier.Entered) {
                Bronze.SetActive(false);
                Silver.SetActive(false);
                Gold.SetActive(false);
                SetBackingState(false);
            } else if (alreadyInitialisedOnce || curTier == Quest.QuestTier.Complete) {
                Bronze.SetActive(curTier == Quest.QuestTier.Bronze);
                Silver.SetActive(curTier == Quest.QuestTier.Silver);
                Gold.SetActive(curTier == Quest.QuestTier.Gold);
                SetBackingState(curTier != Quest.QuestTier.Complete);
                switch (curTier) {
                    case Quest.QuestTier.Bronze:
                        Bronze.SetPercentFilled(percentageComplete);
                        break;
                    case Quest.QuestTier.Silver:
                        Silver.SetPercentFilled(percentageComplete);
                        break;
                    case Quest.QuestTier.Gold:
                        Gold.SetPercentFilled(percentageComplete);
                        break;
                }
            } else {
                SetBackingState(true); //Make sure backing is active for the animation
                // Bronze fills only to the percentage in the bronze tier; in higher tiers it fills
                // completely first.
                var timeToPlay = curTier == Quest.QuestTier.Bronze ? percentageComplete : 100f;
                Action onComplete = null;
                if (curTier == Quest.QuestTier.Silver) {
                    onComplete = () => {
                        Bronze.SetActive(false);                 
                        StartCoroutine(FlashAtMedal());   
                              
                        Silver.TweenToValue(this.gameObject, percentageComplete, null);        
                    };
                } else if (curTier == Quest.QuestTier.Gold) {
                    // Gold chains three tweens, which at 50 percent take 1 + 1 + 0.5 = 2.5
                    // seconds, with a flash at each handover.
                    onComplete = () => {
                        Bronze.SetActive(false);
                        StartCoroutine(FlashAtMedal());
                        Action final = () => {
                            Silver.SetActive(false);    
                            StartCoroutine(FlashAtMedal());
                            Gold.TweenToValue(this.gameObject, percentageComplete, null);
                        };
                        Silver.TweenToValue(this.gameObject, 100f, final);
                    };
                }
                Bronze.TweenToValue(this.gameObject, timeToPlay, onComplete);
            }
        }


        /// <summary>
        /// Every flash is placed at the bronze bar's position and removed after 5.1 seconds.
        /// </summary>
        public IEnumerator FlashAtMedal() {
            var flash = Resources.Load("MapSections/MedalFX") as GameObject;
            flash = Instantiate(flash) as GameObject;

            if (flash != null) {
                flash.transform.SetParent(transform);
                flash.transform.position = Bronze.GetSpritePos();
                yield return new WaitForSeconds(5.10f);
                Destroy(flash);
            }
        }
    }
}
