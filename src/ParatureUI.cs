/*
 * Drives the ticket form, which has email and description inputs, an issue-type dropdown, and
 * submit and back buttons. Init must run first: it stores the callbacks, wires them to the
 * buttons' click events, sets the localised email hint and fills the dropdown. The Email,
 * IssueType and Description properties read the current input whenever the submitter asks.
 */
using UnityEngine;
using TMPro;
using System.Collections.Generic;
using System;
using System.Linq;
using Localisation;
using System.ComponentModel;

public class ParatureUI : MonoBehaviour {

    [SerializeField] private tk2dUITextInputTextMeshPro EmailInput;
    [SerializeField] private tk2dUIDropDownMenuTextMeshPro IssueTypeDropdown;
    [SerializeField] private tk2dSprite DropdownArrow;
    [SerializeField] private tk2dUITextInputTextMeshPro DescriptionInput;
    [SerializeField] private GameObject SubmitButton;
    [SerializeField] private GameObject BackButton;

    private Action _onSubmitButtonPressed;
    private Action _onBackButtonPressed;
    private List<ParatureConnector.QuestionType> _questionTypes;

    private void OnEnable() {
        IssueTypeDropdown.OnExpand += OnDropdownExpand;
        IssueTypeDropdown.OnCollapse += OnDropdownCollapse;
    }

    private void OnDisable() {
        IssueTypeDropdown.OnExpand -= OnDropdownExpand;
        IssueTypeDropdown.OnCollapse -= OnDropdownCollapse;
    }

    /// <summary>
    /// While the list is open, the description input is deactivated and the arrow is flipped;
    /// collapsing restores both.
    /// </summary>
    private void OnDropdownExpand() {
        DropdownArrow.FlipY = true;
        DescriptionInput.gameObject.SetActive(false);
    }

    private void OnDropdownCollapse() {
        DropdownArrow.FlipY = false;
        DescriptionInput.gameObject.SetActive(true);
    }

    /// <summary>
    /// Removes the click handlers that InitButtons added.
    /// </summary>
    private void OnDestroy() {
        if (_onBackButtonPressed != null) {
            BackButton.GetComponent<tk2dUIItem>().OnClick -= _onBackButtonPressed;
        }

        if (_onSubmitButtonPressed != null) {
            SubmitButton.GetComponent<tk2dUIItem>().OnClick -= _onSubmitButtonPressed;
        }
    }

    public string Email { get { return EmailInput.Text; } }
    /// <summary>
    /// Indexes the list built in InitDropdown, so it is valid only after Init. The dropdown index
    /// lines up with that list because the labels are made from it in the same order.
    /// </summary>
    public ParatureConnector.QuestionType IssueType { get { return _questionTypes[IssueTypeDropdown.Index]; } }
    public string Description { get { return DescriptionInput.Text; } }

    public void Init(Action OnSubmitPressed, Action OnBackPressed) {
        _onSubmitButtonPressed = OnSubmitPressed;
        _onBackButtonPressed = OnBackPressed;

        EmailInput.emptyDisplayText = Localiser.Localise("parature_email");
        EmailInput.emptyDisplayLabel.text = EmailInput.emptyDisplayText;
        Localiser.ReassignMeshMaterial(EmailInput.emptyDisplayLabel);

        InitButtons();
        InitDropdown();
    }

    private void InitButtons() {

        BackButton.SetActive(true);

        if (_onBackButtonPressed != null) {
            BackButton.GetComponent<tk2dUIItem>().OnClick += _onBackButtonPressed;
        }

        if (_onSubmitButtonPressed != null) {
            SubmitButton.GetComponent<tk2dUIItem>().OnClick += _onSubmitButtonPressed;
        }
    }

    private void InitDropdown() {
        // Enum.GetValues sorts by numeric value, giving AccountLogin, Technical, GameplayHelp,
        // BugReport, AbuseCheating, Feedback, PurchaseCurrency. Each label key is parature_ plus
        // the lowercased name, for example parature_bugreport.
        _questionTypes = Enum.GetValues(typeof(ParatureConnector.QuestionType)).Cast<ParatureConnector.QuestionType>().ToList();
        var localisedNames = _questionTypes.Select(qType => Localiser.Localise("parature_" + qType.ToString().ToLower()));
        IssueTypeDropdown.ItemList = localisedNames.ToList();

        IssueTypeDropdown.UpdateList();
        IssueTypeDropdown.CollapseList();
    }
}
