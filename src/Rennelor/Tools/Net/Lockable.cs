/*
 * Wraps a value with a private lock object so that reads, writes and compound actions on it are
 * serialized across threads.
 */
using System;

namespace Rennelor.Tools.Net
{
	public class Lockable<T>
	{
		private T m_value;
		private object m_lock = new object();

		public Lockable(T value = default(T))
		{
			m_value = value;
		}

		/// <summary>
		/// The lock covers only getting or replacing the reference, not use of the returned object;
		/// mutate the object inside PerformWithLock.
		/// </summary>
		public T Value
		{
			get
			{
				lock(m_lock)
				{
					return m_value;
				}
			}
			set
			{
				lock(m_lock)
				{
					m_value = value;
				}
			}
		}

		public void PerformWithLock(Action action)
		{
			lock(m_lock)
			{
				action.Invoke();
			}
		}
	}
}
