/*
 * Immutable record of one step to carry out after a sync: its kind, plus a source path and a
 * destination path fixed at construction.
 */
using System;
using System.IO.Compression;

namespace SyncLib
{
    public class SyncCompletionTaskItem
    {
        public SyncCompletionTaskItem(SyncCompletionTaskItemTypes type, string srcpath, string dstpath)
        {
            this.Type = type;
            this.SourcePath = srcpath;
            this.DestinationPath = dstpath;
        }

        public SyncCompletionTaskItemTypes Type { get; }
        public string SourcePath { get; }
        public string DestinationPath { get; }
    }
}
