/*
 * Holds the inspector-set references that CaseSelectButton reads through its SerializedFields
 * property. FormerlySerializedAs keeps values saved under the names Completion and
 * AnimatorComponent, and ExecuteInEditMode lets the component run in the editor.
 */
using UnityEngine;

namespace Scenes.CaseSelect
{
	[ExecuteInEditMode]
	public class CaseSelectButtonSerializedFields : MonoBehaviour
	{
		[SerializeField] public tk2dUIItem Button;
		[UnityEngine.Serialization.FormerlySerializedAs("Completion")][SerializeField] public GameObject CompletionNode;
		[SerializeField] public GameObject PlayerNode;
		[SerializeField] public GameObject DownloadNode;
		[SerializeField] public GameObject FacebookMarkerNode;
		[SerializeField] public TMPro.TextMeshPro NameText;
		[SerializeField] public tk2dSprite ButtonSprite;
		[SerializeField] public tk2dSprite[] SpritesForGreyingWhenLocked;
		[UnityEngine.Serialization.FormerlySerializedAs("AnimatorComponent")][SerializeField] public Animator BeastAnimator;
		[SerializeField] public Animator FootsteepsAnimator;
		[SerializeField] public SpriteRenderer DottedLine;
	}
}
