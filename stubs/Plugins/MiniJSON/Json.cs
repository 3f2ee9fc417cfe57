// Stand-in for the MiniJSON plugin (MiniJSON.Json): parsing and writing handed to Newtonsoft.Json,
// giving MiniJSON's shapes: Dictionary<string, object>, List<object>, long, double, string, bool, null.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MiniJSON
{
	public static class Json
	{
		/// <summary>Parses JSON text; null for null or malformed input.</summary>
		public static object Deserialize(string json)
		{
			if (json == null)
				return null;
			try
			{
				using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
					return ToPlain(JToken.ReadFrom(reader));
			}
			catch (JsonException)
			{
				return null;
			}
		}

		public static string Serialize(object obj)
		{
			return JsonConvert.SerializeObject(obj);
		}

		private static object ToPlain(JToken token)
		{
			switch (token.Type)
			{
				case JTokenType.Object:
					var dict = new Dictionary<string, object>();
					foreach (var p in (JObject)token)
						dict[p.Key] = ToPlain(p.Value);
					return dict;
				case JTokenType.Array:
					var list = new List<object>();
					foreach (var item in (JArray)token)
						list.Add(ToPlain(item));
					return list;
				case JTokenType.Integer:
					object v = ((JValue)token).Value;
					return v is long ? v : (object)(double)token;
				case JTokenType.Float:
					return (double)token;
				case JTokenType.Boolean:
					return (bool)token;
				case JTokenType.Null:
				case JTokenType.Undefined:
					return null;
				default:
					return (string)token;
			}
		}
	}
}
