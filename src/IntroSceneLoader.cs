/*
 * On start, instantiates the splash UI prefab under this object and creates an abstract background
 * 2.5 units further along z.
 */
using Rennelor;
using Unicorn;
using UnityEngine;

public class IntroSceneLoader : MonoBehaviour
{
    private void Start()
    {
        GameObject uiObj = Instantiate(Resources.Load("UI/Splash/UI_1920x1080")) as GameObject;
        uiObj.transform.SetParent(transform);

        MainController.Instance.BackgroundController.CreateInstanceOfAbstractBackground(transform.position.z + 2.5f);
    }
}
