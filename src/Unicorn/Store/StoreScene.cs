/*
 * Instantiates the 1920x1080 store UI prefab from Resources at z 3.4 after the base scene setup
 * runs. It then creates an abstract background 3.5 units further along z, at 6.9, and fades it in
 * over half a second.
 */
using Rennelor;
using UnityEngine;

namespace Unicorn.Store 
{
	public class StoreScene : SceneController 
	{
		const float Z_BACKGROUND = 3.5f;
		
		StoreUI _storeUI;

		protected override void Init() 
		{
			base.Init();
			
			// Load the UI prefab
			var prefab = Instantiate(Resources.Load("UI/Store/UI_1920x1080")) as GameObject;
			prefab.name = "StoreUI";
			_storeUI = prefab.GetComponent<StoreUI>();
			
			// Position it 
			_storeUI.transform.position = Vector3.forward * 3.4f;

			// Get the background
			var abstractBackground = MainController.Instance.BackgroundController.CreateInstanceOfAbstractBackground(_storeUI.transform.position.z + Z_BACKGROUND);
			
			abstractBackground.FadeInAbstractBackground(0.5f);
		}
	}
}
