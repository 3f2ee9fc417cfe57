/*
 * Contract for objects that draw immediate-mode GUI through an OnGUI method.
 */
using UnityEngine;

public interface IHasOnGUI {
	void OnGUI();
}
