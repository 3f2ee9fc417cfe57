/*
 * Declares attributes that attach metadata to classes, fields and properties: a class key, a field
 * or collection-field name, a reference marker, a default value, a parse function name and a
 * dictionary index field. Each attribute only stores its constructor argument and exposes it
 * through a read-only property, and nothing in these classes reads them back. CMSDataCollection
 * supplies an empty PostParse hook, and CMSDataGroup adds an Id tagged with the field name "id"
 * and an empty ValidateData hook; subclasses can override both hooks.
 */
using System;


namespace Rennelor.Tools
{
	[AttributeUsage(AttributeTargets.Class)]
	public class CMSKey : Attribute
	{
		private string m_key;

		public CMSKey(string key)
		{
			m_key = key;
		}

		public String Key
		{
			get { return m_key; }
		}
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class CMSField : Attribute
	{
		private string m_name;

		public CMSField(string name)
		{
			m_name = name;
		}

		public String Name
		{
			get { return m_name; }
		}
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class CMSCollectionField : Attribute
	{
		private string m_name;

		public CMSCollectionField(string name)
		{
			m_name = name;
		}

		public String Name
		{
			get { return m_name; }
		}
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class CMSReference : Attribute
	{
		public CMSReference()
		{
		
		}
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class CMSDefault : Attribute
	{
		/// <summary>
		/// The value is typed as object so that any constant an attribute argument allows, such as
		/// a number, string, enum or Type, can be stored; a caller must cast it back.
		/// </summary>
		private object _value;

		public CMSDefault(object value)
		{
			_value = value;
		}

		public object Value
		{
			get { return _value; }
		}
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class CMSParseFunction : Attribute
	{
		private string m_functionName;

		public CMSParseFunction(string functionName)
		{
			m_functionName = functionName;
		}

		public String FunctionName
		{
			get { return m_functionName; }
		}
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class CMSIndexedDictionary : Attribute
	{
		/// <summary>
		/// Holds a member name exactly as given; nothing checks that such a member exists.
		/// </summary>
		private string m_fieldIndex;

		public CMSIndexedDictionary(string fieldIndex)
		{
			m_fieldIndex = fieldIndex;
		}

		public String FieldIndex
		{
			get { return m_fieldIndex; }
		}
	}


	public class CMSDataCollection
	{
		public CMSDataCollection()
		{
		}

		public virtual void PostParse()
		{
		}
	}

	public class CMSDataGroup : CMSDataCollection
	{
		public CMSDataGroup()
		{
		}

		[CMSField("id")]
		public string Id { get; private set; }

		public virtual void ValidateData()
		{
		}
	}
}
