using UnityEngine;

namespace Localisation
{
	class TextMeshProLocaliserSymbol : MonoBehaviour
	{
		[SerializeField] private string StringId;

		void Awake()
		{
			var textMesh = GetComponent<TMPro.TextMeshPro>();
			if (textMesh == null)
			{
				Debug.LogError("Game object is missing a TextMeshPro component!", this);
			}
			
			string Text = Localiser.Localise (StringId);
			Localiser.ReassignMeshMaterial(textMesh);
			
			textMesh.text = Text.Replace ("™", "<sup>TM</sup>").Replace ("©", Localiser.GetCopyrightSymbol());
		}
	}
}
