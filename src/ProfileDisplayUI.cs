/*
 * Fills a profile screen. Init writes the stats into text meshes, wires the supplied button
 * callbacks, and shows the Facebook state and mailbox badge. InitForFriend greys out the personal
 * buttons and then reuses Init for a friend's profile. When the user is logged in, a picture is
 * requested with WWW; Update polls that request and swaps the generic sprite for the downloaded
 * texture once it finishes. The unread-message badge is recomputed on demand from the user's
 * viewable message count, after expired mail is handled.
 */
using System;
using UnityEngine;
using TMPro;

using CMS;
using Rennelor;
using Unicorn.Mailbox;

public class ProfileDisplayUI : MonoBehaviour
{
    [SerializeField]
    private TextMeshPro PlayerNameText;
    [SerializeField]
    private TextMeshPro PlayerLevelText;
    [SerializeField]
    private TextMeshPro BeastsEncounteredText;
    [SerializeField]
    private TextMeshPro ObjectsFoundText;
    [SerializeField]
    private TextMeshPro HighScoreNumberText;
    [SerializeField]
    private TextMeshPro HighScoreSceneText;
    [SerializeField]
    private TextMeshPro BeastQuestCompletedBronzeText;
    [SerializeField]
    private TextMeshPro BeastQuestCompletedSilverText;
    [SerializeField]
    private TextMeshPro BeastQuestCompletedGoldText;
    [SerializeField]
    private tk2dUIItem BackButton;
    [SerializeField]
    private tk2dUIItem MailBoxButton;
    [SerializeField]
    private tk2dSprite MailBoxImage;
    [SerializeField]
    private tk2dUIItem TrophyButton;
    [SerializeField]
    private tk2dSprite TrophyImage;
    [SerializeField]
    private TextMeshPro MessageCountText;
    [SerializeField]
    private GameObject MessageCountGO;
    [SerializeField]
    private TextMeshPro TrophyCountText;
    [SerializeField]
    private GameObject TrophyCountGO;
    [SerializeField]
    private GameObject FacebookLoggedIn;
    [SerializeField]
    private TextMeshPro FacebookLoggedInText;
    [SerializeField]
    private tk2dUIItem FacebookLoginButton;
    [SerializeField]
    private tk2dBaseSprite FacebookGenericPicture;
    [SerializeField]
    private Renderer FacebookPicture;

    [SerializeField]
    private tk2dUIItem DailyBonusButton;
    [SerializeField]
    private tk2dSprite DailyBonusImage;
    [SerializeField]
    private TextMeshPro DailyBonusCountText;
    [SerializeField]
    private GameObject DailyBonusCountGO;

    private WWW _www;

    public void Init(string playerName, string playerLevel, string beastsEncountered, string objectsFound, string highScoreNumber, string highScoreScene,
                     string beastQuestCompletedBronze, string beastQuestCompletedSilver, string beastQuestCompletedGold,
                     bool isLoggedIn, string facebookImage, string bakedImage,
                     Action onBack, Action onShowMailbox, Action onShowTrophies, Action onClickFacebookLogin, Action onShowDailyBonus)
    {
        Localisation.Localiser.ReassignMeshMaterial(PlayerNameText);
        Localisation.Localiser.ReassignMeshMaterial(HighScoreSceneText);

        PlayerNameText.text = playerName;
        PlayerLevelText.text = playerLevel;
        BeastsEncounteredText.text = beastsEncountered;
        ObjectsFoundText.text = objectsFound;
        HighScoreNumberText.text = highScoreNumber;
        HighScoreSceneText.text = highScoreScene;
        BeastQuestCompletedBronzeText.text = beastQuestCompletedBronze;
        BeastQuestCompletedSilverText.text = beastQuestCompletedSilver;
        BeastQuestCompletedGoldText.text = beastQuestCompletedGold;

        // A null callback leaves its button unwired. InitForFriend relies on this to leave the
        // mailbox, trophy, daily bonus and login buttons without handlers.
        if (onBack != null)
        {
            BackButton.OnClick += onBack;
        }

        if (onShowMailbox != null)
        {
            MailBoxButton.OnClick += onShowMailbox;
        }

        if (onShowDailyBonus != null)
        {
            DailyBonusButton.OnClick += onShowDailyBonus;
        }

        if (onShowTrophies != null)
        {
            TrophyButton.OnClick += onShowTrophies;
        }

        if (onClickFacebookLogin != null)
        {
            FacebookLoginButton.OnClick += onClickFacebookLogin;
        }

        SetFacebookStatus(isLoggedIn, facebookImage, bakedImage);
        UpdateMailboxIndicator();

        // The trophy and daily bonus badges are hidden here; only the mailbox badge gets a
        // computed count.
        TrophyCountGO.SetActive(false);
        DailyBonusCountGO.SetActive(false);

    }

