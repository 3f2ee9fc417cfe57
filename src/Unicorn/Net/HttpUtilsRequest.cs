/*
 * Holds one HTTP call's reply type, callbacks, expected status (OK by default), authorisation
 * flag, id, start time and a 1000 ms default timeout.
 */
using System;
using System.Net;
using Rennelor.Tools.Net;

namespace Unicorn.Net
{
    public class HttpUtilsRequest : Request
    {
        public Type ResponseType;
        public HttpUtils.SuccessHandler Callback;
        public HttpUtils.ErrorHandler ErrorCallback;
        public HttpStatusCode ExpectedStatus = HttpStatusCode.OK;
        public bool Authorised = true;
        public string RequestId;
        public DateTime TimeStartedUtc;
        public int TimeOutMs = 1000;
    }
}
