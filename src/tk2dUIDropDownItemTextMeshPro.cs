/*
 * A dropdown entry that shows a TextMeshPro label and raises OnItemSelected with itself when its
 * UI item is clicked, subscribing to clicks only while enabled.
 */
using System;
using Localisation;
using UnityEngine;

public class tk2dUIDropDownItemTextMeshPro : tk2dUIBaseItemControl {

	public TMPro.TextMeshPro label;
	public float height;
	public tk2dUIUpDownHoverButton upDownHoverBtn;
	private int index;

	public event Action<tk2dUIDropDownItemTextMeshPro> OnItemSelected;

	public int Index { get { return this.index; } set { this.index = value; } }

	public string LabelText {
		get { return this.label.text; }
		// Forces a mesh rebuild and reassigns the localiser's material after each text change.
		set { this.label.text = value; this.label.ForceMeshUpdate(); Localiser.ReassignMeshMaterial(label); }
	}

	private void OnEnable() {
		if (this.uiItem) {
			this.uiItem.OnClick += this.ItemSelected;
		}
	}

	private void OnDisable() {
		if (this.uiItem) {
			this.uiItem.OnClick -= this.ItemSelected;
		}
	}

	private void ItemSelected() {
		if (OnItemSelected != null) {
			OnItemSelected(this);
		}
	}
}
