using UnityEngine;

/// <summary>
/// Text field with TextMeshPro labels. The entered text shows on inputLabel; while it is empty,
/// emptyDisplayLabel shows the hint instead.
/// </summary>
public class tk2dUITextInputTextMeshPro : MonoBehaviour {

	public TMPro.TextMeshPro inputLabel;
	public TMPro.TextMeshPro emptyDisplayLabel;
	public string emptyDisplayText;
	public int maxCharacterLength = 256;

	private string text = string.Empty;

	/// <summary>
	/// Cut to maxCharacterLength; null reads back as empty.
	/// </summary>
	public string Text {
		get { return this.text; }
		set {
			this.text = value ?? string.Empty;
			if (this.text.Length > this.maxCharacterLength) {
				this.text = this.text.Substring(0, this.maxCharacterLength);
			}
			this.ShowText();
		}
	}

	private void Awake() {
		this.ShowText();
	}

	private void ShowText() {
		bool isEmpty = this.text.Length == 0;
		if (this.inputLabel) {
			this.inputLabel.text = this.text;
			this.inputLabel.gameObject.SetActive(!isEmpty);
		}
		if (this.emptyDisplayLabel) {
			this.emptyDisplayLabel.gameObject.SetActive(isEmpty);
		}
	}
}
