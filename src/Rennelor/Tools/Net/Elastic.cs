/*
 * Forwards Unity console messages and HTTP log items to a remote logging endpoint as JSON
 * telemetry events. Init stores the Config and subscribes HandleLog to
 * Application.logMessageReceived. Each event is wrapped in a TelemetryEvent that carries the
 * device, session and platform from that config, then posted with basic authentication. Sending is
 * fire-and-forget: errors are ignored and exceptions are swallowed, so logging does not disturb
 * the caller.
 */
using System;
using System.Net;
using System.Text;
using Rennelor;
using Rennelor.Library;
using Rennelor.Tools.Net;
using Newtonsoft.Json;
using UnityEngine;

namespace Rennelor.Tools.Net
{
    public static class Elastic
    {
        public class Config
        {
            public string Url { get; set; }
            public string DeviceId { get; set; }
            public string SessionId { get; set; }
            public string Platform { get; set; }
            public string UserName { get; set; }
            public string Password { get; set; }
        }
        
        static Elastic() {}
        
        private static Config _config;
        private static bool _initialised;

        public static void Init(Config config)
        {
            // Repeat calls are ignored, so the first config stays in effect and HandleLog is
            // subscribed only once.
            if (_initialised)
            {
                return;
            }

            _config = config;
            Application.logMessageReceived += HandleLog;

            _initialised = true;
        }

        public static void Send(HttpLogItem logItem)
        {
            // HTTP log items are dropped until Init has run.
            if (!_initialised)
            {
                return;
            }
            
            TelemetryEvent data = new TelemetryEvent("HttpLogs", logItem.Type.ToString(), new HttpEvent(logItem));
            Send(data);
        }

        public static void HandleLog(string message, string stackTrace, LogType type)
        {
            // Stack traces are kept only for error, assert and exception types; plain logs and
            // warnings are sent without one.
            if (type == LogType.Log || type == LogType.Warning)
            {
                stackTrace = null;
            }
            
            TelemetryEvent eventData = new TelemetryEvent("ConsoleLogs", type.ToString(), new ConsoleEvent { Message = message, StackTrace = stackTrace, });
            Send(eventData);
        }

        private static void Send(TelemetryEvent data)
        {
            // Without a config there is no endpoint and no credentials, so the event is dropped.
            if (_config == null)
            {
                return;
            }
            
            try
            {
                // The path embeds the current UTC date in yyyy.MM.dd form, so each day's events go
                // to a separate dated path under the configured Url.
                string url = _config.Url + "/unicorn-client-logs-" + $"{DateTime.UtcNow:yyyy.MM.dd}" + "/logevent";
                // Builds an HTTP Basic Authorization value by Base64-encoding "UserName:Password"
                // in the platform default encoding.
                string authentication = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(_config.UserName + ":" + _config.Password));
            
                var headers = new System.Collections.Generic.Dictionary<string, string>();
                headers.Add("Authorization", authentication);
            
                // Expects 201 Created, uses a 10-second timeout and sets no HttpUtils logging
                // flags.
                HttpUtils.Instance.Post
                (
                    url,
                    data,
                    "application/json",
                    typeof(HttpEvent),
                    HttpStatusCode.Created,
                    (result) => { }, // ignore errors as async won't be able to find the origin to handle it
                    10000,
                    headers,
                    null,
                    null,
                    null,
                    HttpUtils.LoggingFlags.None
                );
            }
            catch
            {
                // ignored, cannot let telemetry logging crash the progam
            }
        }

        private class TelemetryEvent
        {
            /// <summary>
            /// Stamps each event with the config's identifiers and with the UTC time at
            /// construction, so the config must already be set.
            /// </summary>
            public TelemetryEvent(string source, string name, object data)
            {
                LogSource = source;
                EventName = name;
                DeviceId = _config.DeviceId;
                SessionId = _config.SessionId;
                Platform = _config.Platform;
                Timestamp = DateTime.UtcNow;
                Data = data;
            }
            
            public string LogSource { get; set;  }
            
            public string EventName { get; set;  }
            
            public object Data { get; set; }
            
            public string DeviceId { get; set; }
            
            public string SessionId { get; set; }
            
            public string Platform { get; set; }
            
            public DateTime Timestamp { get; set; }
        }
        
        // only used by telemetry logging
        private class HttpEvent
        {
            public HttpEvent(HttpLogItem logItem)
            {
                // A null log item yields an event with every field left at its default.
                if (logItem != null)
                {
                    Uri = logItem.Uri != null ? logItem.Uri.ToString() : null;
                    Method = logItem.Method;
                    Headers = logItem.Headers;
                    // Content is serialised to a JSON string here, so it travels as text nested
                    // inside the outer event's JSON.
                    Content = logItem.Content != null ? JsonConvert.SerializeObject(logItem.Content) : null;
                    ErrorResult = logItem.ErrorResult != null ? logItem.ErrorResult.ToString() : null;
                    StatusCode = logItem.StatusCode;
                }
            }
            
            public string Uri { get; set; }
            
            public string Method { get; set; }
            
            public string Headers { get; set; }
            
            public string Content { get; set; }
            
            public string ErrorResult { get; set; }
            
            public int StatusCode { get; set; }
            
            public int ResponseTimeMs { get; set; }
        }
        
        // only used by telemetry logging
        private class ConsoleEvent
        {
            public string Message { get; set; }
            
            public string StackTrace { get; set; }
        }
    }
}
