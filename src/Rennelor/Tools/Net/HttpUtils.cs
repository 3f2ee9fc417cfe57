/*
 * Sends GET, DELETE, POST and PUT requests with HttpWebRequest through a single lazily created
 * instance. Each public method builds and prepares its request on the calling thread. SendRequest
 * then hands the request to the thread pool, where ProcessRequest waits for the response,
 * deserializes it and decides whether it succeeded. Outcomes from ProcessRequest never reach the
 * caller's handlers directly: they are queued in a locked list and run only when some thread calls
 * CallPendingCallbacks, on that thread. Optional hooks let the caller adjust the request before it
 * is sent and inspect the response before it is deserialized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace Rennelor.Tools.Net
{
	[Rennelor.Library.LibraryInfo("HttpUtils", 1.2f, "Unicorn", "AB")]
	public class HttpUtils
	{
		public delegate void ErrorHandler(ErrorResult response);
		public delegate void PostProcessRequest(HttpWebRequest request, byte[] contentBytes);
		public delegate void PostProcessResponse(HttpWebResponse response);
		public delegate void RequestLoggedHandler(LoggingFlags loggingFlags, HttpLogItem logItem);
		public delegate void ResponseLoggedHandler(LoggingFlags loggingFlags, ErrorResult errorResult, HttpLogItem logItem);
		public delegate void SuccessHandler(object response);

		private enum HttpMethodType
		{
			Get = 0,
			Delete = 1,
			Post = 2,
			Put = 3,
		}

		[Flags]
		public enum LoggingFlags
		{
			None = 0,
			Local = 1,
			Remote = 2,
			RequestContent = 4,
			ResponseContent = 8,
			All = 15,
		}

		private const string kDeleteHttpMethod = "DELETE";
		private const string kDebugFilter = "HttpUtils";
		private const int kReadWriteTimeoutMs = 10000;
		private const string kContentExcluded = "...";

		private static HttpUtils m_instance;

		private Lockable<List<Action>> m_callbacksForCompletedRequests;

		public event RequestLoggedHandler OnRequestLogged;
		public event ResponseLoggedHandler OnResponseLogged;

		private HttpUtils()
		{
			m_callbacksForCompletedRequests = new Lockable<List<Action>>(new List<Action>());

			// ServicePointManager settings are process-wide, so creating the instance changes them
			// for every HttpWebRequest in the program. Turning off Expect100Continue stops POST
			// and PUT from waiting for a 100 Continue reply before they send the body.
			ServicePointManager.DefaultConnectionLimit = 50;
			ServicePointManager.Expect100Continue = false;
		}

		/// <summary>
		/// The instance is created on first access, and that first access also applies the
		/// connection settings in the constructor.
		/// </summary>
		public static HttpUtils Instance
		{
			get
			{
				if(m_instance == null)
				{
					m_instance = new HttpUtils();
				}
				return m_instance;
			}
		}

		public HttpLogger Logger { get; private set; }

		/// <summary>
		/// Logger stays null until this method is called.
		/// </summary>
		public void StartLogging()
		{
			Logger = new HttpLogger();
		}

		/// <summary>
		/// Copies and clears the queue under the lock, then invokes the copies outside the lock, so
		/// a callback can issue new requests. Callbacks queued in the meantime wait for the next
		/// call. Each callback runs once, in the order it was queued.
		/// </summary>
		public void CallPendingCallbacks()
		{
			List<Action> callbacks = null;
			m_callbacksForCompletedRequests.PerformWithLock(() =>
			{
				callbacks = new List<Action>(m_callbacksForCompletedRequests.Value);
				m_callbacksForCompletedRequests.Value.Clear();
			});

			foreach(Action pending in callbacks)
			{
				pending.Invoke();
			}
		}

		public void Get(string uri, Type responseType, HttpStatusCode expectedStatus, ErrorHandler errorCallback, int timeOutMs, PostProcessRequest postProcessRequest = null, PostProcessResponse postProcessResponse = null, SuccessHandler callback = null, LoggingFlags loggingFlags = LoggingFlags.All)
		{
			SendGetOrDeleteRequest(HttpMethodType.Get, uri, responseType, expectedStatus, errorCallback, timeOutMs, postProcessRequest, postProcessResponse, callback, loggingFlags);
		}

		public void Delete(string uri, Type responseType, HttpStatusCode expectedStatus, ErrorHandler errorCallback, int timeOutMs, PostProcessRequest postProcessRequest = null, PostProcessResponse postProcessResponse = null, SuccessHandler callback = null, LoggingFlags loggingFlags = LoggingFlags.All)
		{
			SendGetOrDeleteRequest(HttpMethodType.Delete, uri, responseType, expectedStatus, errorCallback, timeOutMs, postProcessRequest, postProcessResponse, callback, loggingFlags);
		}

		/// <summary>
		/// GET and DELETE send no body, so postProcessRequest receives null for the content bytes.
		/// </summary>
		private void SendGetOrDeleteRequest(HttpMethodType method, string uri, Type responseType, HttpStatusCode expectedStatus, ErrorHandler errorCallback, int timeOutMs, PostProcessRequest postProcessRequest, PostProcessResponse postProcessResponse, SuccessHandler callback, LoggingFlags loggingFlags)
		{
			HttpWebRequest request = CreateRequest(uri, timeOutMs);
			request.Method = GetHttpMethod(method);

			if(postProcessRequest != null)
			{
				postProcessRequest.Invoke(request, null);
			}

			LogRequest(loggingFlags, request, null, null);
			SendRequest(request, uri, responseType, expectedStatus, errorCallback, loggingFlags, postProcessRequest, postProcessResponse, callback);
		}

		public void Post(string uri, object content, string contentType, Type responseType, HttpStatusCode expectedStatus, ErrorHandler errorCallback, int timeOutMs, Dictionary<string, string> headers = null, PostProcessRequest postProcessRequest = null, PostProcessResponse postProcessResponse = null, SuccessHandler callback = null, LoggingFlags loggingFlags = LoggingFlags.All)
		{
			SendPostOrPutRequest(HttpMethodType.Post, uri, content, contentType, responseType, expectedStatus, errorCallback, timeOutMs, headers, postProcessRequest, postProcessResponse, callback, loggingFlags);
		}

		public void Put(string uri, object content, string contentType, Type responseType, HttpStatusCode expectedStatus, ErrorHandler errorCallback, int timeOutMs, Dictionary<string, string> headers, PostProcessRequest postProcessRequest = null, PostProcessResponse postProcessResponse = null, SuccessHandler callback = null, LoggingFlags loggingFlags = LoggingFlags.All)
		{
			SendPostOrPutRequest(HttpMethodType.Put, uri, content, contentType, responseType, expectedStatus, errorCallback, timeOutMs, headers, postProcessRequest, postProcessResponse, callback, loggingFlags);
		}

		private void SendPostOrPutRequest(HttpMethodType method, string uri, object content, string contentType, Type responseType, HttpStatusCode expectedStatus, ErrorHandler errorCallback, int timeOutMs, Dictionary<string, string> headers, PostProcessRequest postProcessRequest, PostProcessResponse postProcessResponse, SuccessHandler callback, LoggingFlags loggingFlags)
		{
			// This flag is cleared only when writing the body fails, and in that case the request
			// is never sent.
			bool sendRequest = true;

			HttpWebRequest request = CreateRequest(uri, timeOutMs);
			request.Method = GetHttpMethod(method);

			if(headers != null)
			{
				foreach(KeyValuePair<string, string> header in headers)
				{
					AddHeader(request, header.Key, header.Value);
				}
			}

			// When content is null, no body is sent and ContentLength and ContentType are left
			// unset.
			byte[] contentBytes = null;
			if(content != null)
			{
				contentBytes = SerializeContent(content, contentType);
			}

			// The hook runs after headers and serialization but before the bytes are written, so
			// it sees the final body and can still change headers.
			if(postProcessRequest != null)
			{
				postProcessRequest.Invoke(request, contentBytes);
			}

			if(contentBytes != null)
			{
				// A WebException raised here is reported to errorCallback synchronously rather
				// than queued, and is then swallowed. Any other exception is reported and
				// rethrown. When there is no errorCallback, both kinds are swallowed and the
				// request is dropped.
				try
				{
					AddContent(request, contentBytes, contentType);
				}
				catch(Exception ex)
				{
					UnityEngine.Debug.LogWarning("Exception adding data to request: " + ex);

					if(errorCallback != null)
					{
						if(ex is WebException)
						{
							if(request != null && request.ServicePoint != null)
							{
								// Closes the pooled connections in this request's group so the
								// failed connection is not reused.
								request.ServicePoint.CloseConnectionGroup(request.ConnectionGroupName);
							}

							ErrorResult errorResult = new ErrorResult();
							errorResult.Type = ErrorResult.ErrorType.WebException;
							errorResult.WebExceptionStatus = ((WebException)ex).Status;

							LogResponse(loggingFlags, request, null, errorResult, null, -1);
							errorCallback.Invoke(errorResult);
						}
						else
						{
							UnityEngine.Debug.LogError("An exception occured whilst adding content to a request!:" + ex);

							ErrorResult errorResult = new ErrorResult();
							errorResult.Type = ErrorResult.ErrorType.UnhandledException;
							errorResult.Exception = ex;

							LogResponse(loggingFlags, request, null, errorResult, null, -1);
							errorCallback.Invoke(errorResult);
							throw;
						}
					}

					sendRequest = false;
				}
			}

			LogRequest(loggingFlags, request, null, content);

			if(sendRequest)
			{
				SendRequest(request, uri, responseType, expectedStatus, errorCallback, loggingFlags, postProcessRequest, postProcessResponse, callback);
			}
		}

		private void LogRequest(LoggingFlags loggingFlags, HttpWebRequest request, ErrorResult errorResult, object content)
		{
		}

		private void LogResponse(LoggingFlags loggingFlags, HttpWebRequest request, HttpWebResponse webResponse, ErrorResult errorResult, object content, int duration)
		{
		}

		/// <summary>
		/// Keeps content only when one of testFlags is set in loggingFlags and otherwise
		/// substitutes kContentExcluded; null stays null. For example, loggingFlags
		/// Local|RequestContent (5) tested against ResponseContent (8) gives 5 &amp; 8 = 0, so the
		/// marker is returned.
		/// </summary>
		private static object BuildLoggedContent(LoggingFlags loggingFlags, LoggingFlags testFlags, object content)
		{
			object loggedContent = content;
			if(loggedContent != null)
			{
				loggedContent = (loggingFlags & testFlags) == 0 ? kContentExcluded : content;
			}
			return loggedContent;
		}

		private static void AddHeader(HttpWebRequest request, string key, string value)
		{
			request.Headers[key] = value;
		}

		/// <summary>
		/// A string is sent as UTF-8 whatever contentType says; any other object is serialized by
		/// the handler that HttpContentStream returns for contentType.
		/// </summary>
		private byte[] SerializeContent(object content, string contentType)
		{
			byte[] contentBytes = null;
			if(content.GetType() == typeof(string))
			{
				contentBytes = System.Text.Encoding.UTF8.GetBytes(content as string);
			}
			else
			{
				IContentTypeHandler handler = HttpContentStream.GetHandler(contentType);
				contentBytes = handler.Serialize(content);
			}
			return contentBytes;
		}

		private void AddContent(HttpWebRequest request, byte[] contentBytes, string contentType)
		{
			// ContentLength and ContentType have to be set before GetRequestStream opens the body,
			// because HttpWebRequest rejects changes to them once writing has started.
			request.ContentLength = contentBytes.Length;
			request.ContentType = contentType;

			using(Stream stream = request.GetRequestStream())
			{
				if(stream != null)
				{
					stream.Write(contentBytes, 0, contentBytes.Length);
					stream.Close();
				}
				else
				{
					// This exception reaches the catch in SendPostOrPutRequest, which treats it as
					// an unhandled error.
					throw new Exception("Unable to create request stream!");
				}
			}
		}

		private void SendRequest(HttpWebRequest request, string uri, Type responseType, HttpStatusCode expectedStatus, ErrorHandler errorCallback, LoggingFlags loggingFlags, PostProcessRequest postProcessRequest = null, PostProcessResponse postProcessResponse = null, SuccessHandler callback = null)
		{
			// Returns at once; the request is completed on a thread-pool thread, and its outcome,
			// including any failure, surfaces only through queued callbacks.
			ThreadPool.QueueUserWorkItem(state => ProcessRequest(request, uri, responseType, expectedStatus, errorCallback, loggingFlags, postProcessResponse, callback));
		}

		private void ProcessRequest(HttpWebRequest request, string uri, Type responseType, HttpStatusCode expectedStatus, ErrorHandler errorCallback, LoggingFlags loggingFlags, PostProcessResponse postProcessResponse, SuccessHandler callback)
		{
			object responseContent = null;

			// Acts as a watchdog for request.Timeout. It first fires 50 ms after the timeout and
			// then every 50 ms, aborting the request each time until a response has arrived, at
			// which point it stops. With a Timeout of 5000 the first check comes at 5050 ms.
			System.Timers.Timer timer = new System.Timers.Timer();
			timer.Interval = request.Timeout + 50;
			timer.AutoReset = true;

			try
			{
				DateTime startTime = DateTime.UtcNow;

				timer.Elapsed += (sender, args) =>
				{
					timer.Interval = 50;
					if(request != null)
					{
						if(!request.HaveResponse)
						{
							request.Abort();
						}
						else
						{
							timer.Stop();
						}
					}
				};
				// With an infinite timeout the timer is created but never started, so nothing
				// aborts the request.
				if(request.Timeout != Timeout.Infinite)
				{
					timer.Start();
				}

				// Blocks this pool thread; an abort by the timer surfaces here as a WebException.
				using(WebResponse response = request.GetResponse())
				{
					TimeSpan elapsed = DateTime.UtcNow - startTime;
					int duration = (int)elapsed.TotalMilliseconds;

					if(response != null)
					{
						HttpWebResponse httpResponse = (HttpWebResponse)response;

						if(postProcessResponse != null)
						{
							postProcessResponse.Invoke(httpResponse);
						}

						// The body is deserialized before the status is checked, so an unexpected
						// status still passes its deserialized body to errorCallback as
						// HttpResponse.
						responseContent = HttpContentStream.DeserializeResponse(httpResponse, responseType);

						// Only an exact match with expectedStatus counts as success. For example,
						// when 201 Created is expected, a 200 OK reply goes to errorCallback as an
						// HttpError.
						if(httpResponse.StatusCode == expectedStatus)
						{
							if(callback != null)
							{
								// The lambda captures responseContent, and the callback runs later
								// on whichever thread calls CallPendingCallbacks.
								QueueCallback(() => callback.Invoke(responseContent));
							}
							LogResponse(loggingFlags, request, httpResponse, null, responseContent, duration);
						}
						else
						{
							ErrorResult errorResult = new ErrorResult();
							errorResult.Type = ErrorResult.ErrorType.HttpError;
							errorResult.HttpStatusCode = httpResponse.StatusCode;
							errorResult.HttpResponse = responseContent;

							if(errorCallback != null)
							{
								QueueCallback(() => errorCallback.Invoke(errorResult));
							}
							LogResponse(loggingFlags, request, httpResponse, errorResult, responseContent, duration);
						}
					}
				}
			}
			catch(WebException ex)
			{
				// Response is null for failures that get no HTTP reply, such as timeouts or name
				// resolution errors; error statuses that GetResponse raises arrive here with
				// Response set.
				HttpWebResponse errorResponse = (HttpWebResponse)ex.Response;

				ErrorResult errorResult = new ErrorResult();
				errorResult.Type = ErrorResult.ErrorType.WebException;
				// On .NET a refused or unreachable connection is reported as UnknownError around an
				// HttpRequestException; it is the connection failure the retry and offline rules expect.
				errorResult.WebExceptionStatus = ex.Status == WebExceptionStatus.UnknownError && ex.InnerException is System.Net.Http.HttpRequestException ? WebExceptionStatus.ConnectFailure : ex.Status;
				errorResult.Exception = ex;

				responseContent = null;

				// When there is a reply, the error is reclassified as HttpError and its body is
				// read as raw text, not deserialized through responseType as on the success path.
				if(errorResponse != null)
				{
					errorResult.Type = ErrorResult.ErrorType.HttpError;
					errorResult.HttpStatusCode = errorResponse.StatusCode;

					try
					{
						using(StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
						{
							responseContent = reader.ReadToEnd();
							errorResult.HttpResponse = responseContent;
						}
					}
					catch(Exception readEx)
					{
						// A failed body read is only logged, and the error result is still
						// delivered, without HttpResponse.
						ReportHttpThreadError(readEx, uri, "Unable to read error response body.");
					}
				}

				if(loggingFlags != LoggingFlags.None)
				{
					LogResponse(loggingFlags, request, errorResponse, errorResult, responseContent, 0);
				}

				if(errorCallback != null)
				{
					QueueCallback(() => errorCallback.Invoke(errorResult));
				}
			}
			catch(Exception ex)
			{
				// Catches any other failure on the worker thread, including deserialization or
				// hook failures, so that no exception escapes the pool thread.
				ErrorResult errorResult = new ErrorResult();
				errorResult.Type = ErrorResult.ErrorType.UnhandledException;
				errorResult.Exception = ex;

				if(loggingFlags != LoggingFlags.None)
				{
					LogResponse(loggingFlags, request, null, errorResult, responseContent, 0);
				}

				ReportHttpThreadError(ex, uri);

				if(errorCallback != null)
				{
					QueueCallback(() => errorCallback.Invoke(errorResult));
				}
			}
			finally
			{
				// The timer is disposed on every path, so the watchdog stops even when GetResponse
				// threw before any response arrived.
				timer.Dispose();
			}
		}

		private static void ReportHttpThreadError(Exception e, string uri, string errorDescription = null)
		{
			UnityEngine.Debug.LogError("Caught exception when requesting " + uri + " on Http thread: " + e.ToString());
			if(errorDescription != null)
			{
				UnityEngine.Debug.LogWarning("Error description: " + errorDescription);
			}
		}

		private static HttpWebRequest CreateRequest(string uri, int timeOutMs)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
			// Timeout bounds GetResponse and GetRequestStream, while ReadWriteTimeout, fixed at 10
			// seconds, bounds each read or write on the streams.
			request.Timeout = timeOutMs;
			request.ReadWriteTimeout = kReadWriteTimeoutMs;
			return request;
		}

		private static string GetHttpMethod(HttpMethodType method)
		{
			switch(method)
			{
				case HttpMethodType.Get:
					return "GET";
				case HttpMethodType.Delete:
					return kDeleteHttpMethod;
				case HttpMethodType.Post:
					return "POST";
				case HttpMethodType.Put:
					return "PUT";
				default:
					// Reached only for a value outside the four members, such as a cast integer.
					throw new Exception("HTTP method '" + method + "' is unsupported!");
			}
		}

		/// <summary>
		/// Pool threads call this method; the lock stops concurrent Adds from corrupting the list
		/// and from racing the copy-and-clear in CallPendingCallbacks.
		/// </summary>
		private void QueueCallback(Action callback)
		{
			m_callbacksForCompletedRequests.PerformWithLock(() =>
			{
				m_callbacksForCompletedRequests.Value.Add(callback);
			});
		}
	}
}
