/*
 * Exercises GoogleHelper.InvokeApiCall's error handling against the StandIn service. Each refused
 * call is wrapped so its attempts are counted. The ProviderException it throws is turned into an
 * Error. Each test then checks the expected attempt count, ErrorCode and HTTP status for
 * not-found, conflict, bad-request, timeout and cancellation failures. A last test checks
 * GoogleHelper's label-path and chunk-URL helpers.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Google.Apis.Calendar.v3.Data;
using PrinoVex.Web.Common;
using PrinoVex.Web.Google;
using Xunit;
using File = Google.Apis.Drive.v3.Data.File;

namespace PrinoVex.Tests
{
    /// <summary>
    /// Calls the stand-in refuses, as GoogleHelper maps and retries them; Calls counts the
    /// attempts.
    /// </summary>
    public class GoogleErrorTests
    {
        /// <summary>
        /// Wraps Call in a lambda that increments Attempts before each invocation, so the count
        /// covers every time InvokeApiCall ran it. Assert.Throws fails the test if no
        /// ProviderException escapes. Attempts is copied to Calls only after the throw, because C#
        /// does not let a lambda capture an out parameter.
        /// </summary>
        private static Error Refused<T>(Func<T> Call, object Context, out int Calls)
        {
            int Attempts = 0;
            ProviderException Failure = Assert.Throws<ProviderException>(() => GoogleHelper.InvokeApiCall(() => { Attempts++; return Call(); }, Context));
            Calls = Attempts;
            return Error.GetAPIError(Failure);
        }

        [Fact]
        public void NotFoundIsRetriedAndMappedThroughTheProvider()
        {
            DocumentProvider Alice = StandIn.SignIn<DocumentProvider, DocumentItem>(StandIn.Alice);

            // The same missing file is requested twice. The direct Drive call lets attempts be
            // counted, and the provider's Read checks that both paths map the 404 to the same
            // ErrorCode.
            Error Direct = Refused(() => Alice.DriveServiceObj.Files.Get("missing").Execute(), Alice, out int Calls);
            ProviderException ReadFailure = Assert.Throws<ProviderException>(() => Alice.Read(new ProviderSelect("missing")));

            // Five calls means the not-found call was attempted four more times after the first.
            Assert.Equal(5, Calls);
            Assert.Equal(ErrorCode.CriticalException_Code10012, Direct.ErrorCode);
            Assert.Equal(404, Direct.HTTPErrorCode);
            Assert.Equal(ErrorCode.CriticalException_Code10012, Error.GetAPIError(ReadFailure).ErrorCode);
            // ValidateErrorToDisContinue is expected to return false and hand back an Error whose
            // ErrorException is still the Google API exception. The pattern match yields 0 for any
            // other type, which fails the 404 check.
            Assert.False(Error.ValidateErrorToDisContinue(new Error(ErrorCode.GeneralError, ReadFailure), out Error Handed));
            Assert.Equal(404, Handed.ErrorException is global::Google.GoogleApiException Api ? (int)Api.HttpStatusCode : 0);
        }

        [Fact]
        public void ConflictAndPlainBadRequestAreNotRetried()
        {
            CalendarProvider Alice = StandIn.SignIn<CalendarProvider, CalendarItem>(StandIn.Alice);
            // Writes a fresh event with a unique ICalUID, so the insert below can reuse its ItemID
            // and be refused as a conflict.
            CalendarItem Written = Alice.Write(new CalendarItem(StandIn.Alice, new Event
            {
                Summary = "Conflict", ICalUID = Guid.NewGuid() + "@prinovex.test", Start = new EventDateTime { Date = "2030-06-01" }
            }) { ParentItemID = StandIn.Alice });

            Error Conflict = Refused(() => Alice.CalendarService.Events.Insert(new Event { Id = Written.ItemID, Start = new EventDateTime { Date = "2030-06-01" } }, StandIn.Alice).Execute(), Alice, out int ConflictCalls);
            // Import with only a Start is refused as a bad request. Like the conflict, it must
            // reach the caller after a single attempt.
            Error BadRequest = Refused(() => Alice.CalendarService.Events.Import(new Event { Start = new EventDateTime { Date = "2030-06-01" } }, StandIn.Alice).Execute(), Alice, out int BadRequestCalls);

            Assert.Equal(1, ConflictCalls);
            Assert.Equal(ErrorCode.MayBluckListed_Code10028, Conflict.ErrorCode);
            Assert.Equal(409, Conflict.HTTPErrorCode);
            Assert.Equal(1, BadRequestCalls);
            Assert.Equal(ErrorCode.BadRequest_Code10002, BadRequest.ErrorCode);
        }

        [Fact]
        public void FailuresWithoutAnAnswerAreRaised()
        {
            // An unsigned provider is enough here: the calls throw before any service is reached,
            // and Context only travels into InvokeApiCall.
            DocumentProvider Context = new DocumentProvider();

            // The type argument is given explicitly because a lambda that only throws has no
            // return type to infer T from.
            Error TimedOut = Refused<File>(() => throw new WebException("The operation has timed out.", WebExceptionStatus.Timeout), Context, out int TimedOutCalls);
            Error Cancelled = Refused<File>(() => throw new TaskCanceledException("The request was canceled."), Context, out int CancelledCalls);

            // The timeout surfaces after one attempt as the unhandled-exception code. The
            // cancellation is attempted five times and then gets its own code.
            Assert.Equal(1, TimedOutCalls);
            Assert.Equal(ErrorCode.UnhandledException_Code50000, TimedOut.ErrorCode);
            Assert.Equal(5, CancelledCalls);
            Assert.Equal(ErrorCode.RetryingFailedReqCancelled_Code10027, Cancelled.ErrorCode);
        }

        [Fact]
        public void LabelPathsAndChunkAddresses()
        {
            // The assertions expect the leading backslash to be dropped and backslashes to become
            // '/' separators. A '/' inside a name becomes '_', as in the second case.
            Assert.Equal("Inbox/Work", GoogleHelper.ValidateLabelPath("\\Inbox\\Work"));
            Assert.Equal("Inbox/A_B", GoogleHelper.ValidateLabelPath("Inbox\\A/B"));
            // The file ID is appended to the base constant along with a media-download or
            // resumable-upload query, depending on which constant is passed.
            Assert.Equal("https://www.googleapis.com/drive/v3/files/abc?alt=media", GoogleHelper.CreateChunkURL(GoogleConstant.DOWNLOAD_URL, "abc"));
            Assert.Equal("https://www.googleapis.com/upload/drive/v3/files/abc?uploadType=resumable", GoogleHelper.CreateChunkURL(GoogleConstant.UPLOAD_URL, "abc"));
        }
    }
}
