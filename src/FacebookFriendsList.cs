/*
 * Shows a two-column, scrollable list of partners that the player can tick, then hands the ticked
 * partners to a caller's callback when OK is pressed. A caller first calls the static Instantiate,
 * which loads the prefab from Resources, sets its depth, returns it inactive and marks the list
 * open. The caller then calls Init, which builds one FacebookFriendsListItem per partner, takes
 * over the Android back button and fades the screen in. Update polls the items each frame so OK
 * stays grey until something is selected. OK and Back both restore the previous back button,
 * unhook the buttons and fade out before the object destroys itself, which clears the open flag.
 */
using System;
using System.Collections.Generic;
using Localisation;
using Rennelor;
using TMPro;
using Rennelor.Tools.Extensions;
using UnityEngine;
using Object=UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;
using Exception=System.Exception;
using Random=UnityEngine.Random;

public class FacebookFriendsList : MonoBehaviour 
{
    /// <summary>
    /// Decides for each partner whether its row can be selected; Init treats a null delegate as
    /// every partner being available.
    /// </summary>
    public delegate bool TestFriend(IPartner friend);

    [SerializeField]
    private tk2dUIItem          ButtonOK             = null;
    [SerializeField]
    private tk2dUIItem          ButtonBack           = null;
    [SerializeField]
    private TextMeshPro         LabelTitle           = null;
    [SerializeField]
    private TextMeshPro         LabelButton          = null;
    [SerializeField]
    private FacebookFriendsListItem ItemPrefab       = null;
    [SerializeField]
    private tk2dUIScrollableArea ScrollableArea      = null;
    [SerializeField]
    private AlphaFader Fader                         = null;
    [SerializeField]
    private TextMeshPro LabelEmpty                   = null;

    /// <summary>
    /// Created in Init, so Update and ButtonOK_OnClick need Init to have run first.
    /// </summary>
    private List<FacebookFriendsListItem> _listItems = null;

    private Action<List<IPartner>> _callback         = null;
    /// <summary>
    /// The back-button action that was current when Init ran; it is put back when the list closes.
    /// </summary>
    private Action _androidBackButtonToRevertTo;

    private AbstractBackground _abstractBackground   = null;
    /// <summary>
    /// Shared by all instances: Instantiate sets it and the destruction of any instance clears it.
    /// </summary>
    private static bool _friendsListOpen             = false;

    /// <summary>
    /// Cached result of the last Update poll; OK does nothing while it is false.
    /// </summary>
    private bool _itemSelected                        = false;

    public static bool IsOpen()
    {
        return _friendsListOpen;
    }

    public static FacebookFriendsList Instantiate( float zDepth )
    {
        GameObject facebookFriendsList                          =  (GameObject)Object.Instantiate(Resources.Load("UI/Facebook_Friends/UI_1920x1080"));
        facebookFriendsList.transform.position                  =  facebookFriendsList.transform.position.WithZ( zDepth );
        FacebookFriendsList fFriendsController                  =  facebookFriendsList.GetComponent< FacebookFriendsList >();
        fFriendsController.name                                 = "FacebookFriendsList";
        // Left inactive. Update reads _listItems, which only Init creates, so Init has to run
        // before the object is activated.
        facebookFriendsList.SetActive( false );
        _friendsListOpen = true;
        return fFriendsController;
    }

    private void OnDestroy()
    {
        _friendsListOpen = false;
    }

    private void Awake()
    {
        ButtonOK.OnClick   += ButtonOK_OnClick;
        ButtonBack.OnClick += ButtonBack_OnClick;
    }

    /// <summary>
    /// Restores only when a previous action was captured; a null one leaves the back button set to
    /// this list's handler.
    /// </summary>
    private void ResetBackButton()
    {
        if ( _androidBackButtonToRevertTo != null )
        {
            MainController.Instance.AndroidBackButton.SetBackButton( _androidBackButtonToRevertTo );
        }
    }

    private void ButtonBack_OnClick()
    {
        ResetBackButton();
        // Unhooked so a second tap during the fade-out cannot run a close path again.
        ButtonOK.OnClick   -= ButtonOK_OnClick;
        ButtonBack.OnClick -= ButtonBack_OnClick;
        _callback           = null;

        // The object is destroyed only when the 0.6 s background fade ends, after the 0.5 s alpha
        // tween on the list itself.
        _abstractBackground.FadeOutAbstractBackground(0.6f, () => 
        {
            Destroy(gameObject);
        });

        LeanTween.value(gameObject, 1.0f, 0.0f, 0.5f).setOnUpdate((float value) => 
        {
            Fader.Alpha = value;
        });
    }

