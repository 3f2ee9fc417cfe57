/*
 * Converts objects to and from JSON with Json.NET. Serialize encodes the JSON text as UTF-8 bytes,
 * and both Deserialize forms read the whole stream into a string before converting it to the
 * requested type.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Rennelor.Tools.Net
{
    public class JsonContentTypeHandler : IContentTypeHandler
    {
        public byte[] Serialize(Object content)
        {
            string jsonString = JsonConvert.SerializeObject(content);
            return Encoding.UTF8.GetBytes(jsonString);
        }

        public Object Deserialize(Stream stream, Type type)
        {
            string jsonString;
            Object deserializedObj;
            // Disposing the reader closes the caller's stream as well.
            using (StreamReader reader = new StreamReader(stream))
            {
                jsonString = reader.ReadToEnd();
                deserializedObj = JsonConvert.DeserializeObject(jsonString, type);
            }

            return deserializedObj;
        }

        public TContent Deserialize<TContent>(Stream stream)
        {
            return (TContent)Deserialize(stream, typeof(TContent));
        }
    }
}
