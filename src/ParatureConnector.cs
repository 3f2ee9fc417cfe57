/*
 * Files a support ticket over an XML web API, using UnityWebRequest inside coroutines. FileTicket
 * first waits for a connection test, then looks up the customer by email, creating the customer or
 * updating its service level, and finally posts the ticket, storing the returned ids in static
 * properties. Each nested step runs through CoroutineEx, and reading its Value rethrows any
 * failure, so errors climb to the caller. The in-flight request is tracked so AbortFileTicket can
 * cancel it, and after an abort the next assignment of that property throws AbortedException.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Xml.Linq;
using System.Xml;
using UnityEngine;
using System.IO;
using UnityEngine.Networking;
using System.Text;
using Localisation;
using Assets.Parature;
using Rennelor;
using Unicorn.Gateway.CompiledProtocol;

public class ParatureConnector {

    /// <summary>
    /// Static, so the id lives on across connector instances; it is set by a lookup or a creation
    /// and read when the ticket XML is built.
    /// </summary>
    public static string CustomerId { get; private set; }
    /// <summary>
    /// Set from the id attribute of the Ticket element in the POST response, and read by the scene
    /// for its success message.
    /// </summary>
    public static string LastTicketId { get; private set; }

    private UnityWebRequest _currentRequest;
    /// <summary>
    /// Once set it stays true for this instance, and every later assignment of currentRequest
    /// throws.
    /// </summary>
    private bool _requestAborted;

    private readonly static string FirstName = "Wizard";
    private readonly static string LastName = "None";

    private const string FreetoplaySLA = "1";
    private const string MonetisedSLA = "14";

    /// <summary>
    /// Custom field ids for the ticket; each one becomes the id attribute of one Custom_Field
    /// element in CreateTicketXml.
    /// </summary>
    private const string kDescriptionField37 = "37";
    private const string kQuestionTypeField87 = "87";
    private const string kLanguageField220 = "220";
    private const string kSubjectField36 = "36";
    private const string kEmailField88 = "88";
    private const string kICategoryField189 = "189";
    private const string kPlatformField209 = "209";
    private const string kGenreField86 = "86";
    private const string kIssueTypeField221 = "221";
    private const string kSpecificPlatformField223 = "223";
    private const string kGeo2Field225 = "225";
    private const string kPlayerIdField993 = "993";
    private const string kUserOrFilenameField321 = "321";
    private const string kDeviceTypeField85 = "85";
    private const string kUserOrFilename2Field475 = "475";
    private const string kCountryField202 = "202";
    private const string kDeviceTypeField323 = "323";
    private const string kESRBVerifiedField33 = "33";

    private const string ProductCategoryId = "3026";
    private const string PlatformProductId = "3023";
    private const string GenreCategoryId = "1340";
    private const string IssueCategoryId = "3663";
    private const string ESRBValueId = "3025";
    private const string MobileSpecificId = "1964";

    private const string AmericaContinentId = "1332";
    private const string AfricaEuropeContinentId = "1331";
    private const string AsiaOceaniaContinentId = "1330";

    private const string LanguageDanish = "1287";
    private const string LanguageDutch = "1288";
    private const string LanguageUSEnglish = "1289";
    private const string LanguageFinnish = "1290";
    private const string LanguageFrench = "1291";
    private const string LanguageGerman = "1292";
    private const string LanguageItalian = "1293";
    private const string LanguageNorwegian = "1294";
    private const string LanguageSpanish = "1295";
    private const string LanguageSwedish = "1296";
    private const string LanguageUKEnglish = "1297";
    private const string LanguagePortugueseLatinAmerica = "1818";
    private const string LanguageRussian = "1819";

    /// <summary>
    /// Read from the user at each access, so a customer who is created or checked now gets 14 once
    /// the user has monetised and 1 otherwise.
    /// </summary>
    private static string ServiceLevelAgreement {
        get {
            return !MonoBehaviourSingleton<MainController>.Instance.User.HasMonetised() ?
                        FreetoplaySLA : MonetisedSLA;
        }
    }

    /// <summary>
    /// With these values, CheckThrowConnection polls at most 30 times, one real-time second apart.
    /// </summary>
    private readonly static float kNetworkPollingSeconds = 1.0f;
    private readonly static float kNetworkMaxTestTimeSeconds = 30.0f;
    private readonly static string ContentType = "application/xml; charset=utf-8";

    /// <summary>
    /// The setter stores the request before it checks the abort flag. After an abort, both storing
    /// a new request and clearing it to null throw AbortedException inside the running coroutine,
    /// where CoroutineEx captures it.
    /// </summary>
    private UnityWebRequest currentRequest { get {
            return _currentRequest;
        } set {
            _currentRequest = value;
            CheckThrowAbort();
        }
    }

    private MonoBehaviour _caller;

    /// <summary>
    /// caller hosts every nested coroutine this connector starts, so it must stay active until
    /// FileTicket finishes.
    /// </summary>
    public ParatureConnector(MonoBehaviour caller) {
        _caller = caller;
    }

    /// <summary>
    /// Must run through CoroutineEx or another wrapper that catches, because failures are thrown
    /// and not returned. Each step's Value is read only after yielding on its coroutine, and that
    /// read rethrows the step's exception, which ends this routine there.
    /// </summary>
    public IEnumerator FileTicket(string email, QuestionType questionType, string description) {

        var checkUrlRoutine = CoroutineEx<object>.StartCoroutine<object>(CheckThrowConnection(), _caller);
        yield return checkUrlRoutine.coroutine;
        Debug.Log(checkUrlRoutine.Value);

        var customerRoutine = CoroutineEx<object>.StartCoroutine<object>(PopulateCustomerData(email), _caller);
        yield return customerRoutine.coroutine;
        Debug.Log(customerRoutine.Value);

        // The ticket body needs a customer id attribute, so filing stops here without one.
        if (string.IsNullOrEmpty(CustomerId)) {
            throw new ParatureException("Unable to acquire Parature Customer Id and no previous exception thrown");
        }

        // The resource ends in & so that ConstructUrl can append the token as a further query
        // parameter.
        string ticketUrl = ConstructUrl("Ticket?_enforceRequiredFields_=false&");
        byte[] ticketRequestBody = XNodeToXDocumentBytes(CreateTicketXml(email, questionType, description));

        using (UnityWebRequest ticketRequest = new UnityWebRequest(ticketUrl, UnityWebRequest.kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(ticketRequestBody))) {
            // Tracking the request lets AbortFileTicket cancel it; the assignment also throws at
            // once if an abort has already happened.
            currentRequest = ticketRequest;

            ticketRequest.SetRequestHeader("Content-Type", ContentType);

            yield return ticketRequest.Send();

            // After an abort this clearing throws, so the response checks below are skipped.
            currentRequest = null;

            // A transport error or any HTTP status of 400 or more counts as a failure; the message
            // carries the status, the error and the response body.
            if (ticketRequest.isError || ticketRequest.responseCode >= 400) {
                throw new ParatureException(string.Format("Parature Ticket submission failed, reason: {0} {1}\n{2}", ticketRequest.responseCode, ticketRequest.error, ticketRequest.downloadHandler.text));
            }
            var responseXml = XDocument.Load(new StreamReader(new MemoryStream(ticketRequest.downloadHandler.data)));
            LastTicketId = responseXml.Element("Ticket").Attribute("id").Value;
        }

    }

    /// <summary>
    /// Can be called from another coroutine while a request is in flight. Abort ends the pending
    /// Send, and the flag makes the waiting routine throw AbortedException when it next sets
    /// currentRequest.
    /// </summary>
    public void AbortFileTicket() {
        _requestAborted = true;
        if (currentRequest != null) {
            try {
                // A request that has already been disposed throws ObjectDisposedException here; it
                // is ignored, and the flag set above still takes effect.
                currentRequest.Abort();
            } catch (ObjectDisposedException) {

            }
        }
    }

    private void CheckThrowAbort() {
        if (_requestAborted) {
            throw new AbortedException();
        }
    }

    /// <summary>
    /// Searches customers by email, and a null email becomes an empty search term. A total of 0
    /// leads to a new customer; otherwise the first Customer element supplies CustomerId and its
    /// service level is checked.
    /// </summary>
    private IEnumerator PopulateCustomerData(string email) {

        var lookupUrl = ConstructUrl(string.Format("Customer?Email={0}&", Uri.EscapeDataString(email ?? string.Empty)));

        using (UnityWebRequest lookupRequest = UnityWebRequest.Get(lookupUrl)) {
            currentRequest = lookupRequest;

            yield return lookupRequest.Send();

            currentRequest = null;

            if (lookupRequest.isError || lookupRequest.responseCode >= 400) {
                throw new ParatureException(string.Format("Parature Customer account query failed, reason: {0} {1}\n{2}", lookupRequest.responseCode, lookupRequest.error, lookupRequest.downloadHandler.text));
            }

            var responseXml = XDocument.Load(new StreamReader(new MemoryStream(lookupRequest.downloadHandler.data)));
            var entitiesElement = responseXml.Element("Entities");

            // total is compared as text, so only the exact string 0 leads to creation.
            if (entitiesElement.Attribute("total").Value == "0") {
                var createRoutine = CoroutineEx<object>.StartCoroutine<object>(CreateCustomer(email), _caller);
                yield return createRoutine.coroutine;
                Debug.Log(createRoutine.Value);
            } else {

                var customerElement = entitiesElement.Element("Customer");
                CustomerId = customerElement.Attribute("id").Value;

                var updateRoutine = CoroutineEx<object>.StartCoroutine<object>(CheckUpdateCustomer(customerElement), _caller);
                yield return updateRoutine.coroutine;
                Debug.Log(updateRoutine.Value);
            }
        }


    }

    /// <summary>
    /// Edits the lookup's Customer element in place and sends the whole element back with PUT. No
    /// request is made when the nested Sla id already matches ServiceLevelAgreement. Example: a
    /// stored id of 1 for a user who has monetised is changed to 14 and sent.
    /// </summary>
    private IEnumerator CheckUpdateCustomer(XElement customerElement) {
        
        var slaElement = customerElement.Element("Sla").Element("Sla");

        if (slaElement.Attribute("id").Value == ServiceLevelAgreement) {
            yield break;
        }

        slaElement.SetAttributeValue("id", ServiceLevelAgreement);
        // CustomerId must already be set by PopulateCustomerData before this URL is built.
        var updateUrl = ConstructUrl(string.Format("Customer/{0}?", CustomerId));


        using (UnityWebRequest updateRequest = UnityWebRequest.Put(updateUrl, XNodeToXDocumentBytes(customerElement))) {
            currentRequest = updateRequest;

            updateRequest.SetRequestHeader("Content-Type", ContentType);

            yield return updateRequest.Send();

            currentRequest = null;
            if (updateRequest.isError || updateRequest.responseCode >= 400) {
                throw new ParatureException(string.Format("Parature Customer Update failed, reason: {0} {1}\n{2}", updateRequest.responseCode, updateRequest.error, updateRequest.downloadHandler.text));
            }
        }

    }

    private IEnumerator CreateCustomer(string email) {

        // There are no other query parameters, so the resource ends in ? and the token becomes the
        // only one.
        string createUrl = ConstructUrl("Customer?");
        byte[] requestBody = XNodeToXDocumentBytes(CreateCustomerXml(email));

        using (UnityWebRequest createRequest = new UnityWebRequest(createUrl, UnityWebRequest.kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(requestBody))) {
            currentRequest = createRequest;

            createRequest.SetRequestHeader("Content-Type", ContentType);

            yield return createRequest.Send();

            currentRequest = null;

            if (createRequest.isError || createRequest.responseCode >= 400) {
                throw new ParatureException(string.Format("Parature Customer account creation failed, reason: {0} {1}\n{2}",
                    createRequest.responseCode, createRequest.error, createRequest.downloadHandler.text));
            }
            // The new customer's id comes from the response, not from the request.
            var responseXml = XDocument.Load(new StreamReader(new MemoryStream(createRequest.downloadHandler.data)));
            var customerElement = responseXml.Element("Customer");

            CustomerId = customerElement.Attribute("id").Value;
        }

    }

    /// <summary>
    /// The first test is forced with true, and later polls pass false to read that test's result.
    /// Only Error throws; a status still Undetermined after 30 seconds lets filing go on. Real-time
    /// waits ignore Time.timeScale.
    /// </summary>
    private static IEnumerator CheckThrowConnection() {
        float timePolling = 0.0f;
        ConnectionTesterStatus status = Network.TestConnection(true);
        while (status == ConnectionTesterStatus.Undetermined && timePolling < kNetworkMaxTestTimeSeconds) {
            yield return new WaitForSecondsRealtime(kNetworkPollingSeconds);
            timePolling += kNetworkPollingSeconds;
            status = Network.TestConnection(false);
        }
        if (status == ConnectionTesterStatus.Error) {
            throw new NoConnectionException();
        }
    }

    /// <summary>
    /// Wraps the node in a document with an XML declaration and serialises it as UTF-8 bytes for an
    /// upload body.
    /// </summary>
    private static byte[] XNodeToXDocumentBytes(XNode node) {
        XDocument doc = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), node);
        MemoryStream ms = new MemoryStream();
        XmlTextWriter writer = new XmlTextWriter(ms, Encoding.UTF8);
        doc.WriteTo(writer);
        writer.Flush();
        ms.Flush();

        // Encoding.UTF8 makes the writer emit a 3-byte byte order mark first. Copying from offset
        // 3 for Length minus 3 bytes drops it, and using Length rather than the buffer size leaves
        // out unused capacity.
        var buffer = ms.GetBuffer();
        byte[] returnBuffer = new byte[ms.Length - 3]; // Bodge encoding issue with additional 3 bytes
        Array.Copy(buffer, 3, returnBuffer, 0, returnBuffer.Length);

        return returnBuffer;
    }

    /// <summary>
    /// Builds a Ticket element that links to the customer through CustomerId and adds one
    /// Custom_Field per dictionary entry. The question type is sent as its numeric value, so
    /// BugReport becomes 635.
    /// </summary>
    private static XNode CreateTicketXml(string email, QuestionType questionType, string description) {

        var rootElement = new XElement("Ticket",
            new XElement("Ticket_Customer",
                new XAttribute("display-name", "Customer"),
                new XElement("Customer",
                    new XAttribute("id", CustomerId))));


        // Keys must be distinct, because the collection initializer calls Add, which throws on a
        // repeated key.
        Dictionary<string, string> customFields = new Dictionary<string, string>{
            { kGeo2Field225, GetContinentField225() },
            { kDescriptionField37, description },
            { kQuestionTypeField87, ((int)questionType).ToString() },
            { kLanguageField220, GetLanguageField220() },
            { kSubjectField36, "Fantastic Beasts API Ticket" },
            { kEmailField88, email },
            { kICategoryField189, ProductCategoryId },
            { kPlatformField209, PlatformProductId },
            { kGenreField86, GenreCategoryId },
            { kIssueTypeField221, IssueCategoryId },
            { kUserOrFilenameField321, SystemInfo.operatingSystem },
            { kDeviceTypeField85, GetDeviceTypeField85() },
            { kSpecificPlatformField223, GetSpecificPlatformField223() },
            { kPlayerIdField993, MonoBehaviourSingleton<MainController>.Instance.UnicornClient.UserId },
            { kUserOrFilename2Field475, MonoBehaviourSingleton<MainController>.Instance.User.GetProfileFullName() },
            { kCountryField202, GetCountryField202() },
            { kDeviceTypeField323, SystemInfo.deviceModel },
            { kESRBVerifiedField33, ESRBValueId }
        };

        foreach (var customField in customFields) {
            rootElement.Add(new XElement("Custom_Field",
                new XAttribute("id", customField.Key),
                new XText(customField.Value)));
        }

        return rootElement;
        
    }


    private static string GetSpecificPlatformField223() {
        return MobileSpecificId;
    }

    /// <summary>
    /// Joins the locale code and the standard time zone name with a semicolon.
    /// </summary>
    private static string GetCountryField202() {
        return Locale.LocaleCode + ";" + TimeZone.CurrentTimeZone.StandardName;
    }

    /// <summary>
    /// Picks a region from the whole-hour part of the current UTC offset, daylight saving included.
    /// UTC-5 gives America, UTC+1 gives Africa/Europe and UTC+9 gives Asia/Oceania. UTC+5:30
    /// truncates to 5, and UTC-12 falls outside both ranges, so both of these give Asia/Oceania.
    /// </summary>
    private static string GetContinentField225() {

        int offset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).Hours;
        if (offset >= -11 && offset <= -4) {
            return AmericaContinentId;
        } else if (offset >= -3 && offset <= 3) {
            return AfricaEuropeContinentId;
        } else {
            return AsiaOceaniaContinentId;
        }
    }

    private static string GetDeviceTypeField85() {
        return "1552";
    }

    /// <summary>
    /// Maps two-, three- and four-letter codes to language ids. English is split by full locale,
    /// and only en-GB gets the UK id. Portuguese maps to the Latin American id, and any unlisted
    /// code falls back to US English.
    /// </summary>
    private static string GetLanguageField220() {
        switch (Locale.LanguageCode) {
            case "da":
            case "dan":
                return LanguageDanish;
            case "nl":
            case "nld":
            case "dut":
                return LanguageDutch;
            case "en":
            case "eng":
            case "engs":
                if (Locale.LocaleCode == "en-GB") {
                    return LanguageUKEnglish;
                } else {
                    return LanguageUSEnglish;
                }
            case "fi":
            case "fin":
                return LanguageFinnish;
            case "fr":
            case "fra":
            case "fre":
            case "fras":
                return LanguageFrench;
            case "de":
            case "deu":
            case "ger":
            case "deus":
                return LanguageGerman;
            case "it":
            case "ita":
            case "itas":
                return LanguageItalian;
            case "nb":
            case "nob":
            case "nn":
            case "nno":
                return LanguageNorwegian;
            case "es":
            case "spa":
                return LanguageSpanish;
            case "sv":
            case "swe":
                return LanguageSwedish;
            case "pt":
            case "por":
                return LanguagePortugueseLatinAmerica;
            case "ru":
            case "rus":
                return LanguageRussian;
            default:
                return LanguageUSEnglish;
        }
    }

    /// <summary>
    /// Every created customer gets the same fixed name; email, service level and a freshly
    /// generated password vary.
    /// </summary>
    private static XNode CreateCustomerXml(string email) {

        // Format N gives 32 hex digits without hyphens, and the same value fills both password
        // fields so that they match.
        string password = Guid.NewGuid().ToString("N");

        return
            new XElement("Customer",
                new XElement("Email", email),
                new XElement("First_Name", FirstName),
                new XElement("Last_Name", LastName),
                new XElement("Password", password),
                new XElement("Password_Confirm", password),
                new XElement("Sla",
                    new XElement("Sla", new XAttribute("id", ServiceLevelAgreement))));
        
    }

    private static string ConstructUrl(string resource) {
        string url = string.Format("https://{0}/api/v1/{1}/{2}/{3}_token_={4}",
            Rennelor.Config.ParatureHost, Rennelor.Config.ParatureAccountId, Rennelor.Config.ParatureDepartmentId,
            resource, Rennelor.Config.ParatureToken);
        return url;
    }

    /// <summary>
    /// Thrown for failed HTTP calls and for a missing customer id.
    /// </summary>
    public class ParatureException : System.Exception {
        public ParatureException(string str) : base(str) { }
    }

    /// <summary>
    /// Thrown when currentRequest is set after AbortFileTicket.
    /// </summary>
    public class AbortedException : System.Exception {
        public AbortedException() { }
    }

    /// <summary>
    /// Thrown when the connection test reports Error.
    /// </summary>
    public class NoConnectionException : System.Exception {
        public NoConnectionException() { }
    }

    /// <summary>
    /// Each value is sent as the question type field. Enum.GetValues lists these by value rather
    /// than in declaration order, and that sets the dropdown order in ParatureUI.
    /// </summary>
    public enum QuestionType {
        AccountLogin = 630,
        PurchaseCurrency = 1992,
        GameplayHelp = 633,
        AbuseCheating = 1168,
        Technical = 632,
        BugReport = 635,
        Feedback = 1384
    }
}
