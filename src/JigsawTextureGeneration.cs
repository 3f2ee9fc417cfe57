/*
 * Instantiates the Resources prefab at contentLocation as a child of ContentRoot, placed at its
 * local origin.
 */
using UnityEngine;

public class JigsawTextureGeneration : MonoBehaviour
{
	[SerializeField] private Transform ContentRoot;

	public void Init(string contentLocation)
	{
		var iconGameObject = (GameObject)Instantiate(Resources.Load(contentLocation));
		iconGameObject.transform.parent = ContentRoot; // add prefab to player node as child
		iconGameObject.transform.localPosition = Vector3.zero;
	}
}
