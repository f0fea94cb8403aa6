/*
 * Builds the parameters for one outgoing HTTP request: the URL, the verb flags, headers, timeouts
 * and body. Each constructor picks one body form (a preformatted string, a byte array, a stream,
 * or a field dictionary encoded as a URL-encoded form or a multipart body) and sets ContentType to
 * match it, and Method later derives the verb from those flags in a fixed priority. The setters
 * return the same instance so calls can be chained before the request is sent, and the report
 * helpers turn the headers and body into log text. ReleaseMemory drops the body once, including
 * any file accessors handed to the multipart writer.
 */
using SyncLib.FS;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;

namespace StockSubmitter.Net
{
    public partial class HTTPRequestParams
    {
        /// <summary>
        /// Raw body from the string constructor; while it is non-null, IsPOST is true and
        /// GetPostForReport returns it unchanged.
        /// </summary>
        private readonly string postformatted;
        /// <summary>
        /// 20 * 1048576 = 20,971,520 bytes. File parts shorter than this are copied into the
        /// multipart body; larger ones stay open and are streamed by MultipartPost.
        /// </summary>
        private const int filereadlimit = 20 * 1048576;
        /// <summary>
        /// Guards only the check-and-set of disposed in ReleaseMemory, so a second or concurrent
        /// call returns without releasing anything twice.
        /// </summary>
        private readonly object locker = new object();
        /// <summary>
        /// Set by the two PUT constructors; when true, ReleaseMemory leaves MultipartPost
        /// undisposed.
        /// </summary>
        private readonly bool puttext;
        private bool disposed;
        /// <summary>
        /// Set only by the stream POST constructor, and it makes IsPOST true whatever PostFields
        /// holds. The stream PUT constructor leaves it false, but IsPUT outranks POST in Method
        /// anyway.
        /// </summary>
        private bool IsStreamPOST;
        /// <summary>
        /// Stored by SetSecurityData(SecFetchParams) and applied only when ApplySecurityData is
        /// called with the originating request.
        /// </summary>
        private SecFetchParams sfparams;
        /// <summary>
        /// Placeholder value that FormatRequestHeaders and ToString print when no cookie header has
        /// been assigned.
        /// </summary>
        public string CookieHeader { get; set; } = "-none-";
        public DecompressionMethods DecompressionMethod { get; set; } = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli;
        public bool UseTLS13 { get; set; } = true;
        public bool AutoReleaseStreams { get; set; } = true;
        /// <summary>
        /// Copies scalar settings and references, but deep-copies the Post bytes, string[] field
        /// values and HTTPRequestFile fields. Members not assigned here, such as CookieHeader,
        /// UseTLS13, OverrideStockID and the stored security data, keep their defaults in the copy.
        /// </summary>
        public HTTPRequestParams(HTTPRequestParams copy)
        {
            URL = copy.URL;
            CookieID = copy.CookieID;
            ContentType = copy.ContentType;
            postformatted = copy.postformatted;
            Referer = copy.Referer;
            CertificatePath = copy.CertificatePath;
            CertificatePassword = copy.CertificatePassword;
            SiteID = copy.SiteID;
            Accept = copy.Accept;
            UserAgent = copy.UserAgent;
            PostFields = new Dictionary<string, object>();
            MultiPart = copy.MultiPart;
            Binary = copy.Binary;
            Options = copy.Options;
            Delete = copy.Delete;
            Head = copy.Head;
            Patch = copy.Patch;
            KeepAlive = copy.KeepAlive;
            IsPUT = copy.IsPUT;
            AutoReleaseStreams = copy.AutoReleaseStreams;
            DecompressionMethod = copy.DecompressionMethod;
            ConnectionTimeout = copy.ConnectionTimeout;
            Timeout = copy.Timeout;
            CustomData = copy.CustomData;
            // The header dictionary is shared, not copied, so a header added to either instance
            // shows up in both.
            CustomHeaders = copy.CustomHeaders;
            if (copy.Post == null)
            {
                Post = null;
            }
            else
            {
                Post = new byte[copy.Post.Length];
                Array.Copy(copy.Post, Post, copy.Post.Length);
            }

            // The stream is shared, so both instances read from the same position.
            PostStream = copy.PostStream;
            IsStreamPOST = copy.IsStreamPOST;
            // Only string, string[] and HTTPRequestFile values are carried over; a field holding
            // any other type is left out of the copy.
            if (copy.PostFields != null)
            {
                foreach (var item in copy.PostFields)
                {
                    if (item.Value is string)
                    {
                        PostFields[item.Key] = item.Value;
                    }
                    else if (item.Value is string[] strings)
                    {
                        PostFields[item.Key] = new string[strings.Length];
                        Array.Copy(strings, PostFields[item.Key] as string[], strings.Length);
                    }
                    else if (item.Value is HTTPRequestFile)
                    {
                        PostFields[item.Key] = new HTTPRequestFile(item.Value as HTTPRequestFile);
                    }
                }
            }

            // MultipartPost itself is not copied. It is rebuilt from the copied fields, which
            // gives the copy its own boundary and ContentType.
            if (PostFields != null && PostFields.Count > 0 && MultiPart)
            {
                FormatMultipartPost();
            }

            // Copying the delegate keeps every handler subscribed to the source at this moment.
            UploadProgress = copy.UploadProgress;
        }

