/*
 * Builds the case hub evidence screen from the player's progress in one case. Init walks the
 * completed tasks twice. The first pass gathers obtained clues and identifiers from their clues
 * and dialogues; the second moves each clue resolved by an analysis, minigame or dialogue into the
 * completed list. Available tasks then flag which obtained clues have an open task. The results
 * fill a grid of identifier panels and are handed to EvidenceClues for the clue panels, and the
 * header is set to the case number and star count. PlayerPrefs entries keyed by identifier Id mark
 * an identifier as still new across sessions; they are written here and removed by the identifier
 * panel after its reveal.
 */
using System;
using System.Collections.Generic;
using Rennelor;
using Rennelor.Tools.Extensions;
using TMPro;
using UnityEngine;

namespace Unicorn.Scenes.CaseHub
{
    public class CaseHubSceneEvidenceUI : MonoBehaviour
    {
        /// <summary>
        /// Both properties look up the star location in the header on every read.
        /// </summary>
        public Vector3 StarIconPosition { get { return CommonHeader.GetStarsLocation()._pos; } }
        public TextMeshPro StarCountText { get { return CommonHeader.GetStarsLocation()._text; } }

        [SerializeField] private CaseHubSceneIdentifierPanelUI IdentifierToClone;
        [SerializeField] private Vector3 IdentifierOffsetRight;
        [SerializeField] private Vector3 IdentifierOffsetDown;
        [SerializeField] private int IdentifierColumns;
        [SerializeField] private int IdentifierRows;

        [SerializeField] private EvidenceClues EvidenceClues;

        [SerializeField] private CommonHeader CommonHeader;

        /// <summary>
        /// Created on the first Init and reused by later calls.
        /// </summary>
        private CaseHubSceneIdentifierPanelUI[] _identifierPanels;

        private List<CMS.Identifier> _foundIdentifiers;
        private List<CMS.Identifier> _newIdentifiers;

        /// <summary>
        /// Obtained but unsolved clues. The value is true when an available task analyses or
        /// resolves the clue, and false when none does.
        /// </summary>
        private Dictionary<CMS.Clue, bool> _obtainedClues;
        private List<CMS.Clue> _completedClues;
        private List<CMS.Clue> _newClues;
        /// <summary>
        /// A null value marks a clue obtained from a completed task that no task analyses or
        /// resolves yet.
        /// </summary>
        private Dictionary<CMS.Clue, CMS.CaseElement> _clueToCaseElement;

        private Action _onBackButtonPressed;

        void OnBackButton() {
            if (_onBackButtonPressed != null) {
                _onBackButtonPressed();
            }
        }

