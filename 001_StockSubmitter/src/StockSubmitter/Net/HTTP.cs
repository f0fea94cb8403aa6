/*
 * Builds and runs HTTP requests through one shared request manager. Callers first call Init to
 * create the manager and SetTimeouts to set the base connect and response timeouts. Each ...Params
 * helper packs a URL, body and cookie id into HTTPRequestParams, scaling those timeouts by
 * timeoutmul, and each ...Request helper wraps the result in an HTTPRequest. Exec hands a request
 * to the manager. RunRequestRetryOnTimeoutOrInternalError repeats a request with fresh request
 * objects after connection timeouts and after maintenance, 408 or 404 replies. A separate static
 * table maps cookie ids to stock ids.
 */
using SyncLib;
using SyncLib.Debug;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StockSubmitter.Net
{
    class HTTP
    {
        /// <summary>
        /// Cookie id to stock id map shared by all callers; RegisterCookieID writes to it and
        /// GetSectionByCookieID reads from it.
        /// </summary>
        private static readonly Dictionary<string, string> cookieids = new Dictionary<string, string>();
        private static HTTPRequestManager mgr;
        /// <summary>
        /// Base timeouts used by every params helper; both stay 0 until SetTimeouts runs.
        /// </summary>
        private static int to;
        private static int connto;

        public static void RegisterCookieID(string cookieid, string stockid)
        {
            // Uses indexer assignment, so registering an existing cookie id replaces its stock id
            // instead of throwing.
            cookieids[cookieid] = stockid;
        }

        /// <summary>
        /// Returns the stock id registered for the cookie id, or defsection when none was
        /// registered; a null cookieid makes ContainsKey throw.
        /// </summary>
        public static string GetSectionByCookieID(string cookieid, string defsection)
        {
            if (cookieids.ContainsKey(cookieid))
                return cookieids[cookieid];
            return defsection;
        }

        /// <summary>
        /// Must run before either Exec overload, since both call into mgr; calling it again
        /// replaces the manager for later requests.
        /// </summary>
        public static void Init(int maxthreads, int longreqweight, string cookiepath)
        {
            mgr = new HTTPRequestManager(maxthreads, longreqweight, cookiepath);
        }

        public static void SetTimeouts(int conntimeout, int timeout)
        {
            to = timeout;
            connto = conntimeout;
        }

        public static HTTPRequestParams OptionsParams(string url, string cookieid, int timeoutmul = 1)
        {
            // Timeouts scale linearly: after SetTimeouts(5000, 30000), a timeoutmul of 3 gives a
            // 15000 connect timeout and a 90000 response timeout.
            return new HTTPRequestParams(url, cookieid, false, false, connto * timeoutmul, to * timeoutmul);
        }

        public static HTTPRequestParams HeadParams(string url, string cookieid, int timeoutmul = 1)
        {
            // Makes the same call as OptionsParams except that the fourth argument is true.
            return new HTTPRequestParams(url, cookieid, false, true, connto * timeoutmul, to * timeoutmul);
        }

        public static HTTPRequestParams DeleteParams(string url, string post, string cookieid, int timeoutmul = 1)
        {
            // With a body, this uses the same string-body constructor as PostParams but with the
            // fourth argument true; without one, it uses the body-less constructor that
            // OptionsParams and HeadParams also use.
            if (post != null)
                return new HTTPRequestParams(url, post, cookieid, true, connto * timeoutmul, to * timeoutmul, false, false);
            return new HTTPRequestParams(url, cookieid, true, false, connto * timeoutmul, to * timeoutmul);
        }

        public static HTTPRequestParams BinaryParams(string url, string cookieid = "", int timeoutmul = 1)
        {
            // Matches GetParams except for the trailing true argument; the empty dictionary and
            // false also match GetParams, while MultipartParams passes true in that position.
            return new HTTPRequestParams(url, new Dictionary<string, object>(), false, cookieid, connto * timeoutmul, to * timeoutmul, true);
        }

        public static HTTPRequestParams GetParams(string url, string cookieid, int timeoutmul = 1)
        {
            return new HTTPRequestParams(url, new Dictionary<string, object>(), false, cookieid, connto * timeoutmul, to * timeoutmul);
        }

        public static HTTPRequestParams PostParams(string url, string post, string cookieid, int timeoutmul = 1)
        {
            return new HTTPRequestParams(url, post, cookieid, false, connto * timeoutmul, to * timeoutmul, false, false);
        }

        public static HTTPRequestParams PostParams(string url, Stream data, string cookieid, int timeoutmul = 1)
        {
            return new HTTPRequestParams(url, data, cookieid, false, connto * timeoutmul, to * timeoutmul, false, false);
        }

        public static HTTPRequestParams PatchParams(string url, string post, string cookieid, int timeoutmul = 1)
        {
            // Differs from the string PostParams only in its last argument being true.
            return new HTTPRequestParams(url, post, cookieid, false, connto * timeoutmul, to * timeoutmul, false, true);
        }

        public static HTTPRequestParams MultipartParams(string url, Dictionary<string, object> post, string cookieid, int timeoutmul = 1)
        {
            return new HTTPRequestParams(url, post, true, cookieid, connto * timeoutmul, to * timeoutmul);
        }

        public static HTTPRequestParams PutParams(string url, byte[] data, bool text, string cookieid, int timeoutmul = 1)
        {
            return new HTTPRequestParams(url, data, text, cookieid, connto * timeoutmul, to * timeoutmul);
        }

        public static HTTPRequestParams PutParams(string url, Stream data, bool text, string cookieid, int timeoutmul = 1)
        {
            return new HTTPRequestParams(url, data, text, cookieid, connto * timeoutmul, to * timeoutmul);
        }

        public static HTTPRequestParams PutParams(string url, string post, string cookieid, int timeoutmul = 1)
        {
            // The string body is UTF-8 encoded and goes through the byte[] overload's constructor
            // with text set to true.
            return new HTTPRequestParams(url, Encoding.UTF8.GetBytes(post), true, cookieid, connto * timeoutmul, to * timeoutmul);
        }

        public static HTTPRequest OptionsRequest(string url, string cookieid, int timeoutmul = 1)
        {
            return new HTTPRequest(OptionsParams(url, cookieid, timeoutmul));
        }

        public static HTTPRequest HeadRequest(string url, string cookieid, int timeoutmul = 1)
        {
            return new HTTPRequest(HeadParams(url, cookieid, timeoutmul));
        }

        public static HTTPRequest DeleteRequest(string url, string post, string cookieid, int timeoutmul = 1)
        {
            return new HTTPRequest(DeleteParams(url, post, cookieid, timeoutmul));
        }

        public static HTTPRequest BinaryRequest(string url, string cookieid = "", int timeoutmul = 1)
        {
            return new HTTPRequest(BinaryParams(url, cookieid, timeoutmul));
        }

        public static HTTPRequest GetRequest(string url, string cookieid, int timeoutmul = 1)
        {
            return new HTTPRequest(GetParams(url, cookieid, timeoutmul));
        }

        public static HTTPRequest PostRequest(string url, string post, string cookieid, int timeoutmul = 1)
        {
            return new HTTPRequest(PostParams(url, post, cookieid, timeoutmul));
        }

        public static HTTPRequest PostRequest(string url, Stream post, string cookieid, int timeoutmul = 1)
        {
            return new HTTPRequest(PostParams(url, post, cookieid, timeoutmul));
        }

        public static HTTPRequest PatchRequest(string url, string post, string cookieid, int timeoutmul = 1)
        {
            return new HTTPRequest(PatchParams(url, post, cookieid, timeoutmul));
        }

        public static HTTPRequest MultipartRequest(string url, Dictionary<string, object> post, string cookieid, int timeoutmul = 1)
        {
            return new HTTPRequest(MultipartParams(url, post, cookieid, timeoutmul));
        }

        public static HTTPRequest PutRequest(string url, byte[] data, bool text, string cookieid, int timeoutmul = 1)
        {
            return new HTTPRequest(PutParams(url, data, text, cookieid, timeoutmul));
        }

        public static HTTPRequest PutRequest(string url, Stream data, bool text, string cookieid, int timeoutmul = 1)
        {
            return new HTTPRequest(PutParams(url, data, text, cookieid, timeoutmul));
        }

        public static HTTPRequest PutRequest(string url, string post, string cookieid, int timeoutmul = 1)
        {
            return new HTTPRequest(PutParams(url, post, cookieid, timeoutmul));
        }

        public static async Task<HTTPRequestResult> Exec(HTTPRequest req, CancellationToken token, bool preservedata = false)
        {
            // The second argument is true when the request has an upload progress handler or is
            // marked long; the manager's result is returned unchanged.
            var mode = await mgr.Execute(req, req.Parameters.HasUploadProgressHandler || req.Parameters.IsLong, token, preservedata).ConfigureAwait(false);
            return mode;
        }

        /// <summary>
        /// On failure, the result carries the manager's code, the request, the stock id and the
        /// optional image; on success, it carries only the request.
        /// </summary>
        public static async Task<OperationResult<HTTPRequest>> Exec(string stockid, HTTPRequest req, CancellationToken token, bool preservedata = false, IOperationImage img = null)
        {
            var mode = await mgr.Execute(req, req.Parameters.HasUploadProgressHandler || req.Parameters.IsLong, token, preservedata).ConfigureAwait(false);
            if (mode != HTTPRequestResult.Success)
                return new OperationResult<HTTPRequest>(mode, req, stockid, img);
            return new OperationResult<HTTPRequest>(req);
        }

        public static async Task<OperationResult<HTTPRequest>> RunRequestRetryOnTimeoutOrInternalError(HTTPRequest r, int retries, string stockid, CancellationToken token)
        {
            HTTPRequestResult res = HTTPRequestResult.Success;
            // Makes at most retries attempts; with retries at 0 or less, nothing is sent and the
            // original request comes back in a result built with Success and the stock id.
            for (int i = 0; i < retries; i++)
            {
                if (i > 0)
                {
                    // Each later attempt sends a new HTTPRequest built from the previous request's
                    // parameters instead of reusing the one already run.
                    r = new HTTPRequest(new HTTPRequestParams(r.Parameters));
                }

                // Any result other than Success or ConnectionTimeout ends the loop at once with
                // that failure; a connection timeout leads to another attempt.
                res = await Exec(r, token).ConfigureAwait(false);

                if (res == HTTPRequestResult.Success)
                {
                    // A transport success still leads to a retry when the server reports
                    // maintenance or answers 408 or 404. For example, with retries at 3, a
                    // connection timeout, then a 404, then a 200 returns success on the third
                    // attempt.
                    if (!r.IsMaintenance && r.ResponseCode != System.Net.HttpStatusCode.RequestTimeout && r.ResponseCode != System.Net.HttpStatusCode.NotFound)
                        return new OperationResult<HTTPRequest>(r);
                }
                else if (res != HTTPRequestResult.ConnectionTimeout)
                    return new OperationResult<HTTPRequest>(res, r, stockid);
            }

            // Reached when every attempt timed out or hit maintenance, 408 or 404; res and r come
            // from the last attempt, so res can be Success here.
            return new OperationResult<HTTPRequest>(res, r, stockid);
        }
    }
}
