/*
 * Each case serves one answer that looks intercepted, taken from a loopback server, and expects
 * HTTP.Exec to fail with BadProxy and the given label. SyncLib.Submit.Tools must give the failed
 * request the same label, while the StockSubmitter.Common check leaves an ordinary nginx answer
 * unflagged.
 */
using StockSubmitter.Net;

namespace SyncLib.Tests;

public class BadProxyTests
{
    public BadProxyTests() => Engine.Init();

    [Theory]
    [InlineData("X-Via", "uproxy-7", "hello", "uproxy")]
    [InlineData("X-Via", "none", "<html>Privoxy says no</html>", "Privoxy")]
    [InlineData("X-Via", "none", "<meta http-equiv=\"Refresh\" content=\"1; URL=http://10.200.1.1/login\">", "Redirection to 10.200.1.1/login")]
    public async Task InterceptedAnswersAreBadProxyInBothCopies(string header, string value, string body, string label)
    {
        using var srv = new LoopbackServer(ctx =>
        {
            ctx.Response.AppendHeader(header, value);
            return LoopbackServer.Reply(ctx, body);
        });

        var r = await HTTP.Exec("test", HTTP.GetRequest(srv.Url, ""), CancellationToken.None);

        Assert.Equal((ErrorTypes.BadProxy, label), (r.Error.ErrorType, r.Error.ErrorMessage));
        // Uses the request kept in the error, so both detectors judge the same answer.
        Assert.Equal(label, SyncLib.Submit.Tools.CheckForBadProxy(r.Error.Request));
        Assert.Null(StockSubmitter.Common.Tools.CheckForBadProxy("HTTP/1.1 200 OK\nServer: nginx", "<html>fine</html>"));
    }
}
