/*
 * Declares shared types for the program: a marker attribute for properties, delegate types for
 * error callbacks and upload progress, an image interface, and enums for proxy choice, request
 * modes, storage kinds, request outcomes, error categories, error grouping and file-access modes.
 * None of these types holds state or logic. They only fix the names, signatures and numeric values
 * that other code passes around. Types without an access modifier are internal to the assembly,
 * and the rest are public. ProxyType is declared outside every namespace, so it lives in the
 * global namespace.
 */
using System;

#region Common
namespace StockSubmitter.Common
{
    /// <summary>
    /// Internal use marked attribute
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    class JsonNotRequiredAttribute : Attribute { }

    /// <summary>
    /// The parameter type is fully qualified because this namespace block has no using directive
    /// for StockSubmitter.Net. OperationErrorFunc below has the same signature but is a distinct
    /// delegate type, so one cannot be assigned to the other without wrapping.
    /// </summary>
    delegate void OperationFailedCallback(StockSubmitter.Net.OperationError error);
}
#endregion

/// <summary>
/// Proxy types list
/// </summary>
enum ProxyType
{
    /// <summary>
    /// No proxy used
    /// </summary>
    None = 0,

    /// <summary>
    /// HTTP CONNECT proxy type
    /// </summary>
    HttpConnect = 1,

    /// <summary>
    /// SOCKSv4 proxy type
    /// </summary>
    Socks4 = 2,

    /// <summary>
    /// SOCKSv5 proxy type
    /// </summary>
    Socks5 = 3
}

#region Network
namespace StockSubmitter.Net
{
    /// <summary>
    /// The interface declares only getters, so an implementer may compute these values, and callers
    /// cannot set them through the interface.
    /// </summary>
    public interface IOperationImage
    {
        /// <summary>
        /// Source filename
        /// </summary>
        string FileName { get; }

        /// <summary>
        /// Keywords
        /// </summary>
        string Keywords { get; }
    }

    delegate void OperationErrorFunc(OperationError error);

    /// <summary>
    /// The values are explicit, so each member keeps its number even if members are reordered.
    /// </summary>
    public enum ReqFetchMode
    {
        UserNavigate = 0,
        Navigate = 1,
        CORS = 2,
        NoCORS = 3
    }

    public enum BrowserStorageTypes
    {
        Session = 0,
        Local = 1
    }

    enum HTTPRequestMultipartChunkTypes
    {
        Buffer = 0,
        Stream = 1
    }

    /// <summary>
    /// The counts are long, so values above int.MaxValue fit without overflow.
    /// </summary>
    public delegate void HTTPUploadProgressDelegate(long done, long total, TimeSpan elapsed);

    /// <summary>
    /// Success is 0, so default(HTTPRequestResult) and an unassigned field of this type read as
    /// Success, and any failure must be set explicitly.
    /// </summary>
    public enum HTTPRequestResult
    {
        Success = 0,
        HostNotFound = 1,
        ConnectionError = 2,
        NetworkSendError = 3,
        NetworkReceiveError = 4,
        ConnectionTimeout = 5,
        RequestTimeout = 6,
        ProtocolError = 7,
        UnknownConnectionError = 8,
        ServerError = 9,
        Forbidden = 10,
        NotFound = 11,
        RequestEntityTooLarge = 12,
        BadRequest = 13,
        Unauthorized = 14,
        UnknownError = 15,
        RequestAborted = 16,
        BadProxy = 17,
        LocalIOError = 18
    }

