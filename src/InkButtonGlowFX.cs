/*
 * Adds a white glow sprite to a button and fades its alpha up while the button is held and back
 * down on release. Awake reuses a child already named InkButtonFX or spawns one from a resource.
 * It then sizes the glow to the button's mesh bounds or to ManualScale, and hooks the press and
 * release events of an attached tk2dUITweenItem.
 */
using UnityEngine;

public class InkButtonGlowFX : MonoBehaviour
{
    private const float _buttonFXSpawnDistance = 0.1f;
    private const string kFXName = "InkButtonFX";

    [SerializeField]
    private bool OverrideScale;
    [SerializeField]
    private Vector2 ManualScale;

    private GameObject _buttonFXGO;
    private SpriteRenderer _buttonFXSprite;
    private MeshRenderer _attachedButtonRenderer;

    void Awake()
    {
        bool foundExistingFile = CheckForExistingButtonFX();

        if (!foundExistingFile)
        {
            // The glow spawns 0.1 units along negative z from the button and is named so that a
            // later Awake finds it instead of adding another.
            _buttonFXGO = Instantiate(Resources.Load("ParticleFX/ButtonFX"), transform.position + (Vector3.back * _buttonFXSpawnDistance), Quaternion.identity) as GameObject;
            _buttonFXGO.transform.parent = transform;
            _buttonFXGO.name = kFXName;
        }

        _attachedButtonRenderer = GetComponent<MeshRenderer>();
        _buttonFXSprite = GetComponentInChildren<SpriteRenderer>();

        if (_attachedButtonRenderer != null)
        {
            if(OverrideScale)
            {
                _buttonFXGO.transform.localScale = new Vector3(ManualScale.x, ManualScale.y, 1f);
            }
            else
            {
                // The glow is scaled by button size over sprite size on each axis. For example, a
                // 2 by 1 button over a 1 by 1 sprite gives scale (2, 1, 1).
                _buttonFXGO.transform.localScale = new Vector3(_attachedButtonRenderer.bounds.size.x / _buttonFXSprite.bounds.size.x, _attachedButtonRenderer.bounds.size.y / _buttonFXSprite.bounds.size.y, 1f);
            }
        }

        tk2dUITweenItem tweenItem = GetComponent<tk2dUITweenItem>();
        if (tweenItem != null)
        {
            tweenItem.uiItem.OnDown += () => {
                PlayOnClickAnimation();
            };

            tweenItem.uiItem.OnRelease += () => {
                PlayOnReleaseAnimation();
            };
        }
    }

    bool CheckForExistingButtonFX()
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform children = transform.GetChild(i);
            if (children != null && children.name == kFXName)
            {
                _buttonFXGO = children.gameObject;
                return true;
            }
        }

        return false;
    }

    public void PlayOnClickAnimation()
    {
        LeanTween.cancel(gameObject);
        TweenBetween(0f, 0.4f);
    }

    public void PlayOnReleaseAnimation()
    {
        // Cancelling first stops a running fade from overwriting this one. Release always starts
        // from 0.4, so releasing mid-fade jumps the glow to 0.4 first.
        LeanTween.cancel(gameObject);
        TweenBetween(0.4f, 0f);
    }

    private void TweenBetween(float alphaMin, float alphaMax)
    {
        LeanTween.value(gameObject, alphaMin, alphaMax, 0.2f).setOnUpdate(
            (float value) => {
                _buttonFXSprite.color = new Color(1f, 1f, 1f, value);
            });
    }
}
