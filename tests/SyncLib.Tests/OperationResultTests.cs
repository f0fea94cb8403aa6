using System.Net;
using StockSubmitter.Net;

namespace SyncLib.Tests;

public class OperationResultTests
{
    public OperationResultTests() => Engine.Init();

    static OperationError Err(ErrorTypes type = ErrorTypes.ParseError) => new(type, "failed");
    static OperationResult<int> Ok(int v) => new(v);

    [Fact]
    public async Task FailuresShortCircuitChainsAndErrorHandlersSkipCancellation()
    {
        var calls = 0;
        Assert.Equal(3, Ok(1).Next(v => Ok(v + 2)).ResultData);
        Assert.Equal(ErrorTypes.ParseError, Err().ToResult<int>().Next(v => { calls++; return Ok(v); }).Error.ErrorType);
        Assert.Equal(7, (await Task.FromResult(Err().ToResult<int>()).NextOnError(e => Ok(7))).ResultData);
        Assert.True(new OperationResult<int>(true).NextOnError(e => { calls++; return Ok(1); }).Canceled);
        Assert.Equal(ErrorTypes.ParseError, (await Task.FromResult(Err().ToResult()).NextAsync(() => { calls++; return OperationResult.SuccessResult.ToTask(); })).Error.ErrorType);
        Assert.Equal(0, calls);
    }

    [Fact]
    public async Task MergeStopsAtTheFirstFailureOrCancellation()
    {
        var enumerated = 0;
        IEnumerable<OperationResult<int>> Seq(params OperationResult<int>[] items) { foreach (var i in items) { enumerated++; yield return i; } }

        Assert.Equal(new[] { 1, 2 }, Seq(Ok(1), Ok(2)).MergeResults().ResultData);
        Assert.Equal(ErrorTypes.ParseError, Seq(Ok(1), Err(), Ok(3)).MergeResults().Error.ErrorType);
        Assert.Equal(4, enumerated);
        Assert.Equal(new[] { 1, 2 }, (await new[] { Task.FromResult(Ok(1)), Task.FromResult(Ok(2)) }.MergeResults(CancellationToken.None)).ResultData);
        Assert.True((await new[] { Task.FromResult(Err().ToResult<int>()), Task.FromResult(new OperationResult<int>(true)) }.MergeResults(CancellationToken.None)).Error != null);
        Assert.True((await new[] { Task.FromResult(new OperationResult<int>(true)), Task.FromResult(Err().ToResult<int>()) }.MergeResults(CancellationToken.None)).Canceled);
    }

    [Fact]
    public void FirstSuccessfulAndAndPickTheRightResult()
    {
        Assert.Equal(2, new[] { Err().ToResult<int>(), Ok(2), Ok(3) }.FirstSuccessful().ResultData);
        Assert.Equal(ErrorTypes.ParseError, new[] { Err().ToResult<int>(), Err(ErrorTypes.Timeout).ToResult<int>() }.FirstSuccessful().Error.ErrorType);
        Assert.Equal(3, new[] { Ok(2), Ok(3) }.FirstSuccessful(v => v > 2).ResultData);
        Assert.Equal(ErrorTypes.Timeout, new[] { Ok(2), Err(ErrorTypes.Timeout).ToResult<int>() }.FirstSuccessful(v => v > 2).Error.ErrorType);
        Assert.Equal((1, "a"), OperationResult.And(Ok(1), new OperationResult<string>("a")).ResultData);
        Assert.Equal(ErrorTypes.Timeout, OperationResult.And(Err(ErrorTypes.Timeout).ToResult<int>(), Err().ToResult<int>()).Error.ErrorType);
    }

    [Theory]
    [InlineData(ErrorTypes.Maintenance, 3)]
    [InlineData(ErrorTypes.ConnectionError, 3)]
    [InlineData(ErrorTypes.ParseError, 1)]
    public async Task OnlyMaintenanceAndConnectionErrorsAreRetried(ErrorTypes type, int expectedcalls)
    {
        var calls = 0;

        var r = await OperationResult.RunOperationWithRetries(3, () => { calls++; return Task.FromResult(Err(type).ToResult<int>()); });

        Assert.Equal((expectedcalls, type), (calls, r.Error.ErrorType));
    }

    [Fact]
    public async Task RetriesEndAtTheFirstSuccess()
    {
        var calls = 0;

        var r = await OperationResult.RunOperationWithRetries(5, () => Task.FromResult(++calls < 2 ? Err(ErrorTypes.Maintenance).ToResult<int>() : Ok(calls)));

        Assert.Equal((2, 2), (r.ResultData, calls));
    }

    [Fact]
    public async Task DelayOnACancelledTokenGivesACancelledResult()
    {
        Assert.True((await Task.FromResult(Err().ToResult<int>()).DelayIf(10000, r => !r.Success, new CancellationToken(true))).Canceled);
        Assert.Equal(1, (await Task.FromResult(Ok(1)).DelayIf(10000, r => !r.Success, new CancellationToken(true))).ResultData);
    }

    [Theory]
    [InlineData(HTTPRequestResult.ServerError, 502, "x", ErrorTypes.Maintenance)]
    [InlineData(HTTPRequestResult.ServerError, 505, "x", ErrorTypes.ConnectionError)]
    [InlineData(HTTPRequestResult.Forbidden, 403, "pond5", ErrorTypes.Pond5IPFlagged)]
    [InlineData(HTTPRequestResult.LocalIOError, 0, "x", ErrorTypes.FileNotFound)]
    [InlineData(HTTPRequestResult.RequestTimeout, 0, "x", ErrorTypes.ConnectionError)]
    public async Task RequestResultsMapToErrorTypes(HTTPRequestResult result, int status, string stockid, ErrorTypes expected)
    {
        using var srv = new LoopbackServer(ctx => LoopbackServer.Reply(ctx, "", status == 0 ? 200 : status));
        var req = HTTP.GetRequest(srv.Url, "");
        await HTTP.Exec(req, CancellationToken.None);

        var r = new OperationResult(result, req, stockid);

        Assert.Equal(expected, r.Error.ErrorType);
        Assert.True(new OperationResult(HTTPRequestResult.RequestAborted, req).Canceled);
    }

    [Fact]
    public void ReportingAndHashingFollowTheErrorType()
    {
        var req = HTTP.GetRequest("http://127.0.0.1/", "");
        var img = new Image();

        Assert.True(new OperationError(ErrorTypes.ParseError, "m", req).IsReportable());
        Assert.False(new OperationError(ErrorTypes.ParseError, "m").IsReportable());
        Assert.False(new OperationError(ErrorTypes.ParseError, "m", req, fromftp: true).IsReportable());
        Assert.False(new OperationError(ErrorTypes.Maintenance, "m", req).IsReportable());
        Assert.Equal("BadProxy", new OperationError(ErrorTypes.BadProxy, "m", null, "s").GetErrorHash());
        Assert.Equal("ConnectionError|s", new OperationError(ErrorTypes.ConnectionError, "m", null, "s").GetErrorHash());
        Assert.Equal("FileNotFound|s|m", new OperationError(ErrorTypes.FileNotFound, "m", null, "s").GetErrorHash());
        Assert.Equal("NoTitle|s|a.jpg", new OperationError(ErrorTypes.NoTitle, "m", null, "s", img).GetErrorHash());
    }

    class Image : IOperationImage
    {
        public string FileName => "a.jpg";
        public string Keywords => "";
    }
}
