/*
 * Runs Google API calls with a timeout and retry loop, turns their failures into the project's
 * Error and ErrorCode values, and builds the HTTP requests used for chunked transfers.
 * InvokeApiCall runs the caller's delegate on a Task and waits up to five minutes for it. When the
 * delegate throws, GetErrorCodeObject maps the HTTP status to an ErrorCode and sets DoRetry by
 * reference. Along the way it may sleep with a growing back-off, or call Reauthenticate to refresh
 * the token when the context object implements IProviderAuthenticator. Several decisions depend on
 * the context's class name, "EmailProvider" or "CalendarProvider". When the loop ends with a
 * recorded error, the caller gets a ProviderException that wraps it.
 */
using log4net;
using PrinoVex.Web.Common;
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;


namespace PrinoVex.Web.Google
{
    /// <summary>
    /// helper functions used in the project for google related operations
    /// </summary>
    public static class GoogleHelper
    {
        #region Data Members

        /// <summary>
        /// Logger for the provider
        /// </summary>
        private static readonly ILog Logger = PrinoVex.Web.Common.Helper.GetLogger("GoogleHelper", "APIHelperLogger");

        /// <summary>
        /// Base Mail Resume URL for uploading attachments
        /// </summary>
        public const string EMAIL_RESUMEABLE_URL = "https://www.googleapis.com/upload/gmail/v1/users/";

        /// <summary>
        /// Base Mail URL for uploading attachments
        /// </summary>
        public const string EMAIL_ATTACHMENT_URL = "https://www.googleapis.com/gmail/v1/users/me/messages/";

        /// <summary>
        /// Mail Message Type
        /// </summary>                  
        public const string Message_Type = "message/rfc822";

        /// <summary>
        /// max size of attachments that can be uploaded
        /// </summary>
        public const Int32 MAX_MESSAGE_LIMIT = 4194304;

        /// <summary>
        /// max size of a single attachment that can be uploaded must be a multiple of 256Kb
        /// it is 10MB
        /// </summary>
        public const Int32 CHUNK_SIZE = 10485760;
        #endregion

        #region Public Static Functions

