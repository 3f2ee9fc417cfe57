/*
 * Spins its object about the world Y axis at anglesPerSecond degrees each second.
 */
using UnityEngine;

public class CubeRotate : MonoBehaviour {
	public float anglesPerSecond = 30f;
	
	void Update () {
		transform.rotation = Quaternion.Euler(0, anglesPerSecond * Time.deltaTime, 0) * transform.rotation;		
	}
}