    public void InitForFriend(
        string friendName, string friendLevel, string beastsEncountered, string objectsFound, string highScoreNumber, string highScoreScene,
        string beastQuestCompletedBronze, string beastQuestCompletedSilver, string beastQuestCompletedGold,
        string facebookImage, string bakedImage, Action onBack)
    {
        // Buttons are disabled and their images greyed before Init runs. Init only adds handlers,
        // so these buttons stay disabled.
        MessageCountGO.gameObject.SetActive(false);

        TrophyCountGO.gameObject.SetActive(false);

        DisableButtonAndGreyOutImage(ref TrophyButton, ref TrophyImage);
        DisableButtonAndGreyOutImage(ref MailBoxButton, ref MailBoxImage);
        DisableButtonAndGreyOutImage(ref DailyBonusButton, ref DailyBonusImage);

        // isLoggedIn is forced to true so the friend's picture is requested and the login button
        // hidden. A null baked image falls back to the neutral_png sprite.
        Init(friendName, friendLevel, beastsEncountered, objectsFound, highScoreNumber, highScoreScene,
             beastQuestCompletedBronze, beastQuestCompletedSilver, beastQuestCompletedGold,
             true, facebookImage, bakedImage ?? "neutral_png", onBack, null, null, null, null);
        // Init's mailbox update may have shown the badge with the local user's count, so the badge
        // is hidden again afterwards.
        MessageCountGO.SetActive(false);
        Localisation.Localiser.ReassignMeshMaterial(FacebookLoggedInText);
        // Overwrites the logged-in label with the friend's name.
        FacebookLoggedInText.text = friendName;
    }

    private void DisableButtonAndGreyOutImage(ref tk2dUIItem button, ref tk2dSprite image)
    {
        // Disabling both the UI item and its BoxCollider, when one exists, stops clicks. Alpha 0.5
        // greys out the image.
        button.enabled = false;
        BoxCollider collider = button.gameObject.GetComponent<BoxCollider>();
        if (collider != null)
        {
            collider.enabled = false;
        }
        Color c = image.color;
        image.color = new Color(c.r, c.g, c.b, 0.5f);
    }

    public void SetFacebookStatus(bool isLoggedIn, string facebookImage, string bakedImage)
    {

        FacebookLoggedIn.SetActive(isLoggedIn);
        FacebookLoginButton.gameObject.SetActive(!isLoggedIn);

        // The generic sprite is shown first and is replaced only if Update accepts a finished
        // download.
        FacebookPicture.gameObject.SetActive(false);
        FacebookGenericPicture.gameObject.SetActive(true);
        if (!String.IsNullOrEmpty(bakedImage))
        {
            FacebookGenericPicture.SetSprite(bakedImage);
        }
        else
        {
            Debug.LogWarning("bakedImage provided for Facebook Generic Picture was null or empty");
        }

        if (isLoggedIn && !String.IsNullOrEmpty(facebookImage))
        {
            // Assigning a new request drops any earlier unfinished one from polling.
            _www = new WWW(facebookImage);
        }
    }

    void Update()
    {
        if (_www != null && _www.isDone)
        {
            Texture2D texture = _www.texture;
            // A texture 8 pixels wide is not applied, so the generic picture stays. The request is
            // cleared in either case, so this block runs once per download.
            if (texture.width != 8)
            {
                FacebookPicture.material.mainTexture = texture;
                FacebookGenericPicture.gameObject.SetActive(false);
                FacebookPicture.gameObject.SetActive(true);
            }
            _www = null;
        }
    }

    public void UpdateMailboxIndicator()
    {
        // Runs before counting, so the badge reflects the mailbox after expiration handling.
        MailboxUtils.HandleMailboxExpiration();

        int messageCount = MonoBehaviourSingleton<MainController>.Instance.User.GetViewableMessageCount();
        if (messageCount > 0)
        {
            MessageCountText.text = messageCount.ToString();
            MessageCountGO.SetActive(true);
        }
        else
        {
            MessageCountGO.SetActive(false);
        }
    }

}
