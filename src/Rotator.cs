using UnityEngine;

public class Rotator : MonoBehaviour {

	/// <summary>
	/// Degrees per second on each axis; the default spins half a turn per second around Z.
	/// </summary>
	public Vector3 degreesPerSecond = new Vector3(0f, 0, 180f);

	// Update is called once per frame
	void Update () {
		transform.Rotate(Time.deltaTime * degreesPerSecond);
	}
}
