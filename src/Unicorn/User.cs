/*
 * Holds the player's profile in memory and on disk, and derives gameplay values from it. Loading
 * tries the local file first, then the gateway server when data services are enabled, and
 * otherwise starts a fresh version-0 snapshot. The snapshot, the unsynced events and the last
 * synced stream version are written together to one file, either directly or by a per-frame
 * coroutine whenever the save flag is set. Energy, level, XP, stars, high scores and case progress
 * are all computed on demand from the current snapshot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using CMS;

using ICSharpCode.SharpZipLib.Zip;
using Rennelor;

using Unicorn.Gateway.Api.Dto;
using Unicorn.Gateway.Api.Events;
using Unicorn.Scenes;
using Unicorn.Scenes.HiddenObject;

using UnityEngine;

using Unicorn.Gateway.Api.Events.Server;
using Unicorn.Gateway.Api;
using Unicorn.Gateway.CompiledProtocol;

namespace Unicorn
{
	public partial class User
	{
		private const string kFileName = "profile.dat";

		private const string kDebugUserIdKey = "DEBUG_USER_ID";

	    private const int kMaxCommitedEvents = 90;

		/// <summary>
		/// Backing field for SettingsProvider; read by the energy, XP and initial-user calculations
		/// below.
		/// </summary>
		private CMS.ISettingsProvider _settingsProvider;

		public CMS.ISettingsProvider SettingsProvider
		{
			get
			{
				return this._settingsProvider;
			}
			set
			{
				// The setter also hands the same provider to the gateway client, so both sides
				// read the same settings.
				this._settingsProvider = value;
				MainController.Instance.UnicornClient.SettingsProvider = this._settingsProvider;
			}
		}

		public string SessionId
		{
			get;
			private set;
		}

		public bool NewUser
		{
			get;
			private set;
		}

        /// <summary>
        /// Last snapshot loaded from file or server, or created fresh; every getter below reads it,
        /// so most of them fail until Load has completed.
        /// </summary>
        private UserProfileAggregateSnapshot _persistentSnapshot;

        /// <summary>
        /// Events not yet acknowledged by the gateway; saved and restored together with the
        /// snapshot.
        /// </summary>
        private List<DomainEvent>            _uncommitedEvents;

		/// <summary>
		/// Stream version of the snapshot at the last successful sync; it is 0 for a fresh user.
		/// </summary>
		private int _lastSyncStreamVersion;

        private Dictionary<Type, DomainEventHandler> _eventHandlers;

		private MonoBehaviour _rootBehaviour;
		/// <summary>
		/// SaveCoroutine polls this flag and writes the profile at the next end of frame when it is
		/// true.
		/// </summary>
		private bool         _saveDirty;

	    private DomainEvent _syncHead;

        private SynchronisationRequest _syncInProgress;

        /// <summary>
        /// When the sync succeeds, we will have local sync version of gateway version
        /// </summary>
        /// <param name="gatewayVersion"></param>
		public delegate void OnSyncToGateway(int gatewayVersion);

        private Queue<SynchronisationRequest> _syncQueue = new Queue<SynchronisationRequest>();

        private List<Scenes.HiddenObject.BonusItem> bonusItemsReceived = new List<Scenes.HiddenObject.BonusItem>();

		public event User.ValueChangedAction OnEnergyChange;
		public event Action<string, int> OnStarTotalChange;
		public event Action<float, float> OnLevelProgressChange;
		public event User.ValueChangedAction OnSoftCurrencyChange;
		public event User.ValueChangedAction OnHardCurrencyChange;
		public event Action<DomainEvent> OnDomainEventProcessed;

		public int   GatewayBuildNumber
		{
			get
			{
                // Reading the build number before Load has completed throws rather than returning
                // a default.
                if (_persistentSnapshot == null)
                {
                    throw new Exception("Getting version before snapshot has been loaded!");
                }

                return _persistentSnapshot.GatewayBuildNumber;
			}
		}

		public void Init(MonoBehaviour rootBehaviour)
		{
			// The save coroutine runs on the root behaviour, so saves only happen while that
			// object is active.
			this._rootBehaviour = rootBehaviour;
			this._rootBehaviour.StartCoroutine(this.SaveCoroutine());

            RegisterEventTypeHandlers();

			// A new session id is generated on every Init, unlike the device id, which persists.
			this.SessionId = Guid.NewGuid().ToString();
		}

		public void Load(Action onComplete)
		{
			// Cleared before loading; CreateNewUser or InitialiseUser set it back to true when a
			// fresh profile is made.
			this.NewUser = false;

			LoadUser(onComplete);
		}

		public IEnumerator SaveCoroutine()
		{
			while (true)
			{
				if (this._saveDirty)
				{
					// Save failures are swallowed and the flag is still cleared below, so a failed
					// write is not retried until something sets the flag again.
					try
					{
						this.SaveUser();
					}
					catch (Exception)
					{
					}

					this._saveDirty = false;
				}
				yield return new WaitForEndOfFrame();
			}
		}

        public bool IsInitialised
        {
            get
            {
                // A default EnergyLastModified is taken to mean the starting values have not been
                // applied yet; this throws if no snapshot is loaded.
                return _persistentSnapshot.EnergyLastModified != default(DateTime);
            }
        }

		public void InitialiseUser()
		{
		    if (!IsInitialised)
		    {
		        // create a new user
			    int xpStart = SettingsProvider.UserInitialSettings.Experience;
                // Converts the configured starting XP into fractional level progress, where 2.4
                // means level 3 with 40% done.
                LevelProgressConverter.LevelProgress startingLevelProgress = LevelProgressConverter.ConvertXpToLevelProgress(0f, xpStart, SettingsProvider.PlayerXpSettings.LevelThresholds);

                UserInitialised lEvent = new UserInitialised
                {
                    StartingEnergy = SettingsProvider.UserInitialSettings.Energy,
                    StartingHardCurrency = SettingsProvider.UserInitialSettings.HardCurrency,
                    StartingSoftCurrency = SettingsProvider.UserInitialSettings.SoftCurrency,
                    StartingLevelProgress = startingLevelProgress.Progress,
                    GatewayBuildNumber = MainController.Instance.UnicornClient.GatewayVersion.Build
                };

			    // The starting values reach the snapshot only through this event; no snapshot
			    // field is set directly here.
			    AddEvent(lEvent);
                NewUser = true;
		    }
		}

		private static void BootUserBackToSplash()
		{
			MainController.Instance.RestartGame();
		}

    	private static string GetProfileFilePath()
		{
			return Path.Combine(Application.persistentDataPath, kFileName);
		}

		public static string GetDeviceId()
		{
			string id;
			// The id is generated once and stored in PlayerPrefs, so later calls on the same
			// device return the same value.
			if (PlayerPrefs.HasKey(kDebugUserIdKey))
			{
				id = PlayerPrefs.GetString(kDebugUserIdKey);
			}
			else
			{
				id = Guid.NewGuid().ToString();
				PlayerPrefs.SetString(kDebugUserIdKey, id);
				PlayerPrefs.Save();
			}

			return id;
		}

		public static void ResetUserData()
		{
			User.DeleteLocalSaveData();
		}

		public static void DeleteLocalSaveData()
		{
			string profileFilePath = User.GetProfileFilePath();
			File.Delete(profileFilePath);
		}

		/// <summary>
		/// Replaces the profile file with the given snapshot and no unsynced events, marking it as
		/// synced at its own stream version. The in-memory fields are not changed.
		/// </summary>
		public void OverwriteLocalSnapshot(UserProfileAggregateSnapshot snapshot)
		{
			ClientUserProfileAggregate localAggregate = new ClientUserProfileAggregate
			{
				Snapshot               = snapshot,
				UnsyncedEvents         = null,
				LastSyncStreamVersion  = snapshot.Stream.Version
			};

			String profileFilePath = GetProfileFilePath();

			using (FileStream fileStream = System.IO.File.Create(profileFilePath))
			{
                GatewayProtocolSerializer serializer = new GatewayProtocolSerializer();
                serializer.Serialize(fileStream, localAggregate);
			}
		}

		private void LoadUser(Action onComplete)
		{

			this.LoadProfile(delegate
			{
				// When data services are on, the gateway login runs after the profile is loaded.
				// Login failure is ignored and onComplete still runs, so the game continues
				// offline.
				if (Config.UseDataServices)
				{
					MainController.Instance.UnicornClient.Login(delegate
					{
						if (onComplete != null)
						{
							onComplete();
						}
					}, delegate(Rennelor.Tools.Net.ErrorResult result)
					{
						if (onComplete != null)
						{
							onComplete();
						}
					});
				}
				else if (onComplete != null)
				{
					onComplete();
				}
			});
		}

		/// <summary>
		/// Falls back from the local file to the server to a new empty profile; onComplete runs
		/// exactly once on each path.
		/// </summary>
		private void LoadProfile(Action onComplete)
		{
			this.LoadFromFile(delegate(bool fileSucceeded)
			{
				if (fileSucceeded)
				{
					onComplete();
				}
				else if (Config.UseDataServices)
				{
					this.LoadFromServer(delegate(bool serverSucceeded)
					{
						if (serverSucceeded)
						{
							onComplete();
						}
						else
						{
							UserProfileAggregateSnapshot snapshot = User.CreateSnapshot();
							this.CreateNewUser(snapshot, onComplete);
						}
					});
				}
				else
				{
					UserProfileAggregateSnapshot snapshot = User.CreateSnapshot();
					this.CreateNewUser(snapshot, onComplete);
				}
			});
		}

		/// <summary>
		/// Returns true only after the file has been fully deserialized into the three fields. A
		/// missing file returns false, and an unreadable or invalid file is deleted before
		/// returning false.
		/// </summary>
		private void LoadFromFile(Action<bool> onComplete)
		{
		    using (new Rennelor.Tools.Diagnostics.ScopeTimer("User.LoadFromFile"))
		    {
		        string profileFilePath = User.GetProfileFilePath();
		        if (File.Exists(profileFilePath))
		        {
		            bool loaded = false;
		            try
		            {
		                GatewayProtocolSerializer serializer = new GatewayProtocolSerializer();

		                using (FileStream fileStream = File.Open(profileFilePath, FileMode.Open, FileAccess.Read))
		                {
		                    ClientUserProfileAggregate localAggregate =
		                        (ClientUserProfileAggregate) serializer.Deserialize(fileStream, null, typeof (ClientUserProfileAggregate));

		                    if (localAggregate.Snapshot == null)
		                    {
		                        // A null snapshot counts as corrupt, so the catch deletes the
		                        // file.
		                        throw new Exception("Loaded a profile with a null snapshot!");
		                    }

		                    this._persistentSnapshot      = localAggregate.Snapshot;
		                    this._uncommitedEvents        = localAggregate.UnsyncedEvents;
		                    this._lastSyncStreamVersion   = localAggregate.LastSyncStreamVersion;

		                    loaded = true;
		                }
		            }
		            catch (Exception)
		            {
		                File.Delete(profileFilePath);
		                // Because loaded stays false here, the later success callback is skipped
		                // and onComplete is called only once.
		                onComplete(false);
		            }

		            if (loaded)
		            {
		                // Called outside the try, so an exception thrown by the callback
		                // propagates instead of deleting a good profile file.
		                onComplete(true);
		            }
		        }
		        else
		        {
		            onComplete(false);
		        }
		    }
		}

		private void LoadFromServer(Action<bool> onComplete)
		{
			if (Config.UseDataServices)
			{
				MainController.Instance.UnicornClient.GetUserProfile(delegate(UserProfileAggregateDto profileAggregate)
				{
                    bool loaded = false;
                    try
                    {
					    // Only a snapshot with stream version above 0 counts as an existing server
					    // profile; a version-0 or missing snapshot makes the caller create a new
					    // user.
					    if (profileAggregate.Snapshot != null && profileAggregate.Snapshot.Stream.Version > 0)
					    {
					    	this._persistentSnapshot = profileAggregate.Snapshot;
					    	this._uncommitedEvents = new List<DomainEvent>();
					    	this._lastSyncStreamVersion = profileAggregate.Snapshot.Stream.Version;

					    	// The server copy is written to disk right away, so the next launch
					    	// loads it from the file.
					    	this.SaveUser();
					    	loaded = true;
					    }
                    }
                    catch(Exception)
                    {
                    }

                    if (onComplete != null)
                    {
                        // Any exception while adopting the snapshot leaves loaded false, so the
                        // caller falls back to a new profile.
                        onComplete(loaded);
                    }
				}, delegate(Rennelor.Tools.Net.ErrorResult result)
				{
					if (onComplete != null)
					{
						onComplete(false);
					}
				});
			}
			else
			{
				onComplete(false);
			}
		}

	    private static UserProfileAggregateSnapshot CreateSnapshot()
	    {
	        // Version 0 marks a profile that has never been synced; the other snapshot fields keep
	        // their defaults until InitialiseUser adds its event.
	        UserProfileAggregateSnapshot snapshot = new UserProfileAggregateSnapshot
	        {
	            Stream = new AggregateStreamInfo { Version = 0, Timestamp = DateTime.UtcNow }
	        };

		    return snapshot;
		}

        // only call when Stream.Version == 0.
        private void CreateNewUser(UserProfileAggregateSnapshot snapshot, Action onComplete)
        {
            this._persistentSnapshot      = snapshot;
            // A fresh profile starts with no synced version and an empty event list.
            this._lastSyncStreamVersion   = 0;
            this._uncommitedEvents        = new List<DomainEvent>();
            
            NewUser                       = true;

            if (onComplete != null)
            {
                onComplete();
            }
        }

		public DateTime GetTimeStamp()
		{
		    return this._persistentSnapshot.Stream.Timestamp;
		}

		private void SaveUser()
		{
            if (_persistentSnapshot == null)
            {
                throw new Exception("Attempting to save user with a null snapshot!");
            }

		    // The same three-part aggregate that LoadFromFile reads back; File.Create truncates
		    // any previous file.
		    ClientUserProfileAggregate localAggregate = new ClientUserProfileAggregate
		    {
		        Snapshot              = _persistentSnapshot,
		        UnsyncedEvents        = _uncommitedEvents,
		        LastSyncStreamVersion = _lastSyncStreamVersion
		    };

            String profileFilePath = GetProfileFilePath();

			using (FileStream fileStream = System.IO.File.Create(profileFilePath))
			{
                GatewayProtocolSerializer serializer = new GatewayProtocolSerializer();
                serializer.Serialize(fileStream, localAggregate);
			}
		}

        public bool HasPlayerLevelUp()
        {
            // LastCheckedLevel is the stored level; when the computed level is higher, a level-up
            // has not been acknowledged yet.
            return GetCachedLevel() < GetLevel();
        }

        public int CurrentEnergy
        {
        	get
        	{
                return GetCurrentEnergy(_persistentSnapshot);
        	}
        }

		/// <summary>
		/// Result is the smaller of max(cap, stored energy) and stored energy plus recharge. With
		/// cap 30, stored 10 and 5 recharged, the result is min(30, 15) = 15. With stored 40 above
		/// a cap of 30, the result is min(40, 40 + r) = 40, so extra energy is kept but never grows
		/// by recharge.
		/// </summary>
		private int GetCurrentEnergy(UserProfileAggregateSnapshot snapshot)
		{
			int energy = snapshot.Energy;

			// Clamp the calculated energy value to the maximum. 
			// this is in case the reported user profile return energy above the desired cap for some reason. 
			// the server will reject any requests to use energy when the user has no energy, so presentation layer won't be able to exploit this.
			return Mathf.Min(Mathf.Max(this.MaximumEnergy, energy), energy + CalculateEnergyRechargedSinceLastModification());
		}

		public int MaximumEnergy
		{
			get
			{
				// The cap is the configured maximum, unless a purchased energy_cap_increase skill
				// supplies a more recent value.
				return CalculateMostRecentPurchasedSkillIncrease(CMS.Skill.Types.energy_cap_increase, SettingsProvider.EnergySettings.MaxEnergy);
			}
		}
		public int MaximumEnergyHardCap
		{
			get
			{
				return SettingsProvider.EnergySettings.HardCap;
			}
		}

		public float EnergyRechargeRatePerMinute
		{
			get
			{
				return SettingsProvider.EnergySettings.RechargeRatePerMinute;
			}
		}

		private int CalculateEnergyRechargedSinceLastModification()
		{
			// Recharge is counted from EnergyLastModified and truncated to whole points: 12.5
			// minutes at 0.2 per minute gives 2.5, so 2. Max(0) keeps negative elapsed time from
			// removing energy.
			var elapsedTime = (DateTime.UtcNow - _persistentSnapshot.EnergyLastModified).TotalMinutes;
			return Math.Max(0, (int)(elapsedTime * this.EnergyRechargeRatePerMinute));
		}

		public int CalculateSecondsUntilNextRecharge()
		{
		    int energy = this.CurrentEnergy;
		    int maxEnergy = this.MaximumEnergy;

            // A full bar, or a profile whose energy was never modified, reports no countdown.
            if (energy >= maxEnergy || _persistentSnapshot.EnergyLastModified == default(DateTime))
            {
                return 0;
            }

		    // Seconds per energy point: a rate of 0.2 per minute gives 300.
		    int pointRechargeTimeInSeconds = (int)(60f * (1.0f / this.EnergyRechargeRatePerMinute));
		    int secondsSinceModification = (int)((DateTime.UtcNow - _persistentSnapshot.EnergyLastModified).TotalSeconds);

		    // Time already spent on the current point: 730 seconds since modification gives 730 %
		    // 300 = 130, so 170 seconds remain.
		    int pointRemainingTime = secondsSinceModification % pointRechargeTimeInSeconds;

		    if (pointRemainingTime >= pointRechargeTimeInSeconds)
		    {
		    	return 0;
		    }
		    else
		    {
		    	return pointRechargeTimeInSeconds - pointRemainingTime;
		    }
		}

		/// <summary>
		/// Rounds up to whole minutes and ignores progress on the current point: 3 missing at 0.2
		/// per minute is 15 minutes, so 900 seconds.
		/// </summary>
		public int CalculateSecondsUntilEnergyFull()
		{
		    int energy = this.CurrentEnergy;

		    if (energy < this.MaximumEnergy)
		    {
		        float energyMissing = this.MaximumEnergy - energy;
                double minutesRequired = energyMissing / this.EnergyRechargeRatePerMinute;

		        return ((int) Math.Ceiling(minutesRequired)) * 60;
		    }

		    return 0;
		}

		public int GetSoftCurrency()
		{
            return _persistentSnapshot.SoftCurrency;
		}

		public int GetHardCurrency()
		{
            return _persistentSnapshot.HardCurrency;
        }

        public bool HasMonetised()
        {
            return _persistentSnapshot.HasMonetised;
        }

        public bool HasSnapshot()
        {
            return _persistentSnapshot != null;
        }

		public int GetCurrentXpInLevel()
		{
			int level    = GetLevel();
			// LevelProgress 2.4 gives 0.4; with 500 XP in the current level, the result is
			// floor(500 × 0.4) = 200.
			float levelProgress = GetLevelProgress() % 1.0f; // extracting the decimal value
			int currentLevelXpRange = LevelProgressConverter.GetXpInLevel(level, _settingsProvider.PlayerXpSettings.LevelThresholds);
			return Mathf.FloorToInt(currentLevelXpRange * levelProgress);
		}

		public int GetXpInUserLevel()
		{
			return LevelProgressConverter.GetXpInLevel(this.GetLevel(), _settingsProvider.PlayerXpSettings.LevelThresholds);
		}

		public int GetLevel()
		{
			// Progress 2.4 means level 3 (floor 2 plus 1), limited to LevelCap.
			int calculatedLevel = Mathf.FloorToInt(this._persistentSnapshot.LevelProgress) + 1;
			return Math.Min(calculatedLevel, this.SettingsProvider.PlayerXpSettings.LevelCap);
		}

		public float GetLevelProgress()
		{
		    return this._persistentSnapshot.LevelProgress;
		}

		public int GetCachedLevel()
		{
		    return this._persistentSnapshot.LastCheckedLevel;
		}

		public int GetStarsForCase(string caseId)
		{
			// Returns 0 when there is no snapshot or the case has not been started.
			if (this._persistentSnapshot != null && this._persistentSnapshot.Cases != null && this._persistentSnapshot.Cases.ContainsKey(caseId))
			{
                CaseData caseData = this._persistentSnapshot.Cases[caseId];
				return caseData.CaseCurrency;
			}
			return 0;
		}

		/// <summary>
		/// Adds the whole stars earned in every main and bonus scene of the case flow; unplayed
		/// scenes add 0.
		/// </summary>
		public int GetAllStarsEarnedForCase(string caseId)
		{
			int stars = 0;
			List<HiddenObjectSceneDefinition> flow = CaseUtils.GetAllHiddenObjectSceneDefinitionsFromCaseFlow(caseId, false);
			List<HiddenObjectSceneBonusDefinition> bonusFlow = CaseUtils.GetAllBonusSceneDefinitions(caseId);
			foreach (HiddenObjectSceneDefinition sceneDef in flow)
			{
				stars += this.GetStarsEarned(caseId, sceneDef);
			}
			foreach (HiddenObjectSceneBonusDefinition bonusDef in bonusFlow)
			{
				stars += this.GetStarsEarned(caseId, bonusDef);
			}
			return stars;
		}

		/// <summary>
		/// Searches every played scene of every case. Because the comparison is strict, ties keep
		/// the first scene found, and with no score above 0 the id stays empty.
		/// </summary>
		public int GetHiddenObjectHighScore(out string maxScoreSceneId)
		{
			int highScore = 0;
			maxScoreSceneId = string.Empty;
			if (this._persistentSnapshot.Cases != null)
			{
				List<string> cases = new List<string>(this._persistentSnapshot.Cases.Keys);
				foreach (string caseId in cases)
				{
					if (this._persistentSnapshot.Cases[caseId].Scenes != null)
					{
						List<string> scenes = new List<string>(this._persistentSnapshot.Cases[caseId].Scenes.Keys);
						foreach (string sceneId in scenes)
						{
							int hiddenObjectHighScore = this.GetHiddenObjectHighScore(caseId, sceneId);
							if (hiddenObjectHighScore > highScore)
							{
								highScore = hiddenObjectHighScore;
								maxScoreSceneId = sceneId;
							}
						}
					}
				}
			}
			return highScore;
		}

		public int GetBeastsEncounteredNumber(Dictionary<string, Case> caseData)
		{
			int encounteredCount = 0;
			if (this._persistentSnapshot.Cases != null)
			{
				List<string> cases = new List<string>(this._persistentSnapshot.Cases.Keys);
				foreach (string caseId in cases)
				{
					// caseData must contain every case id stored in the snapshot, or the indexer
					// throws. A case counts when the number of stored elements reaches its flow
					// length, or when its beast is identified.
					if (this._persistentSnapshot.Cases[caseId].CaseElementsIds.Count >= caseData[caseId].CaseFlow.Length || CaseManagerUtils.CalculateIsBeastIdentified(caseData[caseId]))
					{
						encounteredCount++;
					}
				}
			}
			return encounteredCount;
		}

		public int GetHiddenObjectHighScore(string caseId, HiddenObjectSceneDefinition sceneDef)
		{
			return this.GetHiddenObjectHighScore(caseId, sceneDef.Id);
		}
		public int GetHiddenObjectHighScore(string caseId, HiddenObjectSceneBonusDefinition bonusDef)
		{
			return this.GetHiddenObjectHighScore(caseId, bonusDef.Id);
		}
		/// <summary>
		/// Expects Cases to be non-null; a scene that was never played scores 0.
		/// </summary>
		public int GetHiddenObjectHighScore(string caseId, string sceneId)
		{
			if (this._persistentSnapshot.Cases.ContainsKey(caseId))
			{
				CaseData caseData = this._persistentSnapshot.Cases[caseId];
				if (caseData.Scenes != null && caseData.Scenes.ContainsKey(sceneId))
				{
                    var scene = caseData.Scenes[sceneId];
					return scene.HighScore;
				}
			}
			return 0;
		}

		public int GetStarsEarned(string caseId, HiddenObjectSceneBonusDefinition sceneDef)
		{
			return this.GetStarsEarned(caseId, sceneDef.Id);
		}
		public int GetStarsEarned(string caseId, HiddenObjectSceneDefinition sceneDef)
		{
			return this.GetStarsEarned(caseId, sceneDef.Id);
		}
		/// <summary>
		/// Stars are the whole part of the fractional star progress, so 2.7 gives 2.
		/// </summary>
		public int GetStarsEarned(string caseId, string sceneId)
		{
			float starProgress = this.GetStarProgress(caseId, sceneId);
			return Mathf.FloorToInt(starProgress);
		}

		public float GetStarProgress(string caseId, HiddenObjectSceneBonusDefinition sceneDef)
		{
			return this.GetStarProgress(caseId, sceneDef.Id);
		}
		public float GetStarProgress(string caseId, HiddenObjectSceneDefinition sceneDef)
		{
			return this.GetStarProgress(caseId, sceneDef.Id);
		}
		public float GetStarProgress(string caseId, string sceneId)
		{
		    return this._persistentSnapshot.GetStarProgress(caseId, sceneId);
		}

		/// <summary>
		/// A scene counts as played as soon as it has an entry under its case, whatever its score.
		/// </summary>
		public bool IsHiddenObjectScenePlayed(string caseId, string sceneId)
		{
			if (this._persistentSnapshot.Cases.ContainsKey(caseId))
			{
                CaseData caseData = this._persistentSnapshot.Cases[caseId];
				if (caseData.Scenes != null && caseData.Scenes.ContainsKey(sceneId))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the ids of the case's elements in the Complete state; the set is empty for an
		/// unknown case or when there are no cases.
		/// </summary>
		public HashSet<string> GetCaseProgress(string caseId)
		{
			if (this._persistentSnapshot.Cases == null)
			{
				return new HashSet<string>();
			}
			if (this._persistentSnapshot.Cases.ContainsKey(caseId))
			{
				HashSet<string> hashSet = new HashSet<string>();
                CaseData caseData = this._persistentSnapshot.Cases[caseId];
                foreach (KeyValuePair<string, Unicorn.Gateway.Api.Dto.CaseElement> item in caseData.CaseElementsIds)
				{
                    Unicorn.Gateway.Api.Dto.CaseElement caseElementData = item.Value;
                    if (caseElementData.State == CaseElementState.Complete)
					{
						hashSet.Add(item.Key);
					}
				}
				return hashSet;
			}
			return new HashSet<string>();
		}

		public bool IsTutorialCaseComplete()
		{
			// The DisableTutorial cheat counts as completion. Otherwise, completion requires
			// loaded CMS case data and all elements of the tutorial case to be done.
			return Cheats.Instance != null && Cheats.Instance.DisableTutorial || (MainController.Instance != null && MainController.Instance.CMSData != null && MainController.Instance.CMSData.CasesData != null && this.AllCaseElementsComplete(MainController.Instance.CMSData.CasesData["hippogriff_01"]));
		}

		public bool IsTutorialInProgressButNotComplete()
		{
			if (Cheats.Instance.DisableTutorial) 
			{
				return false;
			}

			// The first element of the tutorial case flow decides whether the tutorial has
			// started.
			Case tutorialCase      = MainController.Instance.CMSData.CasesData["hippogriff_01"];
		    Unicorn.Gateway.Api.Dto.CaseElement tutorialElement =  GetCaseElement(tutorialCase, tutorialCase.CaseFlow[0]);
            
            // True when that first element has started or finished, but the case as a whole is not
            // complete.
            return (!AllCaseElementsComplete(tutorialCase)) && tutorialElement != null && (tutorialElement.State == CaseElementState.Complete || tutorialElement.State == CaseElementState.InProgress);
		}

		public bool AllCaseElementsComplete(Case caseDef)
		{
			if (this._persistentSnapshot.Cases == null)
			{
				return false;
			}
			CaseData caseData = null;
			this._persistentSnapshot.Cases.TryGetValue(caseDef.Id, out caseData);
		    // Reads the completion flag stored in the snapshot's case data; a case with no entry
		    // counts as incomplete.
		    return caseData != null && caseData.AllCaseElementsComplete;
		}

        public bool AreAnyCaseElementsComplete(Case caseDef)
        {
            if (this._persistentSnapshot.Cases == null)
            {
                return false;
            }

            // Any single Complete element is enough.
            if (GetCaseProgress(caseDef.Id).Count == 0)
            {
                return false;
            }

            return true;
        }

		public Case GetCurrentOpenCase()
		{
			Case[] caseSequence = MainController.Instance.CMSData.CaseSettings.CaseSequence;
            // The first case in the configured sequence that is not fully complete is the open
            // case.
            for (int i = 0, n = caseSequence.Length; i < n; ++i)
			{
				if (!this.AllCaseElementsComplete(caseSequence[i]))
				{
					return caseSequence[i];
				}
			}

            // If every case in the sequence is complete, the case at the index equal to the number
            // of stored cases is returned when that index is in range; otherwise the last case is
            // returned.
            int cases = _persistentSnapshot.Cases.Keys.Count;

			if(cases < caseSequence.Length)
				return caseSequence[cases];

			return caseSequence[caseSequence.Length - 1];
		}

		public int GetCaseProgression()
		{
		    return SnapshotUtils.CalculateCaseProgression(_persistentSnapshot);
		}

		public bool IsCaseElementInProgress(Case caseDef, CMS.CaseElement caseElementDef)
		{
            Unicorn.Gateway.Api.Dto.CaseElement caseElementData = GetCaseElement(caseDef, caseElementDef);
            if (caseElementData == null)
            {
                return false;
            }
            // An element exists and is neither Complete nor WompAnalysisComplete. So
            // WompAnalysisComplete elements count as available (below) but not as in progress.
            if (caseElementData.State == CaseElementState.Complete || caseElementData.State == CaseElementState.WompAnalysisComplete)
            {
                return false;
            }
            return true;
		}

		public bool IsCaseElementAvailable(Case caseDef, CMS.CaseElement caseElementDef)
		{
            Unicorn.Gateway.Api.Dto.CaseElement caseElementData = GetCaseElement(caseDef, caseElementDef);
            if (caseElementData == null)
            {
                return false;
            }
            if (caseElementData.State == CaseElementState.Complete)
            {
                return false;
            }
            return true;
		}

		public bool IsAnalysisAvailable(Case caseDef, CMS.CaseElement caseElementDef)
		{
		    // Only elements whose action is an Analysis scene qualify, and the element must exist
		    // and not yet be Complete.
		    return caseElementDef.CaseAction.ActionType == CaseAction.SceneType.Analysis && this.IsCaseElementAvailable(caseDef, caseElementDef);
		}

		public bool IsAnalysisInProgress(Case caseDef, CMS.CaseElement caseElementDef)
		{
		    return caseElementDef.CaseAction.ActionType == CaseAction.SceneType.Analysis && this.IsCaseElementInProgress(caseDef, caseElementDef);
		}

		public bool HasCompletedCaseElement(Case caseDef, CMS.CaseElement caseElementDef)
		{
            Unicorn.Gateway.Api.Dto.CaseElement caseElementData = GetCaseElement(caseDef, caseElementDef);
            return caseElementData != null && caseElementData.State == CaseElementState.Complete;
		}
	}
}
