/*
 * Describes one change between a remote and a local file list, and computes such lists.
 * CompareFiles indexes both sides by path with backslashes turned into slashes. A local file
 * missing remotely yields an item of size -1. A remote file that is new locally, or differs in
 * size or hash, yields an item with its remote size. Content can carry a file's text inline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SyncLib
{
    public class SyncDifferenceItem
    {
        private static Dictionary<string, SyncFileInformation> BuildIndex(SyncFileInformation[] files)
        {
            var idx = new Dictionary<string, SyncFileInformation>();
            foreach (var f in files)
            {
                // If two entries map to the same path, the later one wins.
                idx[f.Path.Replace("\\", "/")] = f;
            }

            return idx;
        }

        public static List<SyncDifferenceItem> CompareFiles(SyncFileInformation[] remote, SyncFileInformation[] local)
        {
            var diff = new List<SyncDifferenceItem>();
            var ridx = BuildIndex(remote);
            var lidx = BuildIndex(local);
            diff.AddRange(local.Where(item => !ridx.ContainsKey(item.Path.Replace("\\", "/"))).Select(item=>new SyncDifferenceItem(item.Path.Replace("\\", "/"),-1)));
            // Remote paths are looked up as given while index keys use "/", so a remote path
            // containing "\\" never matches and is always listed.
            diff.AddRange(remote.Where(item => !lidx.ContainsKey(item.Path) || lidx[item.Path].Size!=item.Size || lidx[item.Path].Hash!=item.Hash).Select(item => new SyncDifferenceItem(item.Path, item.Size)));

            return diff;
        }


        public SyncDifferenceItem(string path, long size, string? content = null)
        {
            this.Path = path;
            this.Size = size;
            this.Content = content;
        }

        public string Path { get; }
        public long Size { get; }
        public string? Content { get; }
    }
}
