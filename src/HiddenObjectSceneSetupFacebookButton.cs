/*
 * Sets the label to the Facebook invite text when connected and to the login text otherwise. It
 * forwards each click to the callback given to Init; clicks that arrive before Init, or with a
 * null callback, do nothing.
 */
using System;
using Localisation;
using Rennelor;
using UnityEngine;

public class HiddenObjectSceneSetupFacebookButton : MonoBehaviour
{
    [SerializeField]
    private TMPro.TextMeshPro LabelButton;

    [SerializeField]
    private tk2dUIItem Button;

    private Action _callback;

    private void Awake()
    {
        Button.OnClick += Button_OnClick;
    }

    private void Button_OnClick()
    {
        if (_callback != null)
        {
            _callback();
        }
    }

    public void Init(bool facebookConnected, Action callback)
    {
        _callback = callback;
        if (facebookConnected)
        {
            Localiser.LocaliseMesh(LabelButton, "button_facebook_invite");
        }
        else
        {
            Localiser.LocaliseMesh(LabelButton, "button_facebook_login");
        }
    }
}
