/*
 * Shows a scrollable list of the beasts identified so far, one row per identified case in the CMS
 * case sequence, and opens a detail screen for the row that is tapped. Init first pushes the case
 * hub background behind the panel and rebuilds the rows. The sprite collections that the rows and
 * the detail screen need are loaded from asset bundles once and then kept in three dictionaries.
 * Opening, closing and stepping between detail screens all go through a paper dissolve transition,
 * and the current case is tracked so swipes can move to a neighbouring row. Closing restores the
 * saved background depth after a short delay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CMS;
using Rennelor;
using Rennelor.Tools.Extensions;
using UnityEngine;

public class BeastFilesPanel :  MonoBehaviour {
	[SerializeField] tk2dUIScrollableArea ScrollableArea = null;
	[SerializeField] BeastFilesItem ListItem = null;
	[SerializeField] tk2dUIItem ButtonUp = null;
	[SerializeField] tk2dUIItem ButtonDown = null;
	[SerializeField] tk2dUIItem ButtonClose = null;
	[SerializeField] GameObject LabelEmpty = null;
	[SerializeField] CaseHubPaperDissolve PaperDissolve = null;
	[SerializeField] GameObject ContentHolder = null;

	/// <summary>
	/// While the panel is open, the background sits 5 units (_backgroundDepth) behind the panel's
	/// world z.
	/// </summary>
	const float _selfDepth = -10f;
	const float _backgroundDepth = 5f;

	List<BeastFilesItem> _items;
	GameObject _beastInfoGameobject;
	BeastInfoJournalPanel _beastInfoPanel;
	Action _onClose;

	Action<Case> _callback;
	float _previousCaseHubDepth;
	GameObject _paperSprite;

	/// <summary>
	/// These are filled by LoadSpriteCollections and never cleared, and a non-null
	/// _beastCollections marks the load as done.
	/// </summary>
	Dictionary<Beast, tk2dSpriteCollectionData> _beastCollections;
	Dictionary<BeastThumbnail, tk2dSpriteCollectionData> _thumbnailCollections;
	Dictionary<IdentifierBundle, tk2dSpriteCollectionData> _identifierCollections;

	Case _currentCase;

	void Awake() {
		this.transform.localPosition = Vector3.forward * _selfDepth;

		_items = new List<BeastFilesItem>();
		ButtonClose.OnClick += OnClose;

		PaperDissolve.transform.SetLocalPositionZ(0f);
	}

	/// <summary>
	/// Loads every bundle that BeastFilesUtils lists as a dependency and sorts each asset into a
	/// dictionary by its name prefix; later calls skip straight to the callback.
	/// </summary>
	void LoadSpriteCollections(Action callback) {
		if (_beastCollections != null) {
			if (callback != null) {
				callback();
			}
			return;
		}

		_beastCollections = new Dictionary<CMS.Beast, tk2dSpriteCollectionData>();
		_thumbnailCollections = new Dictionary<BeastThumbnail, tk2dSpriteCollectionData>();
		_identifierCollections = new Dictionary<IdentifierBundle, tk2dSpriteCollectionData>();

		var requestedBundles = new List<AssetBundleDefinition>();

		BeastFilesUtils.DetermineDependencies(requestedBundles);

		var requestedAssetBundles = new Dictionary<string, int>();
		foreach (var bundle in requestedBundles) {
			// Keyed by bundle URI, so a bundle listed twice is requested once, with the last cache
			// version seen.
			requestedAssetBundles[bundle.GetAssetBundleUri()] = bundle.GetAssetBundleCacheVersion();
		}

		AssetBundleManager.LoadGroupFromCacheOrDownload(requestedAssetBundles, (Dictionary<string, AssetBundle> assetBundles) => {
			foreach ( KeyValuePair<string, AssetBundle> assetBundlePair in assetBundles) {
				var allAssets = assetBundlePair.Value.LoadAllAssets();
				foreach (var asset in allAssets) {
                    // Asset names are also the keys into the CMS lookup tables, and Add requires
                    // each name to map to a distinct CMS entry. Any asset without the identifier
                    // or beast_thumbnail prefix is treated as a beast collection.
                    if (asset.name.StartsWith("identifier")) {
                        _identifierCollections.Add(MainController.Instance.CMSData.IdentifierBundleData[asset.name], (UnityEngine.Object.Instantiate(asset) as GameObject).GetComponent<tk2dSpriteCollectionData>());
                    } else if (asset.name.StartsWith("beast_thumbnail")) {
                    	_thumbnailCollections.Add(MainController.Instance.CMSData.BeastThumbnailData[asset.name], (UnityEngine.Object.Instantiate(asset) as GameObject).GetComponent<tk2dSpriteCollectionData>());
                    } else {
                        _beastCollections.Add(MainController.Instance.CMSData.BeastData[asset.name], (UnityEngine.Object.Instantiate(asset) as GameObject).GetComponent<tk2dSpriteCollectionData>());
                    }
                }

			}

			if (callback != null) {
				callback();
			}
		}, true, true);
	}

	public void Init(Action<Case> callback, GameObject paperSprite, Action onClose = null) {
        PaperDissolve.gameObject.SetActive(true);
        PaperDissolve.SetCutoff(1f);
        PaperDissolve.PlayInitialReveal(0f);

		this.gameObject.SetActive(true);
		_callback = callback;

		_paperSprite = paperSprite;
		_onClose = onClose;

		// Saved so that both closing paths can put the case hub background back where it was.
		_previousCaseHubDepth = MainController.Instance.BackgroundController.CurrentCaseHubBackgroundZDepth;

		MainController.Instance.BackgroundController.ChangeCaseHubBackgroundDepth(this.transform.position.z + _backgroundDepth);

		// Rows from a previous opening are destroyed so that reopening the panel does not stack
		// duplicates.
		foreach (var item in _items) {
			GameObject.Destroy (item.gameObject);
		}

		_items.Clear ();

		SetupBeastInfoUI();

		// Rows are built only once the collections exist, because each row needs its thumbnail
		// collection.
		LoadSpriteCollections(InstantiateItems);

		ContentHolder.SetActive(true);
	}

	void InstantiateItems() {
		var icon = (GameObject.Instantiate(Resources.Load("UI/Journal_BeastIcons/UI_1920x1080")) as GameObject).GetComponent<JournalBeastIcon>();

		Case[] caseSequence = MainController.Instance.CMSData.CaseSettings.CaseSequence;
		// Each row sits 1.25 below the last.
		float rowY = ListItem.transform.localPosition.y;
		// Stays true only when no case in the sequence is identified, so LabelEmpty shows just for
		// an empty list.
		bool anyIdentified = true;

		for (int i = 0; i < caseSequence.Length; i++) {
			bool identified = Unicorn.CaseManagerUtils.CalculateIsBeastIdentified(caseSequence[i]);
			if (!identified) {
				continue;
			}
			anyIdentified = false;
			// ListItem is a template row: it is cloned for each identified case and hidden after
			// the loop.
			BeastFilesItem newItem = GameObject.Instantiate(ListItem);
			newItem.gameObject.SetActive(true);
			newItem.transform.SetParent(ScrollableArea.contentContainer.transform);
			newItem.transform.localPosition = new Vector3(0f, rowY, 0f);

			Beast beast = Unicorn.CaseManagerUtils.FindBeast(caseSequence[i]);
			BeastThumbnail beastThumbnail = BeastFilesUtils.FindBeastThumbnail(beast);

        	// i+1 is the case's 1-based place in the full sequence, not the row index, so the
        	// numbers skip unidentified cases. The thumbnail collection for this beast must have
        	// been loaded.
        	newItem.Init(i+1, caseSequence[i], _thumbnailCollections[beastThumbnail], InitBeastInfoUI);

			_items.Add(newItem);

			rowY -= 1.25f;
		}

		ListItem.gameObject.SetActive(false);

		// The content length covers all rows plus a 2-unit margin: with the template at y 0 and
		// three rows, rowY ends at -3.75, giving 5.75.
		ScrollableArea.ContentLength = -rowY + 2.0f;

        LabelEmpty.SetActive(anyIdentified);

        Destroy(icon.gameObject);

        MainController.Instance.AndroidBackButton.SetBackButton(OnClose);
	}

	/// <summary>
	/// _onClose fires at most once per Init because it is cleared after the call, and the hide
	/// itself waits 0.3 seconds.
	/// </summary>
	void OnClose() {
		if (_onClose != null) {
			_onClose();
			_onClose = null;
		}

		StartCoroutine(HideUIWithDelay(0.3f));
	}

	IEnumerator HideUIWithDelay(float delay) {
		yield return new WaitForSeconds(delay);

		MainController.Instance.BackgroundController.ChangeCaseHubBackgroundDepth(_previousCaseHubDepth);
		// Relies on SetupBeastInfoUI having run in Init.
		_beastInfoGameobject.SetActive(false);
		this.gameObject.SetActive(false);
		_paperSprite.SetActive(false);
		GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Cancel);
	}

	/// <summary>
	/// The detail screen is instantiated on the first Init only and reused afterwards.
	/// </summary>
	void SetupBeastInfoUI() {
		if (_beastInfoGameobject != null) {
			return;
		}

        _beastInfoGameobject = GameObject.Instantiate(Resources.Load("UI/Journal_BeastInfo/UI_1920x1080")) as GameObject;
        _beastInfoPanel = _beastInfoGameobject.GetComponent<BeastInfoJournalPanel>();
        _beastInfoGameobject.SetActive(false);
	}

	void CloseBeastInfoUI() {
		PaperDissolve.gameObject.SetActive(true);
		PaperDissolve.StartTransition(() => { 
			_beastInfoGameobject.SetActive(false);
        	ContentHolder.SetActive(true);
		}, () => {
			PaperDissolve.gameObject.SetActive(false);
		});
	}

	/// <summary>
	/// The first transition callback swaps in the detail screen, and the second deactivates the
	/// dissolve object again.
	/// </summary>
	void InitBeastInfoUI(Case caseDef) {
		PaperDissolve.gameObject.SetActive(true);
		PaperDissolve.StartTransition(() => { 
			InitBeastInfoUIAfterTransition(caseDef);
		}, () => {
			PaperDissolve.gameObject.SetActive(false);
		});
	}

	void InitBeastInfoUIAfterTransition(Case caseDef) {

    	_currentCase = caseDef;

        var beastIdentificationSceneDefinition = Unicorn.CaseManagerUtils.FindBeastIdentificationSceneDefinition(caseDef);
        // Adds 1 to match the 1-based numbering that the list rows show.
        int caseIndex = CaseUtils.GetCaseIndexFromCaseId(MainController.Instance.CMSData.CaseSettings.CaseSequence, caseDef.Id) + 1;

        IdentifierBundle identifierBundle = BeastFilesUtils.FindIdentifierBundle(caseDef);

        //Init the info UI ands add all the complete info to it also
        _beastInfoPanel.InitBase(caseDef, _identifierCollections[identifierBundle], null, () => {
        	CloseBeastInfoUI();
        });
		_beastInfoPanel.SetPaper(_paperSprite);
        _beastInfoPanel.SetCaseNumber(caseIndex);
        _beastInfoPanel.SetBeast(beastIdentificationSceneDefinition.CorrectBeast, beastIdentificationSceneDefinition.Identifiers, _beastCollections[beastIdentificationSceneDefinition.CorrectBeast]);

        _beastInfoGameobject.name = "Beast Info Screen";

        _beastInfoGameobject.transform.SetPositionZ(-7f);


        // Picking a case from the detail screen restores the background depth, hides the panel's
        // pieces and hands the case to Init's callback, without the close delay or _onClose.
        _beastInfoPanel.SetCallback((Case caseToGo) => {
            MainController.Instance.BackgroundController.ChangeCaseHubBackgroundDepth(_previousCaseHubDepth);
            ContentHolder.SetActive(false);
            _paperSprite.SetActive(false);
        	_beastInfoGameobject.SetActive(false);
            _callback(caseToGo);
        }, caseDef, (int dir) => {
        	for (int i = 0; i < _items.Count; i++) {
        		if (_items[i]._caseDef == _currentCase) {
        			// Wraps around the row list: with 3 rows, stepping -1 from row 0 gives (0 - 1
        			// + 3) % 3 = 2, the last row.
        			i = (i + dir + _items.Count) % _items.Count;
        			InitBeastInfoUI(_items[i]._caseDef);
        			break;
        		}
        	}
        });

        // With a single row, wrapping would land on the same case, so swiping is enabled only for
        // two or more rows.
        _beastInfoPanel.AllowSwipeBetweenBeasts(_items.Count > 1);

        _beastInfoGameobject.SetActive(true);
        ContentHolder.SetActive(false);
	}
}
