/*
 * One selectable row of the friends list. Init sets whether the partner can be picked, the name or
 * "already" text, and the portrait. Taps toggle Selected, which the list reads directly. A web
 * portrait is fetched with WWW, and Update swaps it in once the download completes.
 */
using System;
using Localisation;
using TMPro;
using UnityEngine;
using Random=UnityEngine.Random;
using WWW=UnityEngine.WWW;

public class FacebookFriendsListItem : MonoBehaviour 
{
    [SerializeField]
    private GameObject  BoxUnselected    = null;
    [SerializeField]
    private GameObject  BoxSelected      = null;
    [SerializeField]
    private GameObject  BoxUnavailable   = null;
    [SerializeField]
    private TextMeshPro LabelAvailable   = null;
    [SerializeField]
    private TextMeshPro LabelUnavailable = null;
    [SerializeField]
    private tk2dUIItem  Button           = null;
    [SerializeField]
    private Renderer RendererProfilePicture = null;
    [SerializeField]
    private tk2dBaseSprite  ProfileBaked    = null;

    /// <summary>
    /// Set by Init. Taps are ignored while it is false, so Selected stays false for unavailable
    /// rows.
    /// </summary>
    private bool _available              = false;
    [HideInInspector]
    public bool Selected;
    [HideInInspector]
    public IPartner Partner;

    private WWW _wwwTexture = null;


    private void Awake()
    {
        Button.OnClick    += Button_OnClick;
    }

    private void Button_OnClick()
    {
        if (!_available)
        {
            return;
        }

        // Flips Selected and shows the matching box.
        Selected = !Selected;
        BoxSelected.SetActive(Selected);
        BoxUnselected.SetActive(!Selected );
    }

    public void Init(string name, string bakedPicture, string webPicture, bool available, IPartner partner, string already)
    {
        _available = available;
        Partner    = partner;

        BoxSelected   .SetActive( false );
        BoxUnselected .SetActive( available );
        BoxUnavailable.SetActive( !available );

        LabelAvailable.gameObject.SetActive( available );
        LabelUnavailable.gameObject.SetActive( !available );

        Localiser.ReassignMeshMaterial( LabelUnavailable );
        Localiser.ReassignMeshMaterial( LabelAvailable );
        LabelUnavailable.text = already;

        Selected        = false;

        LabelAvailable.text = name;

        // Without a portrait renderer no picture is loaded, and the baked sprite is left as it is.
        if ( RendererProfilePicture != null )
        {
            RendererProfilePicture.gameObject.SetActive( false );

            // A web URL takes precedence: the baked sprite is hidden, and the renderer stays
            // hidden until the download arrives.
            if ( webPicture != null )
            {
                _wwwTexture = new WWW( webPicture );

                ProfileBaked.gameObject.SetActive( false );
            }
            else if ( bakedPicture != null )
            {
                // Uses the baked sprite name with "_dark" appended, so "x" becomes "x_dark".
                ProfileBaked.SetSprite( bakedPicture + "_dark" );
            }
        }
    }

    /// <summary>
    /// Polled each frame. Once the download is done the WWW is cleared, so the texture is applied
    /// only once.
    /// </summary>
    private void Update()
    {
        if ( _wwwTexture != null && _wwwTexture.isDone )
        {
            Texture2D tex = _wwwTexture.texture;

            // A texture exactly 8 pixels wide is not shown, which leaves the portrait hidden.
            if ( tex.width != 8 )
            {
                RendererProfilePicture.material.mainTexture = tex;
                RendererProfilePicture.gameObject.SetActive( true );
            }

            _wwwTexture = null;
        }
    }
}
