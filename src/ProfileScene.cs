/*
 * Runs the profile-creation scene. It instantiates the profile UI prefab, gives it callbacks for
 * the identity buttons, name acceptance and confirmation, along with the CMS first and last names,
 * and fades in an abstract background behind it. A witch or wizard press sets the identity,
 * accepting a name resolves the displayed names to CMS ids, and confirmation saves the identity.
 * Confirmation then leaves the scene for either the profile display or the case flow.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using CMS;
using Rennelor;
using Unicorn;

using Unicorn.Gateway.Api.Dto;


public class ProfileScene : SceneController
{
    public enum Screens
    {
        ChooseIdentity,
        ChooseName,
        Confirmation
    }

    private IdentityType _playerIdentity;
    private string _playerFirstNameId;
    private string _playerLastNameId;

    private float _zProfile = 1.5f;
    private float _entryHeight = 0.9f;

    private ProfileUI _profileUI;

    private string[] _firstNames;
    private string[] _lastNames;

    private AbstractBackground _abstractBackground;

    protected override void Init()
    {
        base.Init();
        GameObject _profileGO = Instantiate(Resources.Load("UI/Profile/UI_1920x1080")) as GameObject;
        // The UI sits 1.5 units forward and the background 4 units further back. The UI object is
        // activated only when the fade-in completes.
        _profileGO.transform.position = Vector3.forward * _zProfile;

        MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI().gameObject.SetActive(false);

        CMSData cms = MonoBehaviourSingleton<MainController>.Instance.CMSData;
        _lastNames = cms.ProfileLastNameData.GetNames().ToArray();
        _profileUI = _profileGO.GetComponent<ProfileUI>();
        // First names are passed as a method group for the UI to call, and last names as a
        // prebuilt array. The UI starts on ChooseIdentity with entries 0.9 units tall.
        _profileUI.Init(OnWitchPressed, OnWizardPressed, OnAcceptName, OnIdentityConfirmation,
                        cms.ProfileFirstNameData.GetNames, _lastNames, Screens.ChooseIdentity, _entryHeight);

        _abstractBackground = MonoBehaviourSingleton<MainController>.Instance.BackgroundController.CreateInstanceOfAbstractBackground(_profileUI.transform.position.z + 4.0f);
        _abstractBackground.FadeInAbstractBackground(0.5f, () => _profileGO.SetActive(true)); ;

    }

    private void OnWitchPressed()
    {
        _playerIdentity = IdentityType.Witch;
    }

    private void OnWizardPressed()
    {
        _playerIdentity = IdentityType.Wizard;
    }

    private void OnAcceptName()
    {
        string playerFirstName = _profileUI.GetChosenFirstName();
        string playerLastName = _profileUI.GetChosenLastName();

        _playerFirstNameId = null;
        _playerLastNameId = null;

        var cms = MonoBehaviourSingleton<MainController>.Instance.CMSData;

        // Linear search for the CMS key whose display name matches the chosen one; if names
        // repeat, the first match wins.
        foreach (var firstName in cms.ProfileFirstNameData.Keys)
        {
            if (cms.ProfileFirstNameData[firstName].FirstName == playerFirstName)
            {
                _playerFirstNameId = firstName;
                break;
            }
        }

        foreach (var lastName in cms.ProfileLastNameData.Keys)
        {
            if (cms.ProfileLastNameData[lastName].LastName == playerLastName)
            {
                _playerLastNameId = lastName;
                break;
            }
        }

        // Throws if either name has no match, instead of continuing with a null id.
        if (_playerFirstNameId == null || _playerLastNameId == null)
        {
            throw new UnityException("Unable to match provided names to CMS Ids");
        }
    }

    private void OnIdentityConfirmation()
    {
        var user = MonoBehaviourSingleton<MainController>.Instance.User;
        user.ChangeIdentity(new Unicorn.User.Identity {
            FirstNameId = _playerFirstNameId,
            SecondNameId = _playerLastNameId,
            IdentityType = _playerIdentity
        });

        MonoBehaviourSingleton<MainController>.Instance.User.TutorialSequenceViewed("case_select");

        // Returning here also skips the background fade-out below.
        if (SessionState.Instance.WasProfileSetupFromProfileButton)
        {
            SceneManager.LoadScene(SceneManager.SceneName.ProfileDisplay);
            return;
        }
        else
        {
            // Passes CaseSequence[1], the second entry. The case hub is loaded from this scene,
            // after 0.8 seconds, only when CaseManager.Init returns false.
            if (!MonoBehaviourSingleton<MainController>.Instance.CaseManager.Init(MonoBehaviourSingleton<MainController>.Instance.CMSData.CaseSettings.CaseSequence[1]))
            {
                StartCoroutine(LoadCaseHub_Routine());
            }
        }

        _abstractBackground.FadeOutAbstractBackground(0.5f);
    }

    IEnumerator LoadCaseHub_Routine()
    {
        yield return new WaitForSeconds(0.8f);
        SceneManager.LoadScene(SceneManager.SceneName.CaseHub);
    }
}
