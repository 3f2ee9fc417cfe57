/*
 * Posts an analytics byte payload from a coroutine on a host MonoBehaviour and reports the outcome
 * through a LoadDataResult callback. Success needs both a transport without error and a JSON reply
 * whose "status" field equals "success". The event count is passed through unchanged, so the
 * caller can tell how many events the batch carried.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Rennelor.Library;
using MiniJSON;
using UnityEngine;
using UnityEngine.Networking;

namespace Rennelor.Tools.Net
{
    [LibraryInfo("Connector", 1f, "Unicorn", "OBSOLETE, use Net tools instead - JQ")]
    public class Connector
    {
        public struct LoadDataResult
        {
            public bool m_success;
            public string m_url;
            public string m_data;
            public int m_numBatchEvents;

            public LoadDataResult(bool success, string url, string data, int numBatchEvents)
            {
                m_success = success;
                m_url = url;
                m_data = data;
                m_numBatchEvents = numBatchEvents;
            }

        }

        private static Connector m_instance;
        public static Connector Instance
        {
            get { return m_instance; }
        }

        private MonoBehaviour m_root;
        
        public Connector(MonoBehaviour rootBehaviour)
        {
            // Each new Connector replaces the static Instance, so Instance returns the most
            // recently constructed one.
            m_instance = this;
            m_root = rootBehaviour;
        }

        static Connector()
        {
        }
        
        public void SubmitAnalytic(string userAgent, string url, byte[] analyticsBufferToByteArray, int numEvents, Action<LoadDataResult> callback = null)
        {
            // StartCoroutine needs an active, enabled host; otherwise only an error is logged and
            // the callback is never invoked.
            if (m_root.isActiveAndEnabled)
            {
                m_root.StartCoroutine( SendAnalytic( userAgent, url, analyticsBufferToByteArray, numEvents, callback ) );
            }
            else
            {
                Debug.LogError("Root behaviour isn't enabled");
            }
        }

        private System.Collections.IEnumerator SendAnalytic(string userAgent, string url, byte[] analytic, int numberOfEvents, Action<LoadDataResult> callback = null)
        {
            Dictionary<string,string> analyticHeaders = new Dictionary<string, string> ();
            // Headers are added only while the device reports reachability; without them the
            // request is still created with the raw payload.
            if (Application.internetReachability != NetworkReachability.NotReachable) 
            {
                analyticHeaders.Add ("User-Agent", userAgent);
                analyticHeaders.Add( "Content-Type", "application/json; charset=UTF-8" );
            }

            UTF8Encoding encoding = new UTF8Encoding();

            WWW www = new WWW (url, analytic, analyticHeaders);   

            yield return www;

            var reqSuccess = (www.error == null);

            if (reqSuccess)
            {
                string responseJson = encoding.GetString(www.bytes, 0, www.bytes.Length);
                var response = Json.Deserialize(responseJson) as Dictionary<string, object>;
                // A reply of {"status":"failed"}, or JSON that is not an object, leaves reqSuccess
                // false even though the HTTP call itself succeeded.
                reqSuccess = response != null &&  response.ContainsKey("status") && response["status"].Equals("success");
            }
            else
            {
                Debug.LogWarning("SendAnalytic() - " + www.error + ", url - " + www.url); // analytics failed to send
            }

            // On failure the raw response text is still handed to the callback, alongside the
            // false flag.
            LoadDataResult result = new LoadDataResult (reqSuccess, url, www.text, numberOfEvents);

            callback?.Invoke ( result );
        }

    }
}
