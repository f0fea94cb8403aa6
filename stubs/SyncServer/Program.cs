// Stand-in for the update server that SyncLib's SyncAPI talks to; the real server can't be had
// here. It serves a root folder that holds one sub-folder per sync task id, on 127.0.0.1:
//   GET /api/getmtime?id=ID  {"ok":1,"mtime":N}: the newest last-write time of the task's files,
//                            in Unix seconds
//   GET /api/getinfo?id=ID   {"ok":1,"data":[{"path":"sub/a.txt","size":S,"hash":H},...]}: H is
//                            the XxHash32 (seed 0) of the file; gzip-encoded when accepted
//   GET /files/ID/PATH.gz    the file gzip-compressed, 404 when missing
// An unknown id answers {"ok":0,"errorcode":1,"errormessage":"..."}.
// Start: dotnet run --project stubs/SyncServer -- <root folder> <port>
using System;
using System.IO;
using System.IO.Compression;
using System.IO.Hashing;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace SyncServer
{
    public static class Program
    {
        public static HttpListener Start(string root, int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try
                    {
                        ctx = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    _ = Task.Run(() => Serve(root, ctx));
                }
            });
            return listener;
        }

        static byte[] Gzip(byte[] data)
        {
            using var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionLevel.Optimal))
                gz.Write(data);
            return ms.ToArray();
        }

        static JsonObject Answer(string root, string call, string id)
        {
            var dir = Path.Combine(root, id ?? "");
            if (string.IsNullOrEmpty(id) || !Directory.Exists(dir))
                return new JsonObject { ["ok"] = 0, ["errorcode"] = 1, ["errormessage"] = "Unknown sync task: " + id };
            var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
            if (call == "getmtime")
                return new JsonObject { ["ok"] = 1, ["mtime"] = files.Select(f => new DateTimeOffset(File.GetLastWriteTimeUtc(f)).ToUnixTimeSeconds()).DefaultIfEmpty(0).Max() };
            var data = new JsonArray(files.Select(f => (JsonNode)new JsonObject
            {
                ["path"] = Path.GetRelativePath(dir, f).Replace(Path.DirectorySeparatorChar, '/'),
                ["size"] = new FileInfo(f).Length,
                ["hash"] = XxHash32.HashToUInt32(File.ReadAllBytes(f))
            }).ToArray());
            return new JsonObject { ["ok"] = 1, ["data"] = data };
        }

        static void Serve(string root, HttpListenerContext ctx)
        {
            var path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
            byte[] body = null;
            try
            {
                if (path == "/api/getmtime" || path == "/api/getinfo")
                {
                    body = Encoding.UTF8.GetBytes(Answer(root, path.Substring(5), ctx.Request.QueryString["id"]).ToJsonString());
                    ctx.Response.ContentType = "application/json";
                    if (path == "/api/getinfo" && (ctx.Request.Headers["Accept-Encoding"] ?? "").Contains("gzip"))
                    {
                        body = Gzip(body);
                        ctx.Response.AddHeader("Content-Encoding", "gzip");
                    }
                }
                else if (path.StartsWith("/files/") && path.EndsWith(".gz") && File.Exists(Path.Combine(root, path[7..^3])))
                {
                    body = Gzip(File.ReadAllBytes(Path.Combine(root, path[7..^3])));
                    ctx.Response.ContentType = "application/gzip";
                }

                ctx.Response.StatusCode = body == null ? 404 : 200;
                body ??= Encoding.UTF8.GetBytes("Not found: " + path);
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body);
            }
            finally
            {
                ctx.Response.Close();
            }
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: SyncServer <root folder> <port>");
                return;
            }

            Start(args[0], int.Parse(args[1]));
            var url = "http://127.0.0.1:" + args[1];
            Console.WriteLine("Serving " + args[0] + ": API " + url + "/api, downloads " + url + "/files/<task id>");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
