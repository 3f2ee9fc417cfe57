/*
 * Returns the whole response body as a raw string without parsing it, and ignores the requested
 * type. Serializing and the generic read both throw NotSupportedException.
 */
using System;
using System.IO;

namespace Rennelor.Tools.Net
{
    public class DefaultContentTypeHandler : IContentTypeHandler
    {
        public byte[] Serialize(Object content)
        {
            throw new NotSupportedException();
        }

        public Object Deserialize(Stream stream, Type type)
        {
			string jsonString;
			Object deserializedObj;
			// Disposing the reader also closes the stream that was passed in.
			using (StreamReader reader = new StreamReader(stream))
			{
				jsonString = reader.ReadToEnd();
				deserializedObj = jsonString;
			}

            return deserializedObj;
        }

        public TContent Deserialize<TContent>(Stream stream)
        {
            throw new NotSupportedException();
        }
    }
}
