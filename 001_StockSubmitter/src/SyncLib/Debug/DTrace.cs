using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SyncLib.Debug;

public class DTraceMessage {
    public DateTime Time { get; }
    public string   Section { get; }
    public string   Message { get; }
    public string   FullMessage { get; }

    public DTraceMessage(string section, string message, params object[] args) {
        // Formatting only happens with args, so a message containing braces but no args is logged
        // unchanged.
        if (args.Length > 0) message = string.Format(message, args);
        Time = DateTime.Now;
        Section = section;
        Message = message;
        FullMessage = $"[{Time:HH:mm:ss}] [{section}] {message}";
    }
}

/// <summary>
/// Init or InitMemory must be called before Log, because the writer is null until then.
/// </summary>
public class DTrace {
    /// <summary>
    /// Only the newest 1000 lines are kept. Adding the 1001st drops the oldest.
    /// </summary>
    private const           int          lastmessagecount = 1000;
    private static readonly Queue<string> lastmessages    = new();

    private static Stream       f;
    private static StreamWriter sw;

    public static void Init(string logpath) {
        // FileMode.Create empties any previous log at this path.
        f = File.Open(logpath, FileMode.Create, FileAccess.Write, FileShare.Write);
        sw = new StreamWriter(f);
    }

    public static void InitMemory() {
        f = new MemoryStream();
        sw = new StreamWriter(f);
    }

    public static void Stop() { }

    public static void Log(DTraceMessage msg) {
        var m = msg.FullMessage;
        lock (lastmessages) {
            lastmessages.Enqueue(m);
            if (lastmessages.Count > lastmessagecount) lastmessages.Dequeue();

            // The writer is flushed on every line, so the file or memory stream holds each message
            // as soon as Log returns. It is not thread-safe, so it is written under the lock.
            sw.WriteLine(m);
            sw.Flush();
        }
    }

    public static void Log(string section, string message) => Log(new DTraceMessage(section, message));

    /// <summary>
    /// Only valid after InitMemory, since the cast fails for a file stream. GetBuffer returns the
    /// whole backing array, which can be longer than the content, so f.Length bounds the decode.
    /// </summary>
    public static string GetMemoryLog() {
        f.Flush();
        var m = (MemoryStream)f;
        var rb = m.GetBuffer();
        return Encoding.UTF8.GetString(rb, 0, (int)f.Length);
    }
}

public static class DTraceExtensions {
    /// <summary>
    ///     Extension method for logging data inline without breaking a fluent sequence.
    ///     Example: SourceData.Select().Where().DTraceLog( "INFO", "Running Select and Where" ).Sum()
    /// </summary>
    public static T DTraceLog<T>(this T data, string section, string message) {
        DTrace.Log(section, message);
        return data;
    }

    /// <summary>
    /// A null formatter, or one that returns null, throws ArgumentNullException.
    /// </summary>
    public static T DTraceLog<T>(this T data, string section, Func<T, string?>? messageformatter) =>
        DTraceLog(data, section, messageformatter?.Invoke(data) ?? throw new ArgumentNullException(nameof(messageformatter)));
}
