/*
 * Reports player activity to analytics. Gateway events are queued through AddEvent. Per-device
 * analytics state lives in PlayerPrefs, including attempt counts, progress waypoints and the
 * seeded and unseeded currency split. Events go to Swrve and Adjust. Every Swrve payload here is
 * completed by SetDefaultSwrveData. The soft and hard currency reporters store seeded and unseeded
 * balances between calls. The hard currency reporter also stores the share of its last spend taken
 * from the unseeded pool, which the energy reporter reads back when energy is bought with gems.
 */
using UnityEngine;
using Unicorn.Gateway.Api.Dto;
using Unicorn.Gateway.Api.Events;
using Rennelor;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Unicorn.Scenes.HiddenObject;
using Unicorn.Gateway.Api;

namespace Unicorn
{
    public partial class User
    {
        /// <summary>
        /// Returns the energy cost of searching a hidden object scene in this case, chosen by the
        /// case's active quest tier. A null case, or a tier not listed in the switch, falls through
        /// to the base search cost.
        /// </summary>
        public int GetEnergyCostForCase(CMS.Case caseDef)
        {
            if ( caseDef != null )
            {
                CMS.Quest.QuestTier qt = GetActiveQuestTier( caseDef );
                // Each tier reads the cost setting named after the tier below it. Silver uses the
                // Bronze-complete cost, Gold uses the Silver-complete cost, and Complete uses the
                // Gold-complete cost.
                switch ( qt )
                {
                    case CMS.Quest.QuestTier.Silver:
                        {
                            return MonoBehaviourSingleton<MainController>.Instance.CMSData.EnergySettings.HiddenObjectSceneSearchCostBronzeComplete;
                        }
                    case CMS.Quest.QuestTier.Gold:
                        {
                            return MonoBehaviourSingleton<MainController>.Instance.CMSData.EnergySettings.HiddenObjectSceneSearchCostSilverComplete;
                        }
                    case CMS.Quest.QuestTier.Complete:
                        {
                            return MonoBehaviourSingleton<MainController>.Instance.CMSData.EnergySettings.HiddenObjectSceneSearchCostGoldComplete;
                        }
                }
            }
            
            // Reached for a null case and for any tier without a case above, so this is the
            // default cost.
            return MonoBehaviourSingleton<MainController>.Instance.CMSData.EnergySettings.HiddenObjectSceneSearchCost;
        }
        
        // -------------------------------------------------------------------------------
        
        public void SetAnalyticsFlag(User.Analytics.Flag flag, bool value)
        {
            // The flag is not stored locally here; it is sent as an AnalyticsSetFlag event whose
            // index is the enum's integer value, and reads go through _persistentSnapshot instead.
            var e = new AnalyticsSetFlag();
            e.FlagIndex = (int)flag;
            e.Value = value;

            AddEvent(e);
        }
        public bool GetAnalyticsFlag(User.Analytics.Flag flag)
        {
            // With no snapshot or no analytics block, every flag reads as false.
            if ( _persistentSnapshot == null ||
                 _persistentSnapshot.Analytics == null )
            {
                return false;
            }

            // Flag n is tested as bit n of the snapshot's Flags; for example flag 3 gives mask 1
            // << 3 = 8.
            ulong bitMask = (uint)(1 << (int)flag);
            return (_persistentSnapshot.Analytics.Flags & bitMask) != 0;
        }

        /// <summary>
        /// A null value removes the key entirely rather than storing an empty string, so a later
        /// read falls back to the empty default.
        /// </summary>
        public void SetAnalyticsString(string key, string value)
        {
            if (value != null)
            {
                PlayerPrefs.SetString(key, value);
            }
            else
            {
                PlayerPrefs.DeleteKey(key);
            }
        }
        public string GetAnalyticsString(string key)
        {
            // A missing key reads as an empty string, which callers here treat the same as "never
            // stored" through string.IsNullOrEmpty.
            return PlayerPrefs.GetString(key, string.Empty);
        }

        /// <summary>
        /// Stores a string dictionary under a PlayerPrefs key. A null dictionary deletes the key,
        /// and an empty one stores an empty string. Both read back through GetAnalyticsDictionary
        /// as an empty dictionary.
        /// </summary>
        public void SetAnalyticsDictionary(string key, IDictionary<string, string> value)
        {
            if (value == null)
            {
                SetAnalyticsString(key, null);
                return;
            }

            if (value.Count == 0)
            {
                SetAnalyticsString(key, string.Empty);
                return;
            }

            // The dictionary is JSON-encoded, converted to UTF-16 little-endian bytes, then
            // written as uppercase hex without separators. Each JSON character becomes four hex
            // digits; for example '{' becomes bytes 7B 00 and then "7B00".
            string serialisedDictionary = MiniJSON.Json.Serialize(value);
            byte[] serialisedDictionaryInBytes = Encoding.Unicode.GetBytes(serialisedDictionary);
            string serialisedDictionaryInHex = BitConverter.ToString(serialisedDictionaryInBytes).Replace("-", string.Empty);

            SetAnalyticsString(key, serialisedDictionaryInHex);
        }
        public IDictionary<string, string> GetAnalyticsDictionary(string key)
        {
            const int base16 = 16;

            // Reverses the hex encoding by reading two hex digits at a time into one byte, so
            // "7B00" yields the two bytes 7B and 00.
            Func<string, byte[]> hexToBytes = (hex) =>
            {
                int hexLen = hex.Length;
                byte[] ba = new byte[hexLen / 2];

                for (int i = 0; i < hexLen; i += 2)
                {
                    ba[i / 2] = Convert.ToByte(hex.Substring(i, 2), base16);
                }

                return ba;
            };

            string serialisedDictionaryInHex = GetAnalyticsString(key);
            if (serialisedDictionaryInHex == null)
            {
                return null;
            }

            // An empty stored string, whether from an empty dictionary or from a missing key,
            // yields a new empty dictionary without any decoding.
            if (serialisedDictionaryInHex == string.Empty)
            {
                return new Dictionary<string, string>();
            }

            byte[] serialisedDictionaryInBytes = hexToBytes(serialisedDictionaryInHex);
            string serialisedDictionary = Encoding.Unicode.GetString(serialisedDictionaryInBytes);
            // Decoding retraces the write path in reverse: hex to bytes, bytes to a UTF-16 string,
            // then JSON to a dictionary of objects.
            var deserialisedDictionary = MiniJSON.Json.Deserialize(serialisedDictionary) as IDictionary<string, object>;

            var rehydratedDictionary = new Dictionary<string, string>();
            foreach (var kv in deserialisedDictionary)
            {
                // Values are cast with "as string", so any value that did not come back as a
                // string is stored as null under its key.
                rehydratedDictionary.Add(kv.Key, kv.Value as string);
            }

            return rehydratedDictionary;
        }
        
