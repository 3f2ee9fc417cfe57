using System;
using System.IO;

namespace Rennelor.Tools.Net
{
	/// <summary>
	/// Turns HTTP content of one content type into bytes and back; HttpContentStream picks the
	/// handler registered for a response's content type.
	/// </summary>
	public interface IContentTypeHandler
	{
		byte[] Serialize(Object content);
		Object Deserialize(Stream stream, Type type);
		TContent Deserialize<TContent>(Stream stream);
	}
}
