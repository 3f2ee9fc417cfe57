using UnityEngine;
using Rennelor;
using Tutorial;
using System;

namespace Unicorn
{
    public class AndroidBackButtonSupport
    {
        public AndroidBackButtonSupport()
        {
            SetBackButton(OnAndroidBackButtonPressed);
            _canExitFromTutorial = false;
            IsBackButtonBlocked = false;
            _tutorialControllerActive = false;
        }

        public bool IsBackButtonBlocked { get; private set; }

        public void SetBackButtonBlocked(bool enabled)
        {
            // The argument is inverted: passing true unblocks the back button.
            IsBackButtonBlocked = !enabled;
        }

        public void Update()
        {
            CheckForBackButton();
        }

        public void SetBackButton(System.Action onBackButton)
        {
            _onAndroidBackButton = onBackButton;
        }

        public System.Action GetCurrentAndroidBackButton()
        {
            return _onAndroidBackButton;
        }

        /// <summary>
        /// Removes the back button action only if it is still the given one.
        /// </summary>
        public void ClearBackbutton(System.Action onBackButton)
        {
            if (_onAndroidBackButton == onBackButton)
            {
                _onAndroidBackButton = null;
            }
        }


        private void OnAndroidBackButtonPressed()
        {
            if ( Application.isEditor == false )
            {
                Application.Quit();
            }
        }

        private bool _canExitFromTutorial;

        public void SetCanExitFromTutorial(bool canExit)
        {
            _canExitFromTutorial = canExit;
        }

        public bool GetCanExitFromTutorial()
        {
            return _canExitFromTutorial;
        }

        private bool _tutorialControllerActive;
        public void FlagTutorialControllerActive(bool active)
        {
            _tutorialControllerActive = active;
        }

        private void Log(String msg)
        {
        }

        public void DoBackButtonAction(System.Action PauseGame = null)
        {
            //We allow it if we are exitting from the game completely (Hub Screen)
            //or the Tutorial only and only is a screen can pop a confirmation (Desktop Screen)


            bool previousSceneIsMainMenu = SceneManager.GetPreviousScene() < SceneManager.SceneName.Options;

            bool anyConfirmationPopped = MainController.Instance.PopupController.IsAnyPromptShowing();
            bool userMenuVisible = MainController.Instance.IsUserStatUISetup() && MainController.Instance.GetUserStatUI().SettingsOrLanguageMenuVisible();

            // From the hub with nothing open, back quits the app; on device only.
            if (previousSceneIsMainMenu && !anyConfirmationPopped && !userMenuVisible) // in the hub screen
            {
                OnAndroidBackButtonPressed();
                return;
            }

            bool inTutorial = MainController.Instance.User != null && !MainController.Instance.User.IsTutorialCaseComplete() && !_canExitFromTutorial && !previousSceneIsMainMenu;
            if (inTutorial && !_tutorialControllerActive)
            {
                Log("In tutorial check");
                //we are allowing back button to work when its loading / during transitions. 
                //So we dont want to allow it to load to the desktop when the app loads user stats, first minigame, scene etc
                if ( LoadingScreen.IsLoadingStarted() == false 
					&& MainController.Instance.PopupController.Game.IsPromptVisible() == false 
					&& MainController.Instance.PopupController.Error.IsPromptVisible() == false
                    && IsBackButtonBlocked == false
                    && PauseGame != null)
                {
                    Log("Should Pause for tutorial");
                    // Inside the tutorial the only allowed action is pausing, and only when
                    // nothing is loading or prompting and a PauseGame callback was given. Escape
                    // polling passes none, so there it does nothing.
                    PauseGame();
                }
                else
                {
                    //disable it
                    Log("FELL THROUGH");
                }
            }
            else
            {
                if( IsBackButtonBlocked || _tutorialControllerActive )
                {
                    Log("BackButton state: " + IsBackButtonBlocked + ", _tutorialControllerActive = " + _tutorialControllerActive );
                }
                else if (_onAndroidBackButton != null)
                {
                    if (Tutorial.TutorialView.Instance == null || Tutorial.TutorialView.Instance.IsShowingMessageOrPopup() == false || _canExitFromTutorial)
                    {
                        Log("ACTING ON BACK BUTTON");

                        System.Action onBackButton = _onAndroidBackButton;
                        // The handler is cleared before it runs, so each registration fires once;
                        // the handler must register a new one or back does nothing after that.
                        _onAndroidBackButton = null;
                        onBackButton();
                        //normally the TutorialView manages this
                        //but we have "attackablebackbutton" code
                        // where specific actions have backbutton access
                        //and therefore tutorial can be "skipped"
                        //which cant be allowed! But does need a sound effect
                        //for CS card 176776 "back button doesnt play a sound effect"
                        GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Cancel);
                    }
                }
            }
        }

        private void CheckForBackButton()
        {

            // Android maps its back button to Escape; GetKeyUp fires once per press.
            if (Input.GetKeyUp(KeyCode.Escape) == true)
            {
                Log("Back button up");
                DoBackButtonAction();
            }
        }

       
        private System.Action _onAndroidBackButton;
    }
}
