// Stand-in helper for the native service plugins (no vendor class of its own): the real plugins
// answer from the device through the engine a frame or more later; the stand-ins queue their
// answers here and give them on the next frame.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ServiceStandIns
{
	internal class NextFrame : MonoBehaviour
	{
		private static NextFrame s_instance;
		private readonly List<Action> _pending = new List<Action>();

		public static void Run(Action action)
		{
			if (s_instance == null)
			{
				GameObject go = new GameObject("ServiceStandInCallbacks");
				DontDestroyOnLoad(go);
				s_instance = go.AddComponent<NextFrame>();
			}
			s_instance._pending.Add(action);
		}

		private void Update()
		{
			Action[] due = _pending.ToArray();
			_pending.Clear();
			foreach (Action action in due)
			{
				action();
			}
		}
	}
}
