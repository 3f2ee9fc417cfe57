/*
 * Runs a carousel of store pages with four section headers and four page markers. Init must run
 * first: it mirrors the left arrow sprite onto the right arrow, wires arrow and header-button
 * clicks to SlideLeft and SlideRight, clones the marker and header templates and measures the
 * screen edge. A slide tweens the shown page off one side while its neighbour, wrapping at both
 * ends, tweens in from the other, and the headers rotate one anchor slot; only when the incoming
 * tween completes does SetCurrentPage commit the index. JumpToSection snaps to a page instead.
 */
using Rennelor;
using Rennelor.Tools.Extensions;
using Localisation;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;
using CMS;
using TMPro;

namespace Unicorn.Store
{
    public class Pagination : MonoBehaviour
    {
        [SerializeField]
        private tk2dUIItem LeftArrow;
        [SerializeField]
        private tk2dUIItem RightArrow;
        [SerializeField]
        private tk2dUIItem LeftHeaderButton;
        [SerializeField]
        private tk2dUIItem RightHeaderButton;

        [SerializeField]
        private PageMarker PageMarker;

        /// <summary>
        /// Each page's index is also its header's and marker's index, and the value of the
        /// StoreManager.Sections member that JumpToSection selects it with.
        /// </summary>
        [SerializeField]
        private GameObject[] Pages;
        /// <summary>
        /// Four anchor slots read by index: slot 1 is the centre at full opacity, slots 0 and 2
        /// flank it at 0.6, and slot 3 is hidden at 0.
        /// </summary>
        [SerializeField]
        private GameObject[] HeaderPoints;
        [SerializeField]
        private TextMeshPro HeaderTextBluePrint;

        /// <summary>
        /// Only SetCurrentPage changes this, so during a slide it still names the outgoing page.
        /// </summary>
        private int _currentPageIndex;
        /// <summary>
        /// Top-right screen corner in GUI-camera world space; only its x is used, to push pages
        /// past the screen edges.
        /// </summary>
        private Vector3 _rightEdgeScreen;
        private TextMeshPro[] _headers;
        private PageMarker[] _pageMarkers;
        /// <summary>
        /// Static, so it stops swipes on every Pagination at once; arrow and header clicks still
        /// slide.
        /// </summary>
        public static bool SwipingDisabled = false;

        private void Awake()
        {
        }

        private void OnEnable()
        {
            IT_Gesture.onSwipeE += OnSwipe;
        }

        private void OnDisable()
        {
            IT_Gesture.onSwipeE -= OnSwipe;
        }

        private void OnDestroy()
        {
            LeftArrow.OnClick -= SlideLeft;
            RightArrow.OnClick -= SlideRight;
            LeftHeaderButton.OnClick -= SlideLeft;
            RightHeaderButton.OnClick -= SlideRight;
        }

        public void Init()
        {
            var rightArrowSprite = LeftArrow.GetComponentInChildren<tk2dSprite>().gameObject;
            var newSprite = GameObject.Instantiate(rightArrowSprite);
            newSprite.transform.parent = RightArrow.transform;
            newSprite.transform.localPosition = Vector3.zero;
            var sprite = newSprite.GetComponent<tk2dSprite>();
            // WithX(-1) sets the x scale to -1 outright, so the copied left-arrow sprite faces the
            // other way.
            sprite.scale = sprite.scale.WithX(-1);

            LeftArrow.OnClick += SlideLeft;
            RightArrow.OnClick += SlideRight;
            LeftHeaderButton.OnClick += SlideLeft;
            RightHeaderButton.OnClick += SlideRight;

            var screenPos = new Vector3(Screen.width, Screen.height, 0);
            _rightEdgeScreen = MonoBehaviourSingleton<GUICamera>.Instance.GetCamera().ScreenToWorldPoint(screenPos);

            //duplicate page markers
            _pageMarkers = new PageMarker[4];
            _pageMarkers[0] = PageMarker;
            for (int i = 1; i < _pageMarkers.Length; i++)
            {
                _pageMarkers[i] = Instantiate(PageMarker);
            }
            // prevParent stays the original's transform, so clone i sits i * 0.5 right of the
            // original: an original at x 2 puts clones at 2.5, 3 and 3.5.
            var prevParent = PageMarker.transform;
            for (int i = 1; i < _pageMarkers.Length; i++)
            {
                // Clones are created without a parent, so they are moved under the original's
                // parent.
                _pageMarkers[i].transform.parent = prevParent.parent;
                _pageMarkers[i].transform.position = prevParent.position.WithX(prevParent.position.x + i * 0.5f);
            }

            //duplicate headers
            Localiser.ReassignMeshMaterial(HeaderTextBluePrint);
            // The material is reassigned on the blueprint before cloning, so all four headers are
            // copies of the reassigned one.
            _headers = new TextMeshPro[4];
            _headers[0] = HeaderTextBluePrint;
            for (int i = 1; i < _headers.Length; i++)
            {
                _headers[i] = Instantiate(HeaderTextBluePrint);
            }

            //reparent headers
            var offerHeader = _headers[3].transform;
            var parent = _headers[0].transform.parent;
            _headers[1].transform.parent = parent;
            _headers[2].transform.parent = parent;
            offerHeader.parent = parent;

            //localise headers
            var sectionsStrings = MonoBehaviourSingleton<MainController>.Instance.CMSData.ShopSectionData;
            // Header order fixes what each page index stands for: 0 gems, 1 energy, 2 potions, 3
            // offers.
            _headers[0].text = sectionsStrings["gems"].Name.ToUpper();
            _headers[1].text = sectionsStrings["energy"].Name.ToUpper();
            _headers[2].text = sectionsStrings["potions"].Name.ToUpper();
            _headers[3].text = sectionsStrings["offers"].Name.ToUpper();

            SetHeaderPositions();
        }

