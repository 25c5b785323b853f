/*
 * Declares the shared enumerations of the Common library: the error codes that Error carries, the
 * dialect, operators and conjunction a Filter is built from, the folder kinds, and the delegate
 * through which provider contexts report progress. No member is given an explicit value, so each
 * is numbered by its position from 0. Inserting or reordering members therefore shifts the numbers
 * of every member after it.
 */
namespace PrinoVex.Web.Common
{
    /// <summary>
    /// Error codes carried by Error. Every member has its own value, so ToString() always gives the
    /// member's own name, which Error.GetAPIError compares.
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// Unknown is 0, so default(ErrorCode) and an ErrorCode field that is never assigned both
        /// read as Unknown.
        /// </summary>
        Unknown,
        GeneralError,
        Generic_Error_Code,
        APIInvokeFailed,
        InvalidDestinationAccount,
        DailyLimitExceed,
        InvalidCredentials,
        PaymentRequired,
        ServiceUnavailable,
        Unauthorized,
        MailBoxIsFull,
        DemoLimitCross,
        CalendarUsageLimitExceed,
        NotFound,
        /// <summary>
        /// The digits in a name are only text: this member's value is its position, 14. Casting
        /// 10001 to ErrorCode gives a value that names no member.
        /// </summary>
        NoInternetAccess_Code10001,
        BadRequest_Code10002,
        RelativeDirectoryMissing_10005,
        CriticalException_Code10012,
        RemoteServerIsDown_Code10014,
        DomainQuotaLimitExceeded_Code10015,
        BackendErrorBadGateway_Code10017,
        ServiceNotAccessable_Code10018,
        AccessRestricted_Code10019,
        UserRateLimitExceeded_Code10020,
        SSLHandshakeError_Code10021,
        ProxyError_Code10022,
        ServiceUnavailable_Code10023,
        GatewayTimeout_Code10024,
        LargeDocumentBreakIssue_Code10025,
        RetryingFailedReqCancelled_Code10027,
        MayBluckListed_Code10028,
        AttachmentSizeisToolarge_Code10034,
        UnhandledException_Code50000,
        ZP50000,
        ServiceLimitsReached_Code60000,
        ProviderConvertToDocumentExportMimeTypeError,
        ProviderMaximumUploadLimitError
    }

    /// <summary>
    /// The dialect a Filter renders in.
    /// </summary>
    public enum FilterType
    {
        /// <summary>
        /// Basic is 0, so it is the value default(FilterType) gives.
        /// </summary>
        Basic,
        Advance,
        Microsoft,
        Google,
        PreFix
    }

    public enum Operators
    {
        /// <summary>
        /// Equal is 0 and so the default Operators value.
        /// </summary>
        Equal,
        NotEqual,
        Lessthan,
        LessthanEqual,
        Greaterthan,
        GreaterthanEqual,
        In
    }

    public enum Conjunction
    {
        /// <summary>
        /// AND is 0 and so the default Conjunction.
        /// </summary>
        AND,
        OR
    }

    public enum FolderType
    {
        Document,
        Calendar,
        Contacts
    }

    public enum ExchangeServerVersion
    {
        /// <summary>
        /// EXCHANGE2013 is the only member, so 0 is the only ExchangeServerVersion value that has a
        /// name.
        /// </summary>
        EXCHANGE2013
    }

    public enum AuthenticationType
    {
    }

    public enum AuthenticationMode
    {
    }

    public enum InvokeOrigin
    {
    }

    public enum NotificationTemplateId
    {
    }

    public enum ScheduleEventId
    {
    }

    public enum MailboxMode
    {
    }

    public enum ExportMode
    {
    }

    public enum ResourceName
    {
    }

    public enum ProviderWorloadType
    {
    }

    public enum ProviderEvent
    {
    }

    /// <summary>
    /// Progress report raised through ProviderUserContext and ProviderResourceContext.
    /// </summary>
    public delegate void ProviderProgressEvent(object Sender, ProviderProgressEventData ProgressEventData);
}
