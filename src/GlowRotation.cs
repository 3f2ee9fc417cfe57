/*
 * Rotates the object about Z at -20 degrees per second, independent of frame rate.
 */
using UnityEngine;


public class GlowRotation : MonoBehaviour
{


    void Update()
    {
        transform.rotation = Quaternion.Euler(0f, 0f, -Time.deltaTime * 20f) * transform.rotation;
    }

}
