/*
 * Formats a stack trace, either of the current call or of a given exception, as lines of "line:
 * file - method", with the method name prefixed by its type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

// ReSharper disable InconsistentNaming

namespace SyncLib.Debug;

internal class Backtrace {
    public static string[] FormatStackTrace(int skip = 0, Exception? ex = null) {
        var lst = new List<string>();

        var trace = ex == null ? new StackTrace(true) : new StackTrace(ex, true);
        var fc = trace.FrameCount;
        for (var f = 0; f < fc; f++) {
            var frm = trace.GetFrame(f);
            var method = frm!.GetMethod();

            var s = method!.ToString();
            s = s!.Replace(method!.Name, $"{method!.ReflectedType}.{method!.Name}");
            lst.Add($"{frm.GetFileLineNumber()}: {Path.GetFileName(frm.GetFileName())} - {s}");
        }

        // The current-call trace includes this method's own frame, so one more frame is dropped.
        if (ex == null) skip++;
        for (var f = 0; f < skip; f++) lst.RemoveAt(0);
        return lst.ToArray();
    }
}