        public void StartTutorialEvent(string tutorialId)
        {
            // Queues a gateway event carrying only the tutorial id.
            var e = new TutorialSequenceStarted();
            e.Id = tutorialId;

            AddEvent(e);
        }

        /// <summary>
        /// Appends the common fields sent with every Swrve event here. These are the level, a
        /// timestamp, the install date, the device id, the wallet balances, cumulative spend,
        /// currency code and payer. Entries are added with Dictionary.Add, so the caller's
        /// dictionary must not already hold any of these keys, or an ArgumentException is thrown.
        /// Only currency_code is checked first, which lets a caller supply its own.
        /// </summary>
        public void SetDefaultSwrveData(ref Dictionary<string, string> swrveData)
        {
            swrveData.Add("player_level", GetLevel().ToString());
            // The "o" format is the round-trip ISO 8601 form, including fractional seconds and
            // offset information.
            swrveData.Add("timestamp", GetTimeStamp().ToString("o"));
            
            // install_date is added only when a value has been stored, so events may lack this
            // key.
            string installDate = GetAnalyticsString("InstallDate");
            if (!string.IsNullOrEmpty(installDate))
            {
                swrveData.Add("install_date", installDate);
            }
            
            swrveData.Add("gf_device_id", GetDeviceId());
            swrveData.Add("wallet_hard_currency", GetHardCurrency().ToString());
            swrveData.Add("wallet_soft_currency", GetSoftCurrency().ToString());
            // CurrentEnergy is read at call time, so wallet_energy shows whatever the property
            // holds when the event is assembled.
            swrveData.Add("wallet_energy", CurrentEnergy.ToString());
            
            // With no stored spend the field is sent as "0.0" rather than being left out.
            string cumulativeSpend = GetAnalyticsString("CumlativeSpend");
            if (string.IsNullOrEmpty(cumulativeSpend))
            {
                swrveData.Add("cumlative_spend", "0.0");
            }
            else
            {
                swrveData.Add("cumlative_spend", cumulativeSpend);
            }
            
            if (!swrveData.ContainsKey("currency_code"))
            {
                string currencyCode = GetAnalyticsString("CurrencyCode");
                if (string.IsNullOrEmpty(cumulativeSpend))
                {
                    swrveData.Add("currency_code", string.Empty);
                }
                else
                {
                    swrveData.Add("currency_code", currencyCode);
                }
            }
            
            string payer = GetAnalyticsString("Payer");
            if (string.IsNullOrEmpty(cumulativeSpend))
            {
                swrveData.Add("payer", "0");
            }
            else
            {
                swrveData.Add("payer", payer);
            }
        }
        
