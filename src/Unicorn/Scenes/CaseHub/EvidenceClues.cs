/*
 * Lays out a case's clues as pages of cloned clue panels in a grid: completed clues first, then
 * obtained clues, then empty slots. Init builds or reuses one page object per page, fills every
 * panel through PopulatePage, hides all pages and hands the page count to PagingUi. PagingUi's
 * page changes come back through SetPage, which shows one page at a time. Evidence numbers on the
 * panels come from a generator seeded with the case number, so a case shows the same numbers every
 * time. Other methods search the pages' panels to find a clue's star position or the page showing
 * a case element.
 */
using System.Linq;
using UnityEngine;
using TMPro;
using Unicorn.UI;
using System.Collections.Generic;

namespace Unicorn.Scenes.CaseHub
{
    internal class EvidenceClues : MonoBehaviour
    {
        [SerializeField]
        private TextMeshPro PageNumberText;
        [SerializeField]
        private CaseHubSceneCluePanelUI ClueToClone;
        [SerializeField]
        private Vector3 ClueOffsetRight;
        [SerializeField]
        private Vector3 ClueOffsetDown;
        [SerializeField]
        private int ClueColumns;
        [SerializeField]
        private int ClueRows;
        [SerializeField]
        private PagingUi PagingUi;

        /// <summary>
        /// Pages created by earlier Init calls are kept and reused; only missing ones are built.
        /// </summary>
        private List<Page> _pages;
        /// <summary>
        /// -1 means no page is shown yet, so SetPage has nothing to hide on its first call.
        /// </summary>
        private int _currentPageIndex = -1;

        private class Page
        {
            public Transform _parent;
            public CaseHubSceneCluePanelUI[] _panels;

            public void SetActive(bool active)
            {
                _parent.gameObject.SetActive(active);
            }
        }

        private void OnDestroy()
        {
            PagingUi.OnPageChanged -= SetPage;
        }

        public void Init(int caseNumber, CMS.Case caseDef, Dictionary<CMS.Clue, bool> obtainedClues, List<CMS.Clue> completedClues, List<CMS.Clue> newClues, Dictionary<CMS.Clue, CMS.CaseElement> clueToCaseElement, tk2dSpriteCollectionData clueSpriteData, CaseHubSceneEvidenceUI.AnalysisDelegates analysisDelegates)
        {
            // Seeding with the case number makes the start number repeat for the same case.
            System.Random random = new System.Random(caseNumber);
            int evidenceNumberStart = random.Next(35643, 75432);

            int collectedCount = completedClues.Count;
            int clueCount = obtainedClues.Count + collectedCount;

            int cluesPerPage = ClueColumns * ClueRows;
            // Ceiling division: with 3 columns and 2 rows, 9 clues need (9 + 5) / 6 = 2 pages.
            int pageCount = (clueCount + cluesPerPage - 1) / cluesPerPage;
            
            // With no clues there is still one page, filled with empty panels.
            if (pageCount == 0)
            {
                pageCount = 1;
            }

            if (_pages == null)
            {
                _pages = new List<Page>(pageCount);
            }

            int currentPageCount = _pages.Count;

            for (int i = 0; i < pageCount; ++i)
            {
                Page page = null;

                if (i < currentPageCount)
                {
                    page = _pages[i];
                }
                else
                {
                    // A placeholder is added so the index exists. The local page is still null
                    // here, so the block below builds the real page and overwrites the
                    // placeholder.
                    _pages.Add(new Page());
                    ++currentPageCount;
                }

                if (page == null)
                {
                    // Each page continues the numbering of the previous one; with 6 panels per
                    // page, page 1 starts at the start number plus 6.
                    page = CreatePage(i, evidenceNumberStart + (i * cluesPerPage));
                    _pages[i] = page;
                }

                int firstClueIndex = i * cluesPerPage;

                PopulatePage(page, caseDef, firstClueIndex, analysisDelegates, completedClues, collectedCount, obtainedClues, clueCount, newClues, clueToCaseElement, clueSpriteData);

                page.SetActive(false);
            }

            // The template panel only serves as a source for clones and stays hidden.
            ClueToClone.gameObject.SetActive(false);

            int maxPadIndex = pageCount - 1;

            PagingUi.OnPageChanged += SetPage;
            PagingUi.Init(pageCount, maxPadIndex);
        }

        public void PauseConsultationTimer()
        {
            foreach (var page in _pages)
            {
                foreach (var panel in page._panels)
                {
                    panel.StopTimer();
                }
            }
        }

        private void SetPage(int pageIndex)
        {
            if (_currentPageIndex >= 0)
            {
                _pages[_currentPageIndex].SetActive(false);
            }

            _currentPageIndex = pageIndex;

            if (_currentPageIndex >= 0)
            {
                _pages[_currentPageIndex].SetActive(true);
            }

            Localisation.Localiser.ReassignMeshMaterial(PageNumberText);
            // The page label uses a one-based page number and the total page count.
            PageNumberText.text = Localisation.Localiser.Localise("evidence_clues_page_number", new string[]{ (pageIndex + 1).ToString(), _pages.Count.ToString() });
        }

