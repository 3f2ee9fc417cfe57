/*
 * Turns domain events from the user model into analytics reports. Init subscribes
 * HandleDomainEvent once; it picks a Track method by the event's runtime type, and that method
 * builds a property dictionary for SendAnalytic. A scene or case element is tracked over two
 * events: the start stores an attempt id in the user's analytics strings, and the completion reads
 * it back. A bonus reward found between those events is added to the completion's rewards.
 * External purchases also go to Swrve and Adjust, and the user keeps a running spend total.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using com.adjust.sdk;
using CMS;
using Localisation;
using Rennelor;
using MiniJSON;
using Unicorn;
using Unicorn.Gateway.Api.Dto;
using CaseElement = CMS.CaseElement;
using Unicorn.Gateway.Api.Events;
using Unicorn.Gateway.Api.Events.Server;
using Unicorn.Scenes.HiddenObject;

// Generates and sends analytics events
public class UnicornAnalytics
{
    // Analytic type constants
    public const string kMonetise       = "monetise";
    /// <summary>
    /// Event type names passed to SendAnalytic; AddToTrackingList registers each one with a
    /// tracking level during Init. The soft purchase type is also used for hard currency store
    /// spends and case element skips.
    /// </summary>
    public const string kSoftPurchase   = @"softPurchase";
    public const string kOnBoarding     = @"onboarding";
    public const string kProgress       = @"progress";
    public const string kSocial         = @"social";
    public const string kBrewPotion     = @"brew_potion";
    public const string kView           = @"view";
    public const string kPerformance    = @"performance";
    public const string kCheat          = @"cheat";

    /// <summary>
    /// Game mode recorded when a hidden object scene starts; the completion event has no mode, so
    /// the completion report sends this stored value as its variant.
    /// </summary>
    private HiddenObjectScene.GameMode m_LastGameMode;
    /// <summary>
    /// Reward from an in-scene bonus item found during the current scene. It is null outside a
    /// scene, cleared at scene start and after completion, and reported with a bonus_ prefix.
    /// </summary>
    private Rewards m_LastSceneBonusReward;

    /// <summary>
    /// Makes Init run its setup once and makes HandleDomainEvent ignore events until Init has run.
    /// </summary>
    private bool m_hasInited;

    public UnicornAnalytics()
    {
        m_hasInited = false;
    }

    // Hook up to events
    public void Init()
    {
        // Later calls do nothing, so the handler is attached once and the tracking types are
        // registered once.
        if (!m_hasInited)
        {
            MainController mainController = MonoBehaviourSingleton<MainController>.Instance;
            // The MainController singleton and its User must exist when Init is called.
            mainController.User.OnDomainEventProcessed += HandleDomainEvent;
            AddToTrackingList();
            m_hasInited = true;
        }
    }
    
    /// <summary>
    /// Every report goes through here; trackingProps defaults to null and isStoreEvent to false,
    /// and the AnalyticsController decides what to do with them.
    /// </summary>
    private void SendAnalytic(string type, Dictionary<string,object> trackingProps = null, bool isStoreEvent = false)
    {
        MonoBehaviourSingleton<MainController>.Instance.AnalyticsController.SendAnalytic(type, trackingProps, isStoreEvent);
    }

    // Central point for generating analytics events, respond to key domain events
    private void HandleDomainEvent(DomainEvent domainEvent)
    {
        if (m_hasInited)
        {
            // Only the first branch whose type matches runs. Both versions of the upgrade event
            // send the same report.
            if (domainEvent is UpgradePurchased)
            {
                UpgradePurchased upgradePurchased = (UpgradePurchased)domainEvent;
                int upgradeCost = upgradePurchased.SoftCurrencyCost;
                string upgradeId = upgradePurchased.UpgradeId;
                TrackUpgradePurchase(upgradeCost, upgradeId);
            }
            else if (domainEvent is UpgradePurchasedV2)
            {
                UpgradePurchasedV2 upgradePurchased = (UpgradePurchasedV2)domainEvent;
                int upgradeCost = upgradePurchased.SoftCurrencyCost;
                string upgradeId = upgradePurchased.UpgradeId;
                TrackUpgradePurchase(upgradeCost, upgradeId);
            }
            else if (domainEvent is CaseElementSkipped)
            {
                TrackSkipElement(domainEvent);
            }
            else if (domainEvent is TutorialSequenceStarted)
            {
                TutorialSequenceStarted tutorialStart = (TutorialSequenceStarted)domainEvent;
                TrackTutorial(true, tutorialStart.Id);
            }
            else if (domainEvent is TutorialSequenceViewed)
            {
                TutorialSequenceViewed tutorialCompleted = (TutorialSequenceViewed)domainEvent;
                TrackTutorial(false, tutorialCompleted.Id);
            }
            else if (domainEvent is HiddenObjectSceneStarted)
            {
                TrackHiddenObjectProgressStart(domainEvent);
            }
            else if (domainEvent is SceneCompleted)
            {
                TrackHiddenObjectProgressCompleted(domainEvent);
            }
            else if (domainEvent is InGameStoreOfferPurchased)
            {
                TrackGemPurchase(domainEvent);
            }
            else if (domainEvent is CaseElementStarted)
            {
                TrackCaseElementProgressStart(domainEvent);
            }
            else if (domainEvent is CaseElementCompleted)
            {
                TrackCaseElementProgressComplete(domainEvent);
            }
            else if (domainEvent is EnergyGifted)
            {
                EnergyGifted energyGifted = (EnergyGifted)domainEvent;
                TrackSocial("gift", "energy", energyGifted.RecipientGuid.ToString());
            }
            else if (domainEvent is EnergyGranted)
            {
                TrackEnergyGranted(domainEvent);
            }
            else if (domainEvent is MailboxMessageConsumed)
            {
            }
            else if (domainEvent is AccountLinkedWithFacebook)
            {
                AccountLinkedWithFacebook accountLinked = (AccountLinkedWithFacebook)domainEvent;
                // An empty Facebook id is passed as null, so TrackSocial leaves out the target
                // key.
                TrackSocial("connect", "facebook", !string.IsNullOrEmpty(accountLinked.FacebookId) ? accountLinked.FacebookId : null);
            }
            else if (domainEvent is PotionBrewed)
            {
                TrackPotionBrewed(domainEvent);
            }
            else if (domainEvent is ExternalOfferPurchased)
            {
                TrackMonetisePurchase(domainEvent);
            }
            else if (domainEvent is PotionGranted)
            {
                TrackPotionGranted(domainEvent);
            }
            else if (domainEvent is GUIScreenChanged)
            {
                TrackMenuChange(domainEvent);
            }
            else if (domainEvent is PerformanceData)
            {
                TrackPerformanceData(domainEvent);
            }
            else if (domainEvent is TimeCheatingDetected)
            {
                TrackTimeCheat(domainEvent);
            }
            else if (domainEvent is InSceneBonusItemFound)
            {
                InSceneBonusItemFound inSceneBonusFound = domainEvent as InSceneBonusItemFound;
                // Only stored here; it is reported by the next scene completion through
                // AddRewardsTracking.
                m_LastSceneBonusReward = inSceneBonusFound.Reward;
            }
            else if (domainEvent is IdentityChanged)
            {
                TrackIdentityChanged(domainEvent);
            }
        } //m_hasInited
    }

    /// <summary>
    /// Balance is the user's soft currency at the moment this runs, not a value carried by the
    /// event.
    /// </summary>
    private void TrackUpgradePurchase(int softCurrencyCost, string upgradeId)
    {
        User user = MonoBehaviourSingleton<MainController>.Instance.User;
        Dictionary<string, object> purchaseProps = new Dictionary<string, object> {
            { "balance", user.GetSoftCurrency() },
            { "cost", softCurrencyCost },
            { "currency", "soft" },
            { "id", upgradeId },
            { "level", user.GetLevel() },
            { "type", "upgrade" },
        };
        SendAnalytic(kSoftPurchase, purchaseProps);
    }

    // track the gem purchase
    private void TrackGemPurchase(DomainEvent domainEvent)
    {
        User user = MonoBehaviourSingleton<MainController>.Instance.User;
        InGameStoreOfferPurchased inGameEvent = domainEvent as InGameStoreOfferPurchased;
        Dictionary<string, object> purchaseProps = new Dictionary<string, object> {   
            { "balance", inGameEvent.HardCurrencyPreviousBalance},
            { "cost", inGameEvent.HardCurrencySpent},
            { "currency", "hard"},
            { "id", inGameEvent.StoreOfferId},
            { "level", user.GetLevel()},
        };
        SendAnalytic(kSoftPurchase, purchaseProps);

        user.SendSwrveHardCurrencyEvent(user.GetHardCurrency(), user.GetHardCurrency() - inGameEvent.HardCurrencySpent, "store_purchase", false, inGameEvent.StoreOfferId);

    }

    // track skipping elements
    private void TrackSkipElement(DomainEvent domainEvent)
    {
        User user = MonoBehaviourSingleton<MainController>.Instance.User;
        CaseElementSkipped caseSkipped = domainEvent as CaseElementSkipped;
        // A null balance or spend is reported as 0.
        Dictionary<string, object> purchaseProps = new Dictionary<string, object> {   
            { "balance", caseSkipped.HardCurrencyBalance ?? 0},
            { "cost", caseSkipped.HardCurrencySpent ?? 0},
            { "currency", "hard"},
            { "id", caseSkipped.ElementId},
            { "level", user.GetLevel()},
            { "type", "case_element_skipped" },
        };
        SendAnalytic(kSoftPurchase, purchaseProps);
    }

    /// <summary>
    /// One onboarding event per tutorial sequence, with action start or complete.
    /// </summary>
    private void TrackTutorial(bool started, string id)
    {
        Dictionary<string, object> tutorialProps = new Dictionary<string, object> {
            { "action", started ? "start" : "complete"},
            { "id", id },
        };

        SendAnalytic(kOnBoarding, tutorialProps);
    }

    // track starting a personal case scene
    private void TrackHiddenObjectProgressStart(DomainEvent domainEvent)
    {
        // Cleared first so a bonus found in an earlier scene is not credited to this one.
        m_LastSceneBonusReward = null;

        HiddenObjectSceneStarted gameSceneStart = domainEvent as HiddenObjectSceneStarted;
        User user = MonoBehaviourSingleton<MainController>.Instance.User;

        // Creates a fresh attempt id for each scene start and saves it on the user, so the
        // completion report can send the same id.
        string newGuid = Guid.NewGuid().ToString();
        user.SetAnalyticsString("SceneAttemptId", newGuid);

        Dictionary<string, object> progressProps = new Dictionary<string, object> {
            { "action", "start" },
            { "attempt_id", newGuid },
        };
        Case currentCase = MonoBehaviourSingleton<MainController>.Instance.CaseManager.GetCurrentCase();
        if (currentCase != null)
        {
            progressProps.Add("case_id", currentCase.Id);
        }
        progressProps.Add("id", gameSceneStart.Id);
        progressProps.Add("level", user.GetLevel());
        // Two active potions send their two ids. A null list sends an array holding one empty
        // string, so the potions key is always present.
        Potion[] potionsUsed = SessionState.Instance.ActivePotions;
        int numPotionsUsed = 0;
        string[] potions;
        if(potionsUsed != null) 
        { 
            numPotionsUsed = potionsUsed.Length;
            potions = new string[numPotionsUsed];
            for (int i = 0; i < numPotionsUsed; i++)
            {
                potions[i] = potionsUsed[i].Id;
            }
        }
        else
        {
            potions = new string[] { string.Empty };
        }


        // The event's GameMode number is cast to the enum and its name is sent as the variant.
        // Objects available are sent at start; objects found are left out.
        HiddenObjectScene.GameMode currentMode = (HiddenObjectScene.GameMode)gameSceneStart.GameMode;
        AddSceneProperties(progressProps, gameSceneStart.ItemsinScene, null, potions, gameSceneStart.StarProgress, gameSceneStart.TimeToComplete, currentMode.ToString());

        progressProps.Add("type", "scene_search");

        // Kept for the completion report, which has no mode of its own.
        m_LastGameMode = currentMode;
        SendAnalytic(kProgress, progressProps);
    }
    
    // track completion of a personal case scene
    private void TrackHiddenObjectProgressCompleted(DomainEvent domainEvent)
    {
        User user = MonoBehaviourSingleton<MainController>.Instance.User;
        
        SceneCompleted gameSceneComplete = domainEvent as SceneCompleted;
        
        // Pull the scene completion attempt ID that was generated when the scene was started
        string newGuid = user.GetAnalyticsString("SceneAttemptId");

        Dictionary<string, object> progressProps = new Dictionary<string, object> {
            { "action", "complete" },
            { "attempt_id", string.IsNullOrEmpty( newGuid ) ? string.Empty : newGuid },
            { "case_id", gameSceneComplete.CaseId},
            { "id", gameSceneComplete.SceneId},
            { "level", user.GetLevel()},
        };
        
        // Includes m_LastSceneBonusReward, so this must run before that field is cleared at the
        // end of this method.
        AddRewardsTracking(progressProps, gameSceneComplete.Reward);
        string[] potionsUsed = gameSceneComplete.PotionsUsed;
        if (null == potionsUsed)
        {
            // Uses the same single empty string fallback as the start report.
            potionsUsed = new [] { string.Empty };
        }

        string[] itemsFound = null;
        // add items found
        if (gameSceneComplete.ItemsFound != null)
        {
            int itemsFoundLength = gameSceneComplete.ItemsFound.Length;
            itemsFound = new string[itemsFoundLength];

            for (int i = 0; i < itemsFoundLength; i++)
            {
                itemsFound[i] = gameSceneComplete.ItemsFound[i].Id;
            }
        }

        // Star progress is balance plus reward, so 40 plus 10 sends 50. Time is the absolute
        // remaining seconds, and AddSceneProperties keeps it only above 0. The variant reuses the
        // mode stored at start.
        AddSceneProperties(progressProps, null, itemsFound, potionsUsed, gameSceneComplete.StarProgressBalance + gameSceneComplete.StarProgressReward, Math.Abs(gameSceneComplete.TimeRemainingSeconds), m_LastGameMode.ToString()); 
        
        progressProps.Add("type", "scene_search");        

        SendAnalytic(kProgress, progressProps);
        
        // Clearing the id means a completion with no new start sends an empty attempt id.
        user.SetAnalyticsString("SceneAttemptId", string.Empty);

        m_LastSceneBonusReward = null;
    }
    
    /// <summary>
    /// Adds partner_id and partner_type only when a partner is resolved. With no active partner it
    /// looks up a fixed CMS partner key.
    /// </summary>
    private void AddPartnerDataToTracking( Dictionary<string,object> trackingProps )
    {
        IPartner partner = SessionState.Instance.ActivePartner;
        if (partner == null)
        {
            // If we don't know about the partner we are using we default to using the cutscene
            // partner as that should be the one we are using.
            partner = MonoBehaviourSingleton<MainController>.Instance.CMSData.PartnersData["mathilda_grimblehawk"];
        }

        if (partner != null)
        {
            String id = partner.GetId();
            // CMS.Partner instances are labelled NPC; any other IPartner is labelled Social.
            String type = partner is CMS.Partner ? "NPC" : "Social";

            trackingProps.Add("partner_id", id);
            trackingProps.Add("partner_type", type);
        }
    }

    // track starting a team case element
    private void TrackCaseElementProgressStart(DomainEvent domainEvent)
    {
        CaseElementStarted elementStart = domainEvent as CaseElementStarted;
        // The code checks element for null below, so cost and type fall back to 0 and empty when
        // the element is not found.
        CaseElement element = MonoBehaviourSingleton<MainController>.Instance.CMSData.CaseElementsData[elementStart.ElementId];

        Dictionary<string, object> progressProps = new Dictionary<string, object> {
            { "action", "start" },
        };

        string newGuid = Guid.NewGuid().ToString();
        User user = MonoBehaviourSingleton<MainController>.Instance.User;
        // The attempt id is keyed by element id, so several elements in progress each keep their
        // own id until completed.
        user.SetAnalyticsString(elementStart.ElementId, newGuid);

        progressProps.Add("attempt_id", newGuid);
        progressProps.Add("case_id", elementStart.CaseId);
        progressProps.Add("cost", element == null ? 0 : element.StarsRequired);
        
        if (element != null && element.CaseAction.ActionType == CaseAction.SceneType.Analysis)
        {
            // Analysis duration in seconds: 5 minutes sends 300. A missing analysis definition
            // sends 0.
            progressProps.Add("duration", element.CaseAction.AnalysisDefinition == null ? 0f : element.CaseAction.AnalysisDefinition.TimeToAnalyseMins * 60f);
        }
        
        progressProps.Add("id", elementStart.ElementId);
        progressProps.Add("level", user.GetLevel());
        progressProps.Add("type", element == null ? string.Empty : element.CaseAction.ActionType.ToString());

        SendAnalytic(kProgress, progressProps);
    }

    // track completion of a team case element
    private void TrackCaseElementProgressComplete(DomainEvent domainEvent)
    {
        CaseElementCompleted elementCompleted = domainEvent as CaseElementCompleted;

        Dictionary<string, object> progressProps = new Dictionary<string, object> {
            { "action", "complete" },
        };

        User user = MonoBehaviourSingleton<MainController>.Instance.User;
        CaseElement caseElement = MonoBehaviourSingleton<MainController>.Instance.CMSData.CaseElementsData[elementCompleted.ElementId];

        // Reads the id saved by TrackCaseElementProgressStart for this element; empty when none
        // was saved.
        string newGuid = user.GetAnalyticsString(elementCompleted.ElementId);
        progressProps.Add("attempt_id", string.IsNullOrEmpty(newGuid) ? string.Empty : newGuid);
        progressProps.Add("case_id", elementCompleted.CaseId);
        progressProps.Add("id", elementCompleted.ElementId);
        progressProps.Add("level", user.GetLevel());
        if (caseElement != null)
        {
            progressProps.Add("type", caseElement.CaseAction.ActionType.ToString());
            if (caseElement.CaseAction.ActionType == CaseAction.SceneType.Analysis)
            {
                Case caseObj = MonoBehaviourSingleton<MainController>.Instance.CMSData.CasesData[elementCompleted.CaseId];
                // time_idle is added only for Analysis elements, using the case and element looked
                // up from CMS data.
                int completionTime = MonoBehaviourSingleton<MainController>.Instance.User.GetTimeSinceAnalysisCompleted(caseObj, caseElement);
                progressProps.Add("time_idle", completionTime);
            }
        }

        AddRewardsTracking(progressProps, elementCompleted.Reward);

        SendAnalytic(kProgress, progressProps);

        // Removes the per-element attempt id once it has been reported.
        user.SetAnalyticsString(elementCompleted.ElementId, null);
    }

    // track social connection
    public void TrackSocial(string type, string id, string userId)
    {
        Dictionary<string, object> socialProps = new Dictionary<string, object> {
            { "id", id },
        };

        if (userId != null && userId.Length > 0)
        {
            socialProps.Add("target", userId);
        }

        socialProps.Add("type", type);
        SendAnalytic(kSocial, socialProps);
    }

    /// <summary>
    /// Always adds a rewards key, which is an empty dictionary when rewards is null. The stored
    /// bonus reward is added only when the main rewards exist.
    /// </summary>
    private void AddRewardsTracking( Dictionary<string,object> trackingPropsToAddTo, Rewards rewards )
    {
        Dictionary<string,object> rewardsProps = new Dictionary<string,object>();

        if (rewards != null)
        {
            if (m_LastSceneBonusReward != null)
            {
                BuildRewardsTrackingProps(rewardsProps, true, m_LastSceneBonusReward);
            }

            // Bonus entries use the bonus_ prefix and main entries have none, so the two calls
            // never add the same key.
            BuildRewardsTrackingProps(rewardsProps, false, rewards);           
        }

        trackingPropsToAddTo.Add("rewards", rewardsProps);
    }
    
    /// <summary>
    /// Copies each non-null reward field under its key; with isBonus the soft currency becomes
    /// bonus_soft_currency.
    /// </summary>
    private void BuildRewardsTrackingProps( Dictionary<string,object> trackingProps, bool isBonus, Rewards rewards )
    {
        string nameExtendsion = isBonus ? "bonus_" : string.Empty;
        if (rewards.SoftCurrencyReward != null)
        {
            trackingProps.Add(nameExtendsion + "soft_currency", rewards.SoftCurrencyReward);
        }

        if (rewards.LevelProgressReward != null)
        {
            trackingProps.Add(nameExtendsion + "level_progress", rewards.LevelProgressReward);
        }

        if (rewards.PotionIngredientsReward != null)
        {
            trackingProps.Add(nameExtendsion + "ingredients", rewards.PotionIngredientsReward);
        }

        if (rewards.EnergyReward != null)
        {
            trackingProps.Add(nameExtendsion + "energy", rewards.EnergyReward);
        }

        if (rewards.CaseCurrencyReward != null)
        {
            trackingProps.Add(nameExtendsion + "case_currency", rewards.CaseCurrencyReward);
        }
    }

    // track brew potion
    private void TrackPotionBrewed(DomainEvent domainEvent)
    {
        PotionBrewed brewedEvent = domainEvent as PotionBrewed;

        User user = MonoBehaviourSingleton<MainController>.Instance.User;

        Dictionary<string, object> brewPotionProps = new Dictionary<string, object> {
            { "id", brewedEvent.PotionId },
            { "level", user.GetLevel() }
        };
   
        SendAnalytic(kBrewPotion, brewPotionProps);
    }
    
    // track the iap purchase
    private void TrackMonetisePurchase(DomainEvent domainEvent)
    {
        ExternalOfferPurchased purchase = domainEvent as ExternalOfferPurchased;
        User user = MonoBehaviourSingleton<MainController>.Instance.User;

        // A null ProductId is sent as empty, and IsSandbox is sent as a string.
        Dictionary<string, object> purchaseEventProps = new Dictionary<string, object> {
            { "currency",purchase.CurrencyCode},
            { "id", purchase.ProductId == null ? string.Empty : purchase.ProductId },
            { "level", user.GetLevel()},
            { "is_sandbox",  purchase.IsSandbox.ToString()}
        };

        // Keeps only the digit characters of the price and parses them as an integer: "$4.99"
        // becomes 499 and "1,234.50" becomes 123450. A price with no digits parses as nothing, so
        // no value key is sent.
        string priceString = purchase.Price;
        int len = priceString == null ? 0: priceString.Length;
        StringBuilder priceSB= new StringBuilder();

        int n;
        for (int i = 0; i < len; i++)
        {
            if (Int32.TryParse(priceString[i].ToString(), out n))
            {                
                priceSB.Append(priceString[i]);
            }
        }
        int priceResult = 0;        
        bool success = Int32.TryParse(priceSB.ToString(), out priceResult);
        if (success)
            purchaseEventProps.Add("value", priceResult);        

        SendAnalytic(kMonetise, purchaseEventProps);


        // Send the revenue event to Adjust when making the purchase
        double revValue = 0;
        CultureInfo culture = Locale.Culture;
        
        // Parses the full price as currency in the game's locale culture for the revenue amount.
        // If parsing fails, revValue is 0.
        success = double.TryParse(
            purchase.Price, 
            NumberStyles.Currency, 
            culture, 
            out revValue );


        if (null != purchase)
        {
            // The first CMS external offer with a matching ProductId supplies the items reported
            // as IAP rewards.
            IEnumerable<ShopExternalOffer> shopExternalOffers = MonoBehaviourSingleton<MainController>.Instance.CMSData.ShopExternalOfferData.Values.Where(item => item.ProductId == purchase.ProductId);
            ShopExternalOffer[] targetOffers = shopExternalOffers.ToArray();
            ShopExternalOffer offerData = targetOffers[0];
            IapRewards rewards = new IapRewards();

            for (int i = 0; i < offerData.ShopItems.Length; i++)
            {
                CMS.ShopItem shopItem = offerData.ShopItems[i];
                rewards.AddItem(shopItem.Id, shopItem.ShopItemAction.Amount);
            }


            // The receipt is JSON. Purchase data and signature stay null when their keys are
            // absent.
            IDictionary<string, object> receiptInfo = Json.Deserialize(purchase.Receipt) as IDictionary<string, object>;
            string purchaseData = null;
            string signature = null;

            if (receiptInfo.ContainsKey("PurchaseData"))
            {
                purchaseData = receiptInfo["PurchaseData"] as string;
            }

            if (receiptInfo.ContainsKey("Signature"))
            {
                signature = receiptInfo["Signature"] as string;
            }


            // Call the swrve sdk method directly for this event
            SwrveComponent.Instance.SDK.IapGooglePlay(purchase.ProductId, revValue, purchase.CurrencyCode, rewards, purchaseData, signature);


            // The running total is stored as a string under the CumlativeSpend key. For example, a
            // stored 9.99 plus a revValue of 4.99 saves 14.98, and the user is also flagged as a
            // payer.
            double cumulativeSpend = 0;
            string cumulativeSpendString = user.GetAnalyticsString("CumlativeSpend");
            if (!string.IsNullOrEmpty(cumulativeSpendString))
            {
                double.TryParse(cumulativeSpendString, out cumulativeSpend);
            }

            cumulativeSpend += revValue;

            user.SetAnalyticsString("CumlativeSpend", cumulativeSpend.ToString());
            user.SetAnalyticsString("CurrencyCode", purchase.CurrencyCode);
            user.SetAnalyticsString("Payer", "1");
            

            // Reports the same parsed revenue and currency to Adjust, with the product id as a
            // callback parameter.
            AdjustEvent adjustEvent = new AdjustEvent("ADJUST_EVENT_TOKEN");
            adjustEvent.setRevenue(revValue, purchase.CurrencyCode);
            adjustEvent.addCallbackParameter("product_id", purchase.ProductId);
            Adjust.trackEvent(adjustEvent);

            
        }
    }

    // track menu changes
    private void TrackMenuChange(DomainEvent domainEvent)
    {
        GUIScreenChanged guiChanged = domainEvent as GUIScreenChanged;
        Dictionary<string, object> menuChanged = new Dictionary<string, object> {
            { "id", guiChanged.ScreenId },
        };
        SendAnalytic(kView, menuChanged);
    }

    // track performance data
    private void TrackPerformanceData(DomainEvent domainEvent)
    {
        // Forwards the averages and time from the event without changing them.
        PerformanceData performance = domainEvent as PerformanceData;
        Dictionary<string, object> performanceProps = new Dictionary<string, object> {
            { "avg_fps", performance.AverageFPS },
            { "avg_mem", performance.AverageMem },
            { "time", performance.Time },
        };

        SendAnalytic(kPerformance, performanceProps);
    }

    // track time cheating detection
    private void TrackTimeCheat(DomainEvent domainEvent)
    {
        // The cheat type is sent by enum name, along with the drift in seconds.
        TimeCheatingDetected timeCheat = domainEvent as TimeCheatingDetected;
        Dictionary<string, object> cheatProps = new Dictionary<string, object> {
            { "type", timeCheat.CheatType.ToString() },
            { "value", timeCheat.DriftAmountSec },
        };

        SendAnalytic(kCheat,cheatProps);
    }

    /// <summary>
    /// Nests scene data under scene_properties and leaves out every null argument. Time is kept
    /// only when it is above 0, and partner data is added whenever a partner is resolved.
    /// </summary>
    private void AddSceneProperties(Dictionary<string, object> propsToAddTo, string[] objectsAvailable, string[] objectsFound, string[] potions, float? starProgress, float? time, string variant)
    {
        Dictionary<string, object> sceneProps = new Dictionary<string, object>();
        if (objectsAvailable != null)
        {
            sceneProps.Add("objects_available", objectsAvailable);
        }
        if (objectsFound != null)
        {
            sceneProps.Add("objects_found", objectsFound);
        }
        AddPartnerDataToTracking(sceneProps);
        if (potions != null)
        {
            sceneProps.Add("potions", potions);
        }
        if (starProgress != null)
        {
            sceneProps.Add("star_progress", starProgress);
        }
        if (time != null)
        {
            if (time > 0)
            {
                sceneProps.Add("time", time);
            }
        }
        if (variant != null)
        {
            sceneProps.Add("variant", variant);
        }

        propsToAddTo.Add("scene_properties", sceneProps);
    }

    /// <summary>
    /// Sends no analytic of its own; the grant goes to the user's potion event with source store.
    /// </summary>
    private void TrackPotionGranted(DomainEvent domainEvent)
    {
        PotionGranted granted = domainEvent as PotionGranted;
        User user = MonoBehaviourSingleton<MainController>.Instance.User;
        user.SendPotionAddedEvent(granted.PotionId, granted.Quantity, "store", false);
    }

    private void TrackEnergyGranted(DomainEvent domainEvent)
    {
        EnergyGranted granted = domainEvent as EnergyGranted;
        // Grants of zero are skipped; otherwise energy is reported going from the current value to
        // current plus quantity.
        if (granted.Quantity != 0)
        {
            User u = MonoBehaviourSingleton<MainController>.Instance.User;
            if (u != null)
            {
                u.SendSwrveEnergyEvent(u.CurrentEnergy, u.CurrentEnergy + granted.Quantity, "store", true, false, null);
            }
        }
    }

    private void TrackIdentityChanged(DomainEvent domainEvent)
    {
        IdentityChanged identityChanged = domainEvent as IdentityChanged;
        // Can send up to two progress events: the identity type unless it is Unknown, and the name
        // choice only when both name ids are non-empty.
        if (identityChanged.IdentityType != Unicorn.Gateway.Api.Dto.IdentityType.Unknown)
        {
            Dictionary<string, object> progressProps = new Dictionary<string, object> {
                { "id", "select_identity_type"},
                { "identity_type", identityChanged.IdentityType.ToString() }
            };

            SendAnalytic(kProgress, progressProps);
        }

        if (!string.IsNullOrEmpty(identityChanged.FirstNameId) && !string.IsNullOrEmpty(identityChanged.SecondNameId))
        {
            Dictionary<string, object> progressProps2 = new Dictionary<string, object> {
                { "id", "select_name"},
                { "first_name_id", identityChanged.FirstNameId},
                { "second_name_id", identityChanged.SecondNameId },
                { "type", "identity_changed" }
            };

            SendAnalytic(kProgress, progressProps2);
        }
    }

    /// <summary>
    /// Public so that case download code can report its start and completion, which do not arrive
    /// as domain events.
    /// </summary>
    public void TrackCaseDownload(string caseId, bool start)
    {
        Dictionary<string, object> progressProps = new Dictionary<string, object> {
            { "action", start ? "start" : "complete" },
            { "case_id", caseId },
            { "type", "download" }
        };
        SendAnalytic(kProgress, progressProps);
    }
    
    private void AddToTrackingList()
    {
        // Only monetise is registered as Minimal, view and performance as Full, and the rest as
        // Reduced. Nothing is registered when the controller is null.
        AnalyticsController analytics = MonoBehaviourSingleton<MainController>.Instance.AnalyticsController;
        if (analytics != null)
        {
            analytics.AddToTrackingList( kMonetise, AnalyticsSettings.TrackingType.Minimal );
            analytics.AddToTrackingList( kSoftPurchase, AnalyticsSettings.TrackingType.Reduced );
            analytics.AddToTrackingList( kOnBoarding, AnalyticsSettings.TrackingType.Reduced );
            analytics.AddToTrackingList( kProgress, AnalyticsSettings.TrackingType.Reduced );
            analytics.AddToTrackingList( kSocial, AnalyticsSettings.TrackingType.Reduced );
            analytics.AddToTrackingList( kBrewPotion, AnalyticsSettings.TrackingType.Reduced );
            analytics.AddToTrackingList( kView, AnalyticsSettings.TrackingType.Full );
            analytics.AddToTrackingList( kPerformance, AnalyticsSettings.TrackingType.Full );
            analytics.AddToTrackingList( kCheat, AnalyticsSettings.TrackingType.Reduced );
        }
    }
}
