/*
 * Shows the active-page icon by fading its alpha from 0 to 1 over 0.3 seconds, or hides it by
 * setting alpha 0 at once.
 */
using UnityEngine;
using Rennelor.Tools.Extensions;

public class PageMarker : MonoBehaviour {

    [SerializeField] private tk2dSprite ActivePageIcon;

    void Awake()
    {
    }

    public void SetActivePage(bool active)
    {
        float targetPageAlpha = active? 1.0f : 0.0f;
        float until = active? 0.0f : 1.0f;

        if (active)
        {
            SetAlpha(until);
            LeanTween.value(this.gameObject, until, targetPageAlpha, 0.3f).setOnUpdate(SetAlpha);
        }
        else
        {
            // Stops any running fade, which would otherwise raise the alpha again.
            LeanTween.cancel(this.gameObject);
            SetAlpha(targetPageAlpha);
        }
    }

    private void SetAlpha(float alpha)
    {
        ActivePageIcon.color = ActivePageIcon.color.WithA(alpha);
    }
}
