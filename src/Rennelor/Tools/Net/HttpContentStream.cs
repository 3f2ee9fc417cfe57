/*
 * Keeps a static map from content-type strings to handlers and uses it to turn an HTTP response
 * body into an object. DeserializeResponse reads the response stream and, when ContentEncoding is
 * "gzip", wraps it in a decompressing stream. It reads string results directly as text. For other
 * types it picks a handler with GetHandler using the response's ContentType and passes the stream
 * to it. Register handlers before any response arrives, or the default handler will be used for
 * those types.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO.Compression;

namespace Rennelor.Tools.Net
{
	/// <summary>
	/// Class of static methods to select handlers for serializing and deserializing various types of HTTP content.
	/// </summary>
	public static class HttpContentStream
	{
		private static Dictionary<string, IContentTypeHandler> ms_contentTypeHandlers = new Dictionary<string, IContentTypeHandler>();

		public static void RegisterContentTypeHandler(string contentType, IContentTypeHandler handler)
		{
			// A duplicate registration throws instead of replacing the handler, so each content
			// type keeps the first handler registered for it.
			if (ms_contentTypeHandlers.ContainsKey(contentType))
			{
				throw new Exception("Content type '" + contentType + "' is already registered!");
			}

			ms_contentTypeHandlers[contentType] = handler;
		}

		public static IContentTypeHandler GetHandler(string contentType)
		{
			// The lookup matches the whole header value exactly, so "application/json;
			// charset=utf-8" finds a handler only if it was registered in that exact form. A miss
			// creates a new default handler on every call.
			if (!ms_contentTypeHandlers.ContainsKey(contentType))
			{
				// use default
				return new DefaultContentTypeHandler();
			}
			else
			{
				return ms_contentTypeHandlers[contentType];
			}
		}

		public static object DeserializeResponse(HttpWebResponse httpWebResponse, Type type)
		{
			using (var responseStream = httpWebResponse.GetResponseStream())
			{
				if (responseStream != null)
				{
					var outputStream = responseStream;

					// handle gzip
					var isGzip = (httpWebResponse.ContentEncoding == "gzip");
					if (isGzip)
						outputStream = new GZipStream(responseStream, CompressionMode.Decompress);

					// String results skip the handlers entirely. StreamReader reads the stream,
					// decompressed if it was gzip, to the end.
					if (type == typeof(string)) // special case for response as a string
					{
						var streamReader = new System.IO.StreamReader(outputStream);
						return streamReader.ReadToEnd();
					}

					var contentTypeHandler = GetHandler(httpWebResponse.ContentType);
					return contentTypeHandler.Deserialize(outputStream, type);
				}
				else
				{
					return null;
				}
			}
		}
	}
}
