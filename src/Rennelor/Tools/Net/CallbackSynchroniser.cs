/*
 * Queues actions from any thread and runs them in Update on Unity's main thread, in the order they
 * were added.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rennelor.Tools.Net
{
    public class CallbackSynchroniser : MonoBehaviour
    {
        private UnityEngine.Object m_lock = new UnityEngine.Object();
        private List<Action> m_callbacks = new List<Action>();

        public void AddCallback(Action callback)
        {
            lock (m_lock)
            {
                m_callbacks.Add(callback);
            }
        }

        private void Update()
        {
            List<Action> callbacks;
            lock (m_lock)
            {
                // The list is copied and cleared under the lock, then run outside it, so a
                // callback that adds another callback defers it to the next frame.
                callbacks = new List<Action>(m_callbacks);
                m_callbacks.Clear();
            }

            foreach (Action callback in callbacks)
            {
                callback();
            }
        }
    }
}