        /// <summary>
        /// Energy is tracked as two pools: seeded (granted) and unseeded (bought). Only the
        /// unseeded total is stored. The seeded pool before the change is derived as oldValue minus
        /// unseeded, so it does not matter whether CurrentEnergy already holds the new value.
        /// </summary>
        public void SendSwrveEnergyEvent(int oldValue, int newValue, string swrveDescription, bool isPurchaseWithGems, bool isRealMoneyPurchase, string productId)
        {
            // A positive delta is a gain and a negative delta is a spend; zero still sends the
            // balance update below but no currency event.
            int delta = newValue - oldValue;
            var swrveUserData = new Dictionary<string, string>();
            // The balance user update needs only the SDK object to exist, unlike the event block
            // below, which also requires Initialised.
            if (swrveUserData != null &&
                SwrveComponent.Instance != null &&
                SwrveComponent.Instance.SDK != null)
            {
                swrveUserData.Add("monetization.energy_balance", newValue.ToString());
                SwrveComponent.Instance.SDK.UserUpdate(swrveUserData);
            }

            if (delta != 0 &&
                SwrveComponent.Instance != null &&
                SwrveComponent.Instance.SDK != null &&
                SwrveComponent.Instance.SDK.Initialised == true)
            {
                var swrveData = new Dictionary<string, string>();
                if (swrveData != null)
                {
                    swrveData.Add("currency_type", "energy");
                    swrveData.Add("method", swrveDescription);

                    // The unseeded total is the only stored energy figure, and an absent value
                    // counts as zero. A non-numeric stored value makes Convert.ToInt32 throw.
                    int unseededEnergy = 0;
                    string storedUnseeded = GetAnalyticsString("UnseededEnergy");
                    if ( !string.IsNullOrEmpty( storedUnseeded ) )
                    {
                        unseededEnergy = Convert.ToInt32( storedUnseeded );
                    }
                    else
                    {
                        unseededEnergy = 0;
                    }

                    int seededEnergy = oldValue - unseededEnergy;
                    double lastpercent = 0.0;
                    int seededEnergySpent = 0;
                    int unseededEnergySpent = 0;

                    // A gem purchase splits the gained energy using the unseeded share stored by
                    // SendSwrveHardCurrencyEvent. For example, with a share of 0.25 and a delta of
                    // 8, the unseeded part is Math.Round(2.0), which is 2. Unseeded then rises by
                    // 2 and seeded by the other 6.
                    if (isPurchaseWithGems)
                    {
                        string storedPercent = GetAnalyticsString("HardCurrencyLastPercentUnseeded");
                        if (!string.IsNullOrEmpty(storedPercent))
                        {
                            lastpercent = Convert.ToDouble(storedPercent);
                            unseededEnergySpent = (int)Math.Round(delta * lastpercent);
                            unseededEnergy = unseededEnergy + unseededEnergySpent;
                            seededEnergySpent = delta - unseededEnergySpent;
                            seededEnergy = seededEnergy + seededEnergySpent;
                        }
                        else
                        {
                            // With no stored share, all energy gained from gems counts as seeded.
                            seededEnergySpent = delta;
                            seededEnergy = seededEnergy + seededEnergySpent;
                        }
                    }
                    else if (isRealMoneyPurchase)
                    {
                        // Real-money energy goes wholly to the unseeded pool. The amount is
                        // recorded in the unseeded counter that is reported as acquired, or as
                        // spent, depending on the delta's sign.
                        unseededEnergy = unseededEnergy + delta;
                        unseededEnergySpent = Math.Abs(delta);
                    }
                    else
                    {
                        // Every other change hits the seeded pool first, and any shortfall is
                        // taken from unseeded. Take old energy 10 with 4 unseeded, so 6 seeded,
                        // and a delta of -8. Seeded becomes -2, so seeded spent is 8 - 2 = 6 and
                        // unseeded spent is 2. Unseeded drops to 2 and seeded is reset to 0.
                        seededEnergy = seededEnergy + delta;
                        seededEnergySpent = Math.Abs(delta);

                        if (seededEnergy < 0)
                        {
                            seededEnergySpent = seededEnergySpent + seededEnergy;
                            unseededEnergySpent = Math.Abs(seededEnergy);
                            unseededEnergy += seededEnergy;

                            if (unseededEnergy < 0)
                            {
                                // Unseeded is floored at zero if the shortfall exceeds it, so the
                                // reported pools never go negative.
                                unseededEnergy = 0;
                            }

                            seededEnergy = 0;
                        }

                    }

                    // The new unseeded total is saved before the event is sent, so the next call
                    // derives its seeded share from it.
                    SetAnalyticsString("UnseededEnergy", unseededEnergy.ToString());
                    swrveData.Add("seeded_cur", seededEnergy.ToString());
                    swrveData.Add("unseeded_cur", unseededEnergy.ToString());
                    
                    SetDefaultSwrveData(ref swrveData);

                    // A spend sends a sink event with the split, and also reports a Swrve purchase
                    // whose item is energy, bought for the spent amount.
                    if (delta < 0)
                    {                   
                        swrveData.Add("energy_spent", Math.Abs(delta).ToString());
                        swrveData.Add("seeded_cur_spent", seededEnergySpent.ToString());
                        swrveData.Add("unseeded_cur_spent", unseededEnergySpent.ToString());
                        SwrveComponent.Instance.SDK.NamedEvent("sink.energy_spent", swrveData);

                        // The purchase is named after the product when one is given, otherwise
                        // after the description passed as the method.
                        if (string.IsNullOrEmpty(productId))
                        {
                            SwrveComponent.Instance.SDK.Purchase(swrveDescription, "Energy", Math.Abs(delta), 1);
                        }
                        else
                        {
                            SwrveComponent.Instance.SDK.Purchase(productId, "Energy", Math.Abs(delta), 1);
                        }
                    }
                    else
                    {
                        
                        // For a gain, the counters named "spent" above hold the acquired split and
                        // are sent under the acquired keys.
                        swrveData.Add("energy_acquired", delta.ToString());
                        swrveData.Add("seeded_cur_acquired", seededEnergySpent.ToString());
                        swrveData.Add("unseeded_cur_acquired", unseededEnergySpent.ToString());
                        SwrveComponent.Instance.SDK.NamedEvent("inv.energy_acquired", swrveData);
                        SwrveComponent.Instance.SDK.CurrencyGiven("Energy", delta);
                    }
                }
            }
        }

