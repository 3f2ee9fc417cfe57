/*
 * Runs a single full-screen offer for the "starter_pack_01" CMS entry. Static Open instantiates
 * the screen prefab, moves the user stats panel to z -11 and records the instance. OnEnable then
 * fills the buy button, amount labels and countdown from the offer, and asks the store for its
 * price. A purchase goes through the IAP controller: success or an already-redeemed reply plays
 * the case-opening and currency-trail sequence. Every outcome ends in Close, which fades the
 * background, restores the stats panel and destroys the screen; static helpers decide whether the
 * offer is unlocked, already bought or expired.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Rennelor.Tools.Extensions;
using Unicorn.UI;


namespace Unicorn.Store
{
  public class StarterPack : MonoBehaviour
  {
    private const float DEFAULT_DEPTH = -10.0f;
    private const float interval = 1;
    [SerializeField] private GameObject ContentHolder = null;
    [SerializeField] private Animator CaseAnimator = null;
    [SerializeField] private GameObject IconBurstGO = null;
    [SerializeField] private GemButton StarterPackButton = null;
    [SerializeField] private TMPro.TextMeshPro TimeRemainingText = null;
    [SerializeField] private TMPro.TextMeshPro[] AmountLabels = null;
    [SerializeField] private tk2dUIItem CancelButton = null;
    [SerializeField] private Transform GalleonsTransform = null;
    [SerializeField] private Transform KnutsTransform = null;
    [SerializeField] private Transform EnergyTransform = null;
    [SerializeField] private Transform WitTransform = null;
    [SerializeField] private GameObject GalleonsParticles = null;
    [SerializeField] private GameObject KnutsParticles = null;
    [SerializeField] private GameObject EnergyParticles = null;
    [SerializeField] private GameObject WitParticles = null;

    /// <summary>
    /// Set by Open and cleared in OnDestroy; while it is non-null Open returns early, so Open never
    /// builds a second screen.
    /// </summary>
    protected static StarterPack _instance = null;
    private static Transform _userStatsTransform = null;
    /// <summary>
    /// Position of the stats panel before Open changed its z; Close puts it back.
    /// </summary>
    private static Vector3 _cachedUserStatsPosition;

    private AbstractBackground _abstractBackground;
    private IAPController _IAPController;
    private CMS.ShopExternalOffer _offer = null;
    private Collider _buyButtonCollider;
    private Collider _cancelButtonCollider;

    /// <summary>
    /// Time.time at which Update next rewrites the countdown; each rewrite moves it forward by one
    /// second.
    /// </summary>
    private float nextUpdate;


    private void OnEnable()
    {
      var starterPackID = "starter_pack_01";
      Init(starterPackID);

      ProcessPendingIAPTransactions();
      // Input on the stats panel stays disabled while this screen is enabled and is turned back on
      // in OnDisable.
      MainController.Instance.GetUserStatUI().DisableInput();
    }


    private void Start()
    {
      GalleonsParticles.SetActive(false);
      KnutsParticles.SetActive(false);
      EnergyParticles.SetActive(false);
      WitParticles.SetActive(false);
    }


    private void Update()
    {
      // Only an offer with an expiry shows a countdown; otherwise Init hides the text object and
      // it is never refreshed.
      if (ShouldExpire() && Time.time >= nextUpdate)
      {
        RefreshTimeString();
    		nextUpdate = nextUpdate+1;
      }
    }


    private void OnDisable()
    {
      ProcessPendingIAPTransactions();
      MainController.Instance.GetUserStatUI().EnableInput();
    }


    private void OnDestroy()
    {
      _instance = null;
      CancelButton.OnClick -= OnClickCancel;
    }


    /// <summary>
    /// Wires the cancel button and creates an abstract background at the screen's z + 2 that fades
    /// in over 0.5 s. Then looks up the offer and fills the labels. The buy button shows the
    /// localised "price unavailable" text until the product query in SetGemPriceLabel answers.
    /// </summary>
    private void Init(string starterPackID)
    {
      CancelButton.OnClick += OnClickCancel;
      TMPro.TextMeshPro cancelLabel = CancelButton.GetComponentInChildren<TMPro.TextMeshPro>();
      Localisation.Localiser.ReassignMeshMaterial(cancelLabel);
      cancelLabel.text = Localisation.Localiser.Localise("button_cancel");
      _cancelButtonCollider = CancelButton.GetComponent<Collider>();

      var abstractTrailControllerGO = Resources.Load("CoreSystems/BackgroundController") as GameObject;
      GameObject BackgroundControllerGO = GameObject.Instantiate(abstractTrailControllerGO);
      BackgroundControllerGO.transform.parent = transform;
      _abstractBackground = MainController.Instance.BackgroundController.CreateInstanceOfAbstractBackground(transform.position.z + 2f);
      _abstractBackground.transform.parent = transform;
      _abstractBackground.FadeInAbstractBackground(0.5f);

      _IAPController = MainController.Instance.StoreManager.IAPController;
      _offer = MainController.Instance.CMSData.ShopExternalOfferData[starterPackID];

      StarterPackButton.Init(_offer.Id, -1, null, _offer.Name.ToUpper(), string.Empty, _offer.Description.ToUpper(), string.Empty, Localisation.Localiser.Localise("shop_price_unavailable"), OnClickBuy);
      StarterPackButton.SetPromotionalBanner(_offer.PromotionalBanner);
      _buyButtonCollider = StarterPackButton.GetComponent<Collider>();

      Localisation.Localiser.ReassignMeshMaterial(TimeRemainingText);
      TimeRemainingText.gameObject.SetActive(ShouldExpire());
      if (ShouldExpire())
        RefreshTimeString();

      // Labels map by index to the offer's shop items, so AmountLabels needs at least as many
      // entries as ShopItems.
      for (int i = 0; i < _offer.ShopItems.Length; i++)
      {
        Localisation.Localiser.ReassignMeshMaterial(AmountLabels[i]);
        AmountLabels[i].text = _offer.ShopItems[i].ShopItemAction.Amount.ToString();
      }
      SetGemPriceLabel();
    }


    private void RefreshTimeString()
    {
      var timeString = string.Format(Localisation.Localiser.Localise("starter_pack_time_available").ToUpper(), GetCountDownText());
      TimeRemainingText.text = timeString;
    }


    private void ProcessPendingIAPTransactions()
    {
      //Ensure any pending transactions are processed
      MainController.Instance.StoreManager.IAPController.InitAndroidIAP();
    }


    private void OnClickCancel()
    {
      GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Cancel);
      Close();
    }


    /// <summary>
    /// Availability is checked again at click time because the window can end while the screen is
    /// open; if unavailable, the already-bought prompt is shown and it closes the screen. Otherwise
    /// both buttons stay disabled until the purchase reports back.
    /// </summary>
    private void OnClickBuy(string cmsId)
    {
      if (!IsStarterPackAvailable())
      {
        ShowItemAlreadyBoughtPopup();
        return;
      }
      BlockClicks(true);
      GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
      _IAPController.StartAndroidPurchase(cmsId, OnPurchaseSuccess, OnPurchaseFailed);
    }


    private void SetGemPriceLabel()
    {
      // The failure callback does nothing, so on failure the button keeps the price-unavailable
      // text.
      _IAPController.FetchGoogleProducts(gProds => OnQueryInventorySucceeded(gProds), () => { });
    }


    /// <summary>
    /// Matches on the offer's store product id; if no product matches, the label is left unchanged.
    /// </summary>
    private void OnQueryInventorySucceeded(Dictionary<string, Prime31.GoogleSkuInfo> googleProducts)
    {
      foreach (var item in googleProducts.Values)
      {
        if (item.productId == _offer.ProductId)
        {
          StarterPackButton.SetPriceLabel(item.price);
          break;
        }
      }
    }


    private void OnPurchaseSuccess()
    {
      StartCoroutine(PlaySuccessAnimations());
    }


    /// <summary>
    /// Timed sequence: the case opens and all four particle objects start. Trails then fly from the
    /// galleons, knuts and energy icons to the stats panel's effect points at 0.8 s, 1.0 s and 1.2
    /// s; wit gets particles only. At 3.6 s clicks are re-enabled and the screen closes.
    /// </summary>
    private IEnumerator PlaySuccessAnimations()
    {
      CaseAnimator.SetTrigger("open");
      KnutsParticles.SetActive(true);
      EnergyParticles.SetActive(true);
      WitParticles.SetActive(true);
      GalleonsParticles.SetActive(true);

      yield return new WaitForSeconds(0.8f);
      MainController.Instance.GlobalFXController.PlayTrailEffect(GlobalFXController.FXTrails.HardCurrency, GalleonsTransform.position, MainController.Instance.GetUserStatUI().HardCurrencyEffectPoint);

      yield return new WaitForSeconds(0.2f);
      MainController.Instance.GlobalFXController.PlayTrailEffect(GlobalFXController.FXTrails.SoftCurrency, KnutsTransform.position, MainController.Instance.GetUserStatUI().SoftCurrencyEffectPoint);

      yield return new WaitForSeconds(0.2f);
      MainController.Instance.GlobalFXController.PlayTrailEffect(GlobalFXController.FXTrails.Energy, EnergyTransform.position, MainController.Instance.GetUserStatUI().EnergyEffectPoint);

      yield return new WaitForSeconds(2.4f);
      BlockClicks(false);
      Close();
    }


    private void OnPurchaseFailed(IAPController.TransactionError error)
    {
      // An already-redeemed purchase runs the success sequence from the purchased popup's
      // callback, so the rewards animation still plays; any other error closes the screen.
      if (error == IAPController.TransactionError.AlreadyRedeemed)
      {
        MainController.Instance.StoreManager.ShowItemPurchasedPopup(_offer.Name, () => { OnPurchaseSuccess(); });
      }
      else
      {
        Close();
      }
    }


    private void BlockClicks(bool clicksBlocked)
    {
      var enableInput = !clicksBlocked;

      _cancelButtonCollider.enabled = enableInput;
      _buyButtonCollider.enabled = enableInput;
    }

    
    /// <summary>
    /// Loads the screen prefab and sets its z to DEFAULT_DEPTH (-10). The stats panel's position is
    /// cached for Close, then its z is set to -11, one unit lower than the screen.
    /// </summary>
    public static void Open()
    {
      if (_instance != null)
        return;

      var starterPackScreen = Instantiate(Resources.Load("UI/StarterPack/UI_1920x1080")) as GameObject;
      starterPackScreen.name = "StarterPackUI";
      starterPackScreen.transform.position = starterPackScreen.transform.position.WithZ(DEFAULT_DEPTH);
      _instance = starterPackScreen.GetComponent<StarterPack>();
      _userStatsTransform = MainController.Instance.GetUserStatUI().transform;
      _cachedUserStatsPosition = _userStatsTransform.position;
      _userStatsTransform.position = _userStatsTransform.position.WithZ(-11f);
    }


    /// <summary>
    /// Content is hidden at once and the stats panel is restored at once, but the object is
    /// destroyed only in the callback of the 0.5 s background fade-out.
    /// </summary>
    private void Close()
    {
      ContentHolder.SetActive(false);
      _abstractBackground.FadeOutAbstractBackground(0.5f, () => Destroy(this.gameObject));
      _userStatsTransform.position = _cachedUserStatsPosition;
    }


    /// <summary>
    /// Check if the starter pack CMS case has an instance of the unlock case we have started
    /// </summary>
    public static bool StarterPackCaseUnlocked()
    {
      var offer = MainController.Instance.CMSData.ShopExternalOfferData["starter_pack_01"];
      var unlockCase = offer.ShopOfferType.UnlockAfterCase;
      return MainController.Instance.User.HasStartedCase(unlockCase.Id);
    }


    /// <summary>
    /// Checks in order: the unlock case has been started, the offer id is absent from the user's
    /// redeemed starter packs (a null list counts as none), then the time window. ExpiresInDays of
    /// 0 means the offer never expires. Example: case started at noon with ExpiresInDays 3 gives an
    /// offer that is available until exactly noon three days later, but not at the start instant
    /// itself.
    /// </summary>
    public static bool IsStarterPackAvailable()
    {
      if (!StarterPackCaseUnlocked())
        return false;

      var offer = MainController.Instance.CMSData.ShopExternalOfferData["starter_pack_01"];
      var packsWithRedemptions = MainController.Instance.User.GetStarterPacks();
      if (packsWithRedemptions != null && packsWithRedemptions.Contains(offer.Id))
        return false;

      if (offer.ShopOfferType.ExpiresInDays == 0)
        return true;

      var unlockCase = offer.ShopOfferType.UnlockAfterCase;
      var unlockedAt = MainController.Instance.User.GetCaseStartTime(unlockCase.Id);
      // Only show offer for the configured number of days after the unlock case was started
      return DateTime.UtcNow > unlockedAt && DateTime.UtcNow <= unlockedAt.AddDays(offer.ShopOfferType.ExpiresInDays);
    }


    public static bool ShouldExpire()
    {
      var offer = MainController.Instance.CMSData.ShopExternalOfferData["starter_pack_01"];
      // Uses the same zero-means-never rule as IsStarterPackAvailable.
      return offer.ShopOfferType.ExpiresInDays != 0;
    }


    /// <summary>
    /// Remaining time is the case start time plus ExpiresInDays, minus the current UTC time.
    /// Examples: 2 days 3 h formats the localised plural day text with 2; 1 h 5 min 3 s gives
    /// "01:05:03"; 4 min 7 s gives "04:07"; 45 s gives "45".
    /// </summary>
    public static string GetCountDownText()
    {
      var starterPackOffer = MainController.Instance.CMSData.ShopExternalOfferData["starter_pack_01"];
      var unlockedAt = MainController.Instance.User.GetCaseStartTime(starterPackOffer.ShopOfferType.UnlockAfterCase.Id);
      var unlockCase = unlockedAt.AddDays(starterPackOffer.ShopOfferType.ExpiresInDays);
      var timeRemaining = unlockCase - DateTime.UtcNow;

      var hours = timeRemaining.Hours >= 10 ? timeRemaining.Hours.ToString() : string.Format("0{0}", timeRemaining.Hours);
      var mins =  timeRemaining.Minutes >= 10 ? timeRemaining.Minutes.ToString() : string.Format("0{0}", timeRemaining.Minutes);
      var secs = timeRemaining.Seconds >= 10 ? timeRemaining.Seconds.ToString() : string.Format("0{0}", timeRemaining.Seconds);

      if (timeRemaining.Days > 0)
      {
        var textString = timeRemaining.Days != 1 ? Localisation.Localiser.Localise("starter_pack_time_counter_days").ToUpper() : Localisation.Localiser.Localise("starter_pack_time_counter_day").ToUpper();
        return string.Format(textString, timeRemaining.Days);
      }
      if (timeRemaining.Hours > 0)
        return string.Format("{0}:{1}:{2}", hours, mins, secs); // hrs:min:sec
      if (timeRemaining.Minutes > 0)
        return string.Format("{0}:{1}", mins, secs); // min:sec
      // Once the window has passed, every component is zero or negative, so the earlier branches
      // are skipped and a negative seconds part returns "-".
      if (timeRemaining.Seconds < 0)
        return "-";
      return secs; // sec
    }


    /// <summary>
    /// Shows a modal generic popup with localised purchase-failed text and a single OK button.
    /// </summary>
    private void ShowItemAlreadyBoughtPopup()
    {
      MainController.Instance.PopupController.Game.ShowPrompt(prompt =>
      {
        prompt.Init(Localisation.Localiser.Localise("purchase_failed"), Localisation.Localiser.Localise("item_already_bought"), Localisation.Localiser.Localise("button_ok"));
        System.Action closeAction = () =>
        {
          MainController.Instance.PopupController.Game.HidePrompt();
          Close();
        };
        prompt.OnConfirm += closeAction;
        MainController.Instance.PopupController.Game.ShowPrompt(prompt, modal: true);

        // Back, like OK, closes the popup and screen, then restores the previous back handler.
        var curBack = MainController.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
        prompt.OnConfirm += () => MainController.Instance.AndroidBackButton.SetBackButton(curBack);
        MainController.Instance.AndroidBackButton.SetBackButton(() => 
        {
          closeAction();
          MainController.Instance.AndroidBackButton.SetBackButton(curBack);
        });
      }, "UI/GenericPopup/UI_1920x1080");
    }
  }
}
