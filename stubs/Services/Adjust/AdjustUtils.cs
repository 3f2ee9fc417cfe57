// Stand-in for the Adjust SDK's JSON helpers (com.adjust.sdk: JSON, JSONNode, AdjustUtils) that the
// SDK callback classes in src/com/adjust/sdk parse with; the parsing is handed to Newtonsoft.Json.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace com.adjust.sdk
{
	public class JSONNode
	{
		internal readonly JToken Token;

		internal JSONNode(JToken token)
		{
			Token = token;
		}

		/// <summary>The member of that name, or null when there is none or this is not an object.</summary>
		public JSONNode this[string key]
		{
			get
			{
				JObject obj = Token as JObject;
				JToken value;
				return obj != null && obj.TryGetValue(key, out value) ? new JSONNode(value) : null;
			}
		}

		/// <summary>This node when it is an object, else null.</summary>
		public JSONNode AsObject
		{
			get { return Token is JObject ? this : null; }
		}
	}

	public static class JSON
	{
		/// <summary>Parses JSON text; null for null or malformed input.</summary>
		public static JSONNode Parse(string json)
		{
			if (json == null)
			{
				return null;
			}
			try
			{
				return new JSONNode(JToken.Parse(json));
			}
			catch (JsonException)
			{
				return null;
			}
		}
	}

	public static class AdjustUtils
	{
		public const string KeyAdid = "adid";
		public const string KeyMessage = "message";
		public const string KeyTimestamp = "timestamp";
		public const string KeyEventToken = "eventToken";
		public const string KeyWillRetry = "willRetry";
		public const string KeyJsonResponse = "jsonResponse";

		/// <summary>The member's value as text, or null when it is missing or null.</summary>
		public static string GetJsonString(JSONNode node, string key)
		{
			JSONNode value = node[key];
			if (value == null || value.Token.Type == JTokenType.Null)
			{
				return null;
			}
			return value.Token.Type == JTokenType.String ? (string)value.Token : value.Token.ToString(Formatting.None);
		}

		/// <summary>Copies an object's members into the dictionary as plain values (MiniJSON shapes).</summary>
		public static void WriteJsonResponseDictionary(JSONNode obj, Dictionary<string, object> dictionary)
		{
			if (obj == null || !(obj.Token is JObject))
			{
				return;
			}
			foreach (KeyValuePair<string, JToken> member in (JObject)obj.Token)
			{
				dictionary[member.Key] = MiniJSON.Json.Deserialize(member.Value.ToString(Formatting.None));
			}
		}

		public static string GetJsonResponseCompact(Dictionary<string, object> dictionary)
		{
			return dictionary == null ? string.Empty : JsonConvert.SerializeObject(dictionary, Formatting.None);
		}
	}
}
