/*
 * Exercises DTrace message formatting and its in-memory log, Backtrace frame text,
 * ParallelTaskExecutor result order and fault wrapping, and UploadProgressReporter accumulation
 * across transfers.
 */
using System.Runtime.CompilerServices;
using StockSubmitter.Net;
using StockSubmitterEngine.Net;
using SyncLib.Debug;

namespace SyncLib.Tests;

public class DiagnosticsTests
{
    public DiagnosticsTests() => Engine.Init();

    [Fact]
    public void MemoryLogLinesCarryTimeSectionAndFormattedMessage()
    {
        var msg = new DTraceMessage("Sect", "value {0}", 42);
        DTrace.Log(msg);
        // A message given without arguments is logged as is, so its braces are not read as format
        // placeholders.
        DTrace.Log("Sect", "kept {braces}");

        Assert.Equal("value 42", msg.Message);
        Assert.Matches(@"^\[\d\d:\d\d:\d\d\] \[Sect\] value 42$", msg.FullMessage);
        var log = Synchronizer.GetDebugLog();
        Assert.Contains(msg.FullMessage + Environment.NewLine, log);
        Assert.Matches(@"\[\d\d:\d\d:\d\d\] \[Sect\] kept \{braces\}\r?\n", log);
    }

    /// <summary>
    /// NoInlining keeps Inner as a frame of its own, which keeps the skip counts stable.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static string[] Inner(int skip) => Backtrace.FormatStackTrace(skip);

    [Fact]
    public void StackTraceSkipsItsOwnFrameAndTheGivenCount()
    {
        // Skip 0 drops only FormatStackTrace's own frame, so the first line is Inner. Skip 1 also
        // drops Inner.
        Assert.Contains("DiagnosticsTests.Inner", Inner(0)[0]);
        Assert.Contains("DiagnosticsTests.StackTraceSkipsItsOwnFrameAndTheGivenCount", Inner(1)[0]);
        Assert.Matches(@"^\d+: DiagnosticsTests\.cs - ", Inner(0)[0]);
        try { throw new InvalidOperationException(); }
        catch (Exception e) { Assert.Contains("StackTraceSkipsItsOwnFrameAndTheGivenCount", Backtrace.FormatStackTrace(0, e).Single()); }
    }

    [Fact]
    public async Task ParallelTasksKeepTheirOrderAndAThrowBecomesAnInternalError()
    {
        var tasks = new[]
        {
            Task.Delay(200).ContinueWith(_ => new OperationResult<int>(1)),
            Task.FromException<OperationResult<int>>(new IOException("disk")),
            Task.FromResult(new OperationResult<int>(3))
        };

        // Results come back in input order even though the first task finishes last. The faulted
        // task becomes an InternalError result, "Task exception: " plus its message, and nothing
        // is thrown.
        var r = await ParallelTaskExecutor.RunTasks(tasks, 2);

        Assert.Equal((1, 3), (r[0].ResultData, r[2].ResultData));
        Assert.Equal((ErrorTypes.InternalError, "Task exception: disk"), (r[1].Error.ErrorType, r[1].Error.ErrorMessage));
    }

    [Fact]
    public void ProgressOfLaterTransfersIsAddedOntoTheEarlier()
    {
        var reports = new List<(long, long, TimeSpan)>();
        var reporter = new UploadProgressReporter(500, (done, total, elapsed) => reports.Add((done, total, elapsed)));

        reporter.ProgressData(300, 300, TimeSpan.FromSeconds(3));
        reporter.AccumulateData();
        // After AccumulateData, the next transfer is added onto the stored one: 300 + 50 = 350
        // bytes and 3 + 1 = 4 s. The total stays at the 500 given to the constructor, and this
        // transfer's own 200 is not used.
        reporter.ProgressData(50, 200, TimeSpan.FromSeconds(1));

        Assert.Equal(new[] { (300L, 500L, TimeSpan.FromSeconds(3)), (350L, 500L, TimeSpan.FromSeconds(4)) }, reports);
    }
}
