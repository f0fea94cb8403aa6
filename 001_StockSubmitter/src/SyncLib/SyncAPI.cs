/*
 * Client for a file sync service over HTTP. It fetches a remote modification time and a file list
 * as JSON, compares them with a local task's files, and downloads gzip-compressed files that it
 * unpacks under a base folder. Every request goes through RunRequestWithRetries. Every JSON reply
 * passes through ParseGenericAPIResponse, which turns ok=0 into an error. GetDifferences is the
 * entry point for detecting changes, and the public DownloadFile fetches and stores one entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using StockSubmitter.Common;
using StockSubmitter.Net;
using StockSubmitterEngine.Net;

namespace SyncLib
{
    /// <summary>
    /// API client for file synchronization
    /// </summary>
    public class SyncAPI
    {
        private const int reqretries = 5; // number of connection attempts per request
        private const int retrydelay = 3000; // retry delay (in ms)

        private readonly string apiurl; // synchronization API URL
        private readonly string id; // sync task ID
        private readonly string dlroot; // file download root URL

        /// <summary>
        /// Source tag attached to every parse result and error raised here.
        /// </summary>
        private const string stockid = "syncapi";

        public SyncAPI(string apiurl, string dlroot, string id)
        {
            this.apiurl = apiurl;
            this.id = id;
            this.dlroot = dlroot;
        }

        /// <summary>
        /// attempt counts from 0, so retries=5 allows attempts 0 to 4; after a failure on attempt
        /// 4, 4&lt;4 is false and the error is returned. Only connection and network errors are
        /// retried, after a retrydelay wait; other errors return at once. The failed request's
        /// memory is released before the decision is made.
        /// </summary>
        private Task<OperationResult<T>> RunRequestWithRetries<T>(Func<CancellationToken,Task<OperationResult<T>>> operation, int retries, CancellationToken token, int attempt = 0)
        {
            return operation(token).NextOnErrorAsync(err => OperationResult.SuccessResult.NextAction(() => {
                    if (err.Request != null) err.Request.ReleaseMemory();
                }).NextAsync(() => {
                    if ((err.ErrorType == ErrorTypes.ConnectionError || err.ErrorType == ErrorTypes.NetworkError) && attempt < retries-1)
                        return OperationResult.SuccessResult.ToTask().Delay(retrydelay, token).NextAsync(() => RunRequestWithRetries(operation, retries, token, attempt+1));
                    else
                        return err.ToResult<T>().ToTask();
                }));
        }

        /// <summary>
        /// Trims the body, parses it as a JSON object and requires an integer "ok". When ok is 0 it
        /// reads "errormessage" and "errorcode" and fails with UnknownSubmitError, for example
        /// "Error #12 : ...". Any other value of ok returns the object so callers can read further
        /// fields.
        /// </summary>
        private static OperationResult<JObject> ParseGenericAPIResponse(HTTPRequest r, string loc)
        {
            return Tools.ParseJObject(stockid, r, r.Response.Trim(), loc).Next((obj) =>
            {
                return FunctionalHelpers.CheckToken<int>(obj, "ok", loc, stockid, r).Next<JObject>((int ok) => {
                    if (ok == 0)
                    {
                        return JObjectTokens.ParseJSON(obj, r, stockid, "failed " + loc, false, new[] { "errormessage" }, new[] { "errorcode" })
                                .Next(tokens => new OperationError(ErrorTypes.UnknownSubmitError, "Error #" + tokens.IntValues["errorcode"] + " : " + tokens.StringValues["errormessage"], r, stockid).ToResult<JObject>());
                    }
                    return obj.ToOperationResult();
                });
            });
        }

        private HTTPRequest GetModicationTimeRequest()
        {
            return HTTP.GetRequest(apiurl + "/getmtime?id=" + id, "");
        }

        /// <summary>
        /// The reply must pass the generic ok check and then hold a long "mtime".
        /// </summary>
        private static OperationResult<long> ParseModificationTimeResponse(HTTPRequest r, string loc = "modification time response JSON")
        {
            return ParseGenericAPIResponse(r, loc).Next(obj => {
                return FunctionalHelpers.CheckToken<long>(obj, "mtime", loc, stockid, r);
            });
        }

        private Task<OperationResult<long>> FetchModificationTime(CancellationToken token)
        {
            // A single attempt with no retries of its own; FetchModificationTimeWithRetries wraps
            // it.
            return GetModicationTimeRequest().ExecAndCheck(stockid, token).Next(r => ParseModificationTimeResponse(r, "modification time response JSON"));
        }

        private Task<OperationResult<long>> FetchModificationTimeWithRetries(CancellationToken token)
        {
            return RunRequestWithRetries(a => FetchModificationTime(a), reqretries, token);
        }

        private HTTPRequest GetSyncFilesInformationRequest()
        {
            // Decompression is enabled for the file list reply.
            return HTTP.GetRequest(apiurl + "/getinfo?id=" + id, "").SetExtraParams(p =>
            {
                p.AllowDecompression(true);
            });
        }

        /// <summary>
        /// Each entry needs a string "path" and long "size" and "hash", otherwise its result is an
        /// error.
        /// </summary>
        private static OperationResult<SyncFileInformation> ParseSyncFileInformation(HTTPRequest r, JObject obj, string loc)
        {
            return JObjectTokens.ParseJSON(obj, r,stockid,loc,false,new[]{ "path" }, null, 
                new[] {"size", "hash"}).Next<SyncFileInformation>(tokens => new SyncFileInformation(tokens.StringValues["path"], tokens.LongValues["size"], tokens.LongValues["hash"]).ToOperationResult());
        }

        private static OperationResult<SyncFileInformation[]> ParseSyncFilesInformation(HTTPRequest r, string loc = "files info JSON")
        {
            return ParseGenericAPIResponse(r, loc).Next(obj => {
               return FunctionalHelpers.CheckToken<JArray>(obj, "data", loc, stockid,r);
            }).Next(arr => {
               // Each element of "data" must be a JSON object; the per-entry results are combined
               // into one array result by MergeResults.
               return arr.Select(entry => FunctionalHelpers.CheckTokenType<JObject>(entry, loc, stockid, r).Next(item => ParseSyncFileInformation(r, item, loc))).MergeResults();
            });
        }

        private Task<OperationResult<SyncFileInformation[]>> FetchSyncFilesInformation(CancellationToken token)
        {
            return GetSyncFilesInformationRequest().ExecAndCheck(stockid, token).Next(
                r => ParseSyncFilesInformation(r, "files info JSON"));
        }

        private Task<OperationResult<SyncFileInformation[]>> FetchSyncFilesInformationWithRetries(CancellationToken token)
        {
            return RunRequestWithRetries(a => FetchSyncFilesInformation(a), reqretries, token);
        }

        /// <summary>
        /// Both server calls run with CancellationToken.None, so nothing in this check can be
        /// cancelled.
        /// </summary>
        public Task<OperationResult<SyncDifferenceItem[]>> GetDifferences(SyncTask task, Action<string>? log = null)
        {
            // The cheap mtime call comes first; the full file list is fetched only when the
            // server's mtime is newer than task.ModificationTime.
            return OperationResult.SuccessResult.NextAction(() => log?.Invoke("Checking whether the files got modified...")).NextAsync(() => FetchModificationTimeWithRetries(CancellationToken.None)).NextAsync(mtime => {
                // The comparison result gets an extra "mtime.dat" item that carries the mtime text
                // inline as Content, with Size set to that text's length; for example, mtime
                // 123456 gives Size 6.
                if (mtime>task.ModificationTime)
                    return OperationResult.SuccessResult.NextAction(()=>log?.Invoke("Fetching the files list...")).NextAsync(() => FetchSyncFilesInformationWithRetries(CancellationToken.None)).Next(flist => SyncDifferenceItem.CompareFiles(flist, task.Files).ToOperationResult()).Next(difflist => difflist.Append(new SyncDifferenceItem("mtime.dat", mtime.ToStringInvariant().Length, mtime.ToStringInvariant())).ToArray().ToOperationResult());
                // An mtime equal to or older than the task's gives an empty array and logs that no
                // updates were found.
                return new SyncDifferenceItem[0].ToOperationResult().NextAction(()=>log?.Invoke("No updates found.")).ToTask();
            });
        }

        /// <summary>
        /// Decompresses fully into memory by reading 64 KiB chunks until Read returns 0.
        /// </summary>
        public static byte[] GzipDecompress(byte[] gzip)
        {
            using (var gs = new System.IO.Compression.GZipStream(new System.IO.MemoryStream(gzip),
                System.IO.Compression.CompressionMode.Decompress))
            {
                byte[] buffer = new byte[65536];
                using (var ms = new MemoryStream())
                {
                    var read = 1;
                    while (read > 0)
                    {
                        read = gs.Read(buffer, 0, 65536);
                        if (read > 0)
                            ms.Write(buffer, 0, read);
                    }
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// The decompressed bytes are decoded as UTF-8 text.
        /// </summary>
        public static string GzipDecompress(string gzip)
        {
            // Each character of the string stands for one byte of the gzip data.
            return System.Text.Encoding.UTF8.GetString(GzipDecompress(System.Text.Encoding.Latin1.GetBytes(gzip)));
        }

        /// <summary>
        /// Creates the parent folder if it is missing, then overwrites the target with the data
        /// decompressed in 1 MiB chunks. It returns the written file length, which is the
        /// uncompressed size. Any exception, including a bad gzip stream or an I/O failure, becomes
        /// a FileNotReady error naming the path.
        /// </summary>
        public static OperationResult<long> StoreGzipCompressedFile(byte[] data, string path)
        {
            try
            {
                byte[] buffer = new byte[1048576];
                var dirpath=Path.GetDirectoryName(path);
                // GetDirectoryName gives null for a root path; throwing here routes that case into
                // the FileNotReady result below.
                if (dirpath==null) throw new ArgumentException("GetDirectoryName("+path+") returned null!");
                using (var gs = new System.IO.Compression.GZipStream(new System.IO.MemoryStream(data),
                    System.IO.Compression.CompressionMode.Decompress))
                {
                    if (!Directory.Exists(dirpath)) Directory.CreateDirectory(dirpath);
                    using (var outf = File.Open(path, FileMode.Create, FileAccess.Write, FileShare.Write))
                    {
                        var read = 1;
                        while (read > 0)
                        {
                            read = gs.Read(buffer, 0, 1048576);
                            if (read > 0)
                                outf.Write(buffer, 0, read);
                        }
                        outf.Flush();
                        // After Flush, Length is the number of bytes written to the new file.
                        return OperationResultExtensions.ToOperationResult(outf.Length);
                    }
                }
            }
            catch (Exception e)
            {
                return new OperationError(ErrorTypes.FileNotReady,"Could not save downloaded file to "+path+" : "+e.Message,null,stockid);
            }
        }

        private HTTPRequest GetDownloadFileRequest(string path, Action<string, long, long> progress)
        {
            // The file is fetched as dlroot/path.gz, and the request's progress event is forwarded
            // to the caller tagged with the relative path.
            return HTTP.BinaryRequest(dlroot + "/" + path+".gz", "").SetExtraParams(p =>
            {
                p.UploadProgress += (done, total, elapsed) => { progress(path,done,total); };
            });
        }

        /// <summary>
        /// Resolves both paths to full form and takes the target's path relative to the root. A
        /// result of "..", one starting with ".." and a separator, or a rooted result (such as
        /// another drive) means the target lies outside. For example, base "/data" and target
        /// "/data/../etc/x" give "../etc/x", which is rejected. An empty base means the current
        /// folder, and any exception counts as outside.
        /// </summary>
        private static bool IsWithinFolder(string basepath, string target)
        {
            try
            {
                var root = Path.GetFullPath(string.IsNullOrEmpty(basepath) ? "." : basepath);
                var rel = Path.GetRelativePath(root, Path.GetFullPath(target));
                return rel != ".." && !rel.StartsWith(".." + Path.DirectorySeparatorChar) && !rel.StartsWith(".." + Path.AltDirectorySeparatorChar) && !Path.IsPathRooted(rel);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reports the compressed length as both done and total before writing, and the
        /// uncompressed length after writing. A path that escapes basepath fails with FileNotReady
        /// and nothing is written.
        /// </summary>
        private static OperationResult StoreDownloadedFile(string basepath, string path, byte[] data, Action<string, long, long> progress)
        {
            var target = Path.Combine(basepath, path);
            return OperationResult.SuccessResult.NextAction(() => { progress(path,data.Length, data.Length); })
                .Next(() => IsWithinFolder(basepath, target)
                    ? SyncAPI.StoreGzipCompressedFile(data, target)
                    : new OperationError(ErrorTypes.FileNotReady, "Invalid file path: " + path, null, stockid).ToResult<long>())
                .Next(uncompressed => OperationResult.SuccessResult.NextAction(()=>{progress(path,uncompressed, uncompressed);} ));
        }

        private Task<OperationResult<HTTPRequest>> DownloadFile(string path, Action<string, long, long> progress, CancellationToken token)
        {
            return GetDownloadFileRequest(path, progress).ExecAndCheck(stockid,token,true);
        }

        /// <summary>
        /// Retried like the API calls: up to reqretries attempts on connection or network errors.
        /// </summary>
        private Task<OperationResult<HTTPRequest>> DownloadFileWithRetries(string path, Action<string, long, long> progress, CancellationToken token)
        {
            return RunRequestWithRetries(a => DownloadFile(path, progress, a), reqretries, token);
        }

        public Task<OperationResult<bool>> DownloadFile(string basepath, string path, Action<string, long, long> progress, CancellationToken token)
        {
            // After the retried download, the binary body is stored, and NextAlways releases the
            // request's memory whether or not storing succeeded; success yields true.
            return DownloadFileWithRetries(path,progress,token).Next(r=>StoreDownloadedFile(basepath,path,r.BinaryResponse,progress).NextAlways(()=>r.ReleaseMemory())).Next(()=>OperationResultExtensions.ToOperationResult(true));
        }
    }
}
