/*
 * Builds plain-text records of HTTP traffic and appends them to a log file. ErrorResult records
 * whether a failure was an HTTP status error, a WebException or another exception. HttpLogItem
 * captures a request or a response through its two factory methods, both of which accept a null
 * request or response. Its ToString renders the item as a block with a heading, metadata lines,
 * HEADERS and CONTENT. HttpLogger picks one file per process start and appends each item's text to
 * it through WriteLogItem.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.IO;

namespace Rennelor.Tools.Net
{
	public class ErrorResult
	{
		public enum ErrorType
		{
			UnhandledException,
			HttpError,
			WebException
		}

		public ErrorResult.ErrorType Type;
		public HttpStatusCode HttpStatusCode;
		public object HttpResponse;
		public WebExceptionStatus WebExceptionStatus;
		public Exception Exception;

		public ErrorResult() { }

		/// <summary>
		/// This constructor always sets UnhandledException. HttpError and WebException results are
		/// built with the parameterless constructor and the public fields.
		/// </summary>
		public ErrorResult(Exception exception)
		{
			Type = ErrorType.UnhandledException;
			Exception = exception;
		}

		public override string ToString()
		{
			var result = string.Empty;

			// Enum values print as their names, so HttpError with NotFound gives "HTTP Error
			// (NotFound)". UnhandledException and any other value fall to the default text.
			switch (Type)
			{
				case ErrorResult.ErrorType.HttpError:
					result += "HTTP Error (" + HttpStatusCode + ")";
					break;
				case ErrorResult.ErrorType.WebException:
					result += "WebException (" + WebExceptionStatus + ")";
					break;
				default:
					result += "Unhandled exception!";
					break;
			}

			if (Exception != null)
				result += ": " + Exception.Message;

			return result;
		}
	}
}

namespace Rennelor.Tools.Net
{
	public class HttpLogItem
	{
		public HttpLogItem() { }

		public enum TypeId
		{
			Response,
			Request,
		}

		public TypeId Type { get; set; }
		public Uri Uri { get; set; }
		public string Method { get; set; }
		public string Headers { get; set; }
		public object Content { get; set; }
		public ErrorResult ErrorResult { get; set; }
		public int StatusCode { get; set; }
		public int ResponseTimeMs { get; set; }

		/// <summary>
		/// Request items leave StatusCode and ResponseTimeMs at 0, so ToString omits both lines. A
		/// null request leaves Uri, Method and Headers null.
		/// </summary>
		public static HttpLogItem BuildRequest(HttpWebRequest request, ErrorResult errorResult, object content)
		{
			var item = new HttpLogItem();
			item.Type = TypeId.Request;
			item.Uri = (request == null) ? null : request.RequestUri;
			item.Method = (request == null) ? null : request.Method;
			item.Headers = (request == null) ? null : SerializeHeaders(request.Headers);
			item.Content = content;
			item.ErrorResult = errorResult;
			item.StatusCode = 0;
			return item;
		}

		/// <summary>
		/// Headers come from the response, while Uri and Method come from the request. A null
		/// response gives StatusCode 0, which ToString then leaves out.
		/// </summary>
		public static HttpLogItem BuildResponse(HttpWebRequest request, HttpWebResponse response, ErrorResult errorResult, object content, int responseTimeMs)
		{
			var item = new HttpLogItem();
			item.Type = TypeId.Response;
			item.Uri = (request == null) ? null : request.RequestUri;
			item.Method = (request == null) ? null : request.Method;
			item.Headers = (response == null) ? null : SerializeHeaders(response.Headers);
			item.Content = content;
			item.ErrorResult = errorResult;
			item.StatusCode = (response == null) ? 0 : (int)response.StatusCode;
			item.ResponseTimeMs = responseTimeMs;
			return item;
		}

		public override string ToString()
		{
			var s = Type.ToString().ToUpper() + "\n";
			s += string.Format("* URI: {0}\n", Uri != null ? Uri.ToString() : "null");
			s += string.Format("* Method: {0}\n", Method ?? "null");
			if (ErrorResult != null)
				s += string.Format("* Error: {0}\n", ErrorResult.ToString());
			if (StatusCode != 0)
				s += string.Format("* Status Code: {0}\n", StatusCode);
			if (ResponseTimeMs > 0)
				s += string.Format("* Response Time (ms): {0}\n", ResponseTimeMs);

			// Headers already end each entry with a line break, so no separator is added here.
			if (Headers != null)
			{
				s += "HEADERS\n";
				s += Headers;
			}

			s += "CONTENT\n";
			if (Content != null)
			{
				var type = Content.GetType();
				s += string.Format("* Type: {0}\n", type);
				var serialized = SerializeToHumanReadable(Content);
				s += string.Format("* Data:\n{0}\n", serialized);
			}
			else
			{
				s += "* No content\n";
			}

			s += "\n";

			return s;
		}

		/// <summary>
		/// These names are compared without regard to case. Their values are replaced with
		/// "[redacted]", but the key names are still written.
		/// </summary>
		private static readonly string[] ms_sensitiveHeaders = { "Authorization", "Proxy-Authorization", "Cookie", "Set-Cookie" };

		private static string SerializeHeaders(WebHeaderCollection value)
		{
			var sb = new StringBuilder();
			foreach (string key in value.Keys)
			{
				var isSensitive = key != null && Array.Exists(ms_sensitiveHeaders, h => string.Equals(h, key, StringComparison.OrdinalIgnoreCase));
				sb.AppendLine(key + ": " + (isSensitive ? "[redacted]" : value[key]));
			}
			return sb.ToString();
		}

		private static string SerializeToHumanReadable(object content)
		{
			string s;

			try
			{
				// TypeNameHandling.Objects adds type names to the JSON objects, so the log shows
				// concrete types. A serialization failure is caught here and written as text with
				// the exception, so ToString does not throw.
				s = JsonConvert.SerializeObject(content, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects });
			}
			catch (Exception ex)
			{
				s = "Unserializable type: " + content.GetType().ToString() + " (" + ex.ToString() + ")";
			}

			return s;
		}
	}

	public class HttpLogger
	{
		private const string kFolderName = "HttpLogger";

		/// <summary>
		/// The file name combines UTC time to the minute with the process id. Two loggers created
		/// in one process within the same minute therefore append to the same file.
		/// </summary>
		public HttpLogger()
		{
			var dateTimeStr = DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm", CultureInfo.InvariantCulture);
			var fileNoPath = string.Format("{0} - {1}.txt", dateTimeStr, System.Diagnostics.Process.GetCurrentProcess().Id);
			var directory = Path.Combine(FileIO.GetPersistentDataPath(), kFolderName);

			if (!Directory.Exists(directory))
				Directory.CreateDirectory(directory);

			LogFile = Path.Combine(directory, fileNoPath);

			Console.Write("Logging HTTP traffic to: " + LogFile);
		}

		public string LogFile { get; private set; }

		public void Write(string output)
		{
			WriteLogFile(output);
		}

		public void WriteLogItem(HttpLogItem logItem)
		{
			Write(logItem.ToString());
		}

		private void WriteLogFile(string toWrite)
		{
			// AppendAllText creates the file if it is missing and opens and closes it on every
			// write. Each item ends with a blank line, which separates the entries.
			File.AppendAllText(LogFile, toWrite);
		}
	}
}
