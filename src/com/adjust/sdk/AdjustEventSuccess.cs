/*
 * Turns an event-tracking success, delivered as a JSON string, into typed properties. The
 * constructor reads the id, message, timestamp and event token through AdjustUtils and copies the
 * nested response object into JsonResponse, which can later be rebuilt from a string or serialized
 * back.
 */
using System.Collections.Generic;

namespace com.adjust.sdk {
    public class AdjustEventSuccess {
        public string Adid { get; set; }
        public string Message { get; set; }
        public string Timestamp { get; set; }
        public string EventToken { get; set; }
        public Dictionary<string, object> JsonResponse { get; set; }

        /// <summary>
        /// Leaves every property null, for callers that fill them in themselves.
        /// </summary>
        public AdjustEventSuccess() {
        }

        /// <summary>
        /// Input that fails to parse returns early and leaves every property null. The nested
        /// response is copied only when it is present and reads as an object; otherwise
        /// JsonResponse stays null while the string fields are already set.
        /// </summary>
        public AdjustEventSuccess(string jsonString) {
            var jsonObject = JSON.Parse(jsonString);
            if (jsonObject == null) {
                return;
            }

            Adid = AdjustUtils.GetJsonString(jsonObject, AdjustUtils.KeyAdid);
            Message = AdjustUtils.GetJsonString(jsonObject, AdjustUtils.KeyMessage);
            Timestamp = AdjustUtils.GetJsonString(jsonObject, AdjustUtils.KeyTimestamp);
            EventToken = AdjustUtils.GetJsonString(jsonObject, AdjustUtils.KeyEventToken);

            var jsonResponseNode = jsonObject[AdjustUtils.KeyJsonResponse];
            if (jsonResponseNode == null) {
                return;
            }

            var jsonResponseObject = jsonResponseNode.AsObject;
            if (jsonResponseObject == null) {
                return;
            }

            JsonResponse = new Dictionary<string, object>();
            AdjustUtils.WriteJsonResponseDictionary(jsonResponseObject, JsonResponse);
        }

        /// <summary>
        /// Replaces JsonResponse with a new dictionary filled from the given string; input that
        /// does not parse leaves the current JsonResponse in place.
        /// </summary>
        public void BuildJsonResponseFromString(string jsonResponseString) {
            var jsonObject = JSON.Parse(jsonResponseString);
            if (jsonObject == null) {
                return;
            }

            JsonResponse = new Dictionary<string, object>();
            AdjustUtils.WriteJsonResponseDictionary(jsonObject.AsObject, JsonResponse);
        }

        /// <summary>
        /// Serializes JsonResponse back to text through AdjustUtils, which also decides what a null
        /// JsonResponse produces.
        /// </summary>
        public string GetJsonResponse() {
            return AdjustUtils.GetJsonResponseCompact(JsonResponse);
        }
    }
}
