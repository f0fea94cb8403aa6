using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace StockSubmitter.Net
{
    [System.Diagnostics.DebuggerStepThrough]
    public class OperationResult
    {
        /// <summary>
        /// One instance shared by all callers, so data set on it through SetErrorData is seen by
        /// every holder.
        /// </summary>
        public static readonly OperationResult SuccessResult = new OperationResult(false);

        /// <summary>
        /// A list of error codes which demand repeating an operation.
        /// </summary>
        private static readonly Dictionary<ErrorTypes, bool> retryonerrors = new Dictionary<ErrorTypes, bool>()
        {
            [ErrorTypes.Maintenance] = true,
            [ErrorTypes.ConnectionError] = true
        };

        /// <summary>
        /// Creates successful OR cancelled OperationResult.
        /// </summary>
        /// <param name="canceled"></param>
        public OperationResult(bool canceled = false)
        {
            // Success and Canceled are never both true.
            this.Success = !canceled;
            this.Canceled = canceled;
        }

        /// <summary>
        /// Creates failed OperationResult bearing an error.
        /// </summary>
        /// <param name="error"></param>
        public OperationResult(OperationError error)
        {
            this.Success = false;
            // A null error throws here instead of producing a failure with no Error.
            this.Error = error ?? throw new NullReferenceException("An attempt to create a failed OperationResult() with a NULL error!");
        }

        /// <summary>
        /// Creates failed OperationResult bearing multiple errors in Errors list.
        /// </summary>
        /// <param name="errors"></param>
        public OperationResult(OperationError[] errors)
        {
            this.Success = false;
            // Error stays null on this path, so retry logic and NextOnErrorAsync see no single
            // error.
            this.Errors = errors;
        }

        /// <summary>
        /// Creates either a failed OperationResult or a cancelled OperationResult
        /// in appropriate situations. Attempts to determine whether to treat the
        /// failure as a user error or a harmless internal event. Puts the resulting
        /// OperationError into the "Error" property.
        /// </summary>
        /// <param name="reqresult"></param>
        /// <param name="req"></param>
        /// <param name="img"></param>
        /// <param name="stockid"></param>
        public OperationResult(HTTPRequestResult reqresult, HTTPRequest req, string stockid = null, IOperationImage img = null)
        {
            this.Success = false;

            // Checked first, so an aborted request is always Canceled with Error null, never an
            // error.
            if (reqresult == HTTPRequestResult.RequestAborted)
            {
                this.Canceled = true;
                return;
            }

            // Only these four status codes count as maintenance. Any other ServerError status
            // falls through to ConnectionError below. Both kinds are retried by
            // RunOperationWithRetries.
            if (reqresult == HTTPRequestResult.ServerError && 
                (req.ResponseCode == HttpStatusCode.InternalServerError
                    || req.ResponseCode == HttpStatusCode.BadGateway
                    || req.ResponseCode == HttpStatusCode.GatewayTimeout
                    || req.ResponseCode == HttpStatusCode.ServiceUnavailable))
            {
                // A random maintenance error, such as a Gateway timeout, or internal
                // server error. These occur regularly due to server fault, and to
                // avoid unnecessary retries, we flag a maintenance event, which usually
                // results in a timeout of several hours.
                this.Error = new OperationError(ErrorTypes.Maintenance, "Server Error.",
                    req, stockid, img, false);
                return;
            }

            // BadProxy is not in retryonerrors, so it is returned without a retry.
            if (reqresult == HTTPRequestResult.BadProxy)
            {
                // This type of error typically happens with timeouts of uploads, in
                // which case Gateway timeout does not appear.
                this.Error = new OperationError(ErrorTypes.BadProxy, req.BadProxyID, 
                    req, stockid, img, false);
                return;
            }

            if (reqresult == HTTPRequestResult.Forbidden)
            {
                int forbiddenid = (int)ErrorTypes.AgencyForbidden;
                // Exact, case-sensitive match on the stock id.
                if (stockid == "pond5")
                    forbiddenid = (int)ErrorTypes.Pond5IPFlagged;
                this.Error = new OperationError((ErrorTypes)forbiddenid,
                    "Agency responds with 403 Forbidden status.",
                    req, stockid, img, false);
                return;
            }

            // Local IO failures map to FileNotFound, which RunOperationWithRetries does not retry.
            if (reqresult == HTTPRequestResult.LocalIOError)
            {
                this.Error = new OperationError(ErrorTypes.FileNotFound,
                    "Local IO error: " + req.ExtraErrorMessage,
                    req, stockid, img, false);
                return;
            }

            // Every result not matched above ends here, so an unhandled HTTPRequestResult is
            // treated as a retryable connection error.
            this.Error = new OperationError(ErrorTypes.ConnectionError, "Connection error. Code " + reqresult.ToString(),
                req, stockid, img, false);
        }

        /// <summary>
        /// Indicates a success.
        /// False if the operation was either failed
        /// or cancelled.
        /// </summary>
        public bool Success { get; protected set; }

        /// <summary>
        /// Indicates that either:
        /// 
        /// * Operation was cancelled; Error property
        ///   returns NULL in this situation
        /// 
        /// * HTTP connection was aborted; Error
        ///   property returns NULL in this situation too
        /// </summary>
        public bool Canceled { get; protected set; }

        /// <summary>
        /// Place an OperationError here when creating failed
        /// OperationResult.
        /// </summary>
        public OperationError Error { get; protected set; }
        public OperationError[] Errors { get; protected set; }
        protected object errordata;
        public object ErrorData { get { return errordata; } }
        public OperationResult  SetErrorData(object errdata)
        {
            errordata = errdata;
            return this;
        }

        public static OperationResult<T> FromValue<T> (T value)
        {
            return new OperationResult<T>(value);
        }

        /// <summary>
        /// The same cookieid and token are passed to every attempt; cancellation is observed only
        /// inside func.
        /// </summary>
        public static Task<OperationResult<TArg>> RunOperationWithRetries<TArg>(
            int retries,
            Func<string, System.Threading.CancellationToken, Task<OperationResult<TArg>>> func,
            string cookieid,
            System.Threading.CancellationToken token)
        {
            return RunOperationWithRetries(
                retries, () => { return func(cookieid, token); });
        }

        /// <summary>
        /// retries must be at least 1; with 0 the range is empty and FirstAsync throws
        /// InvalidOperationException. Success, cancellation, a null Error or an error type absent
        /// from retryonerrors ends retrying at once.
        /// </summary>
        public async static Task<T> RunOperationWithRetries<T> (
            int retries,
            Func<Task<T>> func) where T : OperationResult
        {
            // Performs an operation with a multiple of retries;
            // the type of errors which trigger this behavior is
            // defined in retryonerrors. Prevents infinite retries
            // by defining a maximum number of retries through 
            // a function's argument.
            T result = await Enumerable.Range(1, retries)
                .ToAsyncEnumerable()
                .SelectAwait(async _ => await func().ConfigureAwait(false))
                .SkipWhile((r, idx) => idx < retries - 1 // never skip the last element in the enumeration
                    && !r.Canceled
                    && !r.Success
                    && r.Error != null
                    && retryonerrors.ContainsKey(r.Error.ErrorType))
                .FirstAsync().ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// A failed or cancelled result short-circuits the chain; evaluator is not called and this
        /// result is returned.
        /// </summary>
        public OperationResult Next(Func<OperationResult> evaluator)
        {
            if (this.Success == false)
                return this;
            return evaluator();
        }

        public OperationResult<T> Next<T> (Func<OperationResult<T>> evaluator)
        {
            // The converted failure keeps Success, Canceled, Error and Errors; its ResultData is
            // default(T).
            if (this.Success == false)
                return new OperationResult<T>(this);
            return evaluator();
        }

        public Task<OperationResult> NextAsync(Func<Task<OperationResult>> evaluator)
        {
            if (this.Success == false)
                return Task.FromResult(this as OperationResult);
            return evaluator();
        }

        public Task<OperationResult<T>> NextAsync<T>(Func<Task<OperationResult<T>>> evaluator)
        {
            if (this.Success == false)
                return Task.FromResult(new OperationResult<T>(this));
            return evaluator();
        }

        public OperationResult NextAction(Action action)
        {
            if (Success)
                action();
            return this;
        }

        /// <summary>
        /// Runs only on a real failure; a cancellation passes through unchanged.
        /// </summary>
        public OperationResult NextOnError(Func<OperationResult> evaluator)
        {
            if (!Success && !Canceled)
                return evaluator();
            return this;
        }

        public Task<OperationResult> NextOnErrorAsync(Func<OperationError, Task<OperationResult>> evaluator)
        {
            if (!Success && !Canceled)
                return evaluator(Error);
            return Task.FromResult(this as OperationResult);
        }

        /// <summary>
        /// Runs whether the result succeeded, failed or was cancelled.
        /// </summary>
        public OperationResult NextAlways(Action action)
        {
            action();
            
            return this;
        }

        public Task<OperationResult> ToTask()
        {
            return Task.FromResult(this as OperationResult);
        }

        public OperationResult<T> ToGeneric<T>()
        {
            return new OperationResult<T>(this);
        }

        /// <summary>
        /// Both results are already evaluated by the caller. When both fail, t's error is kept and
        /// u's is dropped.
        /// </summary>
        public static OperationResult<(T, U)> And<T, U>(OperationResult<T> t, OperationResult<U> u)
        {
            // Combine two operation results where failure on any
            // will result in failure of the whole operation. 
            if (t.Success)
                if (u.Success)
                    return new OperationResult<(T, U)>((t.ResultData, u.ResultData));
                else
                    return new OperationResult<(T, U)>(u);
            else
                return new OperationResult<(T, U)>(t);
        }

        /// <summary>
        /// Lets a method return an OperationError directly where an OperationResult is expected; a
        /// null error throws.
        /// </summary>
        public static implicit operator OperationResult(OperationError error)
        {
            return new OperationResult(error);
        }
    }


    /// <summary>
    /// Describes the result of an operation with the possible
    /// error message. 
    /// </summary>
    /// <typeparam name="T">Type of the result data.</typeparam>
    [System.Diagnostics.DebuggerStepThrough]
    public class OperationResult<T> : OperationResult
    {
        /// <summary>
        /// Creates a successful operation result
        /// which carries result data
        /// </summary>
        /// <param name="data"></param>
        public OperationResult(T data) : base(false)
        {
            this.ResultData = data;
        }

        /// <summary>
        /// Creates successful OR cancelled OperationResult.
        /// </summary>
        /// <param name="canceled"></param>
        public OperationResult(bool canceled = false) : base(canceled)
        { }

        /// <summary>
        /// Creates failed OperationResult bearing an error.
        /// </summary>
        /// <param name="error"></param>
        public OperationResult(OperationError error) : base(error)
        { }

        /// <summary>
        /// Creates failed OperationResult bearing multiple errors in Errors list.
        /// </summary>
        /// <param name="errors"></param>
        public OperationResult(OperationError[] errors) : base(errors)
        { }

        /// <summary>
        /// Creates either a failed OperationResult or a cancelled OperationResult
        /// in appropriate situations. Attempts to determine whether to treat the
        /// failure as a user error or a harmless internal event. Puts the resulting
        /// OperationError into the "Error" property.
        /// </summary>
        /// <param name="reqresult"></param>
        /// <param name="req"></param>
        /// <param name="img"></param>
        /// <param name="stockid"></param>
        public OperationResult(HTTPRequestResult reqresult, HTTPRequest req, string stockid = null, IOperationImage img = null)
            : base(reqresult, req, stockid, img)
        { }

        /// <summary>
        /// Copies a non-generic OperationResult instance into
        /// an OperationResult of generic type (without result value,
        /// which cannot be copied itself).
        /// </summary>
        /// <param name="opresult"></param>
        public OperationResult(OperationResult opresult) : base(false)
        {
            // base(false) sets Success to true first; these assignments overwrite it with the
            // source's state.
            this.Success = opresult.Success;
            this.Canceled = opresult.Canceled;
            this.Error = opresult.Error;
            this.Errors = opresult.Errors;
        }

        /// <summary>
        /// When an operation produces a result data, put it in this
        /// property.
        /// </summary>
        public T ResultData { get; }

        public OperationResult Next(Func<T, OperationResult> evaluator)
        {
            if (this.Success == false)
                return this;
            return evaluator(this.ResultData);
        }

        public OperationResult<TResult> Next<TResult>(Func<T, OperationResult<TResult>> evaluator)
        {
            if (this.Success == false)
                return new OperationResult<TResult>(this);
            return evaluator(this.ResultData);
        }

        public Task<OperationResult> NextAsync(Func<T, Task<OperationResult>> evaluator)
        {
            if (this.Success == false)
                return Task.FromResult(this as OperationResult);
            return evaluator(this.ResultData);
        }

        public Task<OperationResult<TResult>> NextAsync<TResult>(Func<T, Task<OperationResult<TResult>>> evaluator)
        {
            if (this.Success == false)
                return Task.FromResult(new OperationResult<TResult>(this));
            var rv = evaluator(this.ResultData);
            return rv;
        }

        public OperationResult<T> NextOnError (Func<OperationError, OperationResult<T>> evaluator)
        {
            if (!Success && !Canceled)
                return evaluator(Error);
            return this;
        }

        public Task<OperationResult<T>> NextOnErrorAsync(Func<OperationError, Task<OperationResult<T>>> evaluator)
        {
            if (!Success && !Canceled)
                return evaluator(Error);
            return Task.FromResult(this);
        }

        public OperationResult<T> NextAction(Action action)
        {
            if (Success)
                action();
            return this;
        }

        /// <summary>
        /// Hides the base ToTask, so which one runs depends on the static type of the reference.
        /// </summary>
        public new Task<OperationResult<T>> ToTask()
        {
            return Task.FromResult(this as OperationResult<T>);
        }

        public static implicit operator OperationResult<T> (OperationError error)
        {
            return new OperationResult<T>(error);
        }
    }
}
