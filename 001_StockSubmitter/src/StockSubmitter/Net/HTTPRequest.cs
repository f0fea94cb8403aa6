/*
 * Wraps a single HTTP exchange on top of HttpClient. The HTTPRequestParams build a
 * SocketsHttpHandler and an HttpRequestMessage, the answer's status line, headers and body are
 * stored on the instance, and the outcome is mapped to an HTTPRequestResult instead of being
 * thrown. The handler neither sends nor keeps cookies: CreateMessage builds the Cookie header from
 * the static jar, and ExecuteWithClient feeds every Set-Cookie back into it, so Init has to run
 * before any request. Proxy settings come from the HTTPProxyConfiguration singleton unless the
 * request ignores them.
 */
using StockSubmitter.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StockSubmitter.Net
{
    /// <summary>
    /// One HTTP exchange: the parameters that go out and the status, headers and body that come
    /// back. Cookies of every request live in one shared CookieJar, keyed by cookie id.
    /// </summary>
    public class HTTPRequest
    {
        /// <summary>
        /// Shared by every instance. It stays null until Init runs.
        /// </summary>
        private static CookieJar cookiejar;

        /// <summary>
        /// Maps proxy types to URL schemes for WebProxy. A type missing here makes the lookup in
        /// CreateHandler throw KeyNotFoundException, which ExecuteWithClient catches and reports as
        /// UnknownConnectionError.
        /// </summary>
        private static readonly Dictionary<ProxyType, string> proxyschemes = new Dictionary<ProxyType, string>()
        {
            { ProxyType.HttpConnect, "http" },
            { ProxyType.Socks4, "socks4" },
            { ProxyType.Socks5, "socks5" }
        };

        public HTTPRequest(HTTPRequestParams parameters)
        {
            Parameters = parameters;
        }

        public HTTPRequestParams Parameters { get; }
        public HttpStatusCode ResponseCode { get; private set; }
        public string Header { get; private set; }
        public string Response { get; private set; }
        public byte[] BinaryResponse { get; private set; }
        public string BadProxyID { get; private set; }
        public string ExtraErrorMessage { get; private set; }
        public bool IsMaintenance { get; private set; }

        /// <summary>
        /// Cookie files are kept under cookiepath, one per cookie id.
        /// </summary>
        public static void Init(string cookiepath)
        {
            cookiejar = new CookieJar(cookiepath);
        }

        /// <summary>
        /// Wraps the single cookie in a new holder and stores it under cookieid through
        /// PutCookieCollection. A null expires becomes DateTime.MinValue, which is the value
        /// CookieTests expects for a cookie without expiry.
        /// </summary>
        public static void SetCookie(string cookieid, string name, string value, string path, string domain, DateTime? expires)
        {
            var holder = new CookieHolder();
            holder.Add(new Cookie(name, value, path, domain) { Expires = expires ?? DateTime.MinValue });
            cookiejar.PutCookieCollection(cookieid, holder);
        }

        /// <summary>
        /// Returns this so calls can be chained.
        /// </summary>
        public HTTPRequest SetExtraParams(Action<HTTPRequestParams> evaluator)
        {
            Parameters.SetExtraParams(evaluator);
            return this;
        }

        public string GetStockID()
        {
            return Parameters.GetStockID();
        }

        /// <summary>
        /// Drops the body and the binary answer. The text answer stays, since callers parse it
        /// after the manager has released the request.
        /// </summary>
        public void ReleaseMemory()
        {
            Parameters.ReleaseMemory();
            BinaryResponse = null;
        }

        private SocketsHttpHandler CreateHandler(Action connected)
        {
            var p = Parameters;
            // ConnectTimeout of zero or less means no limit. Cookies are switched off here because
            // the jar supplies them through an explicit header.
            var handler = new SocketsHttpHandler()
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseProxy = false,
                AutomaticDecompression = p.DecompressionMethod,
                ConnectTimeout = p.ConnectionTimeout > 0 ? TimeSpan.FromSeconds(p.ConnectionTimeout) : Timeout.InfiniteTimeSpan,
                // Marks the moment the connection stands, so a timeout before it is told apart
                // from one while waiting for the answer.
                ConnectCallback = async (context, ct) =>
                {
                    // A fresh socket is made for each connection. NoDelay turns off Nagle's
                    // algorithm, so small writes go out at once.
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    try
                    {
                        await socket.ConnectAsync(context.DnsEndPoint, ct).ConfigureAwait(false);
                    }
                    catch
                    {
                        // If the connect fails, the socket is disposed and the error rethrown, so
                        // connected() never runs and a timeout then counts as a connection
                        // timeout.
                        socket.Dispose();
                        throw;
                    }

                    connected();
                    // The stream owns the socket (second argument true), so disposing the stream
                    // closes the socket.
                    return new NetworkStream(socket, true);
                }
            };
            // TLS 1.2 is always allowed. TLS 1.3 is added only when UseTLS13 is set; without it,
            // only Tls12 is offered.
            handler.SslOptions.EnabledSslProtocols = SslProtocols.Tls12 | (p.UseTLS13 ? SslProtocols.Tls13 : SslProtocols.None);
            if (p.CertificatePath != null)
            {
                // The PKCS#12 file is loaded each time a handler is built, which is once per
                // ExecuteWithClient call.
                handler.SslOptions.ClientCertificates = new X509CertificateCollection { X509CertificateLoader.LoadPkcs12FromFile(p.CertificatePath, p.CertificatePassword) };
            }

            var proxy = HTTPProxyConfiguration.Instance;
            if (!p.IgnoreProxySettings && proxy.UseProxy)
            {
                handler.UseProxy = true;
                handler.Proxy = new WebProxy(proxyschemes[proxy.ProxyType] + "://" + proxy.Host + ":" + proxy.Port)
                {
                    Credentials = proxy.Login == null ? null : new NetworkCredential(proxy.Login, proxy.Password)
                };
            }

            return handler;
        }

        private HttpRequestMessage CreateMessage(Uri uri)
        {
            var p = Parameters;
            var msg = new HttpRequestMessage(p.Method, uri);
            if (p.UseHTTP2)
            {
                msg.Version = HttpVersion.Version20;
            }

            // Only one body is sent, in this order of precedence: MultipartPost, then PostStream,
            // then Post. Only the multipart body receives AutoReleaseStreams.
            if (p.MultipartPost != null)
            {
                msg.Content = new ProgressHttpContent(p.MultipartPost, p.UploadProgressChanged, p.AutoReleaseStreams);
            }
            else if (p.PostStream != null)
            {
                msg.Content = new ProgressHttpContent(p.PostStream, p.UploadProgressChanged);
            }
            else if (p.Post != null)
            {
                msg.Content = new ProgressHttpContent(p.Post, p.UploadProgressChanged);
            }

            // Starts from a copy of CustomHeaders, and the fixed entries overwrite custom ones
            // with the same key. Because the loop below skips null values, a null here removes the
            // header altogether: Content-Type goes when there is no body, Accept-Language when
            // disabled, and a null Accept, User-Agent or Referer also drops a custom header of
            // that name.
            var headers = new Dictionary<string, string>(p.CustomHeaders)
            {
                ["Accept"] = p.Accept,
                ["User-Agent"] = p.UserAgent,
                ["Referer"] = p.Referer,
                ["Accept-Language"] = p.DisableAcceptLanguage ? null : "en-US,en;q=0.9",
                ["Content-Type"] = msg.Content == null ? null : p.ContentType
            };
            // The header is also stored on the parameters. An empty string means the jar has no
            // cookie for this stock id, cookie id and URI, and then no Cookie header is sent.
            p.CookieHeader = cookiejar.GetCookieHeader(GetStockID(), p.CookieID, uri);
            if (p.CookieHeader.Length > 0)
            {
                headers["Cookie"] = p.CookieHeader;
            }

            // Sends Connection: close when KeepAlive is off.
            msg.Headers.ConnectionClose = !p.KeepAlive;
            foreach (var item in headers.Where(item => item.Value != null))
            {
                // Request headers refuse content headers such as Content-Type, so those go onto
                // the content instead. Without a body they are dropped silently.
                if (!msg.Headers.TryAddWithoutValidation(item.Key, item.Value))
                {
                    msg.Content?.Headers.TryAddWithoutValidation(item.Key, item.Value);
                }
            }

            return msg;
        }

        /// <summary>
        /// Binary answers are read in blocks, each reported as progress of the received bytes.
        /// </summary>
        private async Task ReadResponse(HttpResponseMessage resp, CancellationToken token)
        {
            // Text answers are decoded using ResponseEncoding first, then the Content-Type charset
            // with its quotes trimmed (charset="iso-8859-1" gives iso-8859-1), and UTF-8
            // otherwise. An unknown charset name makes GetEncoding throw, and that is classified
            // like any other failure.
            if (!Parameters.Binary)
            {
                var data = await resp.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                var charset = Parameters.ResponseEncoding ?? resp.Content.Headers.ContentType?.CharSet?.Trim('"');
                Response = (charset == null ? Encoding.UTF8 : Encoding.GetEncoding(charset)).GetString(data);
                return;
            }

            // total is -1 when the answer has no Content-Length. Each read takes at most 65536
            // bytes, so a 150000-byte body can report 65536, 131072 and 150000. Download progress
            // goes through the same UploadProgressChanged callback that the request body uses.
            var total = resp.Content.Headers.ContentLength ?? -1;
            var watch = Stopwatch.StartNew();
            var buffer = new byte[65536];
            using var ms = new MemoryStream();
            using var stream = await resp.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            int read;
            while ((read = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            {
                ms.Write(buffer, 0, read);
                Parameters.UploadProgressChanged(ms.Length, total, watch.Elapsed);
            }

            BinaryResponse = ms.ToArray();
        }

        private HTTPRequestResult ClassifyResponse(HttpResponseMessage resp)
        {
            // The proxy check comes first, so an intercepted answer is BadProxy whatever its
            // status. After that, any status of 500 or more is ServerError, and then four specific
            // 4xx codes are mapped.
            BadProxyID = Tools.CheckForBadProxy(Header, Response);
            if (BadProxyID != null)
            {
                return HTTPRequestResult.BadProxy;
            }

            if ((int)ResponseCode >= 500)
            {
                return HTTPRequestResult.ServerError;
            }

            switch (ResponseCode)
            {
                case HttpStatusCode.Forbidden:
                    return HTTPRequestResult.Forbidden;
                case HttpStatusCode.RequestEntityTooLarge:
                    return HTTPRequestResult.RequestEntityTooLarge;
                case HttpStatusCode.BadRequest:
                    return HTTPRequestResult.BadRequest;
                case HttpStatusCode.Unauthorized:
                    return HTTPRequestResult.Unauthorized;
            }

            // Only reached for the remaining statuses, 3xx and other 4xx included, all of which
            // count as Success. A 503 maintenance page is therefore ServerError with IsMaintenance
            // left false.
            IsMaintenance = resp.Content.Headers.ContentType?.MediaType == "text/html" && Response != null && Response.Contains("maintenance", StringComparison.OrdinalIgnoreCase);
            return HTTPRequestResult.Success;
        }

        private HTTPRequestResult ClassifyException(Exception e, CancellationToken token, bool connected)
        {
            // A cancel by the caller wins over every other cause, timeouts included.
            if (token.IsCancellationRequested)
            {
                return HTTPRequestResult.RequestAborted;
            }

            // With the caller's token untouched, a cancellation here means a timeout expired. The
            // connected flag tells whether it expired while connecting or while waiting for the
            // answer.
            if (e is OperationCanceledException)
            {
                return connected ? HTTPRequestResult.RequestTimeout : HTTPRequestResult.ConnectionTimeout;
            }

            // Walks the InnerException chain so that a SocketException is found at any depth.
            var chain = new List<Exception>();
            for (var ex = e; ex != null; ex = ex.InnerException)
            {
                chain.Add(ex);
            }

            var socketerror = chain.OfType<SocketException>().FirstOrDefault()?.SocketErrorCode;
            // The name-resolution check looks only at the outermost exception, while the socket
            // check covers the whole chain.
            if (socketerror == SocketError.HostNotFound || (e as HttpRequestException)?.HttpRequestError == HttpRequestError.NameResolutionError)
            {
                return HTTPRequestResult.HostNotFound;
            }

            if (socketerror == SocketError.ConnectionRefused || socketerror == SocketError.ConnectionReset)
            {
                return HTTPRequestResult.ConnectionError;
            }

            // Set only for the two last outcomes, with messages joined outer to inner, such as "A
            // : B".
            ExtraErrorMessage = string.Join(" : ", chain.Select(ex => ex.Message));
            // A file or stream of the body that fails to read throws without any socket error.
            if (socketerror == null && chain.Any(ex => (ex is IOException && ex is not HttpIOException) || ex is UnauthorizedAccessException))
            {
                return HTTPRequestResult.LocalIOError;
            }

            return HTTPRequestResult.UnknownConnectionError;
        }

        /// <summary>
        /// Sends the request and reads the whole answer. Redirects are not followed: callers read
        /// Location themselves. Failures come back as a result, never thrown.
        /// </summary>
        public async Task<HTTPRequestResult> ExecuteWithClient(CancellationToken token)
        {
            var p = Parameters;
            var connected = false;
            try
            {
                // A malformed URL throws UriFormatException here. That is not an IO error, so it
                // ends as UnknownConnectionError.
                var uri = new Uri(p.URL);
                // Each call makes its own client and handler and disposes both, so connections are
                // not reused across requests. A Timeout of zero or less means no limit.
                using var client = new HttpClient(CreateHandler(() => connected = true))
                {
                    Timeout = p.Timeout > 0 ? TimeSpan.FromSeconds(p.Timeout) : Timeout.InfiniteTimeSpan
                };
                using var msg = CreateMessage(uri);
                using var resp = await client.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                ResponseCode = resp.StatusCode;
                // Cookies are applied before the status is judged, so those from error answers are
                // kept too. uri.Host serves as the default domain.
                if (resp.Headers.TryGetValues("Set-Cookie", out var setcookies))
                {
                    foreach (var setcookie in setcookies)
                    {
                        cookiejar.ApplySetCookieHeader(p.CookieID, setcookie, uri.Host);
                    }
                }

                // Rebuilds a raw header block as one "Name: v1, v2" line per header after the
                // status line, for example "HTTP/1.1 200 OK\nServer: nginx". Content headers are
                // included so Content-Type can be seen.
                Header = "HTTP/" + resp.Version + " " + (int)resp.StatusCode + " " + resp.ReasonPhrase + "\n" +
                    string.Join("\n", resp.Headers.Concat(resp.Content.Headers).Select(h => h.Key + ": " + string.Join(", ", h.Value)));
                await ReadResponse(resp, token).ConfigureAwait(false);
                // Must run after ReadResponse, because the proxy and maintenance checks read
                // Response.
                return ClassifyResponse(resp);
            }
            catch (Exception e)
            {
                return ClassifyException(e, token, connected);
            }
        }
    }

    internal static class HTTPRequestExtensions
    {
        /// <summary>
        /// Lets a request be sent through HTTP.Exec in call-chaining style. stockid and
        /// preservedata are passed on unchanged.
        /// </summary>
        public static Task<OperationResult<HTTPRequest>> ExecAndCheck(this HTTPRequest r, string stockid, CancellationToken token, bool preservedata = false)
        {
            return HTTP.Exec(stockid, r, token, preservedata);
        }
    }
}
