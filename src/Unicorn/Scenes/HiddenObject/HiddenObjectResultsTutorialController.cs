/*
 * Shows a tutorial prompt on the hidden-object results score popup and records the tutorial as
 * viewed when the player continues. SetupCustomCallbacks must be called first, because it loads
 * the tutorial entry keyed "hidden_object_scene_star_grind" and subscribes to the scene's events.
 * Each spawned score popup has its buttons-enabled event hooked, and that handler decides whether
 * to show the tutorial's first element. Play Again only hides the prompt, while Continue also
 * marks the sequence viewed and sends an event for the first element.
 */
using CMS;
using Rennelor;
using Tutorial;

namespace Unicorn.Scenes.HiddenObject
{
    public class HiddenObjectResultsTutorialController : TutorialController
    {
        #region Private members

        private CMS.Tutorial _tutorial;

        #endregion

        #region Public methods

        public HiddenObjectResultsTutorialController()
        {

        }

        public void SetupCustomCallbacks( HiddenObjectScene hiddenObjectScene )
        {
            _tutorial = MainController.Instance.CMSData.TutorialData[ "hidden_object_scene_star_grind" ];

            hiddenObjectScene.OnSpawnScorePopup += OnScorePopupSpawned;
            hiddenObjectScene.OnPlayAgainClicked += HidePrompt;
            hiddenObjectScene.OnContinueClicked += OnContinueClicked;
        }

        #endregion

        #region Event handlers

        private void OnContinueClicked()
        {
            HidePrompt();

            User user = MainController.Instance.User;

            user.TutorialSequenceViewed( "hidden_object_scene_star_grind" );
            // The event always reports element 0, the same element that OnPopupButtonsEnabled
            // shows.
            user.SendSwrveTutorialEvent( _tutorial, _tutorial.TutorialElements[ 0 ] );
        }

        private void OnScorePopupSpawned( ScorePopup scorePopup )
        {
            // The subscription is added per popup instance, since the buttons-enabled event
            // belongs to the popup and not to the scene.
            scorePopup.OnEnableButtons += OnPopupButtonsEnabled;
        }

        private void OnPopupButtonsEnabled()
        {
            var energy = MainController.Instance.User.CurrentEnergy;
            var currentCase = MainController.Instance.CaseManager.GetCurrentCase();
            var energyCost = MainController.Instance.HappyHourController.GetEnergyCostForCase(currentCase);

            // The prompt shows only when all three tests pass: the user can pay the current case's
            // energy cost as given by HappyHourController (energy 5 against cost 5 passes), the
            // user has zero stars on case "hippogriff_01", and the tutorial has at least one
            // element.
            if( ( energy >= energyCost ) &&
                MainController.Instance.User.GetStarsForCase( "hippogriff_01" ) == 0 &&
                _tutorial.TutorialElements.Length > 0 )
            {
                TutorialView.Instance.ShowTutorialElement( _tutorial.TutorialElements[ 0 ], false );
            }
        }

        private void HidePrompt()
        {
            TutorialView.Instance.HideCurrentTutorialElement();
        }

        #endregion
    }
}