    private void ButtonOK_OnClick()
    {
        if ( !_itemSelected )
        {
            return;
        }

        ResetBackButton();
        ButtonOK.OnClick   -= ButtonOK_OnClick;
        ButtonBack.OnClick -= ButtonBack_OnClick;

        // Rows are visited in creation order, so the callback gets the chosen partners in the
        // order of the friends list passed to Init.
        List<IPartner> selected = new List<IPartner>();

        foreach ( FacebookFriendsListItem item in _listItems )
        {
            if ( item.Selected )
            {
                selected.Add( item.Partner );
            }
        }

        _callback( selected );

        _abstractBackground.FadeOutAbstractBackground(0.6f, () => 
        {
            Destroy(gameObject);
        });

        LeanTween.value(gameObject, 1.0f, 0.0f, 0.5f).setOnUpdate((float value) => 
        {
            Fader.Alpha = value;
        });
    }

    public void Init( string title, string button, List<IPartner> friends, Action<List<IPartner>> callback, TestFriend testFriend, string already, string empty )
    {
        Localiser.ReassignMeshMaterial( LabelTitle );
        Localiser.ReassignMeshMaterial( LabelButton );
        LabelTitle.text   = title;
        LabelButton.text   = button;


        // The empty label shows only when there are no partners.
        LabelEmpty.gameObject.SetActive( friends.Count == 0 );
        Localiser.ReassignMeshMaterial( LabelEmpty );
        LabelEmpty.text   = empty;


        // Captured before it is replaced, so either close path can hand it back.
        _androidBackButtonToRevertTo = MainController.Instance.AndroidBackButton.GetCurrentAndroidBackButton();

        MainController.Instance.AndroidBackButton.SetBackButton( ButtonBack_OnClick );

        _callback   = callback;

        float x     = 0;
        float y     = 0;

        _listItems = new List<FacebookFriendsListItem>();

        foreach ( IPartner partner in friends )
        {
            FacebookFriendsListItem item    = Object.Instantiate( ItemPrefab );
            item.transform.SetParent(ScrollableArea.contentContainer.transform);
            // x alternates between 0 and 1, and y drops by one after every second item. For three
            // partners the positions are offset (0,0), (6.1,0) and (0,-1), y ends at -1, and
            // ContentLength becomes 2.
            item.transform.position         = ItemPrefab.transform.position + new Vector3( x * 6.1f, y, 0.0f );

            item.Init(partner.GetName(), partner.GetBakedPortrait(), partner.GetWebPortrait(), testFriend == null || testFriend(partner), partner, already);

            _listItems.Add( item );

            // The equality test is exact because x only ever holds 0 or 1.
            x = 1.0f - x;
            if ( x == 0.0f )
            {
                y -= 1f;
            }
        }

        // With no partners y stays 0 and the content length is 1.
        ScrollableArea.ContentLength = -y + 1f;

        // The prefab reference is a template object that is already in the scene; it is hidden
        // once the copies exist.
        ItemPrefab.gameObject.SetActive( false );

        _abstractBackground  = MainController.Instance.BackgroundController.CreateInstanceOfAbstractBackground( transform.position.z + 2.0f  );
        _abstractBackground.FadeInAbstractBackground(0.5f);

        Fader.Add(gameObject);

        Fader.Alpha = 0.0f;
        LeanTween.value(gameObject, 0.0f, 1.0f, 0.5f).setOnUpdate((float value) => 
        {
            Fader.Alpha = value;
        });

        UpdateButton();
    }

    /// <summary>
    /// Selection counts as true if any row is selected, and the button is repainted only when that
    /// result differs from the last frame.
    /// </summary>
    public void Update()
    {
        bool selected       = false;

        foreach ( FacebookFriendsListItem item in _listItems )
        {
            if ( item.Selected )
            {
                selected = true;
            }
        }

        if ( selected != _itemSelected )
        {
            _itemSelected = selected;

            UpdateButton();
        }
    }

    /// <summary>
    /// The button is grey (0.5) when nothing is selected and white otherwise. The sprite's current
    /// alpha is kept so a running fade is not overwritten, and the label gets the same colour.
    /// </summary>
    private void UpdateButton()
    {
        Color buttonColor;

        if ( !_itemSelected )
        {
            buttonColor = new Color( 0.5f, 0.5f, 0.5f, ButtonOK.GetComponent< tk2dBaseSprite>().color.a );
        }
        else
        {
            buttonColor = new Color( 1.0f, 1.0f, 1.0f, ButtonOK.GetComponent< tk2dBaseSprite>().color.a );
        }

        ButtonOK.GetComponent< tk2dBaseSprite>().color = buttonColor;
        LabelButton.color                              = buttonColor;
    }
}