        /// <summary>
        /// justCompletedTask is matched by reference and decides which clues and identifiers count
        /// as new on this build.
        /// </summary>
        public void Init(CMS.Case caseDef, int caseNumber, CMS.CaseElement[] completedTasks, CMS.CaseElement[] availableTasks, CMS.CaseElement justCompletedTask, tk2dSpriteCollectionData cluesSpriteData, tk2dSpriteCollectionData identifierSpriteData, Action onBackButtonPressed, AnalysisDelegates analysisDelegates, int starCount) {
            _onBackButtonPressed = onBackButtonPressed;

            // Each Init starts from fresh collections, so calling it again does not keep results
            // from earlier calls.
            _foundIdentifiers = new List<CMS.Identifier>();
            _newIdentifiers = new List<CMS.Identifier>();
            _obtainedClues = new Dictionary<CMS.Clue, bool>();
            _completedClues = new List<CMS.Clue>();
            _clueToCaseElement = new Dictionary<CMS.Clue, CMS.CaseElement>();
            _newClues = new List<CMS.Clue>();

            // The two passes are kept apart so that a clue handed out by a later task is still
            // removed when an earlier task resolved it. In a single pass, removing the clue at
            // task 2 before task 5 adds it would leave it among the obtained clues.
            if (completedTasks != null) {
                 // store all the clues into one collection
                for(int t = 0; t < completedTasks.Length; t++) {
                    if(completedTasks[t].CaseAction.Clues != null) {
                        foreach(CMS.Clue clue in completedTasks[t].CaseAction.Clues) {
                            // Starts as having no open task. The loop over available tasks later
                            // sets true where one exists.
                            _obtainedClues[clue] = false;
                            _clueToCaseElement[clue] = null;

                            if (completedTasks[t] == justCompletedTask)
                            {
                                _newClues.Add(clue);
                            }
                        }
                    }

                    // Identifiers come from Dialogue actions and, below, from outro dialogues,
                    // with the same rule for newness in both.
                    if (completedTasks[t].CaseAction.ActionType == CMS.CaseAction.SceneType.Dialogue) 
                    {
                        // add identifiers to the list
                        CMS.Identifier[] identifiers = CMS.DialogueDataUtils.GetIdentifiersFromDialogue(completedTasks[t].CaseAction.DialogueData);
                        _foundIdentifiers.AddRange(identifiers);

                        if (completedTasks[t] == justCompletedTask)
                        {
                            for (int i = 0; i < identifiers.Length; ++i)
                            {
                                _newIdentifiers.Add(identifiers[i]);
                                // Writing the key keeps the identifier new until its panel's
                                // reveal deletes the key, even if the screen is rebuilt before
                                // then.
                                PlayerPrefs.SetInt(identifiers[i].Id, 1);
                            }
                        }
                        else
                        {
                            for (int i = 0; i < identifiers.Length; ++i)
                            {
                                // For older tasks, an identifier is still new only while its key
                                // remains, meaning its reveal has not finished yet.
                                if (PlayerPrefs.HasKey(identifiers[i].Id))
                                {
                                    _newIdentifiers.Add(identifiers[i]);
                                }
                            }
                        }
                    }

                    if(completedTasks[t].OutroDialogue != null) {
                        CMS.Identifier[] identifiers = CMS.DialogueDataUtils.GetIdentifiersFromDialogue(completedTasks[t].OutroDialogue);
                        _foundIdentifiers.AddRange(identifiers);

                        if (completedTasks[t] == justCompletedTask)
                        {
                            for (int i = 0; i < identifiers.Length; ++i)
                            {
                                _newIdentifiers.Add(identifiers[i]);
                                PlayerPrefs.SetInt(identifiers[i].Id, 1);
                            }
                        }
                        else
                        {
                            for (int i = 0; i < identifiers.Length; ++i)
                            {
                                if (PlayerPrefs.HasKey(identifiers[i].Id))
                                {
                                    _newIdentifiers.Add(identifiers[i]);
                                }
                            }
                        }
                    }
                }

                // Clues resolved by an analysis, a minigame, or a Dialogue action's ClueToResolve
                // leave the obtained set and point to the task that resolved them.
                for(int t = 0; t < completedTasks.Length; t++) {
                    if(completedTasks[t].CaseAction.AnalysisDefinition != null && completedTasks[t].CaseAction.AnalysisDefinition.ClueToAnalyse != null) {
                        CMS.Clue clueToAnalyse = completedTasks[t].CaseAction.AnalysisDefinition.ClueToAnalyse;
                        if(_obtainedClues.ContainsKey(clueToAnalyse)) {
                            _obtainedClues.Remove(clueToAnalyse);
                        }
                        _completedClues.Add(clueToAnalyse);
                        _clueToCaseElement[clueToAnalyse] = completedTasks[t];
                    }

                    if(completedTasks[t].CaseAction.MinigameDefinition != null) {
                        CMS.Clue clueResolved = completedTasks[t].CaseAction.MinigameDefinition.ClueResolved;
                        if(clueResolved != null) {
                            if(_obtainedClues.ContainsKey(clueResolved)) {
                                _obtainedClues.Remove(clueResolved);
                            }
                            _completedClues.Add(clueResolved);
                            _clueToCaseElement[clueResolved] = completedTasks[t];
                        }
                    }

                    // ClueToResolve counts only for Dialogue actions.
                    if (completedTasks[t].CaseAction.ClueToResolve != null && completedTasks[t].CaseAction.ActionType == CMS.CaseAction.SceneType.Dialogue)
                    {
                        CMS.Clue clueToResolve = completedTasks[t].CaseAction.ClueToResolve;
                        if (_obtainedClues.ContainsKey(clueToResolve))
                        {
                            _obtainedClues.Remove(clueToResolve);
                        }
                        _completedClues.Add(clueToResolve);
                        _clueToCaseElement[clueToResolve] = completedTasks[t];
                    }
                }
            }

            if (availableTasks != null) {
                for(int t = 0; t < availableTasks.Length; t++) {
                    CMS.Clue clueToAnalyse = null;

                    // When an available task has both definitions, only the analysis is used,
                    // matching the order the clue panel's buttons use.
                    if (availableTasks[t].CaseAction.AnalysisDefinition != null) {
                        clueToAnalyse = availableTasks[t].CaseAction.AnalysisDefinition.ClueToAnalyse;

                        if(clueToAnalyse != null) {
                            _clueToCaseElement[clueToAnalyse] = availableTasks[t];
                        } else {
                            Debug.LogErrorFormat("Analysis Definition '{0}' does not contain a clue to analyse", availableTasks[t].Id);
                        }
                    } else if (availableTasks[t].CaseAction.MinigameDefinition != null) {
                        clueToAnalyse = availableTasks[t].CaseAction.MinigameDefinition.ClueResolved;

                        if(clueToAnalyse != null) {
                            _clueToCaseElement[clueToAnalyse] = availableTasks[t];
                        } else {
                            Debug.LogErrorFormat("Minigame Definition '{0}' does not contain a clue to resolve", availableTasks[t].Id);
                        }
                    }

                    if (clueToAnalyse != null) {
                        if(!_obtainedClues.ContainsKey(clueToAnalyse)) {
                            Debug.LogErrorFormat("Completed tasks did not contain clue '{0}' for which there is now a task to analyse or resolve (case element: '{1}')", clueToAnalyse.Id, availableTasks[t].Id);
                        }
                        // The clue is flagged even after the error above. If it was missing, this
                        // adds it to the obtained set as having an open task.
                        _obtainedClues[clueToAnalyse] = true;
                    }
                }
            }

            // setup the identifiers
            if(_identifierPanels == null) {
                CreateIdentifierPanels();
            }
            PopulateIdentifierPanels(caseDef, identifierSpriteData);

            // setup the clues
            EvidenceClues.Init(caseNumber, caseDef, _obtainedClues, _completedClues, _newClues, _clueToCaseElement, cluesSpriteData, analysisDelegates);

            // setup the title
            CommonHeader.InitCaseNumber(caseNumber, CommonHeader.CaseNumFormat.HashPadded);
            CommonHeader.InitStarCount(starCount);
        }

