/*
 * Fills one leaderboard row: place as a gold, silver or bronze medal or as a number, name,
 * locale-formatted score, avatar sprite, optional downloaded social portrait and optional quest
 * tier badge. The partner overload delegates to the general Init. Then, for a FacebookFriend once
 * the tutorial case is done, it enables a button that opens that friend's profile scene. Update
 * polls the portrait download each frame, while SetRankIcon and GetRankFromIcon work with
 * zero-based ranks.
 */
using CMS;
using Localisation;
using TMPro;
using Unicorn;
using UnityEngine;

class LeaderboardItem : MonoBehaviour
{
    [SerializeField]
    private TextMeshPro TextPlace;
    [SerializeField]
    private TextMeshPro TextName;
    [SerializeField]
    private TextMeshPro TextScore;
    [SerializeField]
    private tk2dBaseSprite Icon;
    [SerializeField]
    private tk2dBaseSprite IconGold;
    [SerializeField]
    private tk2dBaseSprite IconSilver;
    [SerializeField]
    private tk2dBaseSprite IconBronze;
    [SerializeField]
    private Renderer RendererIconSocial;

    [SerializeField]
    private tk2dUIItem Button;

    [SerializeField]
    private bool Dark;

    [SerializeField]
    private tk2dBaseSprite Background;
    [SerializeField]
    private string NameBackgroundDivider;
    [SerializeField]
    private tk2dBaseSprite Badge;
    [SerializeField]
    private string NameBadgeBronze;
    [SerializeField]
    private string NameBadgeSilver;
    [SerializeField]
    private string NameBadgeGold;

    [SerializeField]
    private GameObject IconProfile;

    private FacebookFriend _friendData;
    private HiddenObjectSceneEntry? _entryToReturnTo;

    private WWW _wwwTexture;

    public void Init(IPartner partner, int place, int score, HiddenObjectSceneEntry? entry, CMS.Quest.QuestTier questTier = CMS.Quest.QuestTier.None)
    {
        Init(place, partner.GetName(), score, partner.GetBakedPortrait(), partner.GetWebPortrait(), questTier);
        // This must come after the general Init, which ends by clearing this field.
        _entryToReturnTo = entry;

        // only allow view of friend leaderboard when back button tutorial is over
        if (MainController.Instance.User.IsTutorialCaseComplete() && partner is FacebookFriend)
        {
            _friendData = partner as FacebookFriend;
            SetButtonEnabled(true);
        }
        else
        {
            SetButtonEnabled(false);
        }
    }

