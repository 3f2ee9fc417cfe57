/*
 * Runs an action on a new background thread as soon as it is constructed, logging any exception;
 * WaitForComplete is a coroutine yielding each frame until the thread finishes.
 */
using System.Collections;
using System.Threading;
using UnityEngine;

namespace Rennelor.Tools.Utils
{
	public class ThreadedAction
	{
		bool _isDone;
		
		public ThreadedAction(System.Action action)
		{
			Thread thread = new Thread(() => {
				try
				{
					if (action != null) action();
				}
				catch (System.Exception e)
				{
					Debug.LogException(e);
				}
				finally
				{
					_isDone = true;
				}
			});
			
			thread.Start();
		}
	    
		public IEnumerator WaitForComplete()
		{
			while (!_isDone) yield return null;
		}
	}
}