        /// <summary>
        /// Reads from the current position until the buffer is full or the stream ends. This is
        /// only reached for streams shorter than filereadlimit, so the length fits in an int.
        /// </summary>
        private static byte[] ReadFile(Stream s)
        {
            var ret = new byte[s.Length];
            _ = s.ReadAtLeast(ret, ret.Length, false);
            return ret;
        }

        /// <summary>
        /// Writes the fields into a new MultipartPost as a multipart/form-data body and sets
        /// ContentType with the boundary last. Each part is preceded by CRLF "--boundary" CRLF. A
        /// string is one part, a string[] gives one part per element under the same name, and any
        /// other value is treated as a file part with a filename and Content-Type header followed
        /// by its content. The body ends with "--boundary--".
        /// </summary>
        private void FormatMultipartPost()
        {
            // The suffix is the current local time in ticks, written as hexadecimal.
            var boundary = "----WebKitFormBoundary" + DateTime.Now.Ticks.ToString("X", CultureInfo.InvariantCulture);
            var fieldformat = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
            var fileformat = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n";
            string rec;
            byte[] data;
            bool firstitem = true;
            var delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            MultipartPost = new HTTPRequestMultipartPost();
            foreach (var unit in PostFields)
            {
                // The first part skips the leading CRLF (offset 2, length minus 2), so the body
                // starts directly with "--" and the boundary.
                MultipartPost.Write(delimiter, firstitem ? 2 : 0, delimiter.Length - (firstitem ? 2 : 0));
                firstitem = false;
                if (unit.Value == null)
                {
                    SyncLib.Debug.DTrace.Log("HTTP", "[CookieID " + CookieID + "] Value for " + unit.Key + " field in multipart request is NULL! Expecting exception now.");
                }

                if (unit.Value is string)
                {
                    rec = string.Format(CultureInfo.InvariantCulture, fieldformat, unit.Key, (string)unit.Value);
                    data = Encoding.UTF8.GetBytes(rec);
                    MultipartPost.Write(data);
                }
                else if (unit.Value is string[])
                {
                    var strarray = (string[])unit.Value;
                    for (int i = 0, l = strarray.Length; i < l; i++)
                    {
                        // The outer loop wrote only one delimiter for this field, so each element
                        // after the first needs its own before its part.
                        if (i > 0)
                        {
                            MultipartPost.Write(delimiter);
                        }

                        rec = string.Format(CultureInfo.InvariantCulture, fieldformat, unit.Key, strarray[i]);
                        data = Encoding.UTF8.GetBytes(rec);
                        MultipartPost.Write(data);
                    }
                }
                else
                {
                    // Anything that is not a string or string[] is cast here. A value of another
                    // type throws InvalidCastException, and a null value fails on pf.Name, as the
                    // log line above warns.
                    var pf = (HTTPRequestFile)unit.Value;
                    rec = string.Format(CultureInfo.InvariantCulture, fileformat, unit.Key, pf.Name, pf.Type);
                    data = Encoding.UTF8.GetBytes(rec);
                    MultipartPost.Write(data);
                    // A fake file gets its part headers but no content bytes.
                    if (!pf.Fake)
                    {
                        FileAccessor fdata;
                        // Without a path the caller's stream is wrapped; with a path the file is
                        // opened in ReadCached mode.
                        if (pf.Path == null)
                        {
                            fdata = new FileAccessor(pf.Stream);
                        }
                        else
                        {
                            fdata = new FileAccessor(pf.Path, FileAccessorModes.ReadCached);
                        }

                        if (fdata.Stream.Length < filereadlimit) // If file to upload is smaller than the defined limit, read it in its entirety to memory
                        {
                            MultipartPost.Write(ReadFile(fdata.Stream));
                            // After a full read the accessor is no longer needed. A path-opened
                            // file and a wrapped caller stream are released through different
                            // calls.
                            if (pf.Path != null)
                            {
                                fdata.ReleaseFile();
                            }
                            else
                            {
                                fdata.ReleaseStreamGently();
                            }
                        }
                        else
                        {
                            // From here on the accessor belongs to MultipartPost and is released
                            // when ReleaseMemory disposes it.
                            MultipartPost.Write(fdata); // Otherwise hand the file accessor over to the multipart writer
                        }
                    }
                }
            }

            delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            MultipartPost.Write(delimiter);
            MultipartPost.Flush();
            // The header must carry the same boundary that was written into the body above.
            ContentType = "multipart/form-data; boundary=" + boundary;
        }

