/*
 * Array indexed by enum values: the indexer turns each value into its underlying int with
 * Convert.ToInt32, so size must exceed the largest value used. Enumeration yields every slot in
 * index order.
 */
using System;
using System.Collections;

namespace Rennelor.Tools.Collections
{
	public class EnumIndexedArray<ContainedType,EnumType> : IEnumerable
	{
		private ContainedType[] m_array;

		public EnumIndexedArray(int size)
		{
			m_array = new ContainedType[size];
		}

		public int Length { get { return m_array.Length; } }

		public ContainedType this[EnumType enumValue]
		{
			get { return m_array[EnumTypeToInt(enumValue)]; }
			set { m_array[EnumTypeToInt(enumValue)] = value; }
		}

		private int EnumTypeToInt(EnumType enumValue)
		{
			return Convert.ToInt32(enumValue);
		}

		public IEnumerator GetEnumerator()
		{
			return m_array.GetEnumerator();
		}
	}
}
