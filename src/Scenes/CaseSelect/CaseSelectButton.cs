/*
 * Drives one case button on the case select map: Awake builds its child art from prefabs held by
 * the scene's CaseSelectSceneUI, and Init then fills it from a case's data. Init picks one of
 * three looks: locked, download, or playable. It works out star and quest progress, shows the
 * player's name on the current open case, and sets the beast animation state. That state is
 * applied after a delay by the ApplyBeastState coroutine. Friend markers are created once per
 * button and fan out or stack when any marker is clicked. Whether the one-time discover animation
 * has played is remembered per case in PlayerPrefs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Localisation;
using Rennelor;
using Rennelor.Tools.Extensions;
using UnityEngine;

namespace Scenes.CaseSelect
{
	/// <summary>
	/// The required component holds every scene reference; the properties below only read through
	/// it.
	/// </summary>
	[RequireComponent(typeof(CaseSelectButtonSerializedFields))]
	public class CaseSelectButton : MonoBehaviour
	{
		public enum BeastAnimationState
		{
			CaseBeastStart,
			CaseBeastEntering,
			CaseBeastLoop,
			CaseBeastGold
		}

		const float kClosedTextRotation = 0.040142573f;
		const float kDiscoverDelay = 0.5f;
		/// <summary>
		/// Key prefix joined with the case Id to store in PlayerPrefs that the discover animation
		/// has played for that case.
		/// </summary>
		const string kDiscPrefix = "IDed";
		const float kNamePopinTime = 0.3f;
		const float kStartingScale = 0.02f;
		const float kAlphaGreyed = 0.5f;

		CaseSelectButtonSerializedFields _serializedFields;
		/// <summary>
		/// Looked up lazily, so it works from Awake even before any other setup has run.
		/// </summary>
		CaseSelectButtonSerializedFields SerializedFields
		{
			get
			{
				if (_serializedFields == null)
				{
					_serializedFields = GetComponent<CaseSelectButtonSerializedFields>();
				}
				return _serializedFields;
			}
		}

		GameObject _completionNode { get { return SerializedFields.CompletionNode; } }
		GameObject _downloadNode { get { return SerializedFields.DownloadNode; } }
		GameObject PlayerNode { get { return SerializedFields.PlayerNode; } }
		Vector3 _facebookMarkerPosition { get { return SerializedFields.FacebookMarkerNode.transform.localPosition; } }
		tk2dUIItem _button { get { return SerializedFields.Button; } }
		TMPro.TextMeshPro _nameText { get { return SerializedFields.NameText; } }
		tk2dSprite _buttonSprite { get { return SerializedFields.ButtonSprite; } }
		tk2dSprite[] _spritesForGreyingWhenLocked { get { return SerializedFields.SpritesForGreyingWhenLocked; } }
		Animator _beastAnimator { get { return SerializedFields.BeastAnimator; } }

		TMPro.TextMeshPro _playerName;

		Material _outlinedMaterial;
		Material _outlinedInactiveMaterial;

		Action<CMS.Case> _onSelection;
		CMS.Case _caseData;
		bool _accordion;
		bool _alreadyInstantiatedOnce;
		bool _friendsInitialized;
		List<FacebookFriendMarker> _listMarkers;
		BeastAnimationState _beastState;

		CaseCompletionDisplay _completionDisplay;
		GameObject _lockedIcon;

		/// <summary>
		/// Shared by every button and filled once from the enum names. Each BeastAnimationState
		/// member name must match an Animator state name.
		/// </summary>
		static Dictionary<BeastAnimationState, int> _cachedAnimationHashes = new Dictionary<BeastAnimationState, int>();
		static int _beastFoundHash = Animator.StringToHash("BeastFound");
		static int _goldCompleteHash = Animator.StringToHash("GoldComplete");
		static Vector3 kClosedFriendButtonOffset = new Vector3(0.1f, 0.1f, 0.01f);
		static Vector3 kOpenFriendButtonOffset = new Vector3(0.35f, 0.35f, 0.01f);

		public bool IsReady { get; private set; }

		public bool BeastIdentified { get; private set; }

		private void Awake()
		{
			var caseSelectSceneUIData = FindObjectOfType<CaseSelectSceneUI>();

			// Each prefab instance is parented under its serialized node and zeroed locally, so
			// where it sits is set by the node.
			var completionData = Instantiate(caseSelectSceneUIData.ButtonCompletionResource) as GameObject;
			completionData.transform.parent = SerializedFields.CompletionNode.transform;
			completionData.transform.localPosition = Vector3.zero;
			_completionDisplay = completionData.GetComponent<CaseCompletionDisplay>();

			var playerNameData = Instantiate(caseSelectSceneUIData.PlayerNameResource) as GameObject;
			playerNameData.transform.parent = SerializedFields.PlayerNode.transform;
			playerNameData.transform.localPosition = Vector3.zero;
			_playerName = playerNameData.GetComponentInChildren<TMPro.TextMeshPro>();
			SerializedFields.PlayerNode.SetActive(false);

			var downloadNodeData = Instantiate(caseSelectSceneUIData.DownloadButtonResource) as GameObject;
			downloadNodeData.transform.parent = SerializedFields.DownloadNode.transform;
			downloadNodeData.transform.localPosition = Vector3.back * 0.1f;

			_lockedIcon = Instantiate(caseSelectSceneUIData.LockedIconResource) as GameObject;
			_lockedIcon.transform.parent = transform;
			// Placed at the download node's world position, 0.1 lower in z, and kept hidden until
			// Init finds the case inactive.
			_lockedIcon.transform.position = SerializedFields.DownloadNode.transform.position -  Vector3.forward * 0.1f;
			_lockedIcon.SetActive(false);

			//add the tweenitem after we put the art on
			SerializedFields.Button.GetComponentInChildren<tk2dUITweenItem>().onDownScale = new Vector3(0.96f, 0.96f, 1);
			var tween = _downloadNode.AddComponent<tk2dUITweenItem> ();
			// Uses the backing field directly; this relies on the SerializedFields reads above
			// having already filled it.
			tween.uiItem = _serializedFields.Button.GetComponent<tk2dUIItem> ();
			_button.OnClick += OnSelection;
		}

		void SetupCachedAnimHashesIfNeeded()
        {
            if (_cachedAnimationHashes.Count == 0)
            {
                foreach (BeastAnimationState animState in Enum.GetValues(typeof(BeastAnimationState)))
                {
                    _cachedAnimationHashes[animState] = Animator.StringToHash(animState.ToString());
                }
            }
        }

		public bool Init(CMS.Case caseData, int caseIndex, Func<CMS.Case, bool> validate, Action<CMS.Case> callback, bool showPercentageText,
			bool active, FacebookFriendMarker prefabMarker, float autoScrollDelay, bool alreadyInitialisedOnce,
			bool playFootstepsAnimation, bool showDottedLine, Material outlinedMaterial, Material outlinedInactiveMaterial)
		{
			_caseData = caseData;
			_onSelection = callback;

			_outlinedMaterial = outlinedMaterial;
			_outlinedInactiveMaterial = outlinedInactiveMaterial;
			OverrideTheFontMaterials(true);

			BeastIdentified = Unicorn.CaseManagerUtils.CalculateIsBeastIdentified(_caseData);
			// The discover animation is wanted only for an identified beast whose per-case
			// PlayerPrefs flag is not yet set.
			var doDiscoverAnim = BeastIdentified && !HasAlreadyPlayedDiscoverAnim();
			var hasPlayedAnim = false;

			// Outcomes: not yet initialised and no discover animation sets the flag true; already
			// initialised cancels any discover animation. Not initialised with a discover
			// animation leaves both unchanged, so the animation plays and the flag stays false.
			if (!alreadyInitialisedOnce && !doDiscoverAnim)
			{
				//We are loading cases for first time - automatically init this to true on the very first case
				alreadyInitialisedOnce = true;
			}
			else if (alreadyInitialisedOnce)
			{
				if (doDiscoverAnim)
				{
					//We've completed the initialised flow before now, so override this so we can immediately transition to discover flows
					doDiscoverAnim = false;
				}
			}

			if (SerializedFields.DottedLine != null)
			{
				SerializedFields.DottedLine.gameObject.layer = LayerMask.NameToLayer("UI");
				SerializedFields.DottedLine.gameObject.SetActive(showDottedLine);
			}

			if (SerializedFields.FootsteepsAnimator != null)
			{
				SerializedFields.FootsteepsAnimator.enabled = playFootstepsAnimation;
			}
			// Runs before the download branch can clear BeastIdentified, so a hidden pitch stays
			// hidden.
			HidePitchIfBeastPresent();
			_alreadyInstantiatedOnce = alreadyInitialisedOnce;

			SetupCachedAnimHashesIfNeeded();

			// Must exist before InitFriendMarkers, which adds to it.
			_listMarkers = new List<FacebookFriendMarker>();

			if (!_friendsInitialized && Rennelor.MonoBehaviourSingleton<Unicorn.FacebookManager>.Instance.ListFriends != null && Rennelor.MonoBehaviourSingleton<Unicorn.FacebookManager>.Instance.ListFriends.Count > 0)
			{
				InitFriendMarkers(caseIndex, prefabMarker);
			}
			
			// A locked case stops here and returns false, so name text, stars and beast state are
			// never set up for it.
			if (!active)
			{
				_button.enabled = false;
				var boxCollider = _button.GetComponent<BoxCollider>();
				if (boxCollider != null)
				{
					boxCollider.enabled = false;
				}
				if (_completionNode != null)
				{
					_completionNode.SetActive(false);
				}
				SetSpritesGreyed(true);
				_downloadNode.SetActive(false);
				_nameText.gameObject.SetActive(false);
				_lockedIcon.SetActive(true);
				return false;
			}

			var numStars = 0;
			var totalStars = 0;
			var percentage = 0;
			var questsToClaim = 0;
			var curTier = CMS.Quest.QuestTier.Complete;
			if (_caseData != null)
			{
				Localiser.ReassignMeshMaterial(_nameText);
				_nameText.text = Localiser.Localise("case_select_name_template", (caseIndex + 1).ToString());
				_nameText.transform.position = _nameText.transform.position.WithZ(_downloadNode.transform.position.z - 0.05f);

				var starStats = Unicorn.CaseManagerUtils.CountEarnedStars(caseData);
				numStars = starStats.EarnedStars;
				totalStars = starStats.TotalStars;

				var user = MainController.Instance.User;
				curTier = user.GetActiveQuestTier(caseData);
				// A finished quest tier counts as 100 percent without asking the user data.
				percentage = (curTier != CMS.Quest.QuestTier.Complete ? user.GetQuestCompletionPercentageByTier(caseData, curTier) : 100);
				questsToClaim = user.GetUnclaimedQuests(caseData, curTier);

				var fullyAvailable = starStats.EarnedStars == starStats.TotalStars;
				// Case index 0 counts as complete without reaching 100 percent. Every fully
				// complete case also has all stars earned.
				var fullyComplete = user.AllCaseElementsComplete(_caseData) && fullyAvailable && (percentage == 100 || caseIndex == 0);

				if (fullyAvailable && fullyComplete)
				{
					Localiser.LocaliseMesh(_completionDisplay.ClosedText, "case_select_case_completed");
				}
				else if (fullyComplete)
				{
					Localiser.LocaliseMesh(_completionDisplay.ClosedText, "case_select_case_closed");
				}
				ShowCompletedNode(fullyComplete);

				if (MainController.Instance.User.GetCurrentOpenCase().Id == caseData.Id)
				{
					Localiser.ReassignMeshMaterial(_playerName);
					if (MainController.Instance.User.IsIdentitySet())
					{
						_playerName.text = (MainController.Instance.User.GetProfileFirstName());
					}
					else
					{
						_playerName.text = Localiser.Localise("task_list_in_progress");
					}
					ShowPlayerNode(autoScrollDelay);
				}
				else
				{
					PlayerNode.SetActive(false);
				}

				//This is either a floating case that we can interact with, or a case that's in progress and had previously been completed
				if (validate.Invoke(caseData) || fullyComplete)
				{
					SetSpritesGreyed(false);
					_downloadNode.SetActive(false);

					if (alreadyInitialisedOnce && BeastIdentified)
					{
						_beastState = CaseSelectButton.BeastAnimationState.CaseBeastLoop;
						if (fullyComplete)
						{
							_beastState = CaseSelectButton.BeastAnimationState.CaseBeastGold;
						}
					}

					// Example: autoScrollDelay 1.2 with a discover animation starts the beast
					// after 1.7 s. Once initialised, the delay is 0, because the discover
					// animation was cancelled above.
					var extraDelayTime = doDiscoverAnim ? kDiscoverDelay : 0;
					if (alreadyInitialisedOnce)
					{
						//We've already completed the initialised flow before, so override this so we can immediately transition to discover flows
						autoScrollDelay = 0;
					}

					StartCoroutine(ApplyBeastState(autoScrollDelay + extraDelayTime));
					if (doDiscoverAnim)
					{
						hasPlayedAnim = true;
						// Set as soon as the coroutine is queued, so the animation will not repeat
						// even if the button is destroyed before it plays.
						SaveDiscoveredAnimPlayed();
					}
				}
				else
				{
					_downloadNode.SetActive(true);
					SetSpritesGreyed(true);
					OverrideTheFontMaterials(false);
					// Pushed 0.1 past the download node in z, not 0.05, so the name stays in front
					// of the download art.
					_nameText.transform.position = _nameText.transform.position.WithZ(_downloadNode.transform.position.z - 0.1f);

					// Cleared so ApplyBeastState sets BeastFound to false for a case not yet
					// available.
					BeastIdentified = false;
					StartCoroutine(ApplyBeastState(0));
				}
			}

			if (showPercentageText)
			{
				InitCompletionPercentText(numStars, totalStars, percentage);
				SetupBeastIcons(curTier, percentage, numStars == totalStars, questsToClaim);
			}
			else
			{
				ShowCompletedNode(false);
				// Tier None hides the quest completion text and reports no progress to the beast
				// icons.
				SetupBeastIcons(CMS.Quest.QuestTier.None, 0, false, 0);
			}

			// activeInHierarchy is true here only when the download branch ran.
			if (_downloadNode.activeInHierarchy && !MainController.Instance.User.AreAnyCaseElementsComplete(caseData))
			{
				_completionDisplay.StarNode.SetActive(false);
			}

			return hasPlayedAnim;
		}

		/// <summary>
		/// Sets up a placeholder button: it can't be clicked, is greyed, and shows the coming soon
		/// text in place of a case name.
		/// </summary>
		public void SetComingSoon(Material outlinedMaterial, Material outlinedInactiveMaterial)
		{

			_outlinedMaterial = outlinedMaterial;
			_outlinedInactiveMaterial = outlinedInactiveMaterial;
			OverrideTheFontMaterials(true);

			_button.enabled = false;
			_downloadNode.SetActive(false);
			_completionNode.SetActive(false);
			ShowCompletedNode(false);
			SetSpritesGreyed(true);

			PlayerNode.SetActive(false);

			if (SerializedFields.DottedLine != null)
			{
				SerializedFields.DottedLine.gameObject.SetActive(false);
			}
			if (SerializedFields.FootsteepsAnimator != null)
			{
				SerializedFields.FootsteepsAnimator.enabled = false;
			}
			Localiser.ReassignMeshMaterial(_nameText);
			_nameText.text = Localiser.Localise("map_case_coming_soon");
			_nameText.transform.position = _nameText.transform.position.WithZ(_downloadNode.transform.position.z - 0.05f);
		}

		/// <summary>
		/// Runs once per button. Takes friends whose BeastsIdentified equals caseIndex, in random
		/// order. The counter is decremented before the check, so at most 5 markers are made: the
		/// sixth friend brings it to 0 and ends the loop. Markers start stacked by
		/// kClosedFriendButtonOffset.
		/// </summary>
		public void InitFriendMarkers(int caseIndex, FacebookFriendMarker prefabMarker)
		{
			if (_friendsInitialized)
			{
				return;
			}
			_friendsInitialized = true;

			var offset = new Vector3(0, 0, 0);
			var friendsForCase = Rennelor.MonoBehaviourSingleton<Unicorn.FacebookManager>.Instance.ListFriends.Where(friend => friend.BeastsIdentified == caseIndex);

			var orderedFriendsForCase = new List<FacebookFriend>(friendsForCase.OrderBy(friend => UnityEngine.Random.Range(0, 9999)));
			var friendCapacity = 6;

			foreach (var friend in orderedFriendsForCase)
			{
				friendCapacity--;
				if (friendCapacity <= 0)
				{
					break;
				}

				var marker = Instantiate(prefabMarker);
				marker.gameObject.SetActive(true);

				marker.transform.SetParent(transform);
				marker.transform.localPosition = _facebookMarkerPosition + offset;
				offset += kClosedFriendButtonOffset;
				marker.Init(friend.GetWebPortrait());
				// Clicking any marker toggles the layout of all markers on this button.
				marker.Button.OnClick += Accordion;

				_listMarkers.Add(marker);
			}
		}

		void HidePitchIfBeastPresent()
		{
			if (BeastIdentified)
			{
				// Walks Button/Tween/Pitch, stopping quietly if any step is missing.
				var tween = transform.FindChild ("Button");
				if (tween != null) {
					tween = tween.FindChild ("Tween");
				}
				if (tween != null) {
					tween = tween.FindChild ("Pitch");
				}
				if (tween != null) {
					tween.gameObject.SetActive (false);
				}
			}
		}

		bool HasAlreadyPlayedDiscoverAnim()
		{
			if (_caseData != null)
			{
				var key = kDiscPrefix + _caseData.Id;
				return PlayerPrefs.GetInt(key, 0) == 1;
			}
			// With no case data it reports played, so no discover animation is attempted.
			return true;
		}

		void SaveDiscoveredAnimPlayed()
		{
			if (_caseData != null)
			{
				var key = kDiscPrefix + _caseData.Id;
				PlayerPrefs.SetInt(key, 1);
			}
		}

		/// <summary>
		/// Grows the name backing and text from scale 0.02 to 1 after the given delay. Alpha
		/// follows the x scale, so they fade in as they grow, and easeOutBack briefly overshoots 1
		/// near the end.
		/// </summary>
		void ShowPlayerNode(float autoScrollDelay)
		{
			PlayerNode.SetActive(true);
			var nameBacking = PlayerNode.gameObject.GetComponentInChildren<tk2dSprite>();
			if (nameBacking != null)
			{
				nameBacking.transform.localScale = new Vector3(kStartingScale, kStartingScale);
			}
			_playerName.rectTransform.localScale = new Vector3(kStartingScale, kStartingScale);
			var initTween = LeanTween.scale(nameBacking.gameObject, Vector3.one, kNamePopinTime);
			initTween.setEase(LeanTweenType.easeOutBack);
			initTween.setDelay(autoScrollDelay);
			initTween.setOnUpdate((Vector3 value) =>
									{
										_playerName.rectTransform.localScale = value;
										if (nameBacking != null)
										{
											nameBacking.transform.localScale = value;
											var col = nameBacking.color;
											col.a = value.x;
											nameBacking.color = col;
										}
										_playerName.alpha = value.x;
									});
		}

		/// <summary>
		/// Marker i moves to the base position plus i times the offset over 0.5 s. For example,
		/// when opened, marker 2 goes to base plus (0.7, 0.7, 0.02).
		/// </summary>
		void Accordion()
		{
			_accordion = !_accordion;
			var closedOffset = kClosedFriendButtonOffset;
			var openOffset = kOpenFriendButtonOffset;
			for (int i = 0; i < _listMarkers.Count; ++i)
			{
				if (_accordion)
				{
					LeanTween.moveLocal(_listMarkers[i].gameObject, _facebookMarkerPosition + openOffset * i, 0.5f).setEase(LeanTweenType.easeOutQuart);
				}
				else
				{
					LeanTween.moveLocal(_listMarkers[i].gameObject, _facebookMarkerPosition + closedOffset * i, 0.5f).setEase(LeanTweenType.easeOutQuart);
				}
			}
		}

		void SetSpritesGreyed(bool greyedOut)
		{
			if (_spritesForGreyingWhenLocked.Length > 0)
			{
				foreach (var sprite in _spritesForGreyingWhenLocked)
				{
					if (sprite != null)
					{
						var newColor = sprite.color;
						// Only alpha changes: 0.5 when greyed, 1 otherwise; colour channels are
						// kept.
						newColor = new Color (newColor.r, sprite.color.g, sprite.color.b, (greyedOut) ? kAlphaGreyed : 1);
						sprite.color = newColor;
					}
				}
			}
		}

		void SetFontMat (TMPro.TextMeshPro text, Material mat)
		{
			if (mat != null && text != null) 
			{
				text.fontSharedMaterial = mat;
				// The value is set on the shared material, so it applies to every text using that
				// material.
				text.fontSharedMaterial.SetFloat ("_ZTestMode", 4);
			}
		}

		/// <summary>
		/// Downloaded cases get the outlined material, others the inactive one. The localiser then
		/// reassigns the mesh material afterwards.
		/// </summary>
		void OverrideTheFontMaterials(bool caseDownloaded)
		{
			if (caseDownloaded) 
			{
				SetFontMat (_nameText, _outlinedMaterial);
			} else 
			{
				SetFontMat (_nameText, _outlinedInactiveMaterial);
			}

			//fix chinese dodgy material
			Localiser.ReassignMeshMaterial(_nameText);
		}

		void ShowCompletedNode(bool show)
		{
			// The closed node and the star node are always shown one at a time. GoldComplete on
			// the animator follows the closed node.
			_completionDisplay.ClosedNode.gameObject.SetActive(show);
			_completionDisplay.StarNode.SetActive(!show);

			if (_beastAnimator != null)
			{
				_beastAnimator.SetBool(_goldCompleteHash, show);
			}
		}

		void SetupBeastIcons(CMS.Quest.QuestTier curTier, int percentage, bool fullyComplete, int questsToClaim)
		{
			_completionDisplay.BeastIcons.Init (curTier, percentage, _alreadyInstantiatedOnce, fullyComplete);
			// The quest text shows while a tier is in progress, or when all tiers are done but not
			// every star is earned; Init passes fullyComplete as all stars earned.
			_completionDisplay.BeastQuestCompletionText.gameObject.SetActive((curTier != CMS.Quest.QuestTier.None && curTier != CMS.Quest.QuestTier.Complete) || (curTier == CMS.Quest.QuestTier.Complete && !fullyComplete));
			_completionDisplay.QuestNotification.SetActive(questsToClaim > 0);
			_completionDisplay.QuestNotificationText.text = questsToClaim.ToString();
		}

		/// <summary>
		/// Needs _cachedAnimationHashes filled, which Init does before starting this. Skips when
		/// there is no case data or animator.
		/// </summary>
		IEnumerator ApplyBeastState(float delayTime)
		{
			if (delayTime > 0)
			{
				yield return new WaitForSeconds(delayTime);
			}

			if (_caseData != null && _beastAnimator != null)
			{
				_beastAnimator.SetBool(_beastFoundHash, BeastIdentified);
				if (_alreadyInstantiatedOnce && _beastState == CaseSelectButton.BeastAnimationState.CaseBeastGold)
				{
					// Normalized time 1 jumps to the end of the gold state, so revisiting an
					// initialised map shows gold without replaying it.
					_beastAnimator.Play(_cachedAnimationHashes[_beastState], 0, 1);
				}
				else
				{
					_beastAnimator.Play(_cachedAnimationHashes[_beastState]);
				}
			}
		}

		void InitCompletionPercentText(int numStars, int totalStars, int beastsPercent)
		{
			// Shows stars earned out of total; the percentage argument is not used in the text.
			_completionDisplay.CaseCompletionText.text = Localiser.Localise("quests_completed_out_of", numStars.ToString(), totalStars.ToString());
		}

		void OnSelection()
		{
			if (_onSelection != null)
			{
				_onSelection(_caseData);
			}
		}

		/// <summary>
		/// Removes the click handler added in Awake.
		/// </summary>
		public void UnregisterOnSelection()
		{
			_button.OnClick -= OnSelection;
		}
	}
}
