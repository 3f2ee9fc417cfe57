/*
 * Turns a successful tracking session, delivered as a JSON string, into typed properties. The
 * constructor reads the id, message and timestamp through AdjustUtils and copies the nested
 * response object into JsonResponse, which can later be rebuilt from a string or serialized back.
 */
using System.Collections.Generic;

namespace com.adjust.sdk {
    public class AdjustSessionSuccess {
        public string Adid { get; set; }
        public string Message { get; set; }
        public string Timestamp { get; set; }
        public Dictionary<string, object> JsonResponse { get; set; }

        public AdjustSessionSuccess() {
        }

        /// <summary>
        /// Unparseable input returns early with every property null. JsonResponse is set only when
        /// the nested node exists and reads as an object; otherwise it stays null after the string
        /// fields are filled.
        /// </summary>
        public AdjustSessionSuccess(string jsonString) {
            var jsonObject = JSON.Parse(jsonString);
            if (jsonObject == null) {
                return;
            }

            Adid = AdjustUtils.GetJsonString(jsonObject, AdjustUtils.KeyAdid);
            Message = AdjustUtils.GetJsonString(jsonObject, AdjustUtils.KeyMessage);
            Timestamp = AdjustUtils.GetJsonString(jsonObject, AdjustUtils.KeyTimestamp);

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
        /// Swaps in a new JsonResponse built from the string; if parsing fails, the previous
        /// dictionary is kept.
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