        /// <summary>
        /// Reports a soft currency change to Swrve. It follows the same seeded and unseeded scheme
        /// as energy, except that both soft currency pools are stored. The event block, including
        /// the balance user update, runs only when the delta is non-zero and the SDK is
        /// initialised.
        /// </summary>
        public void SendSwrveSoftCurrencyEvent(int oldValue, int newValue, string swrveDescription, bool isRealMoneyPurchase, string productId)
        {
            int delta = newValue - oldValue;
            if (delta != 0 &&
                SwrveComponent.Instance != null &&
                SwrveComponent.Instance.SDK != null &&
                SwrveComponent.Instance.SDK.Initialised == true)
            {
                var swrveUserData = new Dictionary<string, string>();
                if (swrveUserData != null)
                {
                    swrveUserData.Add("monetization.coins_balance", newValue.ToString());
                    SwrveComponent.Instance.SDK.UserUpdate(swrveUserData);
                }

                var swrveData = new Dictionary<string, string>();
                if (swrveData != null)
                {
                    swrveData.Add("currency_type", "soft_currency");
                    swrveData.Add("method", swrveDescription);

                    int seededSoftCurrency = 0;
                    string storedSeeded = GetAnalyticsString("SeededSoftCurrency");
                    if ( !string.IsNullOrEmpty( storedSeeded ) )
                    {
                        seededSoftCurrency = Convert.ToInt32( storedSeeded );
                    }
                    else
                    {
                        // With no stored seeded value, the whole current soft balance is treated
                        // as seeded. This is the starting state for a player with no saved split.
                        seededSoftCurrency = GetSoftCurrency();
                    }

                    int unseededSoftCurrency = 0;
                    string storedUnseeded = GetAnalyticsString("UnseededSoftCurrency");
                    if ( !string.IsNullOrEmpty( storedUnseeded ) )
                    {
                        unseededSoftCurrency = Convert.ToInt32( storedUnseeded );
                    }
                    else
                    {
                        unseededSoftCurrency = 0;
                    }

                    int seededSoftCurrencySpent = 0;
                    int unseededSoftCurrencySpent = 0;

                    // Real-money coins go entirely to the unseeded pool.
                    if (isRealMoneyPurchase)
                    {
                        unseededSoftCurrency = unseededSoftCurrency + delta;
                        unseededSoftCurrencySpent = Math.Abs(delta);
                    }
                    else
                    {
                        // Other changes draw on seeded first. For example, with seeded 30,
                        // unseeded 20 and a delta of -50, seeded becomes -20. Seeded spent is then
                        // 50 - 20 = 30, unseeded spent is 20, and both pools end at 0.
                        seededSoftCurrency = seededSoftCurrency + delta;
                        seededSoftCurrencySpent = Math.Abs(delta);

                        if (seededSoftCurrency < 0)
                        {
                            seededSoftCurrencySpent = seededSoftCurrencySpent + seededSoftCurrency;
                            unseededSoftCurrencySpent = Math.Abs(seededSoftCurrency);
                            unseededSoftCurrency += seededSoftCurrency;

                            if (unseededSoftCurrency < 0)
                            {
                                unseededSoftCurrency = 0;
                            }

                            seededSoftCurrency = 0;
                        }

                    }

                    // Both pools are saved before the event is sent, and the next call reads them
                    // in place of the live balance.
                    SetAnalyticsString("SeededSoftCurrency", seededSoftCurrency.ToString());
                    SetAnalyticsString("UnseededSoftCurrency", unseededSoftCurrency.ToString());

                    swrveData.Add("seeded_cur", seededSoftCurrency.ToString());
                    swrveData.Add("unseeded_cur", unseededSoftCurrency.ToString());
                    SetDefaultSwrveData(ref swrveData);

                    // As with energy, a spend sends a sink event plus a Swrve purchase of coins,
                    // and a gain sends an acquired event plus CurrencyGiven.
                    if (delta < 0)
                    {
                        swrveData.Add("soft_currency_spent", Math.Abs(delta).ToString());
                        swrveData.Add("seeded_cur_spent", seededSoftCurrencySpent.ToString());
                        swrveData.Add("unseeded_cur_spent", unseededSoftCurrencySpent.ToString());
                        SwrveComponent.Instance.SDK.NamedEvent("sink.soft_currency_spent", swrveData);

                        if (string.IsNullOrEmpty(productId))
                        {
                            SwrveComponent.Instance.SDK.Purchase(swrveDescription, "Coins", Math.Abs(delta), 1);
                        }
                        else
                        {
                            SwrveComponent.Instance.SDK.Purchase(productId, "Coins", Math.Abs(delta), 1);
                        }
                    }
                    else
                    {
                        swrveData.Add("soft_currency_acquired", delta.ToString());
                        swrveData.Add("seeded_cur_acquired", seededSoftCurrencySpent.ToString());
                        swrveData.Add("unseeded_cur_acquired", unseededSoftCurrencySpent.ToString());
                        SwrveComponent.Instance.SDK.NamedEvent( "inv.soft_currency_acquired", swrveData );
                        SwrveComponent.Instance.SDK.CurrencyGiven("Coins", delta);
                    }
                }
            }
        }

        /// <summary>
        /// Reports a gem change to Swrve using the same seeded and unseeded scheme as soft
        /// currency. Non-purchase changes also store the unseeded share of the change, which
        /// SendSwrveEnergyEvent later uses to split energy bought with gems.
        /// </summary>
        public void SendSwrveHardCurrencyEvent(int oldValue, int newValue, string swrveDescription, bool isRealMoneyPurchase, string purchaseId)
        {
            int delta = newValue - oldValue;
            if (delta != 0 &&
                SwrveComponent.Instance != null &&
                SwrveComponent.Instance.SDK != null &&
                SwrveComponent.Instance.SDK.Initialised == true)
            {
                var swrveUserData = new Dictionary<string, string>();
                if (swrveUserData != null)
                {
                    swrveUserData.Add("monetization.gems_balance", newValue.ToString());
                    SwrveComponent.Instance.SDK.UserUpdate(swrveUserData);
                }

                var swrveData = new Dictionary<string, string>();
                if (swrveData != null)
                {
                    swrveData.Add("currency_type", "hard_currency");
                    swrveData.Add("method", swrveDescription);

                    int seededHardCurrency = 0;
                    string storedSeeded = GetAnalyticsString("SeededHardCurrency");
                    if ( !string.IsNullOrEmpty( storedSeeded ) )
                    {
                        seededHardCurrency = Convert.ToInt32( storedSeeded );
                    }
                    else
                    {
                        // With no stored seeded value, the current gem balance counts as seeded.
                        seededHardCurrency = GetHardCurrency();
                    }

                    int unseededHardCurrency = 0;
                    string storedUnseeded = GetAnalyticsString("UnseededHardCurrency");
                    if ( !string.IsNullOrEmpty( storedUnseeded ) )
                    {
                        unseededHardCurrency = Convert.ToInt32( storedUnseeded );
                    }
                    else
                    {
                        unseededHardCurrency = 0;
                    }

                    int seededHardCurrencySpent = 0;
                    int unseededHardCurrencySpent = 0;

                    if (isRealMoneyPurchase)
                    {
                        unseededHardCurrency = unseededHardCurrency + delta;
                        unseededHardCurrencySpent = Math.Abs(delta);
                    }
                    else
                    {
                        // The share stays 0 unless the change overdraws the seeded pool. This
                        // includes every gain that is not a real-money purchase.
                        float lastpercent = 0;

                        seededHardCurrency = seededHardCurrency + delta;
                        seededHardCurrencySpent = Math.Abs(delta);

                        if (seededHardCurrency < 0)
                        {
                            seededHardCurrencySpent = seededHardCurrencySpent + seededHardCurrency;
                            unseededHardCurrencySpent = Math.Abs(seededHardCurrency);
                            // The share is the overdrawn amount divided by the whole change. For
                            // example, with seeded 5 and a delta of -20, seeded becomes -15, so 15
                            // of 20 gems came from unseeded and the stored share is 0.75.
                            lastpercent = System.Math.Abs((float)seededHardCurrency / delta);
                            unseededHardCurrency += seededHardCurrency;

                            if (unseededHardCurrency < 0)
                            {
                                unseededHardCurrency = 0;
                            }

                            seededHardCurrency = 0;
                        }

                        // The share is overwritten on every non-purchase gem change, so it always
                        // describes the most recent such change. Real-money gem purchases leave it
                        // as it was.
                        SetAnalyticsString("HardCurrencyLastPercentUnseeded", lastpercent.ToString());
                    }

                    SetAnalyticsString("SeededHardCurrency", seededHardCurrency.ToString());
                    SetAnalyticsString("UnseededHardCurrency", unseededHardCurrency.ToString());
                    
                    swrveData.Add("seeded_cur", seededHardCurrency.ToString());
                    swrveData.Add("unseeded_cur", unseededHardCurrency.ToString());
                    SetDefaultSwrveData(ref swrveData);

                    if (delta < 0)
                    {
                        swrveData.Add("hard_currency_spent", Math.Abs(delta).ToString());
                        swrveData.Add("seeded_cur_spent", seededHardCurrencySpent.ToString());
                        swrveData.Add("unseeded_cur_spent", unseededHardCurrencySpent.ToString());
                        SwrveComponent.Instance.SDK.NamedEvent("sink.hard_currency_spent", swrveData);
                        
                        if (string.IsNullOrEmpty(purchaseId))
                        {
                            SwrveComponent.Instance.SDK.Purchase(swrveDescription, "Gems", Math.Abs(delta), 1);
                        }
                        else
                        {
                            SwrveComponent.Instance.SDK.Purchase(purchaseId, "Gems", Math.Abs(delta), 1);
                        }
                    }
                    else
                    {
                        swrveData.Add("hard_currency_acquired", delta.ToString());
                        swrveData.Add("seeded_cur_acquired", seededHardCurrencySpent.ToString());
                        swrveData.Add("unseeded_cur_acquired", unseededHardCurrencySpent.ToString());
                        SwrveComponent.Instance.SDK.NamedEvent("inv.hard_currency_acquired", swrveData);
                        SwrveComponent.Instance.SDK.CurrencyGiven("Gems", delta);
                    }

                }
            }
        }
        
