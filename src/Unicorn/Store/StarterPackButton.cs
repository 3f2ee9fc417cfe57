/*
 * Store button that shows either a starter-pack panel or a special-offers panel. The choice
 * depends on whether the starter pack is still available. The state is refreshed about once per
 * second. A click opens the offers section of the store when special offers are showing, and the
 * starter pack otherwise.
 */
using UnityEngine;
using Rennelor;
using Rennelor.Tools.Extensions;
using TMPro;

namespace Unicorn.Store
{
    public class StarterPackButton : MonoBehaviour
    {
        [SerializeField] private GameObject Container;

        [SerializeField] private GameObject StarterPackContainer;
        [SerializeField] private GameObject SpecialOffersContainer;
        [SerializeField] private TextMeshPro SpecialOfferText;

        [SerializeField] private TextMeshPro TitleText;
        [SerializeField] private TextMeshPro TitleText2;
        [SerializeField] private TextMeshPro CountDownText;

        private tk2dUIItem _button;
        private const float interval = 1f;
        private float nextUpdate;

        private void Start()
        {
            _button = Container.GetComponent<tk2dUIItem>();
            _button.OnClick += _button_OnClick;

            RefreshState();
            // Set after the first refresh, so the next Update refreshes again right away.
            nextUpdate = Time.time;

            SpecialOfferText.fontStyle = FontStyles.UpperCase;
            TitleText.fontStyle = FontStyles.UpperCase;
            TitleText2.fontStyle = FontStyles.UpperCase;
            CountDownText.fontStyle = FontStyles.UpperCase;

            Localisation.Localiser.ReassignMeshMaterial(CountDownText);

            // Whether the whole button is shown is decided only here, once the starter-pack case
            // is unlocked.
            Container.SetActive(StarterPack.StarterPackCaseUnlocked());
        }

        private void Update()
        {
            // Adding the interval keeps a fixed one-second cadence. After a long stall, the button
            // refreshes once per frame until nextUpdate catches up.
            if (Time.time >= nextUpdate)
            {
                RefreshState();
                nextUpdate += interval;
            }
        }

        private void OnDestroy()
        {
            _button.OnClick -= _button_OnClick;
        }

        private void _button_OnClick()
        {
            MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);

            if (SpecialOffersVisible())
            {
                MainController.Instance.StoreManager.Open(StoreManager.Sections.Offers, null);
            }
            else
            {
                StarterPack.Open();
            }
        }

        private void RefreshState()
        {
            if (StarterPack.StarterPackCaseUnlocked())
            {
                bool starterPackAvailable = StarterPack.IsStarterPackAvailable();
                bool hasExpiration = StarterPack.ShouldExpire();

                StarterPackContainer.SetActive(starterPackAvailable);
                // The two panels never show together: the starter-pack panel needs the pack to be
                // available, and special offers need it not to be.
                SpecialOffersContainer.SetActive(SpecialOffersVisible());

                if (starterPackAvailable)
                {
                    // A pack that expires shows the first title with a countdown. A pack that does
                    // not expire shows only the second title.
                    if (hasExpiration)
                    {
                        TitleText.gameObject.SetActive(true);
                        CountDownText.gameObject.SetActive(true);
                        TitleText2.gameObject.SetActive(false);

                        CountDownText.text = StarterPack.GetCountDownText();
                    }
                    else
                    {
                        TitleText.gameObject.SetActive(false);
                        CountDownText.gameObject.SetActive(false);
                        TitleText2.gameObject.SetActive(true);
                    }
                }
            }
        }

        private bool SpecialOffersVisible()
        {
            return !StarterPack.IsStarterPackAvailable() && StarterPack.StarterPackCaseUnlocked();
        }
    }
}
