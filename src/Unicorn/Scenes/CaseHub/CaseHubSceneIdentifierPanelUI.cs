/*
 * Shows one slot of the identifier grid: either a found identifier with its sprite and name, or a
 * dimmed empty slot. An identifier marked new stays hidden when enabled, then after one second
 * plays its reveal: particles, an animator trigger, and a short delay before the image appears.
 * After the reveal it deletes the identifier's PlayerPrefs key, so later screen builds no longer
 * treat it as new.
 */
using System.Collections;
using Localisation;
using Rennelor;
using Rennelor.Tools.Extensions;
using TMPro;
using UnityEngine;

namespace Unicorn.Scenes.CaseHub
{
    public class CaseHubSceneIdentifierPanelUI : MonoBehaviour
    {
        [SerializeField] private tk2dBaseSprite DisplayImage;
        [SerializeField] private tk2dBaseSprite Background;
        [SerializeField] private TextMeshPro IdentifierName;
        [SerializeField] private GameObject IdentifierElementsContainer;

        [SerializeField] private Animator Animator;

        [SerializeField] private GameObject NewIndicator;

        private ParticleSystem[] _revealParticleSystems;

        public bool IsNew { get; private set; }
        private bool _animationPlayed;
        private bool _animationPlaying;
        private string _identifierId;

        private void Awake()
        {
            IsNew = false;

            // Includes inactive children, since the container is hidden while new. Each system is
            // stopped here so it plays only during the reveal.
            _revealParticleSystems = IdentifierElementsContainer.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < _revealParticleSystems.Length; ++i)
            {
                _revealParticleSystems[i].Stop();
            }
        }

        void OnEnable()
        {
            // The reveal runs at most once per panel instance; later enables skip it.
            if (IsNew && !_animationPlayed)
            {
                StartCoroutine(NewAnimCoroutine());
            }
        }

        IEnumerator NewAnimCoroutine()
        {
            _animationPlaying = true;
            Animator.enabled = false;

            IdentifierElementsContainer.SetActive(false);
            yield return new WaitForSeconds(1f);

            NewIndicator.SetActive(true);
            IdentifierElementsContainer.SetActive(true);

            for (int i = 0; i < _revealParticleSystems.Length; ++i)
            {
                _revealParticleSystems[i].Play();
            }

            // The animator is switched on only for the reveal and switched off again at its end.
            Animator.enabled = true;
            Animator.SetTrigger("PlayIdentifierReveal");

            DisplayImage.gameObject.SetActive(false);
            yield return new WaitForSeconds(0.5f);
            DisplayImage.gameObject.SetActive(true);

            if (PlayerPrefs.HasKey(_identifierId))
            {
                PlayerPrefs.DeleteKey(_identifierId);
            }
            yield return new WaitForSeconds(1f);

            _animationPlayed = true;
            _animationPlaying = false;
            Animator.enabled = false;
        }

        public void InitFound(CMS.Identifier identifier, tk2dSpriteCollectionData spriteCollectionData, bool isNew) {
            if(spriteCollectionData != null && !string.IsNullOrEmpty(identifier.SpriteId)) {
                DisplayImage.SetSprite(spriteCollectionData, identifier.SpriteId);
            }

            IdentifierName.ReassignMeshMaterial();
            IdentifierName.text = identifier.Name;

            _identifierId = identifier.Id;
            IsNew = isNew;
            // While the reveal is running, re-initialising keeps the elements visible instead of
            // hiding them mid-animation.
            IdentifierElementsContainer.SetActive(!IsNew || _animationPlaying);
        }

        public void InitEmpty() {
            IdentifierElementsContainer.SetActive(false);
            Background.color = Background.color.WithA(0.5f);
        }
    }
}