        private Page CreatePage(int index, int startEvidenceNumber)
        {
            Page page = new Page();

            page._parent = new GameObject("Page" + index).transform;
            page._parent.parent = gameObject.transform;

            // The grid helper fills page._panels from the template. Each clone is then numbered
            // and moved under the page object, so hiding the page hides its panels.
            UiUtils.InstantiateGrid(ref page._panels, ClueToClone, ClueRows, ClueColumns, ClueOffsetRight, ClueOffsetDown);

            for (int i = 0; i < page._panels.Length; ++i)
            {
                CaseHubSceneCluePanelUI panel = page._panels[i];
                panel.SetEvidenceNumber(startEvidenceNumber + i);
                panel.transform.parent = page._parent.transform;
            }

            return page;
        }

        private void PopulatePage(Page page, CMS.Case caseDef, int firstClueIndex, CaseHubSceneEvidenceUI.AnalysisDelegates delegates, List<CMS.Clue> completedClues, int completedClueCount, Dictionary<CMS.Clue, bool> obtainedClues, int totalClueCount, List<CMS.Clue> newClues, Dictionary<CMS.Clue, CMS.CaseElement> clueToCaseElement, tk2dSpriteCollectionData spriteCollection)
        {
            int currentPanel = 0;

            // This is the index into the obtained list of the first obtained clue this page shows.
            // On page 1, with 4 completed clues and 6 panels, it is 6 - 4 = 2.
            int firstObtainedIndex = Mathf.Max(firstClueIndex - completedClueCount, 0);

            List<CMS.Clue> obtainedKeys = new List<CMS.Clue>(obtainedClues.Keys);

            List<CMS.Clue> orderedClueKeys = new List<CMS.Clue>();

            // Obtained clues with no case element are ordered before those with one. Every
            // obtained clue must have a key in clueToCaseElement, or the lookup throws.
            for (int i = 0; i < obtainedKeys.Count; ++i)
            {
                if (clueToCaseElement[obtainedKeys[i]] == null)
                {
                    orderedClueKeys.Add(obtainedKeys[i]);
                }
            }

            for (int i = 0; i < obtainedKeys.Count; ++i)
            {
                if (clueToCaseElement[obtainedKeys[i]] != null)
                {
                    orderedClueKeys.Add(obtainedKeys[i]);
                }
            }

            while (currentPanel < page._panels.Length)
            {
                CaseHubSceneCluePanelUI panel = page._panels[currentPanel];

                int itemIndex = firstClueIndex + currentPanel;

                // Completed clues occupy the first completedClueCount slots across all pages.
                if (itemIndex < completedClueCount)
                {
                    panel.CompletedInit(completedClues[itemIndex], spriteCollection);
                    ++currentPanel;
                }
                else if (itemIndex < totalClueCount)
                {
                    // Fills consecutive panels from the ordered obtained list until the page is
                    // full or the list runs out. With 4 completed and 5 obtained clues, page 0
                    // fills panels 4 and 5 with obtained clues 0 and 1, and page 1 fills panels 0
                    // to 2 with clues 2 to 4.
                    for (int clueIndex = firstObtainedIndex; clueIndex < orderedClueKeys.Count; ++clueIndex)
                    {
                        panel.ObtainedInit(orderedClueKeys[clueIndex], caseDef, clueToCaseElement[orderedClueKeys[clueIndex]], spriteCollection, delegates, newClues.Contains(orderedClueKeys[clueIndex]));

                        ++currentPanel;

                        if (currentPanel == page._panels.Length)
                        {
                            break;
                        }
                        else
                        {
                            panel = page._panels[currentPanel];
                        }
                    }
                }
                else
                {
                    // Slots past the total clue count show as empty; in the example above these
                    // are panels 3 to 5 on page 1.
                    panel.EmptyInit();
                    ++currentPanel;
                }
            }
        }

        public Vector3 GetStarPositionFromClueName(string clueName)
        {
            for (int i = 0; i < _pages.Count; ++i)
            {
                for (int j = 0; j < _pages[i]._panels.Length; ++j)
                {
                    if (_pages[i]._panels[j].RepresentedClueName.Equals(clueName))
                    {
                        return _pages[i]._panels[j].StarIconPosition;
                    }
                }
            }

            // Returns the zero vector when no panel shows a clue with that name.
            return Vector3.zero;
        }

        public void GoToPageShowing(CMS.CaseElement caseElement)
        {
            if (caseElement != null)
            {
                int index = _currentPageIndex;

                // The inner break only leaves the current page, so when several pages match, the
                // last one wins. With no match the index stays on the current page.
                for (int i = 0; i < _pages.Count; ++i)
                {
                    for (int j = 0; j < _pages[i]._panels.Length; ++j)
                    {
                        if (_pages[i]._panels[j].IsForThisCaseElement(caseElement))
                        {
                            index = i;
                            break;
                        }
                    }
                }

                if (index != _currentPageIndex)
                {
                    // The page change goes through PagingUi rather than SetPage.
                    PagingUi.CurrentPageIndex = index;
                }
            }
        }
    }
}