    /// <summary>
    /// Values are explicit and run 0 to 72; the default value is WrongLoginInformation, and new
    /// members need unused numbers.
    /// </summary>
    public enum ErrorTypes
    {
        WrongLoginInformation = 0,
        ConnectionError = 1,
        ParseError = 2,
        ImageLoadError = 3,
        LowKeywords = 4,
        TooManyKeywords = 5,
        NoTitle = 6,
        NoCategories = 7,
        UnknownAuthError = 8,
        UnknownSubmitError = 9,
        UploadUnknownError = 10,
        TooManySubmitsError = 11,
        InternalError = 12,
        PrepaidSubmitsUsed = 13,
        AccountInUse = 14,
        NewAccount = 15,
        TooManyMispelledKeywords = 16,
        LowKeywordTerms = 17,
        Maintenance = 18,
        ReleaseMergeError = 19,
        FormsNotFilled = 20,
        FileTooLarge = 21,
        VeerTimeout = 22,
        AdvancedMetadataNotOk = 23,
        ImageResizeError = 24,
        IncorrectVideoCodec = 25,
        VectorDimensionTooSmall = 26,
        AccountSuspended = 27,
        FileNotReady = 28,
        MultipleErrors = 29,
        StockReleaseNotFound = 30,
        TooManyUnrecognizedFiles = 31,
        IStockEditorialCountry = 32,
        ChildTeenSexCombination = 33,
        AgencyAccountLocked = 34,
        UploadedFileCorrupted = 35,
        UploadedFileCorruptedNotRemoved = 36,
        BadProxy = 37,
        ReleaseFileNotFound = 38,
        UnrecognizedFilesInBatch = 39,
        DuplicateReleaseFile = 40,
        AccessDenied = 41,
        BatchIsClosed = 42,
        FileNotFound = 43,
        BatchIsFull = 44,
        CaptchaRequired = 45,
        Pond5BlocksInteraction = 46,
        InvalidFilename = 47,
        DissolveKeywordsImplyXPeople = 48,
        InvalidSession = 49,
        DuplicateFile = 50,
        InvalidReleaseFormat = 51,
        NotAllReleasesAreReady = 52,
        GuestAccount = 53,
        WrongSMSCode = 54,
        SMSCodeNotEntered = 55,
        AgreeToTerms = 56,
        MissingLoginInformation = 57,
        LimitReached = 58,
        CaptchaRequiredSilent = 59,
        DecaptcherCorrupted = 60,
        ParseErrorDelayed = 61,
        ReportableAfterRepeat = 62,
        InternalErrorRetry = 63,
        BadProxyRetry = 64,
        CaptchaRequiredRetry = 65,
        ConnectionErrorRetry = 66,
        ProtocolError = 67,
        NetworkError = 68,
        Timeout = 69,
        OperationError = 70,
        AgencyForbidden = 71,
        Pond5IPFlagged = 72
    }

    /// <summary>
    /// Only ByErrorType has an explicit value; the others take 1, 2 and 3 in declaration order, so
    /// inserting a member before them shifts their values.
    /// </summary>
    enum HashingTypes
    {
        ByErrorType = 0,
        ByStock,
        ByFile,
        ByMessage
    }
}
#endregion

#region Core
namespace SyncLib
{
    /// <summary>
    /// The members have no explicit values, so Copy is 0, Remove is 1, and the default is Copy.
    /// </summary>
    public enum SyncCompletionTaskItemTypes
    {
        Copy,
        Remove
    }
}

namespace SyncLib.FS
{
    /// <summary>
    /// Dummy (4) is listed before ReadLongCommit (5), so the numbering follows the explicit values
    /// and not any grouping of the read modes.
    /// </summary>
    public enum FileAccessorModes
    {
        ReadBlocking = 0,
        ReadCached = 1,
        Write = 2,
        Append = 3,
        Dummy = 4,
        ReadLongCommit = 5
    }

    /// <summary>
    /// The lock and cached-copy operations come in obtain/release pairs, and
    /// default(FileAccessorOperations) is ObtainLock.
    /// </summary>
    enum FileAccessorOperations
    {
        ObtainLock = 0,
        ObtainLockExclusive = 1,
        ReleaseLock = 2,
        ObtainCachedCopy = 3,
        ReleaseCachedCopy = 4
    }
}
#endregion