        /// <summary>
        /// Builds an application/x-www-form-urlencoded body from string fields only. Each field is
        /// written as key=value&amp; in UTF-8, so {a:"1", b:"2"} gives "a=1&amp;b=2&amp;". Values
        /// of other types are skipped.
        /// </summary>
        private void FormatPost()
        {
            var ms = new MemoryStream();
            foreach (var unit in PostFields)
            {
                if (unit.Value is string)
                {
                    var bytes = Encoding.UTF8.GetBytes(unit.Key + "=" + (string)unit.Value + "&");
                    ms.Write(bytes, 0, bytes.Length);
                }
            }

            ms.Flush();
            // GetBuffer returns the whole backing array, which may be longer than the data, so
            // only ms.Length bytes are copied. The array reference stays usable after Close.
            var buffer = ms.GetBuffer();
            Post = new byte[ms.Length];
            ms.Close();
            Array.Copy(buffer, Post, Post.Length);
            ContentType = "application/x-www-form-urlencoded";
        }

        /// <summary>
        /// Encodes the string body as UTF-8. A null postformatted makes Encoding.GetBytes throw
        /// ArgumentNullException.
        /// </summary>
        private void CopyFormattedPost()
        {
            Post = Encoding.UTF8.GetBytes(postformatted);
            ContentType = "application/x-www-form-urlencoded";
        }

        /// <summary>
        /// Bodiless constructor. delete wins over head, and if neither is set Options is chosen, so
        /// no request built here is a GET. PostFields is empty, so IsPOST is false.
        /// </summary>
        public HTTPRequestParams(string url, string cookieid, bool delete, bool head, int conntimeout, int timeout)
        {
            if (delete)
            {
                Delete = true;
            }
            else if (head)
            {
                Head = true;
            }
            else
            {
                Options = true;
            }

            URL = url;
            PostFields = new Dictionary<string, object>();
            MultiPart = false;
            CookieID = cookieid;
            ConnectionTimeout = conntimeout;
            Timeout = timeout;
            Binary = false;
            CustomHeaders = new Dictionary<string, string>();
            SiteID = "NA";
        }

