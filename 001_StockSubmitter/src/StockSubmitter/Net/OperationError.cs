/*
 * Holds one failed operation's error type, message and context (request, stock, image, FTP
 * origin), and logs each instance as it is created. Two static tables drive its behaviour.
 * reportableerrors decides which types IsReportable accepts. httphashingtypes decides which fields
 * GetErrorHash joins into a key, so errors with the same key can be grouped. ToResult wraps the
 * error in a generic or plain OperationResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SyncLib.Debug;

namespace StockSubmitter.Net
{
    public class OperationError
    {
        /// <summary>
        /// Only the keys are consulted; a type missing from the table is not reportable.
        /// </summary>
        private static Dictionary<ErrorTypes, bool> reportableerrors = new()
        {
            { ErrorTypes.InternalError, true },
            { ErrorTypes.ParseError, true },
            { ErrorTypes.UnknownAuthError, true },
            { ErrorTypes.UnknownSubmitError, true },
            { ErrorTypes.MultipleErrors, true },
            { ErrorTypes.ReportableAfterRepeat, true },
            { ErrorTypes.ParseErrorDelayed, true }
        };

        /// <summary>
        /// Logs under the stock name, or under "Error" when stock is null, before the caller can
        /// change any settable member.
        /// </summary>
        public OperationError(ErrorTypes errtype, string errmsg, HTTPRequest req = null, string stock = null, IOperationImage image = null, bool fromftp = false)
        {
            ErrorType = errtype;
            ErrorMessage = errmsg;
            Request = req;
            Stock = stock;
            Image = image;
            SnapShotKey = 0;
            FromFTP = fromftp;
            DTrace.Log(stock ?? "Error", string.Format("[Error] Creating OperationError({0}, {1}, {2})", errtype.ToString(), errmsg, stock));
        }

        public bool FromFTP { get; }

        public ErrorTypes ErrorType { get; private set; }

        public string ErrorMessage { get; }

        public HTTPRequest Request { get; set; }

        public string Stock { get; set; }

        public IOperationImage Image { get; set; }

        public long SnapShotKey { get; }

        public bool IsReportable()
        {
            // An error is reportable only when it did not come from FTP, a request is attached,
            // and its type is listed above. ChangeErrorType can change the result later.
            return !FromFTP && Request != null && reportableerrors.ContainsKey(ErrorType);
        }

        public void ChangeErrorType(ErrorTypes type)
        {
            // Changing the type also changes what IsReportable and GetErrorHash return afterwards.
            ErrorType = type;
        }

        public string GetErrorHash()
        {
            // Looks up the hashing rule by indexer, so a type missing from httphashingtypes throws
            // KeyNotFoundException. For ConnectionError (ByStock) and stock "S" the key is
            // "ConnectionError|S", and a null Stock adds nothing after the bar.
            switch (httphashingtypes[ErrorType])
            {
                case HashingTypes.ByErrorType:
                    return ErrorType.ToString();
                case HashingTypes.ByStock:
                    return ErrorType.ToString() + "|" + Stock;
                case HashingTypes.ByMessage:
                    return ErrorType.ToString() + "|" + Stock + "|" + ErrorMessage;
                default:
                    // ByFile falls through to this branch. A null Image leaves the key ending in
                    // "|", e.g. "LowKeywords|S|".
                    return ErrorType.ToString() + "|" + Stock + "|" + Image?.FileName;
            }
        }

        public string FormatLogString()
        {
            // Uses the local time as HH:mm:ss and "Unknown" when Stock is null.
            return string.Format("[Net] [{0}] [{1}] Error {2} : {3}", DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture), Stock ?? "Unknown", ErrorType.ToString(), ErrorMessage);
        }

        public OperationResult<T> ToResult<T>()
        {
            // Wraps this error as the failure of a typed result.
            return new OperationResult<T>(this);
        }

        public OperationResult ToResult()
        {
            return new OperationResult(this);
        }

        /// <summary>
        /// The rule that decides how much context separates two errors of a type. ByErrorType
        /// merges them all, ByStock splits them by stock, ByFile also by image file name, and
        /// ByMessage by stock and message text.
        /// </summary>
        private static Dictionary<ErrorTypes, HashingTypes> httphashingtypes = new()
        {
            { ErrorTypes.WrongLoginInformation, HashingTypes.ByStock },
            { ErrorTypes.ConnectionError, HashingTypes.ByStock },
            { ErrorTypes.ParseError, HashingTypes.ByStock },
            { ErrorTypes.ImageLoadError, HashingTypes.ByFile },
            { ErrorTypes.LowKeywords, HashingTypes.ByFile },
            { ErrorTypes.TooManyKeywords, HashingTypes.ByFile },
            { ErrorTypes.NoTitle, HashingTypes.ByFile },
            { ErrorTypes.NoCategories, HashingTypes.ByFile },
            { ErrorTypes.ReportableAfterRepeat, HashingTypes.ByStock },
            { ErrorTypes.ParseErrorDelayed, HashingTypes.ByStock },
            { ErrorTypes.UnknownAuthError, HashingTypes.ByStock },
            { ErrorTypes.UnknownSubmitError, HashingTypes.ByFile },
            { ErrorTypes.UploadUnknownError, HashingTypes.ByStock },
            { ErrorTypes.TooManySubmitsError, HashingTypes.ByStock },
            { ErrorTypes.InternalError, HashingTypes.ByStock },
            { ErrorTypes.InvalidSession, HashingTypes.ByErrorType },
            { ErrorTypes.PrepaidSubmitsUsed, HashingTypes.ByErrorType },
            { ErrorTypes.AccountInUse, HashingTypes.ByErrorType },
            { ErrorTypes.NewAccount, HashingTypes.ByStock },
            { ErrorTypes.BadProxy, HashingTypes.ByErrorType },
            { ErrorTypes.TooManyMispelledKeywords, HashingTypes.ByFile },
            { ErrorTypes.LowKeywordTerms, HashingTypes.ByFile },
            { ErrorTypes.Maintenance, HashingTypes.ByStock },
            { ErrorTypes.ReleaseMergeError, HashingTypes.ByFile },
            { ErrorTypes.FormsNotFilled, HashingTypes.ByStock },
            { ErrorTypes.FileTooLarge, HashingTypes.ByFile },
            { ErrorTypes.UploadedFileCorrupted, HashingTypes.ByFile },
            { ErrorTypes.UploadedFileCorruptedNotRemoved, HashingTypes.ByFile },
            { ErrorTypes.VeerTimeout, HashingTypes.ByStock },
            { ErrorTypes.AdvancedMetadataNotOk, HashingTypes.ByFile },
            { ErrorTypes.ImageResizeError, HashingTypes.ByFile },
            { ErrorTypes.IncorrectVideoCodec, HashingTypes.ByFile },
            { ErrorTypes.VectorDimensionTooSmall, HashingTypes.ByFile },
            { ErrorTypes.AccountSuspended, HashingTypes.ByErrorType },
            { ErrorTypes.FileNotReady, HashingTypes.ByFile },
            { ErrorTypes.MultipleErrors, HashingTypes.ByStock },
            { ErrorTypes.StockReleaseNotFound, HashingTypes.ByFile },
            { ErrorTypes.TooManyUnrecognizedFiles, HashingTypes.ByStock },
            { ErrorTypes.UnrecognizedFilesInBatch, HashingTypes.ByFile },
            { ErrorTypes.IStockEditorialCountry, HashingTypes.ByFile },
            { ErrorTypes.ChildTeenSexCombination, HashingTypes.ByFile },
            { ErrorTypes.AgencyAccountLocked, HashingTypes.ByStock },
            { ErrorTypes.DuplicateReleaseFile, HashingTypes.ByStock },
            { ErrorTypes.AccessDenied, HashingTypes.ByStock },
            { ErrorTypes.BatchIsClosed, HashingTypes.ByStock },
            { ErrorTypes.FileNotFound, HashingTypes.ByMessage },
            { ErrorTypes.BatchIsFull, HashingTypes.ByStock },
            { ErrorTypes.CaptchaRequired, HashingTypes.ByStock },
            { ErrorTypes.Pond5BlocksInteraction, HashingTypes.ByStock },
            { ErrorTypes.InvalidFilename, HashingTypes.ByFile },
            { ErrorTypes.DissolveKeywordsImplyXPeople, HashingTypes.ByFile },
            { ErrorTypes.ReleaseFileNotFound, HashingTypes.ByFile },
            { ErrorTypes.DuplicateFile, HashingTypes.ByFile },
            { ErrorTypes.InvalidReleaseFormat, HashingTypes.ByMessage },
            { ErrorTypes.GuestAccount, HashingTypes.ByErrorType },
            { ErrorTypes.SMSCodeNotEntered, HashingTypes.ByStock },
            { ErrorTypes.WrongSMSCode, HashingTypes.ByStock },
            { ErrorTypes.AgreeToTerms, HashingTypes.ByStock },
            { ErrorTypes.MissingLoginInformation, HashingTypes.ByStock },
            { ErrorTypes.CaptchaRequiredSilent, HashingTypes.ByStock },
            { ErrorTypes.DecaptcherCorrupted, HashingTypes.ByErrorType },
            { ErrorTypes.ProtocolError, HashingTypes.ByStock },
            { ErrorTypes.NetworkError, HashingTypes.ByStock },
            { ErrorTypes.Timeout, HashingTypes.ByStock },
            { ErrorTypes.OperationError, HashingTypes.ByStock }
        };
    }
}