    public void Init(int place, string name, int score, string icon, string iconRendererFile, CMS.Quest.QuestTier questTier)
    {
        SetButtonEnabled(false);

        // All medals share the gold one's position, so whichever is shown sits in the same spot.
        IconSilver.transform.localPosition = IconGold.transform.localPosition;
        IconBronze.transform.localPosition = IconGold.transform.localPosition;

        IconGold.gameObject.SetActive(place == 1);
        IconSilver.gameObject.SetActive(place == 2);
        IconBronze.gameObject.SetActive(place == 3);
        // Place is one-based here: 1 to 3 get a medal and 4 and above get the number, while 0 or
        // below shows neither.
        TextPlace.gameObject.SetActive(place >= 4);

        TextPlace.text = string.Format("{0:n0}", place);

        Localiser.ReassignMeshMaterial(TextName);
        TextName.text = name;
        TextName.fontStyle = TMPro.FontStyles.Bold | TMPro.FontStyles.UpperCase;

        // The Default and RUS character sets keep bold; every other set drops bold and keeps only
        // uppercase.
        switch (Localiser.GetCurrentLanguage().CharacterSet)
        {
            case Charset.Default:
            case Charset.RUS:
                break;
            default:
                TextName.fontStyle = TMPro.FontStyles.UpperCase;
                break;
        }

        // The score is grouped with Locale.Culture's separators, so for example 1234567 becomes
        // 1,234,567 in an English culture.
        TextScore.text = score.ToString("N0", Locale.Culture);

        if (icon != null)
        {
            Icon.gameObject.SetActive(true);

            // Dark rows swap the four listed portraits for their _dark variants; other names are
            // used unchanged.
            if (Dark)
            {
                if (icon == "wizard_png" || icon == "witch_png" || icon == "neutral_png" || icon == "ministry_png")
                {
                    icon += "_dark";
                }
            }

            Icon.SetSprite(icon);
            Icon.scale = Vector3.one;
        }
        else
        {
            Icon.gameObject.SetActive(false);
        }

        // The portrait stays hidden until Update has a downloaded texture to show.
        if (RendererIconSocial != null)
        {
            RendererIconSocial.gameObject.SetActive(false);
        }
        if (RendererIconSocial != null && iconRendererFile != null)
        {
            _wwwTexture = new WWW(iconRendererFile);
        }

        if (questTier != CMS.Quest.QuestTier.None)
        {
            if (Background != null)
            {
                Background.SetSprite(NameBackgroundDivider);
                TextName.GetComponent<TMPro.TextContainer>().width *= 0.85f;
            }

            if (Badge != null)
            {
                Badge.gameObject.SetActive(true);
                // Gold and Complete share the gold badge, and None never reaches this switch.
                switch (questTier)
                {
                    case CMS.Quest.QuestTier.Bronze:
                        Badge.SetSprite(NameBadgeBronze);
                        break;
                    case CMS.Quest.QuestTier.Silver:
                        Badge.SetSprite(NameBadgeSilver);
                        break;
                    case CMS.Quest.QuestTier.Gold:
                    case CMS.Quest.QuestTier.Complete:
                        Badge.SetSprite(NameBadgeGold);
                        break;
                }
            }
        }

        _entryToReturnTo = null;
    }

    void Update()
    {
        if (_wwwTexture != null && _wwwTexture.isDone)
        {
            var tex = _wwwTexture.texture;
            // A texture 8 pixels wide is not shown, leaving the portrait hidden. Either way the
            // request is dropped, so this block runs only once per download.
            if (tex.width != 8)
            {
                RendererIconSocial.material.mainTexture = tex;
                RendererIconSocial.gameObject.SetActive(true);
            }
            _wwwTexture = null;
        }
    }

    void SetButtonEnabled(bool enabled)
    {
        if (Button != null)
        {
            Button.enabled = enabled;

            var collider = Button.GetComponent<BoxCollider>();
            if (collider)
            {
                collider.enabled = enabled;
            }

            if (enabled)
            {
                // Removing before adding keeps exactly one subscription however often the button
                // is enabled.
                Button.OnClick -= OnFacebookFriendClicked;
                Button.OnClick += OnFacebookFriendClicked;
            }

            IconProfile.gameObject.SetActive(enabled);
        }
    }

    private void OnFacebookFriendClicked()
    {
        if (_friendData != null)
        {
            // The friend and, if set, the entry to return to are handed over through SessionState
            // before the profile scene loads.
            SessionState.Instance.FacebookFriendForProfile = _friendData;

            if (_entryToReturnTo != null)
            {
                SessionState.Instance.ScenePopupToReturnTo = _entryToReturnTo;
            }

            SceneManager.LoadScene(SceneManager.SceneName.ProfileDisplay);
        }
    }

    public void SetRankIcon(int newRank)
    {
        // Rank is zero-based here, unlike Init's place: 0 is gold, 1 silver, 2 bronze, and 3 and
        // above show the rank value itself as text.
        TextPlace.text = string.Format("{0:n0}", newRank);

        IconGold.gameObject.SetActive(newRank == 0);
        IconSilver.gameObject.SetActive(newRank == 1);
        IconBronze.gameObject.SetActive(newRank == 2);
        TextPlace.gameObject.SetActive(newRank > 2);
    }

    public int GetRankFromIcon()
    {
        if (IconGold.gameObject.activeSelf)
        {
            return 0;
        }
        if (IconSilver.gameObject.activeSelf)
        {
            return 1;
        }
        if (IconBronze.gameObject.activeSelf)
        {
            return 2;
        }
        // short.MaxValue stands for any row that shows no medal.
        return short.MaxValue;
    }
}
