/*
 * Shows popups in two independent queues, game and error. Each queue displays one prompt at a time
 * and holds later requests until the current one closes. The controller also runs a loading
 * spinner. PopupController builds both queues in Awake and owns what they share: a prefab cache
 * keyed by resource path and a single dimming background, which is created by the first modal
 * prompt. A shown prompt is initialised, placed in front of the background and scaled up by a
 * coroutine. A button or back press runs a close callback, which scales the prompt down, destroys
 * it, runs the caller's action and then replays the next queued request.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Rennelor;
using Localisation;

namespace Popups
{	
	public class PopupController : MonoBehaviour
	{	
		/// <summary>
		/// Values double as indices into _popupQueues, so Game is slot 0 and Error is slot 1.
		/// </summary>
		public enum QueueType { Game, Error };

		const float kGamePopupDepth = -13.4f;				// Depth for game popups
		const float kErrorPopupDepth = -19.75f;				// Depth for the error popups
		const float kSpinnerDepth = -19.5f;					// Depth for spinner
		
		/// <summary>
		/// Evaluates to 2 with the current enum. The depth array in Awake must list one depth per
		/// enum value, in the same order.
		/// </summary>
		static readonly int kQueueCount = Enum.GetNames(typeof(QueueType)).Length;		// Number of different queues.

		/// <summary>
		/// Shared by both queues and keyed by resource path, so each prefab is loaded from
		/// Resources once and reused for every later popup with that path.
		/// </summary>
		Dictionary<string, GameObject> _promptPrefabs;  	// Prompts loaded from resources
		/// <summary>
		/// One instance shared by both queues. It is created lazily by the first modal prompt, so
		/// it can still be null when Clear runs.
		/// </summary>
		AbstractBackground _abstractBackground;				// Black background behind every popup.
		Spinner _spinner;									// Spinner when waiting for stuff
		PopupQueue[] _popupQueues = new PopupQueue[kQueueCount]; // One for each queue type
		
		// Clear everything
		public void Clear()
		{
			// Pending requests are dropped before hiding, so the hide routine finds nothing to
			// replay and fades the background out.
			foreach (PopupQueue q in _popupQueues)
			{
				q.Clear();
				q.HidePrompt(null);
			}
			
			// Needed as well because a queue with no visible prompt starts no hide routine, so
			// nothing else would fade the background.
			if (_abstractBackground != null && _abstractBackground.Showing)
				_abstractBackground.FadeOutAbstractBackground(0.5f);
		}
		
		/// <summary>
		/// Sets up the queues and the spinner.
		/// </summary>
		void Awake()
		{
			_promptPrefabs = new Dictionary<string, GameObject>();
			
			// Ordered like QueueType, so Game prompts sit at world z -13.4 and Error prompts at
			// -19.75. The loop flags every queue from index 1 on as an error queue, which here is
			// only Error.
			float[] depth = { kGamePopupDepth, kErrorPopupDepth };
						
			// Setup queues.
			for (int i = 0; i < kQueueCount; ++i)
				_popupQueues[i] = new PopupQueue(this, depth[i], (i >= 1));
			
			// Instantiate spinner
			GameObject spinner = Instantiate(Resources.Load("Spinner/Spinner")) as GameObject;
			spinner.transform.parent = transform;
			// This is a local position under this controller, whereas prompts are placed at their
			// queue depth in world space.
			spinner.transform.localPosition = kSpinnerDepth * Vector3.forward;
			_spinner = spinner.GetComponent<Spinner>();
		}
		
		//=== Events =============================================================================
		
		/// <summary>
		/// Raises the destroy event.
		/// </summary>
		void OnDestroy()
		{
		}

		//=== Getters/Setters ====================================================================
		
		public PopupQueue Game
		{
			get { return _popupQueues[(int)QueueType.Game]; }
		}
		
		public PopupQueue Error
		{
			get { return _popupQueues[(int)QueueType.Error]; }
		}
				
		public void ShowSpinner ()
		{
			// The call does nothing while a loading screen is active or while the current scene is
			// Startup.
			if (!LoadingScreen.IsLoadingScreenActive())
			{
				if (Unicorn.SceneManager.DetermineCurrentScene() != Unicorn.SceneManager.SceneName.Startup)
				{
					_spinner.Show(true, 0.1f);
				}
			}	
		}
		
		public void HideSpinner()
		{
			_spinner.Hide();
		}
		
		public PopupQueue GetQueue(QueueType queue)
		{
			return _popupQueues[(int)queue];
		}
		
		public bool IsAnyPromptShowing()
		{
			// A queue counts as showing from the moment a prompt is created until
			// HidePromptRoutine has destroyed it, so prompts that are still scaling in or out
			// count too.
			return (Error.IsPromptVisible() || Game.IsPromptVisible());
		}
		
		/// <summary>
		/// Represents a queue of popups.
		/// </summary>
		public class PopupQueue
		{	
			/// <summary>
			/// Gives access to the shared prefab cache and background, and runs this queue's
			/// coroutines, since PopupQueue is a plain class and not a MonoBehaviour.
			/// </summary>
			PopupController _parent;								// Parent
			PopupUI _currentPrompt;									// Currently shown prompt.
						
			/// <summary>
			/// Set as soon as a prompt is created and cleared only at the end of HidePromptRoutine.
			/// While it is set, the text, purchase and instantiate-callback overloads enqueue their
			/// request instead of displaying it.
			/// </summary>
			bool _isPromptVisible;									// Is prompt visible
			/// <summary>
			/// Makes ShowPromptRoutine play the error sound each time this queue shows a prompt.
			/// </summary>
			bool _isErrorQueue;										// Whether this queue is used for errors.
			/// <summary>
			/// Requests made while a prompt is visible. They are replayed first in, first out, one
			/// each time a prompt closes.
			/// </summary>
			Queue<PromptData> _queuedPrompts;						// Queued prompts.
			float _promptDepth;										// Depth for popup
			Action _onBackButton;

			/// <summary>
			/// Reset on every ShowNotEnoughEnergyPopup call. The button lambdas read this field
			/// when clicked, so they see whichever controller the latest call set.
			/// </summary>
			private Tutorial.EnergyPurchaseTutorialController tutorialController;
			
			public PopupQueue(PopupController parent, float promptDepth, bool isErrorQueue)
			{
				_parent = parent;
				_promptDepth = promptDepth;
				_queuedPrompts = new Queue<PromptData>();
				
				_isErrorQueue = isErrorQueue;
			}
			
			//===================================================================================
			// Getter/Setters
			//===================================================================================
			
			public PopupUI CurrentPrompt
			{
				get { return _currentPrompt; }
			}

			public bool IsPromptVisible()
			{
				return _isPromptVisible;
			}	

			public Vector3 CurrencyIconPosition
			{
				get { return CurrentPrompt.CurrencyIconPosition; }
			}

			/// <summary>
			/// Leaves all set-up to onInstantiate. The callback must call Init, wire its own
			/// buttons and call ShowPrompt(PopupUI) to fade in the background and animate the
			/// prompt, as ShowEnergyRequestPopup does. When a prompt is already visible, the
			/// callback and address are queued and replayed later through ShowPrompt(PromptData).
			/// </summary>
			public void ShowPrompt(Action<PopupUI> onInstantiate, string popupAddress = "UI/GenericPopup/UI_1920x1080")
            {
                if (!_isPromptVisible)
                {
                    _isPromptVisible = true;
                    _currentPrompt = CreatePopupUI(popupAddress);
                    onInstantiate(_currentPrompt);
                }
                else
                {
                    PromptData pd = new PromptData(onInstantiate, popupAddress);
                    _queuedPrompts.Enqueue(pd);
                }
            }

            /// <summary>
            /// Loads the prefab only on first use of a path. DontDestroyOnLoad keeps the popup
            /// alive across scene loads, and the popup is placed at this queue's depth in world
            /// space.
            /// </summary>
            private PopupUI CreatePopupUI(string promptResourceName)
            {
                if (!_parent._promptPrefabs.ContainsKey(promptResourceName))
                {
                    _parent._promptPrefabs[promptResourceName] = Resources.Load(promptResourceName) as GameObject;
                }

                GameObject promptGo = (GameObject)GameObject.Instantiate(_parent._promptPrefabs[promptResourceName]);
                GameObject.DontDestroyOnLoad(promptGo);
                promptGo.transform.position = _promptDepth * Vector3.forward;
                return promptGo.GetComponent<PopupUI>();
            }

            //=== Methods, Public ===============================================================
            /// <summary>
            /// Shows a dialog prompt and context
            /// </summary>
            /// <param name="title">Prompt title</param>
            /// <param name="message">Text in the message body.</param>
            public void ShowPrompt(string title,
                                   string message,
                                   string confirmLabel = null,
                                   Action onConfirm = null,
                                   string cancelLabel = null,
                                   Action onCancel = null,
                                   Action onBackButton = null,
                                   bool modal = true, 
                                   tk2dSpriteCollectionData spriteCollection = null, 
                                   string spriteId = null, 
                                   string imageTitle = null, 
                                   float targetAlpha = 1.0f,
                                   string popupPrefab = "UI/GenericPopup/UI_1920x1080")
            {
                // Confirm always gets a label, defaulting to the localised "ok". Cancel gets a
                // default only when there is a cancel action, because a null onCancel selects the
                // one-button layout below.
                if (confirmLabel == null)
                    confirmLabel = Localiser.Localise("ok");

                if (cancelLabel == null && onCancel != null)
                    cancelLabel = Localiser.Localise("cancel");

                // Prompt not visible; display now.
                if (!_isPromptVisible)
                {
                    _isPromptVisible = true;
                    
                    _currentPrompt = CreatePopupUI(popupPrefab);

                    // With no cancel action the prompt has one button, and it shows an image
                    // instead of the message when a sprite collection is given. The two-button
                    // layout ignores the image arguments.
                    if (onCancel == null)
                    {   
                        if (spriteCollection == null)
                        {
                            _currentPrompt.Init(title, message, confirmLabel);
                        }
                        else
                        {
                            _currentPrompt.Init(title, spriteCollection, spriteId, confirmLabel, imageTitle);
                        }

                        // Buttons run the caller's action through a close callback, so the prompt
                        // scales out and is destroyed before the action runs.
                        _currentPrompt.OnConfirm += CreateCloseCallback(onConfirm);
                    }
                    else // two buttons
                    {
                        _currentPrompt.Init(title, message, confirmLabel, cancelLabel, false);
                        _currentPrompt.OnConfirm += CreateCloseCallback(onConfirm);
                        _currentPrompt.OnCancel += CreateCloseCallback(onCancel);
                    }
                     
                    ShowPrompt(_currentPrompt, modal, targetAlpha);
                    // The back button prefers onBackButton, then onCancel, then onConfirm, each
                    // wrapped so that it also closes the prompt. When all three are null, the
                    // existing binding is left as it was.
                    if (onBackButton != null)
                    {
                        MainController.Instance.AndroidBackButton.SetBackButton(CreateCloseCallback(onBackButton));
                    }
                    else if (onCancel != null)
                    {
                        MainController.Instance.AndroidBackButton.SetBackButton(CreateCloseCallback(onCancel));
                    }
                    else if (onConfirm != null)
                    {
                        MainController.Instance.AndroidBackButton.SetBackButton(CreateCloseCallback(onConfirm));
                    }
                }
                else// Prompt currently displayed; Queue this prompt
                {
                    // Labels are stored after defaulting, so a replayed request shows the same
                    // labels it would have shown now.
                    _queuedPrompts.Enqueue(new PromptData(title, message, confirmLabel, cancelLabel, onConfirm, onCancel, onBackButton, modal, spriteCollection, spriteId, imageTitle, targetAlpha, popupPrefab));
                }
            }
			
			/// <summary>
			/// Shows the prompt.
			/// </summary>
			/// <param name="title">Title.</param>
			/// <param name="message">Message.</param>
			/// <param name="buyLabel">Buy label.</param>
			/// <param name="purchaseCost">Purchase cost.</param>
			/// <param name="hardCurrency">If set to <c>true</c> hard currency.</param>
			/// <param name="onConfirm">On confirm.</param>
			/// <param name="cancelLabel">Cancel label.</param>
			/// <param name="onCancel">On cancel.</param>
			/// <param name="modal">If set to <c>true</c> modal.</param>
			public void ShowPurchasePrompt(string title, 
			                               string message, 
			                               int purchaseCost, 
			                               bool hardCurrency,
			                               string buyLabel = null,
			                               Action onConfirm = null,  
			                               string cancelLabel = null, 
			                               Action onCancel = null,
			                               Action onBackButton = null,
			                               bool modal = true,
                                           float targetAlpha = 1.0f)
			{
				if (buyLabel == null)
					buyLabel = Localiser.Localise("buy");
				
				// Unlike the generic ShowPrompt, this method supplies a cancel label even when
				// onCancel is null.
				if (cancelLabel == null)
					cancelLabel = Localiser.Localise("cancel");
				
				// Prompt not visible; display now.
				if (!_isPromptVisible)
				{
					_isPromptVisible = true;
					
					// Always uses the generic prefab, which is why the queued copy below stores no
					// prefab path.
					_currentPrompt = CreatePopupUI("UI/GenericPopup/UI_1920x1080");
					_currentPrompt.Init(title, message, buyLabel, purchaseCost, hardCurrency, cancelLabel, true, false);
					
					_currentPrompt.OnConfirm += CreateCloseCallback(onConfirm);
					_currentPrompt.OnCancel += CreateCloseCallback(onCancel);

					// Bound as given rather than through a close callback, so a back press runs
					// onBackButton without hiding this prompt. When it is null, the previous
					// binding stays.
					if (onBackButton != null)
					{
						MainController.Instance.AndroidBackButton.SetBackButton(onBackButton);
					}

					ShowPrompt(_currentPrompt, modal, targetAlpha);
				}
				else // Prompt currently displayed; Queue this prompt
				{
					// The purchase fields are not constructor arguments, so they are set
					// afterwards. IsPurchasePrompt routes the replay to ShowPurchasePrompt.
					PromptData pd = new PromptData(title, message, buyLabel, cancelLabel, onConfirm, onCancel, onBackButton, modal);
					pd.IsPurchasePrompt = true;
					pd.PurchaseCost = purchaseCost;
					pd.HardCurrency = hardCurrency;
                    pd.TargetAlpha = targetAlpha;
					
					_queuedPrompts.Enqueue(pd);
				}
			}
			
			/// <summary>
			/// Shows the prompt.
			/// </summary>
			/// <param name="prompt">Prompt.</param>
			/// <param name="modal">If set to <c>true</c> modal.</param>
			public void ShowPrompt(PopupUI prompt, bool modal = true, float targetAlpha = 1.0f)
			{
				// Only modal prompts get the dimming background, which is created on first need.
				if (modal)
				{
					// If we havent created an abstract prompt yet, instantiate it.				
					if (_parent._abstractBackground == null)
					{
						InstantiateBG();
					}
					
					FadeInAbstractBackgroundForPrompt(prompt, targetAlpha);
				}
				
				// The prompt stays disabled while it scales in, and ShowPromptRoutine enables it
				// again when the animation ends. This acts on _currentPrompt, which is the prompt
				// every caller in this class passes in.
				_currentPrompt.SetEnabled(false);
				// Runs on the parent MonoBehaviour because PopupQueue cannot start coroutines
				// itself.
				_parent.StartCoroutine(ShowPromptRoutine(0.15f));
			}

			private void InstantiateBG()
			{
				// Stored on the parent so that both queues share one background. It is parented
				// under the background controller, not under any popup.
				_parent._abstractBackground = MainController.Instance.BackgroundController.CreateInstanceOfAbstractBackground(0f);
				_parent._abstractBackground.transform.parent = MainController.Instance.BackgroundController.transform;
			}

			public void FadeInAbstractBackgroundForPrompt(PopupUI prompt, float targetAlpha = 1.0f)
			{
				if (_parent._abstractBackground == null)
				{
					InstantiateBG();
				}

				// Set it's position to infront of the prompt.
				_parent._abstractBackground.transform.position = new Vector3(_parent._abstractBackground.transform.position.x, _parent._abstractBackground.transform.position.y, prompt.transform.position.z + 3);
				
				// The background was just moved to the prompt's z plus 3: for example, -10.4 for a
				// game prompt at -13.4, or -16.75 for an error prompt at -19.75. It fades in only
				// when it is not already showing, so a second modal prompt just moves it.
				if (!_parent._abstractBackground.Showing)
				{
					_parent._abstractBackground.FadeInAbstractBackground(0.5f, null, targetAlpha);
				}
			}
			
			/// <summary>
			/// Hides the prompt.
			/// </summary>
			/// <param name="callback">Callback.</param>
			public void HidePrompt(Action callback = null)
			{
				// Does nothing when no prompt is visible, and in that case callback is never run.
				if (_isPromptVisible)
				{
					_parent.StartCoroutine(HidePromptRoutine(0.15f, callback));
				}
			}
			
			/// <summary>
			/// Shows the not enough energy popup.
			/// </summary>
			public void ShowNotEnoughEnergyPopup(string sceneId, Action<bool> onFacebookLogin)
			{
				tutorialController = null;
				// The energy purchase tutorial is created and started only while the user has not
				// viewed that sequence. Its controller prefab path comes from CMS tutorial data.
				if (!MainController.Instance.User.IsTutorialSequenceViewed("energy_purchase"))
				{
					CMS.Tutorial tutorial = MainController.Instance.CMSData.TutorialData["energy_purchase"];

					GameObject tutorialGo = Instantiate (Resources.Load ("Controllers/" + tutorial.ControllerPrefab)) as GameObject;

					tutorialController = tutorialGo.GetComponent<Tutorial.EnergyPurchaseTutorialController>();

					tutorialController.Init(tutorial);
					tutorialController.BeginTutorial();
				}

				bool isTutorial = tutorialController != null;

				// Captured before the prompt replaces the back-button binding, so the store is
				// handed the binding that was active before this popup appeared.
				Action currentBackButtonAction = MainController.Instance.AndroidBackButton.GetCurrentAndroidBackButton();

				// Confirm opens the store's Energy section. The tutorial hooks passed to the store
				// check the field when they fire, so they do nothing when no tutorial started.
				ShowNotEnoughEnergyPopup
				( 
					() 
					=> 
					{

                        Unicorn.Store.StoreManager storeManager = MainController.Instance.StoreManager;
                        Action buyMoreClicked = () => { if (tutorialController != null) tutorialController.OnGemsSpendClicked(); };
                        Action confirmedClick = () => { if (tutorialController != null) tutorialController.OnEnergyPurchaseConfirmed(); };

                        storeManager.Open(Unicorn.Store.StoreManager.Sections.Energy, null, -10.0f, buyMoreClicked, confirmedClick, currentBackButtonAction, isTutorial);
                    }
					,
						
					onFacebookLogin, sceneId
				);
			}

			private void ShowNotEnoughEnergyPopup(Action onConfirm, Action<bool> onFacebookLogin, string sceneId)
			{
				string cancel = Localiser.Localise("skip_analysis_popup_cancel");
				// onBackButton is null, so the back button falls back to the cancel action,
				// wrapped to close the prompt.
				ShowPrompt(Localiser.Localise("not_enough_energy_popup_title"), 
				           Localiser.Localise("not_enough_energy_popup_message"), 
				           Localiser.Localise("button_buy_more"), 
				           () => { if (tutorialController != null) tutorialController.OnPurchaseMoreClicked();

							if (onConfirm != null)
							{
								onConfirm();
							}

							GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
						}, 
				           cancel, 
						() => 
				           { 
						// Runs from the close callback after this prompt has been hidden, so the
						// request popup normally shows at once instead of being queued.
						MainController.Instance.User.SendSwrveDeclineEnergyRefill(sceneId);
				       		ShowEnergyRequestPopup(onFacebookLogin);
					   		}, 	
				          null);

				// Played even when the prompt was queued rather than shown.
				GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.NotEnoughCurrency);
			}

			/// <summary>
			/// Shows the energy request popup.
			/// </summary>
			private void ShowEnergyRequestPopup(Action<bool> onFacebookLogin)
			{
				bool facebookloggedIn = Unicorn.FacebookManager.Instance.IsFacebookLinked();
				bool hasFriends = Unicorn.FacebookManager.Instance.HasAvailableFriends();

				// Keys default to the logged-in texts. A user who is not linked gets the login
				// texts, while a linked user with no available friends gets no popup at all.
				string popupText = "request_energy_popup_logged_in";
				string buttonText = "shop_facebook_request_button";

				if (!facebookloggedIn)
				{
					popupText = "request_energy_popup_not_logged_in";
					buttonText = "shop_facebook_login_button";
				}
				else if (!hasFriends)
				{
					return;
				}
				// Uses the instantiate-callback overload with the FacebookLogin prefab, so
				// everything in this lambda, including the final ShowPrompt(prompt), runs only
				// once the prompt exists.
				ShowPrompt((prompt) =>
				           {
					prompt.Init(Localiser.Localise("request_energy_popup_title"), 
					            Localiser.Localise(popupText), 
					            Localiser.Localise(buttonText), 
					            String.Empty, 
					            false);
					
					prompt.OnConfirm += () =>
					{
						// The handlers close the Game queue's prompt through MainController,
						// whichever queue built this one.
						PopupController.PopupQueue gamePopupQueue = MainController.Instance.PopupController.Game;
						gamePopupQueue.HidePrompt(null);

						if (!Unicorn.FacebookManager.Instance.IsFacebookLinked())
						{

							Unicorn.FacebookManager fbManager = Unicorn.FacebookManager.Instance;
							fbManager.Login (onFacebookLogin, true);

						}
						else
						{
							// The prompt still exists here because HidePromptRoutine destroys it
							// only after scaling it down. The request popup is placed 3 units
							// lower in z, for example at -16.4 for a game prompt at -13.4.
							Unicorn.FacebookManager.Instance.RequestEnergyPopup(prompt.transform.position.z - 3);
						}
					};
					
					prompt.OnCancel += () =>
					{
						MainController.Instance.PopupController.Game.HidePrompt(null);
					};
					
					
						// The instantiate-callback overload binds no back button, so it is bound
						// here to close the Game prompt.
						MainController.Instance.AndroidBackButton.SetBackButton( () =>
						    {
							MainController.Instance.PopupController.Game.HidePrompt(null);
						});

					
					ShowPrompt(prompt);
				}
				           , "UI/GenericPopup/FacebookLogin");
			}
			
			/// <summary>
			/// Shows the not enough hard currency popup.
			/// </summary>
			public void ShowNotEnoughHardCurrencyPopup(Action onConfirm, Action onCancel = null)
			{
				string cancel = Localiser.Localise("skip_analysis_popup_cancel");
				// The cancel wrapper lambda is never null, so this prompt always has two buttons
				// and a cancel label. The sound plays when confirm is pressed, not when the popup
				// opens.
				ShowPrompt(Localiser.Localise("not_enough_hard_currency_popup_title"), 
				           Localiser.Localise("not_enough_hard_currency_popup_message"), 
				           Localiser.Localise("button_buy_more"), 
				           () => { if (onConfirm != null) onConfirm();
				GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.NotEnoughCurrency); }, cancel, () => { if (onCancel != null) onCancel(); }, null);
			}
			
			/// <summary>
			/// Shows the not enough stars popup.
			/// </summary>
			public void ShowNotEnoughStarsPopup(Action onConfirm)
			{
				// One-button prompt. With no cancel action, the back button runs this confirm
				// wrapper and closes the prompt.
				ShowPrompt(Localiser.Localise("not_enough_stars_popup_title"), 
				           Localiser.Localise("not_enough_stars_popup_message"), 
				           Localiser.Localise("not_enough_stars_popup_ok"), () => 
				           { 
					GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
					if (onConfirm != null) onConfirm();
					});
				
				GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.NotEnoughCurrency);
			}
			
			public void ShowNotEnoughSoftCurrencyPopup(int coinsRequired, Action onConfirm = null)
			{
				// String.Format fills the localised text's placeholders with coinsRequired; for
				// example, {0} becomes 250.
				ShowPrompt(Localiser.Localise("not_enough_sc_popup_title"), 
				           String.Format(Localiser.Localise("not_enough_sc_popup_message"), coinsRequired), 
				           Localiser.Localise("ok"), 
				           () => 
				           { 
					GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
					if (onConfirm != null) onConfirm();
				});
				
				GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.NotEnoughCurrency);
			}
			
			/// <summary>
			/// Shows the prompt.
			/// </summary>
			/// <param name="data">Data.</param>
			public void ShowPrompt(PromptData data)
            {
                // An instantiate callback takes precedence over the purchase flag, and everything
                // else goes through the generic text overload. HidePromptRoutine calls this after
                // clearing the visibility flag, so the request normally shows immediately.
                if (data.OnInstantiate != null)
                {
                    ShowPrompt(data.OnInstantiate, data.PopupAddress);
                }
                else if (data.IsPurchasePrompt)
                {
                    ShowPurchasePrompt(data.Title, data.Text, data.PurchaseCost, data.HardCurrency, data.ConfirmLabel, data.OnConfirm, data.CancelLabel, data.OnCancel, data.OnBackButton, data.Modal, data.TargetAlpha);
                }
                else
                {
                    ShowPrompt(data.Title, data.Text, data.ConfirmLabel, data.OnConfirm, data.CancelLabel, data.OnCancel, data.OnBackButton, data.Modal, data.SpriteCollection, data.SpriteId, data.ImageTitle, data.TargetAlpha, data.PopupAddress);
                }
            }
			
			/// <summary>
			/// Creates the close callback.
			/// </summary>
			/// <returns>The close callback.</returns>
			/// <param name="callback">Callback.</param>
			Action CreateCloseCallback(Action callback)
			{
				// Defers the caller's action until the prompt has scaled out and been destroyed. A
				// null action is allowed because HidePromptRoutine checks for it.
				return () => { HidePrompt(callback); };
			}
			
			//=== Methods, Private ===============================================================
			
			/// <summary>
			/// Displays a prompt.
			/// </summary>
			/// <returns>The prompt routine.</returns>
			/// <param name="time">Time.</param>
			IEnumerator ShowPromptRoutine(float time)
			{
				if (_isErrorQueue)
					GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.ErrorMessage);
				
				float t = 0f;

				// Stops early if the prompt is destroyed mid-animation. Scale follows SmoothStep
				// from 0.1 to 1: at t = 0.075 of 0.15 the ratio is 0.5 and the scale is 0.55.
				// Mathf.SmoothStep clamps the ratio, so a final frame that overshoots time still
				// gives 1.
				while (t < time && _currentPrompt != null)
				{
					t += Time.deltaTime;
					_currentPrompt.transform.localScale = Vector3.one * Mathf.SmoothStep(0.1f, 1f, t/time);
					yield return new WaitForEndOfFrame();
				}
				
				if (_currentPrompt != null)
					_currentPrompt.SetEnabled(true);
			}
			
			/// <summary>
			/// Hides a prompt
			/// </summary>
			/// <returns>The prompt routine.</returns>
			/// <param name="time">Time.</param>
			/// <param name="callback">Callback.</param>
			IEnumerator HidePromptRoutine(float time, Action callback)
			{
				float t = 0f;
				
				// Mirror of the scale-in, from 1 down to 0.1. Halfway through, the scale is again
				// 0.55.
				while (t < time && _currentPrompt != null)
				{
					t += Time.deltaTime;
					_currentPrompt.transform.localScale = Vector3.one * Mathf.SmoothStep(1f, 0.1f, t/time);
					yield return new WaitForEndOfFrame();
				}
				
				if (_currentPrompt != null)
					GameObject.Destroy(_currentPrompt.gameObject);
				
				// Cleared before the callback and the replay so that either can display a prompt
				// straight away.
				_isPromptVisible = false;
				
				// Fades the shared background only when this queue has nothing pending. The other
				// queue's state is not checked.
				if (_queuedPrompts.Count < 1 && _parent._abstractBackground != null)
				{
					_parent._abstractBackground.FadeOutAbstractBackground(0.5f);
				}
				
				// The callback runs before the next queued request. If it shows a prompt itself,
				// that prompt takes the slot, and the dequeued request is re-enqueued at the back.
				if (callback != null) 
					callback();

				if (_queuedPrompts.Count > 0) 
					ShowPrompt(_queuedPrompts.Dequeue());
			}
			
			/// <summary>
			/// Clear all queued prompts.
			/// </summary>
			public void Clear()
			{
				// Drops only pending requests. The visible prompt stays until HidePrompt runs.
				_queuedPrompts.Clear();
			}

		    public float GetPromptDepth()
		    {
		        return _promptDepth;
		    }
		}
	}
}
