using System.Text;
using StockSubmitter.Net;

namespace SyncLib.Tests;

public class HttpEngineTests
{
    readonly string cookieid = "test" + Guid.NewGuid().ToString("N");

    public HttpEngineTests() => Engine.Init();

    static Task<OperationResult<HTTPRequest>> Exec(HTTPRequest r, bool preservedata = false) =>
        HTTP.Exec("test", r, CancellationToken.None, preservedata);

    [Fact]
    public async Task CookieSetByAnAnswerGoesWithTheNextRequest()
    {
        var seen = new List<string>();
        using var srv = new LoopbackServer(ctx =>
        {
            lock (seen) seen.Add(ctx.Request.Headers["Cookie"] ?? "");
            ctx.Response.AppendHeader("Set-Cookie", "sid=abc123; path=/");
            return LoopbackServer.Reply(ctx, "hello");
        });

        var first = await Exec(HTTP.GetRequest(srv.Url + "a", cookieid));
        await Exec(HTTP.GetRequest(srv.Url + "b", cookieid));

        Assert.Equal("hello", first.ResultData.Response);
        Assert.Equal(new[] { "", "sid=abc123" }, seen);
    }

    [Fact]
    public async Task FormAndMultipartBodiesArriveAsSent()
    {
        var bodies = new List<(string type, string body)>();
        using var srv = new LoopbackServer(ctx =>
        {
            lock (bodies) bodies.Add((ctx.Request.ContentType, Encoding.UTF8.GetString(LoopbackServer.ReadBody(ctx))));
            return LoopbackServer.Reply(ctx, "ok");
        });

        Assert.True((await Exec(HTTP.PostRequest(srv.Url, "a=1&b=x%20y", cookieid))).Success);
        var fields = new Dictionary<string, object>
        {
            ["title"] = "Sky",
            ["tags"] = new[] { "a", "b" },
            ["file"] = new HTTPRequestFile("f.txt", new MemoryStream(Encoding.UTF8.GetBytes("DATA")), "text/plain", false)
        };
        Assert.True((await Exec(HTTP.MultipartRequest(srv.Url, fields, cookieid))).Success);

        Assert.Equal(("application/x-www-form-urlencoded", "a=1&b=x%20y"), bodies[0]);
        var boundary = bodies[1].type.Substring("multipart/form-data; boundary=".Length);
        var part = "--" + boundary + "\r\nContent-Disposition: form-data; name=";
        Assert.Equal(part + "\"title\"\r\n\r\nSky\r\n" + part + "\"tags\"\r\n\r\na\r\n" + part + "\"tags\"\r\n\r\nb\r\n"
            + part + "\"file\"; filename=\"f.txt\"\r\nContent-Type: text/plain\r\n\r\nDATA\r\n--" + boundary + "--\r\n", bodies[1].body);
    }

    [Fact]
    public async Task PutReportsUploadProgressUpToTheTotal()
    {
        var data = new byte[600 * 1024];
        Random.Shared.NextBytes(data);
        using var srv = new LoopbackServer(ctx => LoopbackServer.Reply(ctx, Convert.ToBase64String(LoopbackServer.ReadBody(ctx))));
        var req = HTTP.PutRequest(srv.Url, data, false, cookieid);
        var reports = new List<(long done, long total)>();
        req.Parameters.UploadProgress += (done, total, elapsed) => reports.Add((done, total));

        var r = await Exec(req);

        Assert.Equal(Convert.ToBase64String(data), r.ResultData.Response);
        Assert.Equal(3, reports.Count);
        Assert.Equal((data.Length, data.Length), reports[^1]);
        var trickled = await Exec(HTTP.PutRequest(srv.Url, new Trickle(data), false, cookieid));
        Assert.Equal(Convert.ToBase64String(data), trickled.ResultData.Response);
    }

    /// <summary>
    /// A stream that, like a network or compressed one, returns fewer bytes than asked for.
    /// </summary>
    sealed class Trickle(byte[] data) : MemoryStream(data)
    {
        public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1000));
        public override int Read(Span<byte> buffer) => base.Read(buffer[..Math.Min(buffer.Length, 1000)]);
    }

    [Fact]
    public async Task BinaryGetReportsReceivedBytes()
    {
        var data = new byte[300 * 1024];
        Random.Shared.NextBytes(data);
        using var srv = new LoopbackServer(ctx => LoopbackServer.Reply(ctx, data, type: "application/octet-stream"));
        var req = HTTP.BinaryRequest(srv.Url + "file.gz");
        long lastdone = 0, lasttotal = 0;
        req.Parameters.UploadProgress += (done, total, elapsed) => (lastdone, lasttotal) = (done, total);

        var r = await Exec(req, true);

        Assert.Equal(data, r.ResultData.BinaryResponse);
        Assert.Equal((data.Length, data.Length), (lastdone, lasttotal));
    }

    [Theory]
    [InlineData(500, ErrorTypes.Maintenance)]
    [InlineData(501, ErrorTypes.ConnectionError)]
    [InlineData(403, ErrorTypes.AgencyForbidden)]
    public async Task FailedStatusesBecomeOperationErrors(int status, ErrorTypes expected)
    {
        using var srv = new LoopbackServer(ctx => LoopbackServer.Reply(ctx, "no", status));

        var r = await Exec(HTTP.GetRequest(srv.Url, cookieid));

        Assert.Equal(expected, r.Error.ErrorType);
        Assert.Equal(status, (int)r.Error.Request.ResponseCode);
    }

    [Fact]
    public async Task RefusedConnectionIsAConnectionError()
    {
        var r = await HTTP.Exec(HTTP.GetRequest("http://127.0.0.1:" + LoopbackServer.FreePort() + "/", cookieid), CancellationToken.None);

        Assert.Equal(HTTPRequestResult.ConnectionError, r);
    }

    [Fact]
    public async Task CancelledRequestIsCanceled()
    {
        using var srv = new LoopbackServer(async ctx => { await Task.Delay(5000); await LoopbackServer.Reply(ctx, "late"); });
        using var cts = new CancellationTokenSource(300);

        var r = await HTTP.Exec("test", HTTP.GetRequest(srv.Url, cookieid), cts.Token);

        Assert.True(r.Canceled);
        Assert.Null(r.Error);
    }
}
