/*
 * Moves a trail effect from Source to Target along a curved path, then shows an impact at Target
 * if one exists and calls back. Awake creates the trail and impact prefabs as hidden children. A
 * missing trail prefab throws, while a missing impact prefab just skips the impact. Play starts a
 * run, hiding the effects first if a run was started before, and End hides both effects. The path
 * is a cubic Bezier curve bent sideways by a fifth of the Source–Target distance and tweened over
 * one second.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Unicorn.Scenes.HiddenObject
{
    class PotionVfx : MonoBehaviour
    {
        [SerializeField]
        GameObject TrailPrefab = null;
        [SerializeField]
        GameObject ImpactPrefab = null;
        [SerializeField]
        Transform Source = null;
        [SerializeField]
        Transform Target = null;

        /// <summary>
        /// Instances created once in Awake and reused on every Play call.
        /// </summary>
        GameObject _trailVfx;
        GameObject _impactVfx;
        Coroutine _animationCoroutine;
        /// <summary>
        /// Latest curve, kept so OnDrawGizmos can draw it in the editor.
        /// </summary>
        LTBezierPath _path;

        void Awake()
        {
            if (TrailPrefab != null)
            {
                _trailVfx = Instantiate(TrailPrefab);
                // Parenting to this object means the instance is destroyed along with it.
                _trailVfx.transform.parent = transform;
                _trailVfx.gameObject.SetActive(false);
            }
            else
            {
                throw new Exception("PotionVfx '" + name + "' is missing TrailPrefab!");
            }

            if (ImpactPrefab != null)
            {
                _impactVfx = Instantiate(ImpactPrefab);
                _impactVfx.transform.parent = transform;
                _impactVfx.gameObject.SetActive(false);
            }
        }

        public void Play(Action onComplete)
        {
            if (_animationCoroutine != null)
            {
                // Hides effects left from an earlier run before the new one starts.
                _trailVfx.gameObject.SetActive(false);
                if (_impactVfx != null)
                    _impactVfx.gameObject.SetActive(false);
                StopCoroutine(_animationCoroutine);
            }
            _animationCoroutine = StartCoroutine(AnimationCoroutine(onComplete));
        }

        void OnDrawGizmos()
        {
            if (_path != null)
            {
                _path.gizmoDraw();
            }
        }

        IEnumerator AnimationCoroutine(Action onComplete)
        {
            // Both endpoints are shifted 0.1 along negative z, slightly off the Source and Target
            // positions.
            Vector3 start = Source.position + Vector3.back * 0.1f;
            Vector3 end = Target.position + Vector3.back * 0.1f;
            _trailVfx.transform.position = start;
            _trailVfx.gameObject.SetActive(true);

            Vector3 normalisedTrailDirection = (end - start).normalized;
            float distanceBetweenPoints = Vector3.Distance(start, end);
            // Crossing with Vector3.back gives a direction perpendicular to the trail in the XY
            // plane, scaled to 20% of the distance; points 5 units apart get handles 1 unit to the
            // side.
            Vector3 perpendicularTrailDirection = Vector3.Cross(normalisedTrailDirection, Vector3.back) * (distanceBetweenPoints * 0.2f);
            Vector3 handle1Position = start + perpendicularTrailDirection;
            Vector3 handle2Position = end + perpendicularTrailDirection;

            // Both handles are offset to the same side, so the curve bows sideways instead of
            // running straight.
            _path = new LTBezierPath(new[] { start, handle2Position, handle1Position, end });
            // Tweens a value from 0 to 1 over one second with easeInOutCubic and places the trail
            // at that point on the curve.
            LeanTween.value(gameObject, 0, 1, 1f).setOnUpdate((float value) =>
                                                                                    {
                                                                                        _trailVfx.transform.position = _path.point(value);
                                                                                    }).setOnComplete(() =>
                                                                                     {
                                                                                         // On completion the trail hides, the impact appears
                                                                                         // at the end point if it exists, and then onComplete
                                                                                         // runs if given.
                                                                                         _trailVfx.gameObject.SetActive(false);

                                                                                         // Impact
                                                                                         if (_impactVfx != null)
                                                                                         {
                                                                                             _impactVfx.transform.position = end;
                                                                                             _impactVfx.gameObject.SetActive(true);
                                                                                         }

                                                                                         if (onComplete != null)
                                                                                         {
                                                                                             onComplete();
                                                                                         }
                                                                                     }).setEase(LeanTweenType.easeInOutCubic);
            // The coroutine ends at once, and the tween keeps running on its own.
            yield break;
        }

        public void End()
        {
            // Hides both instances; the null check covers a missing ImpactPrefab.
            _trailVfx.gameObject.SetActive(false);
            if (_impactVfx != null)
                _impactVfx.gameObject.SetActive(false);
        }
    }
}
