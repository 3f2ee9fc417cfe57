/*
 * Flies particle trails for energy, currencies, XP and stars from one point to another along a
 * curved path, optionally counting two TextMeshPro number labels down and up as it goes. Awake
 * loads one prefab per trail type under this object and stops its particle systems, so each type
 * has a single reusable effect. PlayTrailEffect picks that effect, and MoveTrailEffect tweens it
 * along a Bezier curve with tk2d UI input turned off. A coroutine started at the tween's end
 * clears the particles 0.8 seconds later, turns UI input back on and runs the caller's callback.
 */
using System.Collections;
using UnityEngine;

public class GlobalFXController : MonoBehaviour
{
    public enum FXTrails
    {
        Energy,
        HardCurrency,
        SoftCurrency,
        XP,
        Star,
    }

    private Transform _energyTrailFX;
    private Transform _hardCurrencyTrailFX;
    private Transform _softCurrencyTrailFX;
    private Transform _starTrailFX;
    private Transform _xPTrailFX;

    private ParticleSystem[] _energyTrailParticles;
    private ParticleSystem[] _hardCurrencyTrailParticles;
    private ParticleSystem[] _softCurrencyTrailParticles;
    private ParticleSystem[] _starTrailParticles;
    private ParticleSystem[] _xPTrailParticles;

    /// <summary>
    /// This z is used for the whole trail path and is read when each trail starts, so SetFXZDepth
    /// only affects later trails.
    /// </summary>
    private float _effectZDepth = -14.5f;   //Closer to the camera / to the front

    public float EffectZDepth { get { return _effectZDepth; } }

    void Awake()
    {
        _energyTrailFX = InstantiateParticleEffect("ParticleFX/EnergyTrail");
        _hardCurrencyTrailFX = InstantiateParticleEffect("ParticleFX/HardCurrencyTrail");
        _softCurrencyTrailFX = InstantiateParticleEffect("ParticleFX/SoftCurrencyTrail");
        _starTrailFX = InstantiateParticleEffect("ParticleFX/SealsTrail");
        _xPTrailFX = InstantiateParticleEffect("ParticleFX/LevelTrail");

        // Stopping them right away keeps each effect idle until a trail is played.
        _energyTrailParticles = GetAllParticleSystemsAndStopPlayback(_energyTrailFX);
        _hardCurrencyTrailParticles = GetAllParticleSystemsAndStopPlayback(_hardCurrencyTrailFX);
        _softCurrencyTrailParticles = GetAllParticleSystemsAndStopPlayback(_softCurrencyTrailFX);
        _starTrailParticles = GetAllParticleSystemsAndStopPlayback(_starTrailFX);
        _xPTrailParticles = GetAllParticleSystemsAndStopPlayback(_xPTrailFX);
    }

    private Transform InstantiateParticleEffect(string resourcePath)
    {
        GameObject newObjGO = Instantiate(Resources.Load(resourcePath)) as GameObject;
        newObjGO.transform.parent = transform;

        return newObjGO.transform;
    }

    private ParticleSystem[] GetAllParticleSystemsAndStopPlayback(Transform effectRoot)
    {
        // Passing true includes inactive children, so systems on disabled objects are still
        // stopped, played and cleared with the rest.
        ParticleSystem[] allSystems = effectRoot.GetComponentsInChildren<ParticleSystem>(true);

        for (int i = 0; i < allSystems.Length; i++)
        {
            allSystems[i].Stop();
        }

        return allSystems;
    }

    /*Interface*/
    public void PlayTrailEffect(FXTrails trailType, Vector3 fromPosition, Vector3 toPosition, float trailDuration = 1f, System.Action onTrailFinished = null, int amountAdjusted = 0, TMPro.TextMeshPro fromText = null, TMPro.TextMeshPro toText = null, bool blockTutorialPause = false)
    {
        Transform effectToMove = null;
        ParticleSystem[] trailParticles = null;
        switch (trailType)
        {
            case FXTrails.Energy:
                effectToMove = _energyTrailFX;
                trailParticles = _energyTrailParticles;
                break;
            case FXTrails.HardCurrency:
                effectToMove = _hardCurrencyTrailFX;
                trailParticles = _hardCurrencyTrailParticles;
                break;
            case FXTrails.SoftCurrency:
                effectToMove = _softCurrencyTrailFX;
                trailParticles = _softCurrencyTrailParticles;
                break;
            case FXTrails.XP:
                effectToMove = _xPTrailFX;
                trailParticles = _xPTrailParticles;
                break;
            case FXTrails.Star:
                effectToMove = _starTrailFX;
                trailParticles = _starTrailParticles;
                break;
            // This is only reached for values outside the five declared names. The callback still
            // runs at once so the caller isn't left waiting, and no trail moves.
            default:
                Debug.LogError("Unrecognised trail type: " + trailType);
                if (onTrailFinished != null){ onTrailFinished(); }
                break;
        }

        if (effectToMove != null && trailParticles != null)
        {
            MoveTrailEffect(effectToMove, trailParticles, fromPosition, toPosition, trailDuration, onTrailFinished, amountAdjusted, fromText, toText);

            if (blockTutorialPause)
            {
                Rennelor.MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButtonBlocked(false);
            }
        }
    }