        /// <summary>
        /// String body constructor. Method gives DELETE when delete is set; otherwise the non-null
        /// postformatted makes it POST, or PATCH when patch is set. The ContentType is
        /// form-urlencoded even when binary is true.
        /// </summary>
        public HTTPRequestParams(string url, string post, string cookieid, bool delete, int conntimeout, int timeout, bool binary, bool patch)
        {
            Delete = delete;
            URL = url;
            CookieID = cookieid;
            MultiPart = false;
            PostFields = null;
            postformatted = post;
            ConnectionTimeout = conntimeout;
            Timeout = timeout;
            Binary = binary;
            Patch = patch;
            CustomHeaders = new Dictionary<string, string>();
            SiteID = "NA";
            CopyFormattedPost();
        }

        /// <summary>
        /// Stream POST constructor. The stream is stored, not read, and is consumed when the
        /// request is sent.
        /// </summary>
        public HTTPRequestParams(string url, Stream data, string cookieid, bool delete, int conntimeout, int timeout, bool binary, bool patch)
        {
            Delete = delete;
            URL = url;
            CookieID = cookieid;
            MultiPart = false;
            PostFields = null;
            PostStream = data;
            ConnectionTimeout = conntimeout;
            Timeout = timeout;
            Binary = binary;
            Patch = patch;
            CustomHeaders = new Dictionary<string, string>();
            SiteID = "NA";
            ContentType = "application/x-www-form-urlencoded";
            IsStreamPOST = true;
        }

        /// <summary>
        /// Field-dictionary constructor. The caller's dictionary is kept by reference, and a null
        /// post throws at Count. With no fields no body is built and IsPOST stays false, so Method
        /// gives GET. SiteID is not set here.
        /// </summary>
        public HTTPRequestParams(string url, Dictionary<string, object> post, bool multipart, string cookieid, int conntimeout, int timeout, bool binary = false)
        {
            URL = url;
            CookieID = cookieid;
            PostFields = post;
            MultiPart = multipart;
            Binary = binary;
            ConnectionTimeout = conntimeout;
            Timeout = timeout;
            CustomHeaders = new Dictionary<string, string>();
            if (post.Count > 0)
            {
                if (multipart)
                {
                    FormatMultipartPost();
                }
                else
                {
                    FormatPost();
                }
            }
        }

        /// <summary>
        /// Byte-array PUT. The caller's array is used directly, not copied, and null throws before
        /// any other field is set.
        /// </summary>
        public HTTPRequestParams(string url, byte[] data, bool text, string cookieid, int conntimeout, int timeout, bool binary = false)
        {
            URL = url;
            CookieID = cookieid;
            _ = Post = data ?? throw new ArgumentNullException("data");
            Binary = binary;
            ConnectionTimeout = conntimeout;
            Timeout = timeout;
            puttext = text;
            CustomHeaders = new Dictionary<string, string>();
            IsPUT = true;
        }

        /// <summary>
        /// Stream PUT. PostFields stays null and IsStreamPOST false, which affects only IsPOST and
        /// the report helpers, because IsPUT decides Method.
        /// </summary>
        public HTTPRequestParams(string url, Stream datastream, bool text, string cookieid, int conntimeout, int timeout, bool binary = false)
        {
            URL = url;
            CookieID = cookieid;
            PostStream = datastream;
            Binary = binary;
            ConnectionTimeout = conntimeout;
            Timeout = timeout;
            puttext = text;
            CustomHeaders = new Dictionary<string, string>();
            IsPUT = true;
        }

        public string OverrideStockID { get; set; }
        /// <summary>
        /// An explicit override wins. Otherwise the value is looked up from CookieID through
        /// HTTP.GetSectionByCookieID with "HTTP".
        /// </summary>
        public string GetStockID()
        {
            if (OverrideStockID != null)
            {
                return OverrideStockID;
            }

            return HTTP.GetSectionByCookieID(CookieID, "HTTP");
        }

