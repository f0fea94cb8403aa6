/*
 * Provides byte-level file helpers: whole-stream copying, reading or writing a file as one buffer,
 * copying between two files through FileAccessor objects, and listing a folder's files by
 * extension. Errors propagate to the caller, except in GetDirectoryFiles, which logs them and
 * returns null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.Numerics;
using System.Reflection.Metadata.Ecma335;
using System.Security.Cryptography;
using SyncLib.Debug;
using StockSubmitter;

namespace SyncLib.FS;

internal static class FSTools {
    private const int copybuffersize = 10 * 1024 * 1024;
    /// <summary>
    /// Copies up to src.Length bytes from src's current position, stopping at its end, so src
    /// must support Length.
    /// </summary>
    public static void CopyStream(Stream src, Stream dst) {
        byte[] buffer;
        var copied = 0L;
        var totalsize = src.Length;
        // Streams under 10 MiB are read into one buffer sized to the stream; larger ones go
        // through a 10 MiB buffer in a loop that stops early if Read returns 0.
        if (totalsize < copybuffersize) {
            buffer = new byte[totalsize];
            // With throwOnEndOfStream false, a short stream yields fewer bytes, and only those cnt
            // bytes are written.
            var cnt = src.ReadAtLeast(buffer, (int)totalsize, false);
            dst.Write(buffer, 0, cnt);
        } else {
            buffer = new byte[copybuffersize];
            while (copied < totalsize) {
                var cnt = src.Read(buffer, 0, copybuffersize);
                if (cnt == 0) break;
                dst.Write(buffer, 0, cnt);
                copied += cnt;
            }
        }

        dst.Flush();
    }


    public static byte[] ReadFileIntoBuffer(string path) {
        using var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var f = fs as Stream;
        var ret = new byte[f.Length];
        f.Read(ret, 0, (int)f.Length);
        f.Close();
        return ret;
    }

    /// <summary>
    /// The source is opened before the destination, and the finally blocks release the destination
    /// first and then the source, even if the copy throws.
    /// </summary>
    public static void CopyFile(string src, string dst) {
        var srcfa = new FileAccessor(src, FileAccessorModes.ReadBlocking, TimeSpan.FromSeconds(10));
        try {
            var dstfa = new FileAccessor(dst, FileAccessorModes.Write, TimeSpan.FromSeconds(10));
            try {
                CopyStream(srcfa.Stream, dstfa.Stream);
            } finally {
                dstfa.ReleaseFile();
            }
        } finally {
            srcfa.ReleaseFile();
        }
    }

    public static void WriteFile(byte[] data, string dst) {
        using var fs = File.Open(dst, FileMode.Create, FileAccess.Write, FileShare.Write);
        var f = fs as Stream;
        f.Write(data, 0, data.Length);
        f.Flush();
        f.Close();
    }

    public static string[]? GetDirectoryFiles(string path, string[] exts, string[] filterexts) {
        var ret = new List<string>();
        var filter = new Dictionary<string, bool>();
        var i = filterexts.Length;
        // Excluded extensions are compared with FileInfo.Extension, which keeps the dot and is
        // matched case-sensitively here: exts {"jpg"} with filterexts {".jpg"} returns nothing,
        // but filterexts {"jpg"} would exclude nothing.
        for (var f = 0; f < i; f++) filter[filterexts[f]] = true;
        try {
            var di = new DirectoryInfo(path);
            i = exts.Length;
            for (var f = 0; f < i; f++) {
                var files = di.GetFiles("*." + exts[f]);
                var k = files.Length;
                for (var g = 0; g < k; g++) {
                    if (filter.ContainsKey(files[g].Extension)) continue;
                    ret.Add(files[g].FullName);
                }
            }
        } catch (Exception ex) {
            DTrace.Log("FS", $"Unable to load directory {path} : {ex.Message}");
            return null;
        }

        return ret.ToArray();
    }
}
