/*
 * Records a pending assignment of a dictionary value to a field or property of an object, which
 * SetFromDict completes later once a dictionary is available. The base class assigns the single
 * value stored at its key, and the array form builds an array from several keys. CMSReferenceCache
 * groups these records by Type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Rennelor.Tools
{
	public class CMSCachedReference
	{
		private object m_parent;
		private MemberInfo m_field;
		private string m_key;

		public CMSCachedReference()
		{
		}

        public CMSCachedReference(object parent, MemberInfo field, string key)
		{
			m_parent = parent;
			m_field = field;
			m_key = key;
		}

		public virtual void SetFromDict<T>(Dictionary<string, T> dict)
		{
			// Members that are neither FieldInfo nor PropertyInfo are left unassigned, and a key
			// missing from dict makes the indexer throw KeyNotFoundException.
			if(m_field is FieldInfo)
			{
				(m_field as FieldInfo).SetValue(m_parent, dict[m_key]);
			}
			else if (m_field is PropertyInfo)
			{
				(m_field as PropertyInfo).SetValue(m_parent, dict[m_key], null);
			}		
		}
	}

	public class CMSCachedReferenceArray : CMSCachedReference
	{
		private object m_parent;
		private MemberInfo m_field;
		private List<string> m_keys;

		public CMSCachedReferenceArray(object parent, MemberInfo field, List<string> keys)
		{
			m_parent = parent;
			m_field = field;
			m_keys = keys;
		}

		public override void SetFromDict<T>(Dictionary<string, T> dict)
		{
			T[] arr = new T[m_keys.Count];

			int index = 0;
			// Keys absent from dict are skipped without advancing index, so the found values are
			// packed at the front. For example, keys a, b and c with only a and c present give [a,
			// c, default].
			foreach(string str in m_keys)
			{
				if(!dict.ContainsKey(str))
				{
					continue;
				}
				arr[index++] = dict[str];
			}

			if(m_field is FieldInfo)
			{
				(m_field as FieldInfo).SetValue(m_parent, arr);
			}
			else if (m_field is PropertyInfo)
			{
				(m_field as PropertyInfo).SetValue(m_parent, arr, null);
			}
		}
	}

	public class CMSReferenceCache : Dictionary<Type, List<CMSCachedReference>> {}
}
