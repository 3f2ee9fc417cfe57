/*
 * Encodes and decodes message bodies with a gateway protocol serializer. Serialize writes into an
 * in-memory stream and returns its bytes, and the generic Deserialize casts the result of the
 * typed one.
 */
using System;
using System.IO;
using Rennelor.Tools.Net;
using Unicorn.Gateway.CompiledProtocol;

namespace Unicorn.Net
{
	internal class ProtobufContentTypeHandler : IContentTypeHandler
	{
		GatewayProtocolSerializer _serializer = new GatewayProtocolSerializer();

		public ProtobufContentTypeHandler()
		{}

		public byte[] Serialize(Object content)
		{
			byte[] b;
			using (var stream = new MemoryStream())
			{
				_serializer.Serialize(stream, content);

				b = stream.ToArray();
			}
			return b;
		}

		public Object Deserialize(Stream stream, Type type)
		{
			return _serializer.Deserialize(stream, null, type);
		}

		public TContent Deserialize<TContent>(Stream stream)
		{
			return (TContent)Deserialize(stream, typeof(TContent));
		}
	}
}
