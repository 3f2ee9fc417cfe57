/*
 * Shows the popup seen before playing a hidden-object scene. Init fills the case and location
 * headers, thumbnail, stars, energy cost, points to next star and a leaderboard from one scene
 * entry, and stores the caller's play, back and login callbacks. Button clicks go to private
 * handlers that forward to those callbacks when set; the play handler passes the stored entry.
 * Login state decides which leaderboard type is shown and whether the login button appears.
 * RefreshLeaderboardPostFBLogin switches to the logged-in view after a login.
 */
using System;
using CMS;
using Rennelor;
using TMPro;
using UnityEngine;


namespace Unicorn.Scenes.CaseHub
{
    public class HiddenObjectScenePopup : MonoBehaviour
    {
        /// <summary>
        /// Bundles the scene entry, the thumbnail sprite collection and the callbacks that the
        /// popup forwards clicks to.
        /// </summary>
        public struct Params
        {
            public HiddenObjectSceneEntry Entry;
            public tk2dSpriteCollectionData ThumbnailSprites;
            public Action<HiddenObjectSceneEntry> OnPlay;
            public Action OnBack;
            public Action OnLogin;
        }

        [SerializeField]
        private TextMeshPro HeaderText;
        [SerializeField]
        private TextMeshPro SubHeaderText;
        [SerializeField]
        private tk2dBaseSprite SceneSprite;
        [SerializeField]
        private SceneProgressIndicator Stars;
        [SerializeField]
        private tk2dUIItem PlayButton;
        [SerializeField]
        private tk2dUIItem LoginButton;
        [SerializeField]
        private TextMeshPro LoginText;
        [SerializeField]
        private TextMeshPro CostText;
        [SerializeField]
        private tk2dUIItem BackButton;
        [SerializeField]
        private CommonHeader CommonHeader;
        [SerializeField]
        private TextMeshPro PointsTillNextStarText;
        [SerializeField]
        private Transform energyEffectPositionTransform;
        [SerializeField]
        private LeaderboardUI Leaderboard;

        /// <summary>
        /// World position that an energy effect can travel to, captured from
        /// energyEffectPositionTransform during Init.
        /// </summary>
        public Vector3 EnergyEffectEndPoint { get { return _energyEffectPoint; } }
        
        private HiddenObjectSceneEntry _entry;
        private Action<HiddenObjectSceneEntry> _onPlay;
        private Action _onBack;
        private Action _onLogin;

        private Vector3 _energyEffectPoint;

        private void OnDestroy()
        {
            PlayButton.OnClick -= OnPlay;
            LoginButton.OnClick -= OnLogin;
        }

        private void Start()
        {
            PlayButton.OnClick += OnPlay;
            BackButton.OnClick += OnBack;
        }

        public void Init(Params parameters, int caseNumber, GameObject paperSprite, DateTime date, string userName)
        {
            _entry = parameters.Entry;

            // The object is active while being filled and is set inactive at the end of Init;
            // showing it is left to the caller.
            gameObject.SetActive(true);
            
            CMS.Case caseDef = MainController.Instance.CaseManager.GetCurrentCase();

            Localisation.Localiser.ReassignMeshMaterial(HeaderText);
            HeaderText.text = caseDef.DisplayName;

            string locationName;
            HiddenObjectSceneDefinition sceneDef;

            // Bonus scenes take both the location name and the scene definition from the bonus
            // definition. Other entries use their own definition and its location's name.
            if (_entry.IsSet(HiddenObjectSceneEntry.Flag.IsBonus))
            {
                locationName = _entry.BonusScene.BonusSceneDefinition.LocationNameOverride;
                sceneDef = _entry.BonusScene.BonusSceneDefinition.SceneDefinition;
            }
            else
            {
                sceneDef = _entry.Definition;
                locationName = sceneDef.Location.Name;
            }

            Localisation.Localiser.ReassignMeshMaterial(SubHeaderText);
            SubHeaderText.text = locationName;

            SceneSprite.SetSprite(parameters.ThumbnailSprites, sceneDef.ThumbnailSpriteId);

            Stars.Init(parameters.Entry.StarsEarned);

            int energyCostInHours = MainController.Instance.HappyHourController.GetEnergyCostForCase(caseDef);
            // N0 formats the cost with digit grouping and no decimals in the current locale's
            // culture.
            CostText.text = energyCostInHours.ToString("N0", Localisation.Locale.Culture);

            _onPlay = parameters.OnPlay;
            _onBack = parameters.OnBack;
            _onLogin = parameters.OnLogin;

            CommonHeader.InitCaseNumber(caseNumber, Unicorn.Scenes.CaseHub.CommonHeader.CaseNumFormat.HashPadded);

            Localisation.Localiser.ReassignMeshMaterial(PointsTillNextStarText);

            // When zero or fewer points remain, the all-stars-earned message is shown instead of a
            // count.
            if (_entry.PointsUntilNextStar > 0)
            {
                PointsTillNextStarText.text = Localisation.Localiser.Localise("case_hub_scene_popup_points_till_next_star", new string[] {
					_entry.PointsUntilNextStar.ToString("N0", Localisation.Locale.Culture)
				});
            }
            else
            {
                PointsTillNextStarText.text = Localisation.Localiser.Localise("case_hub_scene_popup_all_stars_earned");
            }
            
            // The position is captured only while the field is still the zero vector, so later
            // Init calls keep the first position.
            if (_energyEffectPoint == default(Vector3))
            {
                _energyEffectPoint = energyEffectPositionTransform.position;
            }

            if (FacebookManager.Instance.IsFacebookLinked())
            {
                Leaderboard.leaderboardType = LeaderboardUI.LeaderboardType.PreHOSLoggedIn;
                LoginButton.gameObject.SetActive(false);
            }
            else
            {
                Leaderboard.leaderboardType = LeaderboardUI.LeaderboardType.PreHOSNotLoggedIn;
                LoginButton.gameObject.SetActive(true);
                // The login handler is attached here only when the login button is shown.
                LoginButton.OnClick += OnLogin;
            }
            // The leaderboards are set for this entry before switching to the chosen type.
            SetLeaderboard();
            Leaderboard.SwitchLeaderboard ();

            gameObject.SetActive(false);
        }

        private void OnPlay()
        {
            if (_onPlay != null)
            {
                _onPlay(_entry);
            }
        }

        private void OnBack()
        {
            if (_onBack != null)
            {
                _onBack();
            }
        }

        private void OnLogin()
        {
            if (_onLogin != null)
            {
                _onLogin();
            }
        }

        public void RefreshLeaderboardPostFBLogin()
        {
            // Only the button and the leaderboard type change; the leaderboards set in Init stay
            // in place.
            LoginButton.gameObject.SetActive (false);
            Leaderboard.leaderboardType = LeaderboardUI.LeaderboardType.PreHOSLoggedIn;
            Leaderboard.SwitchLeaderboard ();
        }

        private void SetLeaderboard()
        {
            CMS.Case caseDef = MainController.Instance.CaseManager.GetCurrentCase();

            if (_entry.IsSet(HiddenObjectSceneEntry.Flag.IsBonus))
            {
                // Bonus entries pass the bonus definition and other entries their scene
                // definition; both pass -1 as the last argument.
                Leaderboard.SetLeaderboards (caseDef, _entry.BonusScene.BonusSceneDefinition, _entry, -1);
            }
            else
            {
                Leaderboard.SetLeaderboards (caseDef, _entry.Definition, _entry, -1);
            }

        }
    }

}