        /// <summary>
        /// Works out the act (chapter) number reported to Swrve for the player's current position
        /// in the case. It counts the task and chapter-transition elements in the current chapter.
        /// If at most one remains after the adjustment below, it reports the previous chapter index
        /// instead. Callers add 1 to the result to get a one-based act number.
        /// </summary>
        public byte SwrveGetActNumber(CMS.Case caseDef)
        {
            CaseManager caseManager = MainController.Instance.CaseManager;
            var casesProgress = MainController.Instance.User.GetCaseProgress(caseDef.Id);
            CMS.CaseElement[] currentElements = CaseManagerUtils.GetCurrentCaseElements(caseDef, casesProgress, true);
            var currentChapterIndex = CaseManagerUtils.GetCurrentChapterIndex(caseDef, currentElements);

            var numberOfTasksInChapter = 0;
            var elements = caseManager.GetElementsInChapter(currentChapterIndex);
            var count = elements.Count;
            for (var i = 0; i < count; i++)
            {
                var element = elements[i];
                if (element.CaseAction.IsTask || element.CaseAction.IsChapterTransition)
                {
                    numberOfTasksInChapter++;
                }
            }
            numberOfTasksInChapter--; //to exlude the last element, named Chapter 2 begins here

            // For example, a chapter holding two such elements leaves a count of 1 after the
            // decrement, so the act is reported as the chapter before.
            if (numberOfTasksInChapter <= 1)
            {
                currentChapterIndex--;
            }

            return currentChapterIndex;
        }
        
