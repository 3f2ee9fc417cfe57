/*
 * Turns a failed tracking session, delivered as a JSON string, into typed properties. The
 * constructor reads the id, message, timestamp and a retry flag through AdjustUtils and copies the
 * nested response object into JsonResponse, which can later be rebuilt from a string or serialized
 * back.
 */
using System;
using System.Collections.Generic;

namespace com.adjust.sdk {
    public class AdjustSessionFailure {
        public string Adid { get; set; }
        public string Message { get; set; }
        public string Timestamp { get; set; }
        public bool WillRetry { get; set; }
        public Dictionary<string, object> JsonResponse { get; set; }

        public AdjustSessionFailure() {
        }

        /// <summary>
        /// Unparseable input returns early, leaving the strings null and WillRetry false.
        /// JsonResponse is filled only when the nested node is present and reads as an object.
        /// </summary>
        public AdjustSessionFailure(string jsonString) {
            var jsonObject = JSON.Parse(jsonString);
            if (jsonObject == null) {
                return;
            }

            Adid = AdjustUtils.GetJsonString(jsonObject, AdjustUtils.KeyAdid);
            Message = AdjustUtils.GetJsonString(jsonObject, AdjustUtils.KeyMessage);
            Timestamp = AdjustUtils.GetJsonString(jsonObject, AdjustUtils.KeyTimestamp);
            // Convert.ToBoolean accepts "true" or "false" in any case and gives false for null;
            // any other text throws FormatException and ends construction.
            WillRetry = Convert.ToBoolean(AdjustUtils.GetJsonString(jsonObject, AdjustUtils.KeyWillRetry));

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
        /// Replaces JsonResponse with a new dictionary from the given string; text that does not
        /// parse leaves the current value untouched.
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
        /// Serialization, including the null JsonResponse case, is left to AdjustUtils.
        /// </summary>
        public string GetJsonResponse() {
            return AdjustUtils.GetJsonResponseCompact(JsonResponse);
        }
    }
}
