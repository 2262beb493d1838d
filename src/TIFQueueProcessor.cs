/*
 * Works through a database-backed queue of outgoing service requests: it sends waiting requests
 * through an invocation client, polls for their responses, and records each queue row as success,
 * waiting or failed. ProcessQueue makes two passes, first over rows awaiting a response (via
 * ReceiveResponse) and then over rows awaiting sending (via SendRequest). Retry limits and pacing
 * come from a TIFError, found through the row's stored error id, or through a code pulled from the
 * error text by a regex. Unknown codes get defaults from TifErrorConfig and are added both to the
 * database and to the shared mErrorCodes dictionary. Clients and settings are created lazily and
 * cached in static fields; failures are mailed to support addresses.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using TIF.Connector.Net3;

namespace TIFQueueProcessor
{
    public class TIFQueueProcessor
    {
        /// <summary>
        /// Code used when no code can be decoded from an error and no default is given; the send
        /// pass also uses it for a fallback TIFError when the stored error id is unknown.
        /// </summary>
        private const string EmptyErrorCode = "ESSK_TIF_QUEUE_EMPTYERRORCODE";
        /// <summary>
        /// Put in brackets at the very start of the synthetic timeout error text, so the default
        /// pattern's G2 alternative can decode it.
        /// </summary>
        private const string AppTimeoutCode = "ESSK_TIF_QUEUE_TIMEOUT";
        /// <summary>
        /// Appended in brackets at the very end of backend errors in ReceiveResponse, so the
        /// default pattern's end-anchored G3 alternative can decode it.
        /// </summary>
        private const string InvocationBackendExceptionCode = "ESSK_TIF_INVOCATIONBACKENDEXCEPTION";
        /// <summary>
        /// Default code for errors thrown while sending, when the error text carries no decodable
        /// code.
        /// </summary>
        private const string SendRequestExceptionCode = "ESSK_TIF_SENDREQUESTEXCEPTION";

        /// <summary>
        /// These caches start null and are filled on first use by their Get methods, then kept for
        /// the life of the process.
        /// </summary>
        static private InvocationClient mInvocationClient = null;
        static private MailService.MailService mMailService = null;
        static private string mMailSender = null;
        static private string[] mTechnicalSupportMails = null;
        static private string[] mBusinessSupportMails = null;

        /// <summary>
        /// Known error types keyed by ErrorCode. Lookups by ErrorId scan the values. CreateTifError
        /// adds entries under a lock on this instance.
        /// </summary>
        static private Dictionary<string, TIFError> mErrorCodes;

        /// <summary>
        /// Runs once, before first use of the class. If the database read fails here, the type
        /// initializer throws and the class cannot be used.
        /// </summary>
        static TIFQueueProcessor()
        {
            mErrorCodes = LoadErrorCodes();
        }

        /// <summary>
        /// The path to the client's config file comes from the TIFQueue.TIFConfigFile app setting.
        /// A missing key throws a NullReferenceException at ToString.
        /// </summary>
        static private InvocationClient GetInvocationClient()
        {
            if (mInvocationClient == null)
            {
                string configFileName = ConfigurationManager.AppSettings["TIFQueue.TIFConfigFile"].ToString();

                mInvocationClient =
                    InvocationClientFactory.NewInstance().NewInvocationClient(configFileName);
            }

            return mInvocationClient;
        }

        /// <summary>
        /// The URL set here replaces the one the proxy constructor reads from its own settings.
        /// Calls carry a username token sent as plain text under a username-over-transport policy.
        /// </summary>
        static private MailService.MailService GetMailService()
        {
            if (mMailService == null)
            {
                mMailService = new MailService.MailService();
                mMailService.Url = ConfigurationManager.AppSettings["MailService_Url"].ToString();
            
                Microsoft.Web.Services3.Security.Tokens.UsernameToken token
                    = new Microsoft.Web.Services3.Security.Tokens.UsernameToken("ESS", "x", Microsoft.Web.Services3.Security.Tokens.PasswordOption.SendPlainText);

                mMailService.SetClientCredential(token);
                
                Microsoft.Web.Services3.Design.Policy policy = new Microsoft.Web.Services3.Design.Policy();
                policy.Assertions.Add(new Microsoft.Web.Services3.Design.UsernameOverTransportAssertion());

                mMailService.SetPolicy(policy);
            }

            return mMailService;
        }

        static private string GetMailSender()
        {
            if (mMailSender == null)
            {
                mMailSender = ConfigurationManager.AppSettings["MailService_Sender"].ToString();
            }

            return mMailSender;
        }

        /// <summary>
        /// Spaces are removed before splitting on commas, so "a, b" gives ["a","b"]. A trailing
        /// comma leaves an empty last entry.
        /// </summary>
        static private string[] GetTechnicalSupportMails()
        {
            if (mTechnicalSupportMails == null)
            {
                string recipients = ConfigurationManager.AppSettings["Technical_Support_Mails"].ToString().Replace(" ", "");
                mTechnicalSupportMails = recipients.Split(',');
            }

            return mTechnicalSupportMails;
        }

        /// <summary>
        /// Same parsing as GetTechnicalSupportMails, applied to the Business_Support_Mails setting.
        /// </summary>
        static private string[] GetBusinessSupportMails()
        {
            if (mBusinessSupportMails == null)
            {
                string recipients = ConfigurationManager.AppSettings["Business_Support_Mails"].ToString().Replace(" ", "");
                mBusinessSupportMails = recipients.Split(',');
            }

            return mBusinessSupportMails;
        }

        /// <summary>
        /// Stores the document's InnerXml as the request text, stamped with local time. Returns
        /// whatever DbAccess.EnqueueRequest returns.
        /// </summary>
        static public int EnqueueMessage(string groupIdentifier, string serviceSystem, string serviceName, string serviceVersion, string requestDescription, int entityId, TIFEntityType entityType, XmlDocument messageXml, string createdBy)
        {
            return DbAccess.EnqueueRequest(groupIdentifier, serviceSystem, serviceName, serviceVersion, requestDescription, entityId, entityType, messageXml.InnerXml, DateTime.Now, createdBy);
        }

        /// <summary>
        /// Every DbAccess write in this class passes the literal "TIFQueueProcessor" as the acting
        /// user.
        /// </summary>
        static public void SetQueueForReprocessing(int queueId)
        {
            Trace.TraceInformation("SetQueueForReprocessing, queueId: {0}", queueId);

            DbAccess.SetQueueForReprocessing(queueId, DateTime.Now, "TIFQueueProcessor");
        }

        /// <summary>
        /// Marks the row successful without storing any response or error text.
        /// </summary>
        static public void SetQueueStateToSuccess(int queueId)
        {
            Trace.TraceInformation("SetQueueStateToSuccess, queueId: {0}", queueId);

            DbAccess.SetResponse(queueId, TIFQueueStatus.SUCCESS, null, null, DateTime.Now, "TIFQueueProcessor");
        }

        /// <summary>
        /// The response pass runs before the send pass, so a request sent in this run is not polled
        /// until the next run.
        /// </summary>
        static public void ProcessQueue()
        {
            try
            {
                // The value is read as seconds (see the TimeSpan below). A missing or non-numeric
                // value throws into the outer catch before any row is processed.
                int responseTimeout = Convert.ToInt32(ConfigurationManager.AppSettings["ResponseTimeout"].ToString());

                DataTable tableOfWaitingForResponseMessages = DbAccess.GetWaitingForResponseMessages();
                Trace.TraceInformation("Processing messages waiting for response: " + tableOfWaitingForResponseMessages.Rows.Count.ToString());
                for (int i = 0; i < tableOfWaitingForResponseMessages.Rows.Count; i++)
                {
                    DataRow row = tableOfWaitingForResponseMessages.Rows[i];
                    int queueId = Convert.ToInt32(row["TIF_QUEUE_ID"].ToString());
                    string serviceSystem = row["SERVICE_SYSTEM"].ToString();
                    string serviceName = row["SERVICE_NAME"].ToString();
                    string serviceVersion = row["SERVICE_VERSION"].ToString();
                    string MSGID = row["MSGID"].ToString();
                    int currentSendAttempts = Convert.ToInt32(row["SEND_ATTEMPT_COUNT"].ToString());
                    // This pass requires every row to have a last send attempt; a DBNull value
                    // throws and ends the run through the outer catch.
                    DateTime lastSendAttempt = Convert.ToDateTime(row["LAST_SEND_ATTEMPT"]);
                    DateTime currentTime = DateTime.Now;

                    // The stored error id is read as a nullable decimal and narrowed to int. It
                    // stays null when no error has been recorded.
                    int? tifErrorId = row.Field<decimal?>("TIF_CIS_ERROR_ID") is decimal v ? (int)v : (int?)null;
                    // Null when there is no id, or when the id is not among the loaded error
                    // types.
                    TIFError knownTifError = tifErrorId.HasValue ? mErrorCodes.Values.FirstOrDefault(n => n.ErrorId == tifErrorId.Value) : null;

                    Trace.TraceInformation("queueId: {0}, MSGID: {1}, tifErrorId: {2}, sendAttempts: {3}", queueId, MSGID, tifErrorId, currentSendAttempts);

                    string error;
                    // ReceiveResponse never rethrows invocation failures; it returns them as text
                    // in error and returns an empty response.
                    string response = ReceiveResponse(serviceSystem, serviceName, serviceVersion, MSGID, out error);
                    TimeSpan offsetTime = currentTime - lastSendAttempt;
                    TimeSpan timeout = new TimeSpan(0, 0, responseTimeout);

                    // The timeout applies only while there is neither a response nor an error. For
                    // example, ResponseTimeout 300 with the last send 360 s ago gives a synthetic
                    // error, which then goes through the error branch like a real one.
                    if (String.IsNullOrEmpty(response) && String.IsNullOrEmpty(error) && offsetTime > timeout)
                    {
                        Trace.TraceInformation("Timeout: " + offsetTime.TotalSeconds + " > " + timeout.TotalSeconds);
                        error = String.Format("[{0}] - Response timeout", AppTimeoutCode);
                    }

                    // A response takes precedence even when error is also set; both are stored.
                    if (!String.IsNullOrEmpty(response))
                    {
                        Trace.TraceInformation("Response: " + response);

                        DbAccess.SetResponse(queueId, TIFQueueStatus.SUCCESS, response, error, DateTime.Now, "TIFQueueProcessor");
                    }
                    else if (!String.IsNullOrEmpty(error))
                    {
                        Trace.TraceInformation("Error: " + error);
                        // No default code is passed here, so undecodable errors map to
                        // EmptyErrorCode.
                        TIFError tifErr = ProcessTifErrorMessage(error);

                        // A different error kind resets the count, so the new error's own limit
                        // starts fresh. For example, stored error A with count 5 followed by error
                        // B gives count 0.
                        if (knownTifError == null || knownTifError.ErrorId != tifErr.ErrorId)
                        {
                            knownTifError = tifErr;

                            // reset sendAttempts
                            currentSendAttempts = 0;
                        }

                        // currentSendAttempts comes from SEND_ATTEMPT_COUNT and is not incremented
                        // in this method. With MaxSendAttempts 10, a count of 10 fails the row,
                        // while a count reset to 0 keeps it waiting.
                        if (currentSendAttempts >= knownTifError.MaxSendAttempts)
                        {
                            Trace.TraceInformation("Failed, sendattempts: {0}, MaxSendAttempts: {1}", currentSendAttempts, knownTifError.MaxSendAttempts);

                            DbAccess.SetResponse(queueId, TIFQueueStatus.FAILED, response, error, DateTime.Now, "TIFQueueProcessor", knownTifError.ErrorId);
                                                        

                            // The mail body lists every column of the message details as "name:
                            // value" lines. The subject uses the Nazev column.
                            DataRow messageDetails = DbAccess.GetMessageDetails(queueId);
                            string messageDetailsText = String.Empty;

                            foreach (DataColumn column in messageDetails.Table.Columns)
                            {
                                messageDetailsText += column.ColumnName + ": " + messageDetails[column.ColumnName].ToString() + "\n";
                            }

                            int mailId;
                            // The call is synchronous. If it throws, the outer catch ends the
                            // whole run and mails technical support.
                            GetMailService().SendMail(
                                // Od (e-mail odesílatele), odpovědi budou doručeny tomuto odesílateli.
                                GetMailSender(),

                                // Příjemci.
                                GetBusinessSupportMails(),
                                // Předmět
                                "Fronta zpráv zablokována - " + messageDetails["Nazev"].ToString(),

                                // Text zprávy.
                                messageDetailsText,

                                // Id zprávy.
                                out mailId);
                        }
                        else
                        {
                            Trace.TraceInformation("Waiting, sendattempts = " + currentSendAttempts.ToString());

                            // The last argument is 0 when the count is 0 (including after a reset)
                            // and null otherwise, so an explicit count is given only when it is
                            // zero.
                            DbAccess.SetResponse(queueId, TIFQueueStatus.WAITING, response, error, DateTime.Now, "TIFQueueProcessor", knownTifError.ErrorId, (currentSendAttempts == 0? currentSendAttempts: (int?) null));
                        }
                    }
                    else
                    {
                        // Still within the timeout: the row is left untouched and polled again on
                        // the next run.
                        Trace.TraceInformation("No response, waiting for it");
                    }
                }

                // Second pass: rows whose requests still need sending, or resending after a send
                // error.
                DataTable tableOfWaitingMessages = DbAccess.GetWaitingMessages();
                Trace.TraceInformation("Processing messages waiting for request: " + tableOfWaitingMessages.Rows.Count.ToString());
                for (int i = 0; i < tableOfWaitingMessages.Rows.Count; i++)
                {
                    DataRow row = tableOfWaitingMessages.Rows[i];
                    int queueId = Convert.ToInt32(row["TIF_QUEUE_ID"].ToString());
                    string serviceSystem = row["SERVICE_SYSTEM"].ToString();
                    string serviceName = row["SERVICE_NAME"].ToString();
                    string serviceVersion = row["SERVICE_VERSION"].ToString();
                    string request = row["REQUEST"].ToString();
                    // A stored UUID is reused on resend. An empty one makes SendRequest generate a
                    // UUID, which is handed back by ref.
                    string uuid = row["UUID"].ToString();
                    string groupIdentifier = row["GROUP_IDENTIFIER"].ToString();
                    int currentSendAttempts = Convert.ToInt32(row["SEND_ATTEMPT_COUNT"].ToString());
                    DateTime? firstSendAttempt = null;
                    if (!String.IsNullOrEmpty(row["FIRST_SEND_ATTEMPT"].ToString()))
                        firstSendAttempt = Convert.ToDateTime(row["FIRST_SEND_ATTEMPT"]);
                    DateTime? lastSendAttempt = null;
                    // DBNull.ToString() returns an empty string, so this test detects a database
                    // null before converting.
                    if (!String.IsNullOrEmpty(row["LAST_SEND_ATTEMPT"].ToString()))
                        lastSendAttempt = Convert.ToDateTime(row["LAST_SEND_ATTEMPT"]);

                    int? tifErrorId = row.Field<decimal?>("TIF_CIS_ERROR_ID") is decimal v ? (int)v : (int?)null;
                    // Never null after this line. An unknown or missing id falls back to a
                    // generated TIFError with default pacing and ErrorId 0.
                    TIFError knownTifError = (tifErrorId.HasValue ? mErrorCodes.Values.FirstOrDefault(n => n.ErrorId == tifErrorId.Value) : null) ?? TIFError.Generate(EmptyErrorCode, TifErrorConfig.DefaultConfig);

                    Trace.TraceInformation("queueId: {0}, uuid: {1}, tifErrorId: {2}, sendAttempts: {3}", queueId, uuid, tifErrorId, currentSendAttempts);

                    string msgID = String.Empty;
                    string error = String.Empty;

                    bool anotherAttempt = false;
                    // A row that has never been sent goes out at once, with no pacing.
                    if (!lastSendAttempt.HasValue)
                    {
                        anotherAttempt = true;
                        Trace.TraceInformation("First attempt");
                    }
                    else
                    {
                        var timeSpan = (DateTime.Now - lastSendAttempt.Value);
                        // SendTime is in minutes. With SendTime 30 and the last attempt 20 minutes
                        // ago, nothing is sent this run; with the default 1440, the wait is 24
                        // hours.
                        anotherAttempt = timeSpan >= new TimeSpan(0, knownTifError.SendTime, 0);
                        Trace.TraceInformation($"Another attempt: timeSpan={timeSpan.TotalSeconds}  {anotherAttempt}");
                    }

                    if (anotherAttempt)
                    {
                        try
                        {
                            msgID = SendRequest(serviceSystem, serviceName, serviceVersion, request, ref uuid);
                            Trace.TraceInformation("Request sent: " + msgID.ToString());
                        }
                        catch (Exception e)
                        {
                            // The message and stack trace become the error text; unlike
                            // ReceiveResponse, the exception type is not prepended.
                            error = e.Message + "\n" + e.StackTrace;
                        }
                        // Recorded whether or not sending failed. On failure msgID stays empty,
                        // and uuid holds whatever SendRequest set before throwing.
                        DbAccess.SendAttempt(queueId, msgID, uuid, DateTime.Now, "TIFQueueProcessor");

                        if (!String.IsNullOrEmpty(error))
                        {
                            // Undecodable send errors map to SendRequestExceptionCode rather than
                            // EmptyErrorCode.
                            var tifErr = ProcessTifErrorMessage(error, SendRequestExceptionCode);

                            if (knownTifError == null || knownTifError.ErrorId != tifErr.ErrorId)
                            {
                                knownTifError = tifErr;

                                // reset sendAttempts
                                currentSendAttempts = 0;
                            }


                            // This pass keeps the row WAITING whatever the count; MaxSendAttempts
                            // is checked only in the response pass.
                            DbAccess.SetResponse(queueId, TIFQueueStatus.WAITING, null, error, DateTime.Now, "TIFQueueProcessor", knownTifError.ErrorId, (currentSendAttempts == 0 ? currentSendAttempts : (int?) null));

                            Trace.TraceInformation("Request error: " + error);
                        }
                    }

                }
            }
            catch (Exception e)
            {
                // Any exception from either pass ends the run. The body concatenates the type,
                // message and stack trace with no separator between message and stack.
                MailService.MailService ms = GetMailService();
                string sender = GetMailSender();
                string[] recipients = GetTechnicalSupportMails();
                string subject = "Chyba aplikace - TIFQueueProcessor";
                string[] body = { e.GetType().ToString(), ": ", e.Message, e.StackTrace };
                int mailId;
                // If this mail call throws, its exception escapes instead of the original one.
                ms.SendMail(
                    // Od (e-mail odesílatele), odpovědi budou doručeny tomuto odesílateli.
                    sender,
                    // Příjemci.
                    recipients,
                    // Předmět
                    subject,
                    // Text zprávy.
                    String.Concat(body),
                    // Id zprávy.
                    out mailId
                );

                Trace.TraceInformation("Chyba aplikace - TIFQueueProcessor, Error: {0}, ErrorMessage: {1}, StackTrace: {2}, mailID: {3}", e.GetType(), e.Message, e.StackTrace, mailId);

                // Rethrows so the caller sees the failure after support has been mailed.
                throw e;
            }
        }

        /// <summary>
        /// Builds a fresh Invocation on the shared cached client for each call. The returned
        /// MessageID is what the response pass later reads as MSGID. Exceptions propagate to the
        /// caller.
        /// </summary>
        static private string SendRequest(string serviceSystem, string serviceName, string serviceVersion, string request, ref string uuid)
        {
            Invocation invocation = Invocation.Create(
                GetInvocationClient(), serviceSystem, serviceName, serviceVersion);

            if (!String.IsNullOrEmpty(uuid))
            {
                invocation.RequestUUID = uuid;
            }
            else
            {
                uuid = invocation.GenerateAndSetRequestUUID();
            }

            invocation.SetRequest(request);
            invocation.Send();

            return invocation.MessageID;
        }

        /// <summary>
        /// Returns an empty response when Receive reports false, meaning nothing has arrived yet.
        /// Every exception is caught and turned into error text.
        /// </summary>
        static private string ReceiveResponse(string serviceSystem, string serviceName, string serviceVersion, string msgID, out string error)
        {
            string response = String.Empty;

            error = String.Empty;

            Invocation invocation = Invocation.Create(
                GetInvocationClient(), serviceSystem, serviceName, serviceVersion);

            try
            {
                bool receiveSuccess = invocation.Receive(msgID);

                if (receiveSuccess)
                {
                    response = invocation.GetResponseString();
                }
            }
            catch (Exception e)
            {
                // The text starts with the exception type, so it never begins with "[" and the
                // default pattern's start-anchored G2 cannot match it.
                error = e.GetType() + ": " + e.Message + "\n" + e.StackTrace;
                                
                if (e is InvocationBackendException cisException)
                {
                    // Adds the Fatal flag and ends the text with
                    // "[ESSK_TIF_INVOCATIONBACKENDEXCEPTION]" so G3 can decode it, unless an
                    // earlier error:errorCode element matches first.
                    error += String.Format("{0}{0}InvocationBackendException, Fatal: {1}{0}[{2}]",
                        Environment.NewLine,
                        cisException.Fatal,
                        InvocationBackendExceptionCode
                    );
                }

            }

            return response;
        }

        /// <summary>
        /// Maps each error-type row to a TIFError; the id is read as decimal and the limits as
        /// short. ToDictionary throws ArgumentException if two rows share an ERROR_CODE.
        /// </summary>
        private static Dictionary<string, TIFError> LoadErrorCodes()
        {
            var rows = DbAccess.GetTifCISErrors();

            return (from row in rows.AsEnumerable()
                    select new TIFError
                    {
                        ErrorId = (int)row.Field<decimal>("TIF_CIS_ERROR_ID"),
                        ErrorCode = row["ERROR_CODE"].ToString(),
                        MaxSendAttempts = row.Field<short>("MAX_SEND_ATTEMP"),
                        SendTime = row.Field<short>("SEND_TIME"),
                        Description = row["DESCRIPTION"].ToString()
                    }).ToDictionary(n => n.ErrorCode, n => n);
        }
        

        /// <summary>
        /// Always returns a TIFError: a decoded code, else the given default, else EmptyErrorCode,
        /// is looked up and created when it is not known.
        /// </summary>
        private static TIFError ProcessTifErrorMessage(string errorMessage, string defaultErrorCode = null)
        {
            var errorCode = DecodeTifErrorCode(errorMessage);

            if (string.IsNullOrEmpty(errorCode))
            {
                errorCode = string.IsNullOrEmpty(defaultErrorCode) ? EmptyErrorCode : defaultErrorCode;

                Trace.TraceWarning("ProcessTifErrorMessage: v chybove zprave se nepodarilo nalezt ErrorCode, bude pouzit defaultni ErroCode {0}. errorMessage: {1}",
                    errorCode, errorMessage);
            }

            // This lookup is made without the lock; CreateTifError checks again under the lock
            // before inserting.
            if (!mErrorCodes.TryGetValue(errorCode, out var knownTifError))
            {
                knownTifError = CreateTifError(errorCode);
            }

            return knownTifError;
        }

        /// <summary>
        /// Takes the leftmost match of the configured pattern and returns the first non-empty named
        /// group G0, G1 and so on, or null. For example, "[ESSK_TIF_QUEUE_TIMEOUT] - Response
        /// timeout" gives ESSK_TIF_QUEUE_TIMEOUT through G2.
        /// </summary>
        private static string DecodeTifErrorCode(string errorMessage)
        {
            string errorCode = null;
            var match = TifErrorConfig.DefaultConfig.ErrorCodeRegex.Match(errorMessage);

            if (match.Success && match.Groups.Count > 0)
            {
                // With the default pattern there are four groups (the whole match plus G1 to G3),
                // so names G0 to G3 are probed. Names the pattern lacks fail the checks below.
                for (int i = 0; i < match.Groups.Count && errorCode == null; i++)
                {
                    var g = match.Groups["G" + i];
                    if (g != null && g.Success && !string.IsNullOrEmpty(g.Value))
                    {                    
                        errorCode = g.Value;
                    }
                }
            }

            Trace.TraceInformation("DecodeTifErrorCode, errorCode: {0}", errorCode);

            return errorCode;
        }

        /// <summary>
        /// Inserts a database row with default limits, stores the returned id on the new TIFError
        /// and caches it, so later lookups by code or id find it.
        /// </summary>
        private static TIFError CreateTifError(string errorCode)
        {
            lock (mErrorCodes)
            {
                if (!mErrorCodes.TryGetValue(errorCode, out var tifError))
                {
                    tifError = TIFError.Generate(errorCode, TifErrorConfig.DefaultConfig);

                    tifError.ErrorId = DbAccess.CreateNewTIFErrorType(tifError.ErrorCode, tifError.MaxSendAttempts, tifError.SendTime, tifError.Description);

                    mErrorCodes[errorCode] = tifError;

                    Trace.TraceInformation("CreateTifError, errorCode: {0}, new ErrorId: {1}", errorCode, tifError.ErrorId);
                }
                return tifError;
            }
        }

        /// <summary>
        /// One error type: its limits decide when a queued message fails (MaxSendAttempts) and how
        /// many minutes pass between resends (SendTime).
        /// </summary>
        private class TIFError
        {
            // predpokladame, ze TIFError nebude obsahovat property typu Nullable, tedy ze se budeme platne rozumet, ze cislo zaznamu
            // je kladny, takze nebude potreba v PL/SQL kontrolovat null
            public int ErrorId { get; set; }
            public string ErrorCode { get; set; }
            public int MaxSendAttempts { get; set; }
            public int SendTime { get; set; }
            public string Description{ get; set; }

            /// <summary>
            /// Fills the code and default limits from config. ErrorId is left at 0 until
            /// CreateTifError assigns the database id.
            /// </summary>
            public static TIFError Generate(string errorCode, TifErrorConfig defaultErrorConfig)
            {
                return new TIFError
                {
                    ErrorCode = errorCode,
                    MaxSendAttempts = defaultErrorConfig.MaximumSendAttempts,
                    SendTime = defaultErrorConfig.SendTime,
                    Description = string.Format("[{0}] - neznámá chyba", errorCode)
                };
            }
        }

        /// <summary>
        /// A single instance, loaded from app settings in the static constructor; each setting has
        /// a built-in fallback when its key is missing.
        /// </summary>
        private class TifErrorConfig
        {
            public static TifErrorConfig DefaultConfig { get; private set; }

            static TifErrorConfig()
            {
                DefaultConfig = new TifErrorConfig();
                DefaultConfig.LoadSettings();
            }

            public int MaximumSendAttempts { get; set; }
            public int SendTime { get; set; }
            public System.Text.RegularExpressions.Regex ErrorCodeRegex { get; set; }

            private void LoadSettings()
            {
                // A present but non-numeric value throws inside the static constructor, which
                // makes the type unusable.
                MaximumSendAttempts = Convert.ToInt32(ConfigurationManager.AppSettings["DefaultMaximumSendAttempts"] ?? "10");
                SendTime = Convert.ToInt32(ConfigurationManager.AppSettings["DefaultSendTime"] ?? "1440");

                // Alternatives: G1 is a bracketed code inside an error:errorCode element, G2 is a
                // bracketed ESSK_TIF_ code at the start of the text, and G3 is one at the end.
                var regexConfig = ConfigurationManager.AppSettings["ErrorCodePattern"] ?? @"(\<error\:errorCode\>[^\[]*\[(?<G1>[^\]]+)\][^\<]*\<\/error\:errorCode\>)|(^\[(?<G2>ESSK_TIF_[^\]]+)\])|(\[(?<G3>ESSK_TIF_[^\]]+)\]$)";

                // ExplicitCapture limits capturing to the named groups. IgnoreCase lets the tag
                // names and the ESSK_TIF_ prefix match in any case.
                ErrorCodeRegex = new System.Text.RegularExpressions.Regex(regexConfig,
                    System.Text.RegularExpressions.RegexOptions.ExplicitCapture |
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
        }
    }
}
