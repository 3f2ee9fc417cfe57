/*
 * Fixed-size ring buffer: Push writes at m_end and, once MaxCount items are held, overwrites the
 * oldest and moves m_first forward, while Dequeue takes from m_first. Enumeration walks Count
 * items from the oldest, wrapping at the array end.
 */
using System.Collections;
using UnityEngine;

namespace Rennelor.Tools.Collections
{
	public class CircularBuffer<T> : IEnumerable
	{
		/// <summary>
		/// m_first indexes the oldest item and m_end the slot the next Push writes; both are equal
		/// when empty and when full, and Count tells the two apart.
		/// </summary>
		private T[] m_rawArray;
		private int m_first;
		private int m_end;

		public CircularBuffer(int maxCount)
		{
			m_rawArray = new T[maxCount];
		}

		#region IEnumerable

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion

		public int Count { get; private set; }
		public int MaxCount { get { return m_rawArray.Length; } }

		public T First { get { return m_rawArray[m_first]; } }
		public T Last {
			get {
				// m_end is one past the newest item, so step back one, wrapping from 0 to MaxCount
				// - 1.
				int lastIndex = m_end - 1;
				if (lastIndex < 0)
					lastIndex = MaxCount - 1;

				return m_rawArray[lastIndex];
			}
		}

		public void Clear()
		{
			m_first = 0;
			m_end = 0;
			Count = 0;
		}

		public void Push(T x) {
			m_rawArray[m_end] = x;

			// If buffer is full we move both m_first and m_end...
			if (m_end == m_first && Count != 0) {
				m_first = (m_first + 1) % MaxCount;
			}
			else {
				Count++;
			}

			// Either way we increase m_end
			m_end = (m_end+1)%MaxCount;
		}

		public T Dequeue() {
			if (Count <= 0) {
				Debug.LogError("Trying to dequeue empty CircularBuffer");
				return default(T);
			}
			
			T returnValue = m_rawArray[m_first];
			m_first = (m_first+1)%MaxCount;
			Count--;
			return returnValue;
		}

		public CircularBufferEnum<T> GetEnumerator()
		{
			// The enumerator shares the array but copies m_first and Count, so it yields as many
			// items as the buffer held when it was created.
			return new CircularBufferEnum<T>(m_rawArray, m_first, Count);
		}
	}

	public class CircularBufferEnum<T> : IEnumerator
	{
		private T[] m_rawArray;
		private int m_first;
		private int m_count;

		private int m_elementsLeftToReturn;
		private int m_position;

		public CircularBufferEnum(T[] rawArray, int first, int count)
		{
			m_rawArray = rawArray;
			m_first = first;
			m_count = count;
			Reset();
		}

		#region IEnumerator
		object IEnumerator.Current { get { return Current; } }
		#endregion

		public T Current
		{
			get { return m_rawArray[m_position]; }
		}

		public void Reset()
		{
			m_elementsLeftToReturn = m_count;
			// Starts one before m_first because MoveNext steps forward before Current is read.
			m_position = m_first - 1;
		}

		public bool MoveNext()
		{
			if (m_elementsLeftToReturn > 0)
			{
				m_position++;
				if (m_position >= m_rawArray.Length)
				{
					m_position = 0;
				}
				m_elementsLeftToReturn--;
				return true;
			}
			return false;
		}
	}
}
