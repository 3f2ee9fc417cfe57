/*
 * Declares one public string constant, VERSION_NUMBER, and has no other behaviour.
 */
using UnityEngine;

namespace AndroidNativePlugin
{
	public class AMMSettings
	{
		public const string VERSION_NUMBER = "1.7";
	}
}