        /// <summary>
        /// Sends Swrve act-progress and case-progress events after a case element is reached, plus
        /// Adjust case start and finish events. Act and case events are sent only when their
        /// percentage waypoint differs from the one last stored in PlayerPrefs. The Adjust events
        /// are not deduplicated this way.
        /// </summary>
        public void SendSwrveAdjustProgressEvents(CMS.Case caseDef, CMS.CaseElement caseElementDef)
        {
            User user = MainController.Instance.User;
            if (user == null ||
                caseDef == null ||
                caseDef.CaseFlow == null ||
                caseElementDef == null)
            {
                return;
            }

            CaseManager caseManager = MainController.Instance.CaseManager;
            
            //Case progress
            var casesProgress = user.GetCaseProgress(caseDef.Id);
            byte chapterIndex = caseManager.GetChapterIndexForCaseElement(caseElementDef);
            CMS.CaseElement[] completedCaseElements = CaseManagerUtils.GetCompletedCaseElements(caseDef, casesProgress);
            // The flow length minus one is the divisor. For example, a flow of 11 elements with 5
            // completed gives 5 / 10 * 100 = 50%. A flow of one element or fewer gives 0%, and
            // results above 100% are clamped.
            int totalElementNumber =  caseDef.CaseFlow.Length - 1;
            float caseProgressPercentage = totalElementNumber <= 0 ? 0f : ((float)completedCaseElements.Length / (float)totalElementNumber) * 100.0f;
            if (caseProgressPercentage > 100.0f)
            {
                caseProgressPercentage = 100.0f;
            }
            
            // Calculate Act Progress
            var taskCount = 0;
            var completedTaskCount = 0;

            var elements = caseManager.GetElementsInChapter(chapterIndex);
            var count = elements.Count;
            // Counts task and chapter-transition elements in the element's chapter. Each one found
            // among the case's completed elements also counts as completed, matched with the ==
            // operator.
            for (var i = 0; i < count; i++)
            {
                var element = elements[i];
                if (element.CaseAction.IsTask || element.CaseAction.IsChapterTransition)
                {
                    taskCount++;

                    for (var j = 0; j < completedCaseElements.Length; j++)
                    {
                        var completedElement = completedCaseElements[j];
                        if (completedElement == element)
                        {
                            completedTaskCount++;
                            break;
                        }
                    }
                }
            }

            // The total is reduced by one before dividing. For example, 5 counted elements with 2
            // completed gives 2 / 4 * 100 = 50%. A reduced total of zero gives 0% instead of
            // dividing by zero.
            taskCount--;
            float actProgressPercentage = taskCount == 0 ? 0f : ((float)completedTaskCount / (float)taskCount) * 100.0f;

            var lastTaskOfChapter = caseElementDef.CaseAction.IsChapterTransition;

            // correct act progress percentage for tasks that are not consecutive in case flow and have case complete statement before finished scene 
            // or act is last task of chapter
            if (lastTaskOfChapter || caseProgressPercentage >= 100.0f)
            {
                actProgressPercentage = 100.0f;
            }
            
            // ACT PROGRESSION
            bool sendActSwrveEvent = false;
            // The act waypoint is the one-based act number and the percentage joined by an
            // underscore. For example, chapter index 1 at 50% gives "2_50".
            var waypoint = (chapterIndex + 1).ToString() + "_" + actProgressPercentage.ToString();
            var waypointInPlayerPrefs = user.GetAnalyticsString("SwrveUpdateActProgress");
            // Only a changed waypoint triggers an event. The new waypoint is stored at once, even
            // if the check below then suppresses sending.
            if (string.IsNullOrEmpty(waypointInPlayerPrefs) || !waypointInPlayerPrefs.Equals(waypoint, StringComparison.Ordinal))
            {
                sendActSwrveEvent = true;
                user.SetAnalyticsString("SwrveUpdateActProgress", waypoint);
            }
   
            // Acts whose reduced task total is one or less, and chapter indices above the chapter
            // count, are never reported.
            if (chapterIndex > caseManager.GetChapterCount() || taskCount <= 1)
            {
                sendActSwrveEvent = false;
            }

            if ( sendActSwrveEvent == true )
            {
                var swrveData = new Dictionary<string, string>();
                if ( swrveData != null )
                {
                    swrveData.Add( "case", caseDef.Id );
                    swrveData.Add( "act_number", ( chapterIndex + 1 ).ToString() );
                    swrveData.Add( "percentage_finished", actProgressPercentage.ToString() );

                    // 0% maps to "started", 100% to "finished" and anything in between to
                    // "progressed". These are exact float comparisons, and 100 is reached through
                    // the clamp or the override above.
                    string actProgressFlag = actProgressPercentage == 0.0f ? "started" :
                                             actProgressPercentage == 100.0f ? "finished" :
                                             "progressed";
                    swrveData.Add("progress_flag", actProgressFlag);

                    // The act number is zero-padded to three digits. For example, a case id "c1"
                    // at chapter index 0, when finished, gives "c1_001_finished".
                    string actGuid = string.Format( "{0}_{1}_{2}", caseDef.Id, (chapterIndex+1).ToString( "D3" ), actProgressFlag );
                    swrveData.Add("act_guid", actGuid);

                    user.SetDefaultSwrveData(ref swrveData);

                    if ( SwrveComponent.Instance != null &&
                         SwrveComponent.Instance.SDK != null )
                    {
                        // A finished act gets an event name unique to that act, built from the
                        // guid. Partial progress shares one generic event name.
                        if (actProgressPercentage == 100.0f)
                        {
                            SwrveComponent.Instance.SDK.NamedEvent("progression.act_progress_" + actGuid, swrveData);
                        }
                        else
                        {
                            SwrveComponent.Instance.SDK.NamedEvent("progression.act_progress", swrveData);
                        }
                    }
                }
            }


            // CASE PROGRESSION
            bool sendCaseSwrveEvent = false;
            // The case waypoint is the case id and the percentage. A change in either sends a new
            // case event and replaces the stored value.
            var caseWaypoint = caseDef.Id + "_" + caseProgressPercentage;
            var caseWaypointInPlayerPrefs = user.GetAnalyticsString("SwrveUpdateCaseProgress");
            if (string.IsNullOrEmpty(caseWaypointInPlayerPrefs) || !caseWaypointInPlayerPrefs.Equals(caseWaypoint, StringComparison.Ordinal))
            {
                sendCaseSwrveEvent = true;
                user.SetAnalyticsString("SwrveUpdateCaseProgress", caseWaypoint);
            }

            if ( sendCaseSwrveEvent == true )
            {
                var swrveData = new Dictionary<string, string>();
                if ( swrveData != null &&
                     caseElementDef != null )
                {
                    // The act here comes from SwrveGetActNumber rather than from the reached
                    // element's chapter, so it can differ from the act number in the act event
                    // above.
                    chapterIndex = SwrveGetActNumber(caseDef);
                    swrveData.Add("act", ( chapterIndex + 1 ).ToString());
                    swrveData.Add("case", caseDef.Id);
                    swrveData.Add("element", caseElementDef.Id);
                    swrveData.Add("percentage_finished", caseProgressPercentage.ToString());
                    
                    string caseProgressFlag = caseProgressPercentage == 0.0f ? "started" :
                                              caseProgressPercentage == 100.0f ? "finished" :
                                              "progressed";
                    swrveData.Add("progress_flag", caseProgressFlag);
                    
                    // The case guid adds the reached element's id to the act-guid pattern: case,
                    // three-digit act, element, flag.
                    string caseGuid = string.Format( "{0}_{1}_{2}_{3}", caseDef.Id, (chapterIndex+1).ToString( "D3" ), caseElementDef.Id, caseProgressFlag);
                    swrveData.Add("case_guid", caseGuid);
                    
                    user.SetDefaultSwrveData(ref swrveData);
                    
                    if ( SwrveComponent.Instance != null &&
                         SwrveComponent.Instance.SDK != null )
                    {
                        if (caseProgressPercentage == 100.0f)
                        {
                            SwrveComponent.Instance.SDK.NamedEvent("progression.case_progress_" + caseDef.Id + "_finished", swrveData);
                        }
                        else
                        {
                            SwrveComponent.Instance.SDK.NamedEvent("progression.case_progress", swrveData);
                        }
                    }
                }
            }
            
            // The Adjust start and finish events fire on every call that yields 0% or 100%,
            // whether or not the Swrve waypoint changed.
            if (caseProgressPercentage == 0.0f)
            {
                var adjustEvent = new com.adjust.sdk.AdjustEvent("ADJUST_EVENT_TOKEN_CASE_STARTED");
                adjustEvent.addCallbackParameter("case", caseDef.Id);
                com.adjust.sdk.Adjust.trackEvent(adjustEvent);
            }

            if (caseProgressPercentage == 100.0f)
            {
                var adjustEvent = new com.adjust.sdk.AdjustEvent("ADJUST_EVENT_TOKEN_CASE_FINISHED");
                adjustEvent.addCallbackParameter("case", caseDef.Id);
                com.adjust.sdk.Adjust.trackEvent(adjustEvent);
            }
        }

