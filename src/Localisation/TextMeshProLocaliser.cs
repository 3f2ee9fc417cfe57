/*
 * Localises the attached TextMeshPro on Awake using the serialized string id, after swapping its
 * material for the current charset.
 */
using UnityEngine;

namespace Localisation
{
	class TextMeshProLocaliser : MonoBehaviour
	{
		[SerializeField] private string StringId;

		void Awake()
		{
			var textMesh = GetComponent<TMPro.TextMeshPro>();
			if (textMesh == null)
			{
				Debug.LogError("Game object is missing a TextMeshPro component!", this);
			}

			Localiser.LocaliseMesh (textMesh, StringId);
		}
	}
}