        public int GetNumberOfNewIdentifiers()
        {
            return _newIdentifiers.Count;
        }

        public void PauseConsultation() {
            EvidenceClues.PauseConsultationTimer();
        }

        void CreateIdentifierPanels() {
            // Clones the template into a grid of IdentifierRows by IdentifierColumns using the two
            // offsets, then hides the template so only the clones show.
            Unicorn.UI.UiUtils.InstantiateGrid(ref _identifierPanels, IdentifierToClone, IdentifierRows, IdentifierColumns, IdentifierOffsetRight, IdentifierOffsetDown);
            IdentifierToClone.gameObject.SetActive(false);
        }

        /// <summary>
        /// Slots are filled in order. Any slot past the found count is emptied, and found
        /// identifiers beyond the slot count are not shown. With 6 slots and 4 identifiers, slots 0
        /// to 3 show them and slots 4 and 5 are blank.
        /// </summary>
        void PopulateIdentifierPanels(CMS.Case caseDef, tk2dSpriteCollectionData identifierSprites) {
            for(int i = 0; i < _identifierPanels.Length; i++) {
                if(i < _foundIdentifiers.Count) {
                    _identifierPanels[i].InitFound(_foundIdentifiers[i], identifierSprites, _newIdentifiers.Contains(_foundIdentifiers[i]));
                } else {
                    _identifierPanels[i].InitEmpty();
                }
            }
        }

        /// <summary>
        /// Searches the clue map for a clue whose case element has the same Id, then asks
        /// EvidenceClues for that clue's star position by name. Clues with no case element are
        /// skipped with a warning, and if nothing matches the result is Vector3.zero.
        /// </summary>
        public Vector3 GetStarPositionFromCaseElement(CMS.CaseElement caseElement) {
            foreach(CMS.Clue clue in _clueToCaseElement.Keys) {
                if (_clueToCaseElement[clue] == null)
                {
                    Debug.LogWarningFormat("Clue '{0}' has no corresponding case element", clue.Id);
                    continue;
                }

                if(_clueToCaseElement[clue].Id.Equals(caseElement.Id)) {
                    return EvidenceClues.GetStarPositionFromClueName(clue.Name);
                }
            }

            Debug.LogWarningFormat("Unable to get star position from case element '{0}'", caseElement.Id);
            return Vector3.zero;
        }

        /// <summary>
        /// A null element is ignored.
        /// </summary>
        public void GoToPageShowing(CMS.CaseElement caseElement) {
            if(caseElement != null) {
                 EvidenceClues.GoToPageShowing(caseElement);
            }
        }

        /// <summary>
        /// Callbacks the clue panels use to query and change analysis state. Because this is a
        /// struct, each holder keeps its own copy of the delegate references.
        /// </summary>
        public struct AnalysisDelegates {
            public Action<CMS.CaseElement> StartAnalysis;
            public Action<CMS.CaseElement> CompleteAnalysis;
            public Action<CMS.CaseElement> StartMinigame;
            public Func<CMS.Case, CMS.CaseElement, bool> IsAnalysisStarted;
            public Func<CMS.Case, CMS.CaseElement, int?> GetAnalysisTimeRemaining;
            public Action<CMS.Case, CMS.CaseElement> SkipWait;
        }
    }
}