        /// <summary>
        /// Sends a Swrve scene-attempt event with the scene, its type, the act number, the three
        /// potion slots, the partner and a per-scene attempt counter. Nothing is sent if the user,
        /// the case or the session state is missing.
        /// </summary>
        public void SendSwrveSceneAttemptEvent(CMS.Case caseDef, string sceneid, SceneType sceneType)
        {
            User user = MainController.Instance.User;
            if ( user != null &&
                 caseDef != null &&
                 SessionState.Instance != null )
            {
                var swrveData = new Dictionary<string, string>();
                swrveData.Add("case", caseDef.Id);
                swrveData.Add("scene", sceneid);
                swrveData.Add("sceneType", sceneType.ToString());

                var chapterIndex = SwrveGetActNumber(caseDef);
                swrveData.Add("act", (chapterIndex + 1).ToString());
                
                const byte maxPotionSlots = 3;
                // All three potion keys, potion_01 to potion_03, are always present. A slot
                // missing from the active potions array, or with an empty id, is sent as an empty
                // string.
                for ( byte i = 0; i < maxPotionSlots; ++i )
                {
                    if ( SessionState.Instance.ActivePotions != null &&
                         SessionState.Instance.ActivePotions.Length > i &&
                         SessionState.Instance.ActivePotions[i].Id != string.Empty )
                    {
                        swrveData.Add("potion_"+(i+1).ToString("D2"), SessionState.Instance.ActivePotions[i].Id );
                    }
                    else
                    {
                        swrveData.Add("potion_"+(i+1).ToString("D2"), string.Empty );
                    }
                }
                if ( SessionState.Instance.ActivePartner != null &&
                     SessionState.Instance.ActivePartner.GetId() != string.Empty)
                {
                    // The partner is reported by name with spaces replaced by underscores, not by
                    // id. The id is only used to decide whether a partner is set.
                    swrveData.Add("scene_partner", SessionState.Instance.ActivePartner.GetName().Replace(" ", "_") );
                }
                else
                {
                    swrveData.Add("scene_partner", string.Empty );
                }
                
                // Attempts are counted per scene id under the key "AttemptCount_" plus the scene
                // id. The count is incremented and saved before sending, so it rises even when the
                // Swrve SDK is unavailable. A non-numeric stored value makes int.Parse throw.
                var attemptCount = 0;
                const string sceneAttemptCount = "AttemptCount_";
                var keyName = sceneAttemptCount + sceneid;
                var countInPlayerPrefs = user.GetAnalyticsString(keyName);
                if (!string.IsNullOrEmpty(countInPlayerPrefs))
                {
                    attemptCount = int.Parse(countInPlayerPrefs);
                }

                attemptCount++;
                swrveData.Add("attempt_count", attemptCount.ToString());
                user.SetAnalyticsString(keyName, attemptCount.ToString());

                user.SetDefaultSwrveData(ref swrveData);
                if ( SwrveComponent.Instance != null &&
                     SwrveComponent.Instance.SDK != null )
                {
                    SwrveComponent.Instance.SDK.NamedEvent("progression.scene_attempt", swrveData);
                }
            }
        }

        /// <summary>
        /// Sends a Swrve event for one tutorial step. A null step means the tutorial's last
        /// element, provided the tutorial has any elements.
        /// </summary>
        public void SendSwrveTutorialEvent(CMS.Tutorial tutorial, CMS.TutorialElement tutorialElement)
        {
            if ( tutorial != null &&
                tutorialElement == null &&
                tutorial.TutorialElements.Length > 0 )
            {
                tutorialElement = tutorial.TutorialElements[ tutorial.TutorialElements.Length - 1 ];
            }

            if ( tutorial != null &&
                tutorialElement != null )
            {
                var swrveData = new Dictionary<string, string>();
                if ( swrveData != null )
                {
                    // The step number is the element's index in the tutorial, padded to two
                    // digits, so index 3 gives "03". An element not in the array has index -1,
                    // which formats as "-01" and becomes "_01" after the dash is replaced.
                    string stepNumber = Array.IndexOf( tutorial.TutorialElements, tutorialElement ).ToString("D2").Replace( '-', '_' );
                    string stepGuid = string.Format( "{0}_{1}", tutorial.Id, stepNumber );
                    swrveData.Add("ftue_id", tutorial.Id );
                    swrveData.Add("step_number", stepNumber );
                    swrveData.Add("step_guid", stepGuid );

                    // The feature name is the current case id, or "case_menu" when no case is
                    // active.
                    CMS.Case currentCase = MainController.Instance.CaseManager.GetCurrentCase();
                    if ( currentCase != null )
                    {
                        swrveData.Add("ftue_feature_name", currentCase.Id);
                    }
                    else
                    {
                        swrveData.Add("ftue_feature_name", "case_menu");
                    }
                    
                    User user = MainController.Instance.User;
                    if ( user != null )
                    {
                        user.SetDefaultSwrveData(ref swrveData);
                    }

                    if ( SwrveComponent.Instance != null &&
                         SwrveComponent.Instance.SDK != null )
                    {
                        // The step guid is part of the event name, so each tutorial step is a
                        // distinct Swrve event.
                        SwrveComponent.Instance.SDK.NamedEvent("ftue.ftue_step_" + stepGuid, swrveData);
                    }
                }
            }
        }
        