        public string URL { get; }

        public object CustomData { get; set; }

        public string SiteID { get; set; }
        public bool KeepAlive { get; set; }
        public string Referer { get; set; }

        /// <summary>
        /// Resolves a link against URL. "//h2/z" takes the base scheme, "/p" takes the base scheme
        /// and authority, anything starting with "http" is returned as is, and the rest is resolved
        /// by Uri. Against a base path "/x/y", "q" gives "/x/q".
        /// </summary>
        public string ApplyRelativeURL(string url)
        {
            var targeturi = new Uri(URL);
            if (url.StartsWith('/'))
            {
                if (url.StartsWith("//", StringComparison.Ordinal))
                {
                    url = targeturi.Scheme + ":" + url;
                }
                else
                {
                    url = targeturi.Scheme + "://" + targeturi.Authority + url;
                }
            }

            if (!url.StartsWith("http", StringComparison.Ordinal))
            {
                return new Uri(targeturi, url).ToString();
            }
            else
            {
                return url;
            }
        }
        public bool IsPOST
        {
            get
            {
                if (IsStreamPOST)
                {
                    return true;
                }

                // && binds tighter than ||, so a preformatted string alone makes this true.
                return PostFields != null && PostFields.Count > 0 || postformatted != null;
            }
        }
        public bool IgnoreProxySettings { get; set; }
        public bool Binary { get; }
        public bool Options { get; }
        public bool Delete { get; }
        public bool Patch { get; }
        public bool Head { get; }
        public string ContentType { get; set; }
        public int Timeout { get; }
        public int ConnectionTimeout { get; }
        public bool MultiPart { get; }
        public bool IsPUT { get; }
        public string UserAgent { get; set; }
        public bool Priority { get; set; }
        public string CertificatePath { get; private set; }
        public string CertificatePassword { get; private set; }
        public string CookieID { get; set; }
        public string Accept { get; private set; }
        public bool DisableAcceptLanguage { get; set; }
        public bool UseHTTP2 { get; set; }

        /// <summary>
        /// Headers carried to a different origin on redirect. Only the keys are checked; the values
        /// are unused.
        /// </summary>
        private static readonly Dictionary<string, bool> copyheadersonredirection = new()
        {
            { "Sec-Fetch-Mode", true },
            { "Sec-Fetch-Site", true },
            { "Sec-Fetch-User", true },
            { "Origin", true },
            { "Upgrade-Insecure-Requests", true },
            { "DNT", true },
            { "Accept", true },
            { "Accept-Encoding", true }
        };

        /// <summary>
        /// The flags are checked in a fixed order: Options, PUT, DELETE, HEAD, then POST (or PATCH
        /// when Patch is set), else GET. Patch therefore matters only for a request with a body.
        /// </summary>
        public HttpMethod Method
        {
            get
            {
                if (Options)
                {
                    return HttpMethod.Options;
                }
                else if (IsPUT)
                {
                    return HttpMethod.Put;
                }
                else if (Delete)
                {
                    return HttpMethod.Delete;
                }
                else if (Head)
                {
                    return HttpMethod.Head;
                }
                else if (IsPOST)
                {
                    return Patch ? new HttpMethod("PATCH") : HttpMethod.Post;
                }
                else
                {
                    return HttpMethod.Get;
                }
            }
        }
        public string ResponseEncoding { get; set; }

        /// <summary>
        /// Joins string fields as key=value with '&amp;' only between them, unlike FormatPost's
        /// trailing '&amp;'. Other value types are skipped. A null PostFields throws in the loop,
        /// which is why GetPostForReport checks it first.
        /// </summary>
        public string GetPostURLEncoded()
        {
            var ss = new StringBuilder();
            bool first = true;
            foreach (var item in PostFields)
            {
                if (item.Value is string)
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        _ = ss.Append('&');
                    }

                    _ = ss.Append(item.Key).Append('=').Append((string)item.Value);
                }
            }

