/*
 * Hands out the serialized paper sprite object to callers.
 */
using UnityEngine;

namespace Unicorn.Scenes.CaseHub
{
	public class CaseHubBackground : MonoBehaviour
	{
		[SerializeField]
		private GameObject PaperSprite;

		public GameObject GetPaperSprite()
		{
			return PaperSprite;
		}
	}
}