        public void StartHiddenObjectSceneEvent(string sceneId, float starProgress, float timeToComplete, HiddenObjectScene.GameMode gameMode, string[] itemsInScene)
        {
            // Queues a gateway event describing a hidden object scene as it starts, with the game
            // mode sent as its integer value.
            var e = new Unicorn.Gateway.Api.Events.HiddenObjectSceneStarted();
            e.Id = sceneId;
            e.StarProgress = starProgress;
            e.TimeToComplete = timeToComplete;
            e.GameMode = (int)gameMode;
            e.ItemsinScene = itemsInScene;

            AddEvent(e);
        }
        
        /// <summary>
        /// Reports an accepted friend only when a pending request was stored under the friend's
        /// name. Both the Swrve event and the analytics social tracking depend on that entry.
        /// </summary>
        public void SendFriendAddedEvent(string friendId, string friendName, int totalFriends)
        {
            User user = MainController.Instance.User;
            if (user == null ||
                string.IsNullOrEmpty(friendId) == true)
            {
                return;
            }

            string key = "SocialFriendRequests_" + friendName;
            string request = user.GetAnalyticsString(key);
            if (string.IsNullOrEmpty(request) == false)
            {
                // The pending request is deleted before reporting, so a repeated call for the same
                // name sends nothing.
                user.SetAnalyticsString(key, null);
                
                var swrveData = new Dictionary<string, string>();
                if (swrveData != null)
                {
                    swrveData.Add("friend_added", friendId);
                    swrveData.Add("total_friends", totalFriends.ToString());

                    if (user != null)
                    {
                        user.SetDefaultSwrveData(ref swrveData);
                    }

                    if (SwrveComponent.Instance != null &&
                        SwrveComponent.Instance.SDK != null)
                    {
                        SwrveComponent.Instance.SDK.NamedEvent("social.friend_added", swrveData);
                    }
                }

                // Tracks an invite-accept social action with the friend id, when the analytics
                // controller and its tracker exist.
                if (MonoBehaviourSingleton<MainController>.Instance.AnalyticsController != null &&
                    MonoBehaviourSingleton<MainController>.Instance.AnalyticsController.UnicornAnalytics != null)
                {
                    MonoBehaviourSingleton<MainController>.Instance
                                                         .AnalyticsController
                                                         .UnicornAnalytics
                                                         .TrackSocial("invite", "accept", friendId);
                }
            }
        }

        /// <summary>
        /// Reports a Facebook sign-in from the given source. The Adjust event is sent on every
        /// call. The Swrve event is named "login.fb_signup_" plus the source the first time the
        /// analytics flag is unset, and "login.fb_" plus the source afterwards.
        /// </summary>
        public void SendFBSignupEvent(string source)
        {
            var adjustEvent = new com.adjust.sdk.AdjustEvent("ADJUST_EVENT_TOKEN_FB_SIGNUP");
            com.adjust.sdk.Adjust.trackEvent(adjustEvent);

            var swrveData = new Dictionary<string, string>();
            if (swrveData != null)
            {
                swrveData.Add("user_name", FacebookManager.Instance.GetUserName());
               
                SetDefaultSwrveData(ref swrveData);

                if ( SwrveComponent.Instance != null &&
                     SwrveComponent.Instance.SDK != null )
                {
                    // After the signup event is sent, the FirstFacebookSignin flag is raised
                    // through SetAnalyticsFlag, so later sign-ins take the other branch once the
                    // snapshot reports the flag.
                    if (GetAnalyticsFlag(User.Analytics.Flag.FirstFacebookSignin) == false &&
                        FacebookManager.Instance != null)
                    {
                        SwrveComponent.Instance.SDK.NamedEvent("login.fb_signup_"+source, swrveData);
                        SetAnalyticsFlag(User.Analytics.Flag.FirstFacebookSignin, true);
                    }
                    else
                    {
                        SwrveComponent.Instance.SDK.NamedEvent("login.fb_"+source, swrveData);
                    }
                }
            }
        }
           
        /// <summary>
        /// Reports each item of a completed external shop purchase through the matching currency or
        /// potion reporter. Old values are derived as the current balance minus the granted amount,
        /// so the grant must already be applied to the balances. An unlisted action type throws,
        /// which stops any later items in the offer from being reported.
        /// </summary>
        public void SendSwrvePurchaseEvents(CMS.ShopExternalOffer purchase)
        {
            for (int i = 0; i < purchase.ShopItems.Length; ++i)
            {
                var item = purchase.ShopItems[i];
                switch (item.ShopItemAction.ActionType)
                {
                    case CMS.ShopItemAction.Type.GrantEnergy:
                    {
                        //Cap energy delta to hard energy cap
                        int energyDelta = CMS.EnergyUtils.ClampEnergyDeltaToHardCap(item.ShopItemAction.Amount);
                        // The granted energy is first clamped to the hard cap. It is reported as a
                        // real-money change, so it all goes to the unseeded energy pool.
                        SendSwrveEnergyEvent(CurrentEnergy - energyDelta, CurrentEnergy, "store", false, true, purchase.Id);
                    }
                        break;
                    case CMS.ShopItemAction.Type.GrantPotion:
                    {
                        SendPotionAddedEvent(item.ShopItemAction.Potion.Id, item.ShopItemAction.Amount, "store", false);
                    }
                        break;
                    case CMS.ShopItemAction.Type.GrantPotionIngredient:
                    {
                        SendPotionIngredientAddedEvent(item.ShopItemAction.PotionIngredient.Id, item.ShopItemAction.Amount, "store");
                    }
                        break;
                    case CMS.ShopItemAction.Type.GrantSoftCurrency:
                    {
                        // Soft and hard currency grants are also reported as real-money purchases,
                        // with the offer id as the purchase name.
                        SendSwrveSoftCurrencyEvent(GetSoftCurrency() - item.ShopItemAction.Amount, GetSoftCurrency(), "store", true, purchase.Id);
                    }
                        break;
                    case CMS.ShopItemAction.Type.GrantHardCurrency:
                    {
                        SendSwrveHardCurrencyEvent(GetHardCurrency() - item.ShopItemAction.Amount, GetHardCurrency(), "store", true, purchase.Id);
                    }
                        break;
                    default:
                        throw new System.Exception("Unhandled action type: " + item.ShopItemAction.ActionType);
                }
            }
        }
    }
}
