/*
 * Creates UI backdrops from Resources. Each call to CreateInstanceOfAbstractBackground makes a new
 * instance for the caller. The case hub background is made only once, kept, and later calls only
 * change its depth.
 */
using Rennelor;
using Rennelor.Tools.Extensions;
using UnityEngine;
using Unicorn.Scenes.CaseHub;
using CMS;

// ===== BackgroundController.cs =====
public class BackgroundController : MonoBehaviour
{
	private GameObject _caseHubBG;
	private CaseHubBackground _caseHubBGScript;
	
	public AbstractBackground CreateInstanceOfAbstractBackground(float zDepth = 0F)
	{
		string resource = "UIBackgrounds/AbstractBackgroundHigh";

		// If MainController, its CMS data or the misc settings are missing, the high variant is
		// used.
		if(MainController.Instance != null && MainController.Instance.CMSData != null && MainController.Instance.CMSData.MiscSettings != null && MiscSettingsUtils.IsLowEndDevice(MainController.Instance.CMSData.MiscSettings))
		{
			resource = "UIBackgrounds/AbstractBackgroundLow";
		}

		var abstractBG = Instantiate(Resources.Load(resource)) as GameObject;
		abstractBG.transform.position = abstractBG.transform.position.WithZ(zDepth);

		return abstractBG.GetComponent<AbstractBackground>();
	}

	public CaseHubBackground CaseHubBG
	{
		get {
			return _caseHubBGScript;
		}
	}

	/// <summary>
	/// Returns 0 when no case hub background has been created yet.
	/// </summary>
	public float CurrentCaseHubBackgroundZDepth
	{
		get {
			if(_caseHubBG != null)
				{return _caseHubBG.transform.position.z;}
			return 0;
		}
	}

	public CaseHubBackground CreateCaseHubBackgroundAtDepth(float zDepth)
	{
		// Created on the first request and reused afterwards; CaseHubBG returns null until then.
		if(_caseHubBG == null)
		{
			_caseHubBG = Instantiate(Resources.Load("UI/CaseHubBackground/UI_1920x1080")) as GameObject;
			_caseHubBG.name = "CaseHubBackground";
			_caseHubBGScript = _caseHubBG.GetComponent<CaseHubBackground>();		
		}
		_caseHubBG.transform.position = _caseHubBG.transform.position.WithZ(zDepth);

		return _caseHubBGScript;
	}

	public void ChangeCaseHubBackgroundDepth(float zDepth)
	{
		if(_caseHubBG == null)
		{
			CreateCaseHubBackgroundAtDepth(zDepth);
		}
		else
		{
			_caseHubBG.transform.position = _caseHubBG.transform.position.WithZ(zDepth);
		}
	}
}
