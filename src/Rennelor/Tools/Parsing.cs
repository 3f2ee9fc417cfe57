/*
 * Builds typed CMS objects by reflection from loosely typed data made of Dictionary<string,
 * object>, List<object>, string, bool, long and double values. ParseDictionaries finds each public
 * dictionary field whose value type carries CMSKey, creates it and fills it entry by entry through
 * ParseListToDictionary and Parse. Parse sets each member marked CMSField from the matching key,
 * where CMSCollectionField descends into nested dictionaries and CMSDefault, CMSParseFunction,
 * CMSIndexedDictionary or ParseByType produce the value. Members marked CMSReference are only
 * recorded in the shared CMSReferenceCache, keyed by target type, and get their target
 * dictionaries later through CrossReferenceAll, so that call must follow parsing.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Reflection;
using System;

namespace Rennelor.Tools
{
	public static class Parsing
	{
		/// <summary>
		/// Hands the finished dictionary of T to every reference recorded for T; when nothing
		/// refers to T the cache has no entry and the method returns at once.
		/// </summary>
		public static void CrossReference<T>(Dictionary<string, T> dict, CMSReferenceCache referenceCache)
		{
			if (!referenceCache.ContainsKey(typeof(T))) {
				return;
			}

			foreach (var m in referenceCache[typeof(T)]) {
				m.SetFromDict(dict);
			}
		}

		/// <summary>
		/// Each value must be a CMSDataGroup, because the as cast gives null for anything else.
		/// </summary>
		public static void ValidateData<T>(Dictionary<string, T> dict)
		{
			foreach (var kv in dict) {
				var dataGroup = kv.Value as CMSDataGroup;
				dataGroup.ValidateData();
			}
		}
		
		/// <summary>
		/// Uses the same field scan as ParseDictionaries, but calls CrossReference with each CMSKey
		/// dictionary field's value type. Call it after every dictionary on obj is parsed, since
		/// each CrossReference passes the dictionaries as they stand at that moment.
		/// </summary>
		public static void CrossReferenceAll(object obj, CMSReferenceCache referenceCache)
		{
			List<FieldInfo> fields = new List<FieldInfo>();
			fields.AddRange(obj.GetType().GetFields());

			foreach (var field in fields) {
				Type t = field.FieldType;
				
				object[] atts;
				
				// Accepts a field typed Dictionary<K, V> or a class whose direct base is one;
				// generic argument 1 is V, whose attributes decide whether the field is handled.
				if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>)) {
					atts = t.GetGenericArguments()[1].GetCustomAttributes(true);
				}
				else if (t.BaseType.IsGenericType && t.BaseType.GetGenericTypeDefinition() == typeof(Dictionary<,>)) {
					atts = t.BaseType.GetGenericArguments()[1].GetCustomAttributes(true);
				}
				else {
					continue;
				}
				
				foreach (var att in atts) {
					var cmsKey = att as CMSKey;

					if (cmsKey != null) {
						Type type = field.FieldType;
						// For a dictionary subclass the generic arguments live on the base type.
						if (!type.IsGenericType) {
							type = type.BaseType;
						}
						var objDict = field.GetValue(obj);
						
						// Looked up by name, which works only while Parsing has a single public
						// method called CrossReference; an overload would make GetMethod
						// ambiguous.
						MethodInfo genericMethod = typeof(Parsing).GetMethod("CrossReference");
						MethodInfo method = genericMethod.MakeGenericMethod(type.GetGenericArguments()[1]);

						object[] arguments = new object[] { objDict, referenceCache };
						method.Invoke(null, arguments);
					}
				}
			}
		}

		/// <summary>
		/// Replaces every CMSKey dictionary field of obj with a new instance of the field's
		/// declared type, so dictionary subclasses keep their type, and fills it with entries keyed
		/// by their "id" member.
		/// </summary>
		public static void ParseDictionaries(object obj, Dictionary<string, object> data, CMSReferenceCache referenceCache)
		{
			List<FieldInfo> fields = new List<FieldInfo>();
			fields.AddRange(obj.GetType().GetFields());

			foreach (var field in fields) {
				Type t = field.FieldType;

				object[] atts;

				if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>)) {
					atts = t.GetGenericArguments()[1].GetCustomAttributes(true);
				}
				else if (t.BaseType.IsGenericType && t.BaseType.GetGenericTypeDefinition() == typeof(Dictionary<,>)) {
					atts = t.BaseType.GetGenericArguments()[1].GetCustomAttributes(true);
				}
				else {
					continue;
				}

				foreach (var att in atts) {
					var cmsKey = att as CMSKey;

					if (cmsKey != null) {
						string key = cmsKey.Key;
						// The CMSKey names the list in data holding this dictionary's entries; a
						// missing key throws KeyNotFoundException, and the value must be a
						// List<object> of entry dictionaries.
						var obList = (List<object>)data[key];

						Type type = field.FieldType;
						if (!type.IsGenericType) {
							type = type.BaseType;
						}
						// The field type needs a public parameterless constructor; the empty
						// dictionary is assigned before filling, so obj holds it even if filling
						// fails.
						object dict = Activator.CreateInstance(field.FieldType);
						field.SetValue(obj, dict);

						MethodInfo genericMethod = typeof(Parsing).GetMethod("ParseListToDictionary");
						// Both generic arguments are passed, and V must meet
						// ParseListToDictionary's constraints (a CMSDataGroup with a parameterless
						// constructor) or MakeGenericMethod throws.
						MethodInfo method = genericMethod.MakeGenericMethod(type.GetGenericArguments());
					
						object[] arguments = new object[] { dict, obList, referenceCache, "id" };
						try { 
							method.Invoke(null, arguments);
						}
						catch (Exception e) {
							throw new Exception("Error occured parsing '" + type + "' type!: " + e.Message); 
						}
					}
				}

			}
		}

		/// <summary>
		/// Typed form of the same load: each CMSKey on TDataGroup names a list in data, and all
		/// such lists go into the same dict, later entries replacing earlier ones with equal keys.
		/// </summary>
		public static void ParseDictionary<TKey, TDataGroup>(Dictionary<TKey, TDataGroup> dict, Dictionary<string, object> data, CMSReferenceCache referenceCache) where TDataGroup : CMSDataGroup, new()
		{
			CMSKey cmsKey = null;
			foreach (var att in typeof(TDataGroup).GetCustomAttributes(true)) {
				var key = att as CMSKey;
				
				if (key != null) {
					cmsKey = key;

					var obList = (List<object>)data[cmsKey.Key];

					ParseListToDictionary(dict, obList, referenceCache);
				}
			}
		}


		/// <summary>
		/// Each list element must be a Dictionary&lt;string, object&gt;. The key is the value Parse
		/// returns for the member whose CMSField name equals keyId, unboxed to TKey, so its parsed
		/// type must be TKey exactly. The indexer overwrites, so two entries with id "a" leave only
		/// the second.
		/// </summary>
		public static void ParseListToDictionary<TKey, TDataGroup>(Dictionary<TKey, TDataGroup> dict, List<object> list, CMSReferenceCache referenceCache, string keyId = "id") where TDataGroup : CMSDataGroup, new()
		{
		    for (int i = 0, imax = list.Count; i < imax; i++)
			{
				TDataGroup def;
				object key = Parse(out def, (Dictionary<string, object>)list[i], referenceCache, keyId);
				dict[(TKey)key] = def;
			}
		}



		/// <summary>
		/// Here keyId names a nested dictionary inside data rather than a key member, and the null
		/// fieldId means no key is returned.
		/// </summary>
		public static void ParseMap<TDataCollection>(out TDataCollection def, Dictionary<string, object> data, CMSReferenceCache referenceCache, string keyId) where TDataCollection : CMSDataCollection, new()
		{
			Parse(out def, (Dictionary<string, object>)data[keyId], referenceCache, null);
		}


		/// <summary>
		/// Creates a fresh TDataCollection and visits its public fields, then its public
		/// properties. It returns the parsed value of the member whose CMSField name equals
		/// fieldId, or null when none matches, and calls PostParse after all members are handled.
		/// </summary>
		public static object Parse<TDataCollection>(out TDataCollection def, Dictionary<string, object> data, CMSReferenceCache referenceCache, string fieldId) where TDataCollection : CMSDataCollection, new()
		{
			object key = null;
			def = new TDataCollection();
			Type collectionType = typeof(TDataCollection);
			
			List<MemberInfo> members = new List<MemberInfo>();
			members.AddRange(collectionType.GetFields());
			members.AddRange(collectionType.GetProperties());
			
			foreach (var field in members) {
				CMSField fieldAtt = null;
				CMSParseFunction parseFuncAtt = null;
				CMSReference refAtt = null;
				CMSIndexedDictionary indexDictAtt = null;
				CMSDefault defaultAtt = null;
				
				// Each member starts again at the top-level data, so a CMSCollectionField descent
				// affects only the member that carries it.
				Dictionary<string, object> workingdata = data;
				foreach (var att in field.GetCustomAttributes(true)) {
					if (att is CMSField) {
						fieldAtt = (CMSField)att;
					}
					if (att is CMSParseFunction) {
						parseFuncAtt = (CMSParseFunction)att;
					}
					if (att is CMSReference) {
						refAtt = (CMSReference)att;
					}
					if (att is CMSIndexedDictionary) {
						indexDictAtt = (CMSIndexedDictionary)att;
					}
					if (att is CMSDefault) {
						defaultAtt = (CMSDefault)att;
					}
					if (att is CMSCollectionField) {
						try {
							// A missing nested name throws KeyNotFoundException; a value that is
							// not a dictionary is only logged, and the member keeps reading from
							// the current level.
							object next = workingdata[((CMSCollectionField)att).Name];
							workingdata = (Dictionary<string, object>)next;
						} catch (InvalidCastException) {
							Debug.Log(string.Format("Collection '{0}' expecting field '{1}' to be a collection in it, it isn't", collectionType.Name, ((CMSCollectionField)att).Name));
						}
					}
				}
				
				// make sure it's serviced by CMS
				if (fieldAtt == null) {
					continue;
				}

				// A non-null value cancels CMSDefault; a null value with no default skips the
				// member, leaving its type's default; a null or missing value with a default uses
				// the default. A missing key without a default is still read below and throws
				// KeyNotFoundException.
				if (workingdata.ContainsKey(fieldAtt.Name)) {
					if (workingdata[fieldAtt.Name] != null) {
						defaultAtt = null;
					} else if (defaultAtt == null) {
						continue;
					}
				}

				object val;

				Type memberType;

				if (field is FieldInfo) {
					memberType = (field as FieldInfo).FieldType;
				} else if (field is PropertyInfo) {
					memberType = (field as PropertyInfo).PropertyType;
				} else {
					break;
				}

				// handle array element type
				Type eType = memberType.GetElementType();

				// A default applies before any other attribute, so a defaulted CMSReference member
				// is set directly and never recorded in the cache.
				if (defaultAtt != null) {
					val = defaultAtt.Value;
				} else {
					// this is a reference, put it in the reference cache
					if (refAtt != null) {
						// Array reference: the value must be a List<object> of strings, each
						// keeping only the part after the first dot, so "Items.sword" is stored as
						// "sword"; the list is recorded under the element type.
						if (eType != null) {
							List<string> refList = new List<string>();

							var refs = workingdata[fieldAtt.Name] as List<object>;
							foreach (var r in refs) {
								refList.Add(((string)r).GetCmsReferenceId());
							}

							if (!referenceCache.ContainsKey(eType)) {
								referenceCache.Add(eType, new List<CMSCachedReference>());
							}
							
							referenceCache[eType].Add(new CMSCachedReferenceArray(def, field, refList));
						} else {
							// Single reference recorded under the member's own type; a value that
							// is not a string is logged as an error and nothing is recorded.
							try {
								string reference = (string)workingdata[fieldAtt.Name];

								string refId = reference.GetCmsReferenceId();
							
								if (!referenceCache.ContainsKey(memberType)) {
									referenceCache.Add(memberType, new List<CMSCachedReference>());
								}
								referenceCache[memberType].Add(new CMSCachedReference(def, field, refId));
							}
							catch (InvalidCastException ex) {
								Debug.LogError(string.Format("CMS Parsing Exception: Group: {0}; Field: {1}; Exception: {2}", memberType.Name, fieldAtt.Name, ex));
							}
						}

						// Reference members are neither set here nor used as the returned key.
						continue;
					}

					// if we have a parsing function, call it, fully parsed
					if (parseFuncAtt != null) {
						// The function is found by name among TDataCollection's public methods and
						// receives the raw value as its only argument; for a static method the
						// Invoke target is ignored.
						MethodInfo method = typeof(TDataCollection).GetMethod(parseFuncAtt.FunctionName);
						val = method.Invoke(workingdata[fieldAtt.Name], new object[] { workingdata[fieldAtt.Name] });
					} else if (indexDictAtt != null) {

						// Creates an empty dictionary of the member's closed type and fills it
						// from a List<object> of entries, keying each entry by the member named in
						// FieldIndex.
						Type newType = memberType.GetGenericTypeDefinition().MakeGenericType(memberType.GetGenericArguments());
						object dict = Activator.CreateInstance(newType);
						
						MethodInfo genericMethod = typeof(Parsing).GetMethod("ParseListToDictionary");
						MethodInfo method = genericMethod.MakeGenericMethod(memberType.GetGenericArguments());
						
						object[] arguments = new object[] { dict, workingdata[fieldAtt.Name], referenceCache, (indexDictAtt.FieldIndex) };
						method.Invoke(null, arguments);

						val = dict;
					} else {
						// default to plain parsing
						val = ParseByType(memberType, workingdata[fieldAtt.Name], referenceCache);
					}
				}
				
				// if it's a field, set it
				if (field is FieldInfo) {
					(field as FieldInfo).SetValue(def, val);
				}
				
				// if it's a property, set that
				else if (field is PropertyInfo) {
					// The property needs a public setter, found again through its declaring type.
					field.DeclaringType.GetProperty(field.Name).SetValue(def, val, null);
				} else {
					throw new NotSupportedException("Unsupported MemberInfo Type");
				}
				
				// store the return value is for maps
				if (fieldAtt.Name == fieldId) {
					// The key is the parsed value, so for an int member it is a boxed int.
					key = val;
				}
			}
			
			// PostParse runs with reference members still unset, since those are only recorded in
			// the cache here.
			def.PostParse();
			return key;
		}
			
		
		/// <summary>
		/// Converts one raw value to fieldType: null stays null, array types are parsed element by
		/// element, and both a wrong runtime type (InvalidCastException) and any type not listed
		/// give null.
		/// </summary>
		private static object ParseByType(Type fieldType, object data, CMSReferenceCache referenceCache)
		{
			if (data == null) {
				return null;
			}

			if (fieldType.GetElementType() != null) {
				return ParseArrayNonGeneric(fieldType.GetElementType(), data, referenceCache);
			}

			try {
				// plain parsing for simple types
				if (fieldType == typeof(string)) {
					return (string)data;
				}

				if (fieldType == typeof(bool)) {
					return (bool)data;
				}

				// The raw value must be a boxed long; a double such as 3.0 fails the cast and
				// yields null.
				if (fieldType == typeof(int)) {
					// C# normally can't cast from an object of actually type long to int
					return (int)(long)data;
				}

				if (fieldType == typeof(long)) {
					return (long)data;
				}

				if (fieldType == typeof(float)) {
					return ParseFloat(data);
				}

				if (fieldType == typeof(string[])) {
					return ParseStringArray(data);
				}

				// DateTime.Parse reads the string using the current culture's formats.
				if (fieldType == typeof(DateTime)) {
					return ParseDateTime(data);
				}

				// Names match case-insensitively, first with underscores removed ("MAX_VALUE"
				// finds MaxValue), then as given; an unknown name logs a warning and yields 0. The
				// result is the boxed int value, not the enum.
				if (fieldType.IsEnum) {
					try {
						return (int)Enum.Parse(fieldType, ((string)data).Replace("_", string.Empty), true);
					} catch (ArgumentException) {
						try {
							return (int)Enum.Parse(fieldType, (string)data, true);
						} catch {
							Debug.LogWarning("Warning: enum " + (fieldType).Name + " doesn't have " + (string)data + " listed");
							return 0;
						}
					}
				}

				// Nested collections are parsed recursively with an empty fieldId; the out
				// parameter is read back from arguments[0], and an ArgumentException from Invoke
				// is swallowed.
				if (typeof(CMSDataCollection).IsAssignableFrom(fieldType)) {
					MethodInfo genericMethod = typeof(Parsing).GetMethod("Parse");
					Type[] parameters = new Type[] { fieldType };

					// a list holding a single element is parsed as that element
					if (data is List<object> && ((List<object>)data).Count == 1) {
						data = ((List<object>)data)[0];
					}

					MethodInfo method = genericMethod.MakeGenericMethod(parameters);

					object[] arguments = new object[] { null, data, referenceCache, string.Empty };
					try { 
						method.Invoke(null, arguments);
					} 
					catch (ArgumentException) {
					}
					return arguments[0];
				}

			} catch (InvalidCastException) {
				return null;
			}

			return null;
		}

		
		/// <summary>
		/// data must be a List&lt;object&gt;; each element goes through ParseByType, so arrays of
		/// collections or of arrays recurse.
		/// </summary>
		public static object ParseArrayNonGeneric(Type t, object data, CMSReferenceCache referenceCache)
		{
			List<object> arr = data as List<object>;
			object al = Array.CreateInstance(t, arr.Count);
			int i_arr = 0;
			foreach (var obj in arr) {	
				((Array)(al)).SetValue(ParseByType(t, obj, referenceCache), i_arr++);	
			}
			
			return al;
		}
		
		/// <summary>
		/// Typed counterpart of ParseArrayNonGeneric with the same input rule, for callers that
		/// know T at compile time.
		/// </summary>
		public static T[] ParseArray<T>(object data, CMSReferenceCache referenceCache)
		{
			List<object> arr = data as List<object>;
			T[] a = new T[arr.Count];
			int i_arr = 0;
			foreach (var obj in arr) {	
				a[i_arr++] = (T)ParseByType(typeof(T), obj, referenceCache);	
			}
			
			return a;
		}
		
		/// <summary>
		/// Whole numbers arrive as long and others as double, so 3 gives 3f and 2.5 gives 2.5f; any
		/// other type throws InvalidCastException.
		/// </summary>
		public static float ParseFloat(object obj)
		{
			if (obj is long) {
				return (float)Convert.ToDouble(obj);
			}

			return (float)(double)obj;
		}
		
		static object ParseDateTime(object obj)
		{
			return DateTime.Parse((string)obj);
		}
		
		/// <summary>
		/// Every element must be a string or null; anything else throws InvalidCastException.
		/// </summary>
		static string[] ParseStringArray(object objArray)
		{
			List<object> arr = objArray as List<object>;
			string[] a = new string[arr.Count];
			int i_arr = 0;
			foreach (var obj in arr) {
				a[i_arr++] = (string)obj;
			}
			return a;
		}

	}
}