        /// <summary>
        /// Shows the previous page, the outgoing one leaving to the right and the new one entering
        /// from the left; a call while the current page is still tweening is ignored, so slides
        /// cannot overlap.
        /// </summary>
        public void SlideLeft()
        {
            var currentPage = Pages[_currentPageIndex];
            if (LeanTween.isTweening(currentPage))
                return;

            var nextPageIndex = _currentPageIndex != 0 ? _currentPageIndex - 1 : Pages.Length - 1;
            var newPage = Pages[nextPageIndex];

            // Pages go back to rest and only the two in the slide stay active, so the bounds below
            // are measured at rest.
            for (int i = 0, totalPages = Pages.Length; i < totalPages; i++)
            {
                Pages[i].transform.localPosition = Vector3.zero;
                Pages[i].SetActive(Pages[i] == currentPage || Pages[i] == newPage);
            }

            // Leftmost bounds.min.x of the outgoing page, starting at 0 so it is never positive;
            // no renderers gives 0.
            var newPageRenderers = currentPage.GetComponentsInChildren<Renderer>();
            var newPagePosition = 0f;
            for (int i = 0; i < newPageRenderers.Length; i++)
            {
                if (newPageRenderers[i].bounds.min.x < newPagePosition)
                {
                    newPagePosition = newPageRenderers[i].bounds.min.x;
                }
            }

            // The outgoing page stops at the right edge plus the reach of its leftmost renderer,
            // putting that edge past the screen: right edge 5 and min x -4 give 9.
            var outPageStop = _rightEdgeScreen.x + Math.Abs(newPagePosition);

            var currentPageRenderers = newPage.GetComponentsInChildren<Renderer>();
            var currentPagePosition = 0f;
            for (int i = 0; i < currentPageRenderers.Length; i++)
            {
                if (currentPageRenderers[i].bounds.max.x > currentPagePosition)
                {
                    currentPagePosition = currentPageRenderers[i].bounds.max.x;
                }
            }
            // The incoming page uses its largest max x, floored at 0, to start at minus (max x
            // plus right edge): max x 4 and right edge 5 start it at -9.
            var currentPageStopPosition = -1 * (currentPagePosition + _rightEdgeScreen.x);
            newPage.transform.position = newPage.transform.position.WithX(currentPageStopPosition);

            var time = 0.8f;

            LeanTween.moveX(currentPage, outPageStop, time).setEase(LeanTweenType.easeInOutQuart);
            // Both pages take 0.8 seconds with the same easing, and only the incoming tween's
            // completion commits the index, lights its marker and deactivates the outgoing page.
            LeanTween.moveX(newPage, 0, time).setEase(LeanTweenType.easeInOutQuart).setOnComplete(() => SetCurrentPage(nextPageIndex));

            // Headers are chosen with the pre-slide index and each moves one slot right: 0 to the
            // centre at full opacity, 1 to 2 at 0.6, 2 to the hidden slot 3, and the hidden one
            // from 3 to 0 at 0.6.
            for (int i = 0; i < _headers.Length; i++)
            {
                var newPosition = 1;
                var index = (i + _currentPageIndex - newPosition + _headers.Length) % _headers.Length;
                var header = _headers[index];

                switch (i)
                {
                    case 0:
                        var position = HeaderPoints[1].transform.position;
                        LeanTween.moveX(header.gameObject, position.x, 0.79f).setEase(LeanTweenType.easeInOutQuart);
                        LeanTween.scale(header.gameObject, HeaderPoints[1].transform.localScale, 0.79f).setEase(LeanTweenType.easeInOutQuart);
                        // Alpha is tweened as a plain value on this object and written back in the
                        // callback; header is declared inside the loop body, so each callback
                        // changes its own header.
                        LeanTween.value(this.gameObject, header.color.a, 1, 0.79f).setOnUpdate((float value) =>
                        {
                            header.color = header.color.WithA(value);
                        });
                        break;
                    case 1:
                        var position2 = HeaderPoints[2].transform.position;
                        LeanTween.moveX(header.gameObject, position2.x, 0.79f).setEase(LeanTweenType.easeInOutQuart);
                        LeanTween.scale(header.gameObject, HeaderPoints[2].transform.localScale, 0.79f).setEase(LeanTweenType.easeInOutQuart);
                        LeanTween.value(this.gameObject, header.color.a, 0.6f, 0.79f).setOnUpdate((float value) =>
                        {
                            header.color = header.color.WithA(value);
                        });
                        break;
                    case 2:
                        var position3 = HeaderPoints[3].transform.position;
                        LeanTween.moveX(header.gameObject, position3.x, 0.79f).setEase(LeanTweenType.easeInOutQuart);
                        LeanTween.scale(header.gameObject, HeaderPoints[3].transform.localScale, 0.79f).setEase(LeanTweenType.easeInOutQuart);
                        LeanTween.value(this.gameObject, header.color.a, 0, 0.79f).setOnUpdate((float value) =>
                        {
                            header.color = header.color.WithA(value);
                        });
                        break;
                    case 3:
                        var position4 = HeaderPoints[0].transform.position;
                        LeanTween.moveX(header.gameObject, position4.x, 0.79f).setEase(LeanTweenType.easeInOutQuart);
                        LeanTween.scale(header.gameObject, HeaderPoints[0].transform.localScale, 0.79f).setEase(LeanTweenType.easeInOutQuart);
                        LeanTween.value(this.gameObject, header.color.a, 0.6f, 0.79f).setOnUpdate((float value) =>
                        {
                            header.color = header.color.WithA(value);
                        });
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Mirror of SlideLeft: shows the next page, wrapping from the last to 0, with the outgoing
        /// page leaving to the left and the new one entering from the right.
        /// </summary>
        public void SlideRight()
        {
            var currentPage = Pages[_currentPageIndex];
            if (LeanTween.isTweening(currentPage))
                return;

            var nextPageIndex = _currentPageIndex != Pages.Length - 1 ? _currentPageIndex + 1 : 0;
            var newPage = Pages[nextPageIndex];

            for (int i = 0, totalPages = Pages.Length; i < totalPages; i++)
            {
                Pages[i].transform.localPosition = Vector3.zero;
                Pages[i].SetActive(Pages[i] == currentPage || Pages[i] == newPage);
            }

            var newPageRenderers = currentPage.GetComponentsInChildren<Renderer>();
            var newPagePosition = 0f;
            for (int i = 0; i < newPageRenderers.Length; i++)
            {
                if (newPageRenderers[i].bounds.max.x > newPagePosition)
                {
                    newPagePosition = newPageRenderers[i].bounds.max.x;
                }
            }

            // The outgoing page uses its largest max x, floored at 0: max x 4 and right edge 5
            // stop it at -9.
            var outPageStop = -1 * (newPagePosition + _rightEdgeScreen.x);

            var currentPageRenderers = newPage.GetComponentsInChildren<Renderer>();
            var currentPagePosition = 0f;
            for (int i = 0; i < currentPageRenderers.Length; i++)
            {
                if (currentPageRenderers[i].bounds.min.x < currentPagePosition)
                {
                    currentPagePosition = currentPageRenderers[i].bounds.min.x;
                }
            }
            // The incoming page starts at the right edge plus the reach of its leftmost renderer,
            // e.g. 5 plus 4 gives 9.
            var currentPageStopPosition = _rightEdgeScreen.x + Math.Abs(currentPagePosition);
            newPage.transform.position = newPage.transform.position.WithX(currentPageStopPosition);

            var time = 0.8f;

            LeanTween.moveX(currentPage, outPageStop, time).setEase(LeanTweenType.easeInOutQuart);
            LeanTween.moveX(newPage, 0, time).setEase(LeanTweenType.easeInOutQuart).setOnComplete(() => SetCurrentPage(nextPageIndex));

            // Headers move one slot left: 0 to the hidden slot 3, 1 to 0 at 0.6, 2 to the centre,
            // and the hidden one from 3 to 2 at 0.6.
            for (int i = 0; i < _headers.Length; i++)
            {
                var newPosition = 1;
                var index = (i + _currentPageIndex - newPosition + _headers.Length) % _headers.Length;
                var header = _headers[index];

                switch (i)
                {
                    case 0:
                        var position = HeaderPoints[3].transform.position;
                        LeanTween.moveX(header.gameObject, position.x, 0.79f).setEase(LeanTweenType.easeInOutQuart);
                        LeanTween.scale(header.gameObject, HeaderPoints[3].transform.localScale, 0.79f).setEase(LeanTweenType.easeInOutQuart);
                        LeanTween.value(this.gameObject, header.color.a, 0, 0.79f).setOnUpdate((float value) =>
                        {
                            header.color = header.color.WithA(value);
                        });
                        break;
                    case 1:
                        var position2 = HeaderPoints[0].transform.position;
                        LeanTween.moveX(header.gameObject, position2.x, 0.79f).setEase(LeanTweenType.easeInOutQuart);
                        LeanTween.scale(header.gameObject, HeaderPoints[0].transform.localScale, 0.79f).setEase(LeanTweenType.easeInOutQuart);
                        LeanTween.value(this.gameObject, header.color.a, 0.6f, 0.79f).setOnUpdate((float value) =>
                        {
                            header.color = header.color.WithA(value);
                        });
                        break;
                    case 2:
                        var position3 = HeaderPoints[1].transform.position;
                        LeanTween.moveX(header.gameObject, position3.x, 0.79f).setEase(LeanTweenType.easeInOutQuart);
                        LeanTween.scale(header.gameObject, HeaderPoints[1].transform.localScale, 0.79f).setEase(LeanTweenType.easeInOutQuart);
                        LeanTween.value(this.gameObject, header.color.a, 1, 0.79f).setOnUpdate((float value) =>
                        {
                            header.color = header.color.WithA(value);
                        });
                        break;
                    case 3:
                        var position4 = HeaderPoints[2].transform.position;
                        LeanTween.moveX(header.gameObject, position4.x, 0.79f).setEase(LeanTweenType.easeInOutQuart);
                        LeanTween.scale(header.gameObject, HeaderPoints[2].transform.localScale, 0.79f).setEase(LeanTweenType.easeInOutQuart);
                        LeanTween.value(this.gameObject, header.color.a, 0.6f, 0.79f).setOnUpdate((float value) =>
                        {
                            header.color = header.color.WithA(value);
                        });
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Snaps to a page without animation and, like the slides, does nothing while the current
        /// page is tweening; the coroutine lets an early call wait for Init.
        /// </summary>
        public void JumpToSection(StoreManager.Sections section)
        {
            var currentPage = Pages[_currentPageIndex];
            if (LeanTween.isTweening(currentPage))
                return;

            StartCoroutine(JumpToSectionCoroutine(section));
        }

        IEnumerator JumpToSectionCoroutine(StoreManager.Sections section)
        {
            //if there is a race between this being called and the PageMarkers being initiated, wait
            while (_pageMarkers == null)
                yield return null;

            for (int i = 0, totalPages = Pages.Length; i < totalPages; i++)
            {
                Pages[i].transform.localPosition = Vector3.zero;
                Pages[i].SetActive((int)section == i);
            }
            SetCurrentPage((int)section);
            SetHeaderPositions();
        }

        /// <summary>
        /// Commits a page: stores the index, lights the marker with the same index and leaves only
        /// that page active, which hides the page a slide moved out.
        /// </summary>
        private void SetCurrentPage(int currentPage)
        {
            _currentPageIndex = currentPage;

            for (int i = 0, totalMarkers = _pageMarkers.Length; i < totalMarkers; i++)
            {
                _pageMarkers[i].SetActivePage(i == currentPage);
            }

            for (int i = 0, totalPages = Pages.Length; i < totalPages; i++)
            {
                Pages[i].SetActive(i == currentPage);
            }
        }

        /// <summary>
        /// Lays headers on their slots at once: slot i gets header (i + index - 1) mod 4, so the
        /// current page's header takes the centre slot 1. Index 0 puts offers in slot 0, gems in 1,
        /// energy in 2 and potions in 3.
        /// </summary>
        private void SetHeaderPositions()
        {
            for (int i = 0; i < _headers.Length; i++)
            {
                var newPosition = 1;
                // Adding _headers.Length keeps the sum non-negative at index 0 before the modulo.
                var index = (i + _currentPageIndex - newPosition + _headers.Length) % _headers.Length;
                var header = _headers[index];
                var headerTransform = header.transform;
                headerTransform.position = HeaderPoints[i].transform.position;
                headerTransform.localScale = HeaderPoints[i].transform.localScale;

                if (i == 1)
                {
                    header.color = header.color.WithA(1);
                }
                else if (i == 3)
                {
                    header.color = header.color.WithA(0);
                }
                else
                {
                    header.color = header.color.WithA(0.6f);
                }
            }
        }

        /// <summary>
        /// A swipe with positive x shows the previous page and negative x the next; an x of exactly
        /// 0 does nothing.
        /// </summary>
        private void OnSwipe(SwipeInfo sw)
        {
            if (SwipingDisabled)
                return;

            if (sw.direction.x > 0)
            {
                SlideLeft();
            }
            else if (sw.direction.x < 0)
            {
                SlideRight();
            }

        }
    }
}
