using System;
using System.Collections.Generic;
using Localisation;
using UnityEngine;

/// <summary>
/// Dropdown list with TextMeshPro labels. The button toggles the list; each entry is a clone of the
/// row template, and picking one sets Index, shows its text and collapses the list.
/// </summary>
public class tk2dUIDropDownMenuTextMeshPro : MonoBehaviour {

	public tk2dUIItem dropDownButton;
	public TMPro.TextMeshPro selectedTextMesh;
	public tk2dUIDropDownItemTextMeshPro dropDownItemTemplate;

	private List<string> itemList = new List<string>();
	private List<tk2dUIDropDownItemTextMeshPro> items = new List<tk2dUIDropDownItemTextMeshPro>();
	private int index;
	private bool isExpanded;

	public event Action OnExpand;
	public event Action OnCollapse;

	public List<string> ItemList { get { return this.itemList; } set { this.itemList = value; } }

	public int Index {
		get { return this.index; }
		set {
			if (value >= 0 && value < this.itemList.Count) {
				this.index = value;
				this.ShowSelectedItem();
			}
		}
	}

	private void OnEnable() {
		if (this.dropDownButton) {
			this.dropDownButton.OnClick += this.ExpandButtonPressed;
		}
	}

	private void OnDisable() {
		if (this.dropDownButton) {
			this.dropDownButton.OnClick -= this.ExpandButtonPressed;
		}
	}

	/// <summary>
	/// Rebuilds one row per ItemList entry, stacked down from the template by the row height. The
	/// template itself stays hidden, and the rows stay as they are until the list is expanded.
	/// </summary>
	public void UpdateList() {
		foreach (var item in this.items) {
			item.OnItemSelected -= this.ItemSelected;
			Destroy(item.gameObject);
		}
		this.items.Clear();
		this.dropDownItemTemplate.gameObject.SetActive(false);

		Transform template = this.dropDownItemTemplate.transform;
		for (int i = 0; i < this.itemList.Count; i++) {
			var item = (tk2dUIDropDownItemTextMeshPro)Instantiate(this.dropDownItemTemplate);
			item.transform.SetParent(template.parent, false);
			item.transform.localPosition = template.localPosition + Vector3.down * (this.dropDownItemTemplate.height * i);
			item.Index = i;
			item.LabelText = this.itemList[i];
			item.OnItemSelected += this.ItemSelected;
			item.gameObject.SetActive(this.isExpanded);
			this.items.Add(item);
		}

		if (this.index >= this.itemList.Count) {
			this.index = 0;
		}
		this.ShowSelectedItem();
	}

	public void ExpandList() {
		this.isExpanded = true;
		this.SetRowsActive(true);
		if (OnExpand != null) {
			OnExpand();
		}
	}

	public void CollapseList() {
		this.isExpanded = false;
		this.SetRowsActive(false);
		if (OnCollapse != null) {
			OnCollapse();
		}
	}

	private void SetRowsActive(bool active) {
		foreach (var item in this.items) {
			item.gameObject.SetActive(active);
		}
	}

	private void ExpandButtonPressed() {
		if (this.isExpanded) {
			this.CollapseList();
		} else {
			this.ExpandList();
		}
	}

	private void ItemSelected(tk2dUIDropDownItemTextMeshPro item) {
		if (this.isExpanded) {
			this.Index = item.Index;
			this.CollapseList();
		}
	}

	private void ShowSelectedItem() {
		if (this.selectedTextMesh && this.index < this.itemList.Count) {
			this.selectedTextMesh.text = this.itemList[this.index];
			this.selectedTextMesh.ForceMeshUpdate();
			Localiser.ReassignMeshMaterial(this.selectedTextMesh);
		}
	}
}