        /// <summary>
        /// Check for Internet Connection
        /// </summary>
        /// <returns>returns true if internet connection exists</returns>
        public static bool IsInternetAvailable()
        {
            // A true result only means that some network interface is up. It does not mean that
            // Google can be reached.
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// Leading backslashes are dropped, then forward slashes become underscores, then
        /// backslashes become forward slashes, so `\Inbox\A/B` gives `Inbox\A/B`, then `Inbox\A_B`,
        /// then `Inbox/A_B`. The order matters: with the last two steps swapped, the new separators
        /// would themselves turn into underscores. A null path throws at TrimStart.
        /// </summary>
        public static string ValidateLabelPath(string Labelpath)
        {
            Labelpath = Labelpath.TrimStart(new char[] { '\\' });
            if (Labelpath.Contains("/"))
            {
                Labelpath = Labelpath.Replace('/', '_');
            }
            if (Labelpath.Contains("\\"))
            {
                Labelpath = Labelpath.Replace("\\", "/");
            }
            return Labelpath;
        }

        /// <summary>
        /// Reauthenticate refresh token
        /// </summary>
        private static bool Reauthenticate<TContext>(TContext ContextObject)
        {
            bool blnResult = false;
            // The result is true only when the context implements IProviderAuthenticator and
            // RefreshToken succeeds. Any exception, including a null context, is logged and gives
            // false.
            try
            {
                foreach (Type currentType in ContextObject.GetType().GetInterfaces())
                {
                    // The interface is matched by full name, not by type identity, so a same-named
                    // interface from another assembly also matches; the cast then throws and the
                    // catch below returns false.
                    if (currentType.FullName == typeof(IProviderAuthenticator).FullName)
                    {
                        blnResult = ((IProviderAuthenticator)(ContextObject)).RefreshToken();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Reauthenticate :- " + ex.ToString());
            }
            return blnResult;
        }

        /// <summary>
        /// This gives the runtime class name without its namespace. Callers compare it with
        /// "EmailProvider" and "CalendarProvider", so renaming those classes changes how errors are
        /// retried.
        /// </summary>
        private static string GetContextType<TContext>(TContext ContextObject)
        {
            return ContextObject.GetType().Name;
        }
        /// <summary>
        /// returns the error object for the given exception
        /// </summary>
        /// <param name="DoRetry">indicates if the call must be retried</param>
        private static Error GetErrorCodeObject<TContext>(Exception exception, ref bool DoRetry, TContext ContextObject, Int32 retryCount)
        {
            //The initial wait time before a retry.
            const int InitialWaitTime = 1200;

            //Generate a random wait time to retry
            int wait = retryCount * 2 * InitialWaitTime + new Random().Next(0, 1000);

            //default 
            ErrorCode ErrorType = default(ErrorCode);

            Int32 HTTPErrorCode;
            try
            {     
                HTTPErrorCode = -1;            
                // A GoogleApiException is detected by its type name. Any other exception is cast
                // as a WebException carrying an HttpWebResponse; if it is neither, or its Response
                // is null, the cast throws, the catch logs it and null is returned with DoRetry
                // left as it was.
                if (exception.GetType().Name == "GoogleApiException")
                {
                    HTTPErrorCode = (int)((global::Google.GoogleApiException)(exception)).HttpStatusCode;
                }
                else
                {
                    HTTPErrorCode = (int)((HttpWebResponse)((WebException)exception).Response).StatusCode;
                }
                switch (HTTPErrorCode)
                {
                    case (int)HttpStatusCode.BadRequest:
                        ErrorType = ErrorCode.BadRequest_Code10002;

                        // A bad request is retried only when Google's message contains
                        // "failedPrecondition".
                        if (exception.Message.Contains("failedPrecondition"))
                        {
                            DoRetry = true;
                        }
                        else
                        {
                            DoRetry = false;
                        }
                        break;

                    // After a successful token refresh the call is retried, but ErrorType stays at
                    // default(ErrorCode), so the returned Error carries that default value.
                    case (int)HttpStatusCode.Unauthorized:
                        //Retry by refreshing the accesstoken
                        if (GoogleHelper.Reauthenticate(ContextObject))
                        {
                            DoRetry = true;
                        }
                        else
                        {
                            ErrorType = ErrorCode.AccessRestricted_Code10019;
                            DoRetry = false;
                        }
                        break;

                    case (int)HttpStatusCode.PaymentRequired:
                        ErrorType = ErrorCode.UserRateLimitExceeded_Code10020;
                        DoRetry = false;
                        break;

                    case (int)HttpStatusCode.Forbidden:
                        // Only the two named contexts get a specific code here. Any other context
                        // keeps default(ErrorCode), yet every context is retried after the
                        // back-off sleep.
                        if ("EmailProvider" == GetContextType(ContextObject))
                            ErrorType = ErrorCode.RelativeDirectoryMissing_10005;
                        if ("CalendarProvider" == GetContextType(ContextObject))
                            ErrorType = ErrorCode.DomainQuotaLimitExceeded_Code10015;

                        DoRetry = true;
                        // The wait grows with the attempt number: on attempt 2 it is 2*2*1200 =
                        // 4800 ms plus a random 0–999 ms, so 4800–5799 ms. Only the Forbidden,
                        // NotFound (calendar context only) and InternalServerError cases sleep.
                        Thread.Sleep(wait);
                        break;

                    case (int)HttpStatusCode.RequestTimeout:
                        ErrorType = ErrorCode.SSLHandshakeError_Code10021;
                        DoRetry = true;
                        break;

                    case (int)HttpStatusCode.Conflict:
                        ErrorType = ErrorCode.MayBluckListed_Code10028;
                        DoRetry = false;
                        break;

                    case (int)HttpStatusCode.Gone:
                        ErrorType = ErrorCode.BackendErrorBadGateway_Code10017;
                        DoRetry = true;
                        break;

                    case (int)HttpStatusCode.BadGateway:
                        ErrorType = ErrorCode.ProxyError_Code10022;
                        DoRetry = false;
                        break;

                    case (int)HttpStatusCode.ServiceUnavailable:
                        ErrorType = ErrorCode.ServiceUnavailable_Code10023;
                        DoRetry = true;
                        break;

                    case (int)HttpStatusCode.GatewayTimeout:
                        ErrorType = ErrorCode.GatewayTimeout_Code10024;
                        DoRetry = true;
                        break;

                    case (int)HttpStatusCode.NotFound:
                        ErrorType = ErrorCode.CriticalException_Code10012;
                        // NotFound is always retried; only the calendar context waits before the
                        // next attempt.
                        if ("CalendarProvider" == GetContextType(ContextObject))
                        {
                            Thread.Sleep(wait);
                        }
                        DoRetry = true;
                        break;

                    case (int)HttpStatusCode.InternalServerError:
                        ErrorType = ErrorCode.RemoteServerIsDown_Code10014;
                        Thread.Sleep(wait);
                        DoRetry = true;
                        break;

                    case (int)HttpStatusCode.PreconditionFailed:
                        ErrorType = ErrorCode.ServiceNotAccessable_Code10018;
                        DoRetry = true;
                        break;

                    case (int)HttpStatusCode.RequestEntityTooLarge:
                        ErrorType = ErrorCode.AttachmentSizeisToolarge_Code10034;
                        DoRetry = false;
                        break;


                    default:
                        // Any status not listed above is not retried.
                        ErrorType = ErrorCode.UnhandledException_Code50000;
                        DoRetry = false;
                        break;

                }
                Error e = new Error(ErrorType, exception);
                e.HTTPErrorCode = HTTPErrorCode;
                return e;
            }
            catch (Exception ex)
            {
                Logger.Error("GetErrorCodeObject :- " + ex.ToString());
            }
            // Null is reached only when the mapping itself threw. Callers then either keep the
            // null or replace it with an unhandled-error fallback.
            return null;
        }

        /// <summary>
        /// Invokes the google API call.
        /// </summary>
        public static TResult InvokeApiCall<TContext, TResult>(InvokeApi<TResult> InvokeApiFunction, TContext ContextObject)
        {
            #region Local Variables

            // retryleft is both the attempt number and the back-off multiplier. The finally block
            // raises it after every attempt, and the loop stops once it passes 5. The no-internet
            // branches reset it to 1, so retries go on for as long as the network stays down.
            Int32 retryleft = 1;
            bool DoRetry = false;
            Error ErrorObj = null;

            // The first four bytes of a new Guid form a number that tags every log line of this
            // call, across all its retries.
            UInt32 RequestID = BitConverter.ToUInt32(Guid.NewGuid().ToByteArray(), 0);
            #endregion

            //call the API with a retry mechanism. 
            do                
            {
                try
                {
                    //start API invocation here
                    #region Invocation Code

                    System.Threading.Thread APIInvokeThread = null;
                    // The task is created unstarted. Its body records the thread it runs on, so
                    // that a timeout can abort that thread.
                    var APITask = new System.Threading.Tasks.Task<TResult>(() =>
                    {
                        APIInvokeThread = System.Threading.Thread.CurrentThread;

                        TResult ResultOfAPI = InvokeApiFunction();
                        GoogleHelper.Logger.Info(
                            RequestID.ToString() + ":" +
                            "   End Time : " +
                            DateTime.Now.TimeOfDay.ToString());
                        GoogleHelper.Logger.Info(RequestID.ToString() + ": " + "End------------------------------------------------------------------");
                        return ResultOfAPI;
                    });

                    try
                    {
                        //start the task and wait for the result or fail
                        Logger.Info(RequestID.ToString() + ": " + "Start------------------------------------------------------------------");
                        Logger.Info(RequestID.ToString() + ":" + "   Start Time : " + DateTime.Now.TimeOfDay.ToString() + ", Retry Count: " + retryleft.ToString());
                        APITask.Start();
                        // The wait is 300000 ms, that is five minutes. If the delegate threw, Wait
                        // throws an AggregateException, which is handled below.
                        if (APITask.Wait(300000))
                        {
                            return APITask.Result;
                        }
                        Logger.Info(RequestID.ToString() + ":" + "    Timed Out at" + DateTime.Now.TimeOfDay.ToString());
                        Logger.Info(RequestID.ToString() + ": " + "End------------------------------------------------------------------");
                        // A timeout forces a retry without recording an ErrorObj. If every attempt
                        // times out, the method ends by returning default(TResult) instead of
                        // throwing.
                        DoRetry = true;
                        APIInvokeThread.Abort();
                        APITask.Dispose();

                    }
                    catch (AggregateException ae)
                    {
                        //if there is an inner exception throw it and get it caught in the other catch blocks
                        if (ae.InnerException != null)
                            throw ae.InnerException;
                    }
                    // In a do-while loop, continue runs the finally block and then checks the
                    // while condition.
                    continue;                    
                    #endregion
                }
                catch (ThreadAbortException Ex1)
                {
                    // DoRetry is left unchanged, so whether another attempt runs depends on the
                    // previous attempt's decision.
                    Logger.Error("InvokeApiCall :- ThreadAbortException :-" + Ex1.ToString());
                    continue;
                }
                catch (OperationCanceledException Ex2)
                {
                    Logger.Error("InvokeApiCall :- OperationCanceledException :-" + Ex2.ToString());
                    // Recorded and retried like the other cancelled requests below.
                    ErrorObj = new Error(ErrorCode.RetryingFailedReqCancelled_Code10027, Ex2);
                    // Only the email context stops here; every other context retries.
                    DoRetry = "EmailProvider" != GetContextType(ContextObject);
                    continue;
                }
                catch (global::Google.GoogleApiException PEx1)
                {
                    ErrorObj = GetErrorCodeObject(PEx1, ref DoRetry, ContextObject, retryleft);
                    continue;
                }
                catch (WebException ex2)
                {
                    // Response is null for failures with no HTTP reply, and status is then null,
                    // so no HTTP code is attached below.
                    var response = ex2.Response as HttpWebResponse;
                    var status = response?.StatusCode;
                    // With no network the method sleeps 10 s and resets the attempt count, so it
                    // keeps looping until connectivity returns.
                    if (IsInternetAvailable() == false)
                    {
                        Logger.Error("InvokeApiCall :--------- NO INTERNET CONNETCTION");
                        ErrorObj = new Error(ErrorCode.NoInternetAccess_Code10001, ex2);
                        DoRetry = true;
                        retryleft = 1;
                        System.Threading.Thread.Sleep(10000);
                    }
                    else if (ex2.Message.Contains("(308) Resume Incomplete"))
                    {
                        // DoRetry is not set here. On the first attempt it is still false, so the
                        // loop ends and the error is thrown.
                        ErrorObj = new Error(ErrorCode.LargeDocumentBreakIssue_Code10025, ex2);
                        if (status != null)
                            ErrorObj.HTTPErrorCode = (int)status;
                    }
                    else if (ex2.Status == (WebExceptionStatus)500 && ex2.Message.Contains("Backend Error"))
                    {
                        Logger.Error("InvokeApiCall :BACKEND ERROR :" + ex2.Message);
                        ErrorObj = new Error(ErrorCode.RemoteServerIsDown_Code10014, ex2);
                        DoRetry = true;
                    }
                    else if (ex2.Status == WebExceptionStatus.RequestCanceled)
                    {
                        Logger.Error("InvokeApiCall :REQUEST ABORTED:" + ex2.Message);
                        ErrorObj = new Error(ErrorCode.RetryingFailedReqCancelled_Code10027, ex2);
                        // As with OperationCanceledException, only the email context gives up on a
                        // cancelled request.
                        if ("EmailProvider" == GetContextType(ContextObject))
                        {
                            DoRetry = false;
                        }
                        else
                        {
                            DoRetry = true;
                        }
                            
                        if (status != null)
                            ErrorObj.HTTPErrorCode = (int)status;
                    }
                    else
                    {
                        // An error code is mapped only when a real HTTP response exists; otherwise
                        // the error is recorded as unhandled and DoRetry keeps its earlier value.
                        if (ex2.Response is HttpWebResponse)
                            ErrorObj = GetErrorCodeObject(ex2, ref DoRetry, ContextObject, retryleft);
                        else
                            ErrorObj = new Error(ErrorCode.UnhandledException_Code50000, ex2);

                        if (status != null && ErrorObj != null)
                            ErrorObj.HTTPErrorCode = (int)status;
                    }
                    continue;
                }
                catch (Exception ex1)
                {
                    // The base exception's text is upper-cased and checked for 401 markers, so
                    // that wrapped authorization failures still reach the token-refresh path.
                    // GetErrorCodeObject may return null for other exception types, and the
                    // fallback below then applies.
                    if (ex1.GetBaseException() != null)
                    {
                        string StrException = ex1.GetBaseException().ToString().ToUpper();
                        if (StrException.Contains("(401)") || StrException.Contains("UNAUTHORIZED"))
                        {
                            ErrorObj = GetErrorCodeObject(ex1.GetBaseException(), ref DoRetry, ContextObject, retryleft);
                        }
                    }
                    // This is an exact, case-sensitive substring match on the outer message only.
                    if (ex1.Message.Contains("A Task was cancel."))
                    {
                        Logger.Error("InvokeApiCall :TASK CANCEL :" + ex1.Message);
                        ErrorObj = new Error(ErrorCode.RetryingFailedReqCancelled_Code10027, ex1);
                        if ("EmailProvider" == GetContextType(ContextObject))
                        {
                            DoRetry = false;
                        }
                        else
                        {
                            DoRetry = true;
                        }
                    }
                    // A lost connection overrides any error chosen earlier in this catch.
                    if (IsInternetAvailable() == false)
                    {
                        ErrorObj = new Error(ErrorCode.NoInternetAccess_Code10001, ex1);
                        DoRetry = true;
                        retryleft = 1;
                        System.Threading.Thread.Sleep(10000);
                    }

                    // An exception that matched nothing above is recorded as unhandled and ends
                    // the loop.
                    if (ErrorObj == null)
                    {
                        ErrorObj = new Error(ErrorCode.UnhandledException_Code50000, ex1);
                        DoRetry = false;
                    }
                    continue;
                }
                finally
                {
                    // This also runs when the successful return above leaves the method, but the
                    // count is no longer used by then.
                    retryleft++;
                }
            } while (DoRetry && retryleft <= 5);
            // A recorded error becomes a ProviderException. With none recorded, for example after
            // repeated timeouts, the caller gets default(TResult), such as null for reference
            // types.
            if (ErrorObj != null)
                throw new ProviderException(ErrorCode.APIInvokeFailed.ToString(), ErrorObj);

            return default(TResult);
      }
        /// <summary>
        /// Create a ChunkUploadURL for upload request
        /// </summary>
        /// <param name="URL">Base URL to start file.</param>
        /// <param name="DocumentID">DocumentID to continue file.</param>
        public static string CreateChunkURL(string URL, string DocumentID)
        {
            // The {0} slot of a template such as GoogleConstant.DOWNLOAD_URL or UPLOAD_URL is
            // filled with the document ID. A null URL makes string.Format throw.
            return string.Format(URL, DocumentID);
        }

        /// <summary>
        /// create a httpWebRequest object for given URL
        /// </summary>
        public static HttpWebRequest CreateHttpWebRequestObj(string ChunkURL, bool isUploadURL)
        {
            HttpWebRequest request = null;
            // Both branches create the same kind of request: the upload branch passes the string
            // directly, while the other parses it into a Uri first.
            if (isUploadURL)
            {
                request = (HttpWebRequest)HttpWebRequest.Create(ChunkURL);
            }
            else
            {
                request = (HttpWebRequest)HttpWebRequest.Create(new Uri(ChunkURL));
            }
            request.KeepAlive = true;
            // 500000 ms is about 8.3 minutes, used for both the response and the stream timeouts.
            // This is longer than InvokeApiCall's five-minute task wait, so when a request runs
            // inside that call, the outer timeout fires first.
            request.Timeout = 500000;
            request.ReadWriteTimeout = 500000;
            // The request authenticates with the process identity's default credentials, and
            // PreAuthenticate sends them without first waiting for a challenge.
            request.UseDefaultCredentials = true;
            request.PreAuthenticate = true;
            request.Credentials = System.Net.CredentialCache.DefaultCredentials;
            // A null Proxy bypasses any system proxy, so the request goes straight to the host.
            request.Proxy = null;
            // The request body is sent without waiting for a 100-Continue reply. ServicePoint is
            // shared per host, so this setting also affects other requests to the same host.
            request.ServicePoint.Expect100Continue = false;
            return request;
        }
        #endregion
    }
}
