using System.Collections.Generic;
using UnityEngine;

namespace Swrve
{
    public static class CrossPlatformUtils
    {
        /**
         * Return a www object for a given url. Do not use this if the call requires a callback/coroutine (e.g. downloading binary data for the Talk API).
         */
        public static WWW MakeWWW(string url, byte[] encodedData, Dictionary<string,string> headers)
        {
            // Constructing WWW starts the request at once. Passing non-null encodedData makes it a
            // POST carrying the given headers.
            WWW www = null;
            www = new WWW(url, encodedData, headers);           
            return www;
        }   
    }
}