    private void MoveTrailEffect(Transform effectToMove, ParticleSystem[] trailParticles, Vector3 fromPosition, Vector3 toPosition, float trailDuration, System.Action onTrailFinished, int amountAdjusted = 0, TMPro.TextMeshPro fromText = null, TMPro.TextMeshPro toText = null)
    {
        tk2dUIManager.Instance.enabled = false;
        // The effect is placed at the raw start first; the path below uses the same x and y but
        // _effectZDepth for z.
        effectToMove.position = fromPosition;

        for (int i = 0; i < trailParticles.Length; i++)
        {
            trailParticles[i].Play();
        }

        // The counters need plain integer text, because int.Parse throws on empty text or on text
        // with separators or other characters.
        int fromStartValue = 0;
        if (fromText != null)
        {
            fromStartValue = int.Parse(fromText.text);
        }

        int toStartValue = 0;
        if (toText != null)
        {
            toStartValue = int.Parse(toText.text);
        }

        fromPosition.z = _effectZDepth;
        toPosition.z = _effectZDepth;

        Vector3 direction = (toPosition - fromPosition).normalized;
        var distance = Vector3.Distance(fromPosition, toPosition);

        // Crossing with Vector3.back gives the in-plane perpendicular, so both control points sit
        // a quarter of the distance off the line. For example, from (0,0) to (4,0) the direction
        // is (1,0,0) and the offset is (0,1,0), giving control points (1,1) and (3,1) that bow the
        // curve toward +y.
        Vector3 offsetDir = Vector3.Cross(direction, Vector3.back) * (distance * 0.25f);
        Vector3 controlPointA = fromPosition + direction * (distance * 0.25f) + offsetDir;
        Vector3 controlPointB = toPosition - direction * (distance * 0.25f) + offsetDir;

        // The points go start, end control, start control, end, which is the order LTBezierPath
        // reads a single cubic curve in.
        LTBezierPath trailBezierPath = new LTBezierPath(
            new Vector3[] {
                fromPosition,
                controlPointB,
                controlPointA,
                toPosition
            });

        // The tween drives a 0-to-1 progress value rather than the position, eased in and out, and
        // each update maps it onto the curve.
        LTDescr trailTween = LeanTween.value(gameObject, 0f, 1f, trailDuration);
        trailTween.setOnUpdate(
            (float value) => {
                effectToMove.position = trailBezierPath.point(value);

                // Each label moves by value times amountAdjusted. For example, from 100 and to 50
                // with amount 30 at value 0.33 gives from ceil(90.1)=91 and to floor(59.9)=59, so
                // neither label passes its final value early.
                if (fromText != null)
                {
                    fromText.text = Mathf.CeilToInt((fromStartValue - (value * (float)amountAdjusted))).ToString();  // Ceiling rather than floor because the TMPro text gives rounded results
                }
                if (toText != null)
                {
                    toText.text = Mathf.FloorToInt((toStartValue + (value * (float)amountAdjusted))).ToString();
                }

            });

        trailTween.setOnComplete(
            () => {
                // This sets the exact end position and final totals rather than relying on the
                // last update's rounding.
                effectToMove.position = toPosition;
                for (int i = 0; i < trailParticles.Length; i++)
                {
                    trailParticles[i].Stop();
                }

                if (fromText != null)
                {
                    fromText.text = (fromStartValue - amountAdjusted).ToString();
                }
                if (toText != null)
                {
                    toText.text = (toStartValue + amountAdjusted).ToString();
                }

                // The callback waits on this coroutine, so it runs 0.8 seconds after the trail
                // arrives, not on arrival.
                StartCoroutine(WaitForFXToFinishToExecuteAction(trailParticles, onTrailFinished));
            });
        trailTween.setEase(LeanTweenType.easeInOutCubic);
    }

    private IEnumerator WaitForFXToFinishToExecuteAction(ParticleSystem[] trailParticles, System.Action onTrailFinished)
    {
        // The wait gives emitted particles time to play out before Clear removes any that are
        // still alive.
        yield return new WaitForSeconds(0.8f);

        for (int i = 0; i < trailParticles.Length; i++)
        {
            trailParticles[i].Clear();
        }

        //Cause we disabled this when we moved the trail particles
        tk2dUIManager.Instance.enabled = true;

        if (onTrailFinished != null)
        {
            onTrailFinished();
        }

        if (MainController.Instance.AndroidBackButton.IsBackButtonBlocked)
        {
            MainController.Instance.AndroidBackButton.SetBackButtonBlocked(true);
        }
    }

    public void SetFXZDepth(float newZDepth)
    {
        _effectZDepth = newZDepth;
    }
}