            return ss.ToString();
        }

        /// <summary>
        /// The body as readable text for logs: form fields URL-encoded, multipart fields through
        /// GetPostFormatted, a string body as it is, bytes or a stream only by their length.
        /// </summary>
        public string GetPostForReport()
        {
            if (PostFields != null && PostFields.Count > 0)
            {
                return MultiPart ? GetPostFormatted() : GetPostURLEncoded();
            }

            if (postformatted != null)
            {
                return postformatted;
            }

            if (Post != null)
            {
                return "<" + Post.Length.ToString(CultureInfo.InvariantCulture) + " bytes>";
            }

            return PostStream == null ? "" : "<stream of " + PostStream.Length.ToString(CultureInfo.InvariantCulture) + " bytes>";
        }

        /// <summary>
        /// Readable dump for logs. Each field name sits on its own line above its value, "==="
        /// separates fields and array elements (repeating the name), and a file shows as file(name,
        /// path) with " [fake]" when it has no content.
        /// </summary>
        public string GetPostFormatted()
        {
            var ss = new StringBuilder();
            bool first = true;
            foreach (var pair in PostFields)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    _ = ss.AppendLine("===");
                }

                _ = ss.AppendLine(pair.Key);
                if (pair.Value is string)
                {
                    _ = ss.AppendLine((string)pair.Value);
                }
                else if (pair.Value is string[])
                {
                    var strarray = (string[])pair.Value;
                    for (int i = 0, l = strarray.Length; i < l; i++)
                    {
                        if (i > 0)
                        {
                            _ = ss.Append("===\n").Append(pair.Key).Append('\n');
                        }

                        _ = ss.AppendLine(strarray[i]);
                    }
                }
                else
                {
                    var file = (HTTPRequestFile)pair.Value;
                    _ = ss.Append("file(").Append(file.Name).Append(", ").Append(file.Path).Append(')');
                    if (file.Fake)
                    {
                        _ = ss.AppendLine(" [fake]");
                    }
                    else
                    {
                        _ = ss.AppendLine();
                    }
                }
            }

            return ss.ToString();
        }

        public event HTTPUploadProgressDelegate UploadProgress;

        public void UploadProgressChanged(long done, long total, TimeSpan elapsed)
        {
            // Without subscribers this does nothing.
            UploadProgress?.Invoke(done, total, elapsed);
        }

        public bool HasUploadProgressHandler
        {
            get
            {
                return UploadProgress != null;
            }
        }

        public bool IsLong { get; set; }

        public HTTPRequestParams AddCustomHeader(string name, string value)
        {
            return SetCustomHeader(name, value);
        }

        /// <summary>
        /// The predicate is evaluated once, at call time.
        /// </summary>
        public HTTPRequestParams AddCustomHeaderIf(string name, string value, Func<bool> predicate)
        {
            if (!predicate())
            {
                return this;
            }
            return SetCustomHeader(name, value);
        }

        /// <summary>
        /// Only the exact, case-sensitive name "Accept" goes to the Accept property. Any other
        /// name, including "accept", overwrites the same key in CustomHeaders.
        /// </summary>
        public HTTPRequestParams SetCustomHeader(string name, string value)
        {
            if (name == "Accept")
            {
                Accept = value;
            }
            else
            {
                CustomHeaders[name] = value;
            }

            return this;
        }

        /// <summary>
        /// Runs the caller's action on this instance, then returns it so the chain can continue.
        /// </summary>
        public HTTPRequestParams SetExtraParams(Action<HTTPRequestParams> evaluator)
        {
            evaluator(this);
            return this;
        }

        /// <summary>
        /// Compares scheme and host only; ports are ignored.
        /// </summary>
        public bool IsSameOrigin(string originurl)
        {
            var targeturi = new Uri(originurl);
            var hosturi = new Uri(URL);
            return targeturi.Scheme == hosturi.Scheme && targeturi.Host == hosturi.Host;
        }

        /// <summary>
        /// Gives scheme "://" host, dropping any port and path.
        /// </summary>
        public static string GetOrigin(string originurl)
        {
            var origin = new Uri(originurl);
            return origin.Scheme + "://" + origin.Host;
        }

        /// <summary>
        /// Counts matching host labels from the right until the first mismatch; same site means the
        /// same scheme and at least two matching labels. "p.q.r" against "s.q.r" matches r and q,
        /// so 2 gives true, while "p.r" against "s.r" gives 1 and false.
        /// </summary>
        public bool IsSameSite(string originurl)
        {
            var targeturi = new Uri(originurl);
            var hosturi = new Uri(URL);
            if (targeturi.Scheme != hosturi.Scheme)
            {
                return false;
            }

            var paircomponents = targeturi.Host.Split('.').Reverse();
            var matchcount = hosturi.Host.Split('.').Reverse().Zip(paircomponents, (a, b) => a == b).TakeWhile(item => item).Count();
            return matchcount >= 2;
        }

        /// <summary>
        /// Stores the data without applying it; the overload below applies immediately.
        /// </summary>
        public HTTPRequestParams SetSecurityData(SecFetchParams sfparams)
        {
            this.sfparams = sfparams;
            return this;
        }

        public HTTPRequestParams ApplySecurityData(HTTPRequest origin)
        {
            // With no stored data the call changes nothing.
            if (sfparams != null)
            {
                sfparams.SetRequestSecurityData(this, origin);
            }

            return this;
        }

        public HTTPRequestParams SetSecurityData(HTTPRequest origin, ReqFetchMode mode, bool disableorigin = false, string dest = "", bool forceorigin = false)
        {
            new SecFetchParams(mode, disableorigin, dest, forceorigin).SetRequestSecurityData(this, origin);
            return this;
        }

        /// <summary>
        /// Keeps the Accept-Encoding header and DecompressionMethod in step. With brotli false, the
        /// header is "gzip, deflate" and Brotli is removed from the default set.
        /// </summary>
        public HTTPRequestParams AllowDecompression(bool brotli = true)
        {
            _ = AddCustomHeader("Accept-Encoding", "gzip, deflate" + (brotli ? ", br" : ""));
            DecompressionMethod = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            if (brotli)
            {
                DecompressionMethod |= DecompressionMethods.Brotli;
            }

            return this;
        }

        /// <summary>
        /// Headers from the previous request overwrite any with the same name already set here.
        /// Redirected to another origin, only the headers in copyheadersonredirection are carried.
        /// Accept is copied separately, because SetCustomHeader keeps it out of CustomHeaders.
        /// </summary>
        public HTTPRequestParams RedirectedFrom(HTTPRequest prevreq)
        {
            // Same origin means the previous request's scheme and host match this URL.
            var sameorigin = IsSameOrigin(prevreq.Parameters.URL);
            foreach (var item in prevreq.Parameters.CustomHeaders)
            {
                if (sameorigin || copyheadersonredirection.ContainsKey(item.Key))
                {
                    _ = AddCustomHeader(item.Key, item.Value);
                }
            }

            // These values overwrite whatever was set on this instance, including null ones.
            Referer = prevreq.Parameters.Referer;
            KeepAlive = prevreq.Parameters.KeepAlive;
            DecompressionMethod = prevreq.Parameters.DecompressionMethod;
            UserAgent = prevreq.Parameters.UserAgent;
            Accept = prevreq.Parameters.Accept;
            DisableAcceptLanguage = prevreq.Parameters.DisableAcceptLanguage;
            ContentType = prevreq.Parameters.ContentType;
            return this;
        }

        public HTTPRequestParams AddClientCertificate(string path, string password)
        {
            // Stored only; the request sender reads the path and password.
            CertificatePath = path;
            CertificatePassword = password;
            return this;
        }

        public byte[] Post { get; private set; }

        public Stream PostStream { get; private set; }

        public HTTPRequestMultipartPost MultipartPost { get; private set; }

        public string PostString
        {
            // Same text as GetPostForReport, so a byte or stream body shows only its length.
            get
            {
                return GetPostForReport();
            }
        }

        public Dictionary<string, string> CustomHeaders { get; }

        public Dictionary<string, object> PostFields { get; }

        /// <summary>
        /// Lists custom headers first, then Accept and Content-Type when they are non-null, each as
        /// "Name: value".
        /// </summary>
        public string[] CustomHeaderStrings
        {
            get
            {
                var list = new List<string>();
                foreach (var item in CustomHeaders)
                {
                    list.Add(item.Key + ": " + item.Value);
                }

                if (Accept != null)
                {
                    list.Add("Accept: " + Accept);
                }

                if (ContentType != null)
                {
                    list.Add("Content-Type: " + ContentType);
                }

                return list.ToArray();
            }
        }

        public string CustomHeaderString
        {
            get
            {
                return string.Join("\n", CustomHeaderStrings);
            }
        }

        public string FormatRequestHeaders()
        {
            // Upper-casing makes every verb print the same way, e.g. "POST" followed by the URL,
            // the header lines, and "Cookie: -none-" when no cookie was assigned.
            return Method.ToString().ToUpperInvariant() + " " + URL + "\n" + CustomHeaderString + "\nCookie: " + CookieHeader;
        }

        /// <summary>
        /// Multi-line dump for logs. Flags are space-separated, with "None" when no flag applies,
        /// and the HTTPS flag comes from the URL prefix. The "Stock ID" line prints SiteID.
        /// </summary>
        public override string ToString()
        {
            var flags = new List<string>();
            if (MultiPart)
            {
                flags.Add("Multipart");
            }

            if (Binary)
            {
                flags.Add("Binary");
            }

            if (Options)
            {
                flags.Add("Options");
            }

            if (IsPUT)
            {
                flags.Add("PUT");
            }

            if (Head)
            {
                flags.Add("HEAD");
            }

            if (Delete)
            {
                flags.Add("DELETE");
            }

            if (KeepAlive)
            {
                flags.Add("KeepAlive");
            }

            if (CustomData != null)
            {
                flags.Add("CustomData");
            }

            if (URL.StartsWith("https", StringComparison.Ordinal))
            {
                flags.Add("HTTPS");
            }

            if (flags.Count == 0)
            {
                flags.Add("None");
            }

            var rec = new List<string>
            {
                "URL: " + URL,
                "Referer: " + Referer,
                "Cookie ID: " + CookieID,
                "Stock ID: " + SiteID,
                "Flags: " + string.Join<string>(' ', flags),
                "Timeouts: " + ConnectionTimeout.ToString(CultureInfo.InvariantCulture) + "/" + Timeout.ToString(CultureInfo.InvariantCulture),
                ""
            };

            if (Accept != null)
            {
                rec.Add("Accept: " + Accept);
            }

            if (CustomHeaders.Count > 0)
            {
                rec.Add("Custom Headers:\n" + CustomHeaderString);
            }

            rec.Add("Cookie:\n" + CookieHeader);
            rec.Add("POST:\n" + PostString);
            return string.Join<string>('\n', rec) + '\n';
        }

        /// <summary>
        /// Drops the body references and releases file parts. Only the first call does this,
        /// because the disposed flag is checked and set under the lock.
        /// </summary>
        public void ReleaseMemory()
        {
            lock (locker)
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
            }

            Post = null;
            PostStream = null;
            if (PostFields != null)
            {
                foreach (var item in PostFields)
                {
                    if (item.Value is HTTPRequestFile file)
                    {
                        file.ReleaseMemory();
                    }
                }
            }

            // Disposing MultipartPost also releases the accessors handed to it for large files,
            // with AutoReleaseStreams passed through.
            if (MultipartPost != null && !puttext)
            {
                MultipartPost.Dispose(AutoReleaseStreams);
                MultipartPost = null;
            }
        }
    }
}
