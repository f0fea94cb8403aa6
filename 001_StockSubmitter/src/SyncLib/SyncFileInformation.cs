/*
 * Describes one synced file by path, size, hash and an optional modification time, and builds that
 * description from disk. GetFileInformation treats any path ending in "mtime.dat" specially: its
 * trimmed text must parse as a long, which becomes ModificationTime, with hash 0. Other files are
 * read on a worker thread in 64 KiB blocks that feed an xxHash seeded with 0, and bytes done and
 * total are reported after each block. Failures become InternalError results instead of
 * exceptions.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using StockSubmitter.Net;
using StockSubmitterEngine.Net;

namespace SyncLib
{
    public class SyncFileInformation
    {
        public SyncFileInformation(string path, long size, long hash, long mtime = 0)
        {
            this.Path = path;
            this.Size = size;
            this.Hash = hash;
            this.ModificationTime = mtime;
        }

        public string Path { get; }
        public long Size { get; }
        public long Hash { get; }
        public long ModificationTime { get; }

        public static async Task<OperationResult<SyncFileInformation>> GetFileInformation(string basepath, string path, Action<long,long> progress)
        {
            xxHash hash=new xxHash();
            long total = 0;
            byte[] buf = null;
            int read = 0;
            long done = 0;
            OperationResult<SyncFileInformation> r = null;
            // EndsWith also matches names such as "old_mtime.dat".
            if (path.EndsWith("mtime.dat"))
            {
                try
                {
                    using (var f = File.Open(System.IO.Path.Combine(basepath, path), FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        using (var s = new StreamReader(f))
                        {
                            var content = s.ReadToEnd();
                            if (long.TryParse(content.Trim(), out var mtime))
                            {
                                // Size is the file's length in bytes, not the parsed number.
                                return new OperationResult<SyncFileInformation>(new SyncFileInformation(path, f.Length, 0, mtime));
                            }
                            else
                            {
                                // Only the first 100 characters of bad content go into the error
                                // message.
                                if (content.Length > 100) content = content.Substring(0, 100);
                                return new OperationError(ErrorTypes.InternalError, "Invalid mtime file content: "+content);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    return new OperationError(ErrorTypes.InternalError, "Error reading file "+path+" information: "+e.Message);
                }
            }

            // r is assigned inside the worker delegate and read only after the await completes.
            await Task.Run(() =>
            {
                try
                {
                    hash.Init(0u);
                    using (var f = File.Open(System.IO.Path.Combine(basepath, path), FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        total = f.Length;
                        buf = new byte[65536];
                        // Loops until done reaches the length taken at open, so an empty file
                        // hashes nothing and reports no progress.
                        while (done < total)
                        {
                            read = f.Read(buf, 0, 65536);
                            hash.Update(buf, read);
                            done += read;
                            progress(done, total);
                        }
                    }
                    r = new OperationResult<SyncFileInformation>(new SyncFileInformation(path, total, hash.Digest()));
                }
                catch (Exception e)
                {
                    r = new OperationError(ErrorTypes.InternalError, "Error preparing file "+path+" information : "+e.Message);
                }
            });
            return r;
        }
    }
}
