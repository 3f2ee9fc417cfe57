/*
 * Base fields shared by network requests: method, URI, body, and attempt and retry counters that
 * start at zero.
 */
using System;

namespace Unicorn.Net
{
    public abstract class Request
    {
        public string Method;
        public string Uri;
        public Object Content;
        public int Attempts = 0;
        public int AutomaticRetryCount = 0;
        public int MaxRetryCount = 0;
    }
}
