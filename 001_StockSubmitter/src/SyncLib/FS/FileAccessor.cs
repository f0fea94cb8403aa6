/*
 * Serializes access to files inside this process by a normalized per-path id, kept in static
 * tables shared by all instances. A lock table holds -1 for one exclusive holder or a positive
 * count of shared holders. Long reads take a shared lock and keep the file open. Writes and
 * appends take an exclusive lock and drop any cached contents. Other non-Dummy modes hold the
 * exclusive lock only long enough to load or share an in-memory copy of the file. Each accessor
 * ends with ReleaseFile, which gives back what Init took, and a per-id log of operations with
 * stack traces feeds the warning messages until the id's lock clears.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;
using System.Collections.Generic;

namespace SyncLib.FS
{
	/// <summary>
	/// One logged lock or cache operation on an id, with the stack trace captured when it was
	/// logged; ToString formats it for the diagnostic dumps.
	/// </summary>
	internal class FileAccessorOperation
	{
		public FileAccessorOperation(FileAccessorOperations op, string[] trace)
		{
			Operation = op;
			Trace = trace;
		}
		public FileAccessorOperations Operation { get; }
		public string[] Trace { get; }
		public override string ToString()
		{
			return "Operation: "+Operation.ToString()+"; "+"Stack Trace:\n"+string.Join("\n", Trace);
		}
	}

	public class FileAccessor
	{
		string id;
		FileAccessorModes mode;
		public Stream Stream { get; private set; }
		bool released;

		/// <summary>
		/// Reports whether any held lock's id begins with path; ids are lowercase with backslashes,
		/// so path only matches when given in that same form.
		/// </summary>
		public static bool CheckIfDirectoryIsBusy(string path)
		{
			bool busy=false;
			lock (locker)
				foreach (var kvp in locks)
					if (kvp.Key.ToLower().StartsWith(path))
					{
						busy = true;
						break;
					}
			return busy;
		}

		/// <summary>
		/// Entries here and in lockrefcounters are added and removed together, always under locker.
		/// </summary>
		private static readonly Dictionary<string, object> locks = new Dictionary<string, object>();
		/// <summary>
		/// Guarded by lock(cache); refcounters counts the cached readers of each id, and the buffer
		/// is dropped when that count reaches zero.
		/// </summary>
		private static readonly Dictionary<string, byte[]> cache = new Dictionary<string, byte[]>();
		private static readonly Dictionary<string, int> refcounters = new Dictionary<string, int>();
		/// <summary>
		/// -1 while held exclusively, otherwise the number of shared holders.
		/// </summary>
		private static readonly Dictionary<string, int> lockrefcounters = new Dictionary<string, int>();
		private static readonly Dictionary<string, List<FileAccessorOperation>> oplogs = new Dictionary<string, List<FileAccessorOperation>>();

		private static readonly object locker = new object();

		/// <summary>
		/// Every caller holds locker or cache, so oplogs is taken last; the list for an id grows by
		/// one entry per call until ReleaseLock frees the id.
		/// </summary>
		private static void LogOperation(FileAccessorOperations op, string id)
		{
			lock (oplogs)
			{
				if (!oplogs.ContainsKey(id))
					oplogs[id] = new List<FileAccessorOperation>();
				oplogs[id].Add(new FileAccessorOperation(op, Debug.Backtrace.FormatStackTrace(1, null)));
			}
		}

		/// <summary>
		/// Builds the text dumped into warnings: each entry's operation and trace separated by
		/// blank lines, or the list of known ids when this one has none.
		/// </summary>
		private static string FormatOperationLog(string id)
		{
			var lines = new List<string>();
			lock (oplogs)
			{
				if (!oplogs.ContainsKey(id))
					return "No operations found in the log for this ID (" + id + ").\nExisting IDs:\n" + string.Join("\n", oplogs.Keys.ToArray());
				var ops = oplogs[id];
				var len = ops.Count;
				for (int i = 0; i < len; i++)
					lines.Add(ops[i].ToString());
			}
			return string.Join("\n\n", lines.ToArray());
		}

		/// <summary>
		/// Polls every 100 ms until the lock is granted or timeout has passed. An exclusive request
		/// succeeds only when nobody holds the id; a shared request also joins existing shared
		/// holders. At least one attempt is made even with a zero timeout, and with
		/// TimeSpan.MaxValue the elapsed time never exceeds it, so the call waits without limit.
		/// </summary>
		private static bool ObtainLock(string id, bool exclusive, TimeSpan timeout)
		{
			var start = DateTime.Now;
			do
			{
				lock (locker)
				{
					LogOperation(exclusive ? FileAccessorOperations.ObtainLockExclusive : FileAccessorOperations.ObtainLock, id);
					if (!locks.ContainsKey(id))
					{
						locks[id] = new object();
						lockrefcounters[id] = exclusive ? -1 : 1;
						return true;
					}
					if (!exclusive && lockrefcounters[id] != -1)
					{
						lockrefcounters[id]++;
						return true;
					}
				}
				Thread.Sleep(100);
			} while (!(DateTime.Now - start > timeout));
			return false;
		}
		/// <summary>
		/// Undoes one ObtainLock: an exclusive hold (-1) frees the id at once, while a shared one
		/// lowers the count and frees it at zero, also discarding the id's operation log. E.g. two
		/// shared holders give 2, then 1, then no entry.
		/// </summary>
		private static void ReleaseLock(string id)
		{
			lock (locker)
			{
				LogOperation(FileAccessorOperations.ReleaseLock, id);
				if (!lockrefcounters.ContainsKey(id))
					Debug.DTrace.Log("FS", "Warning! ReleaseLock(" + id + ") attempted to access non-existant item in lockrefcounters. Operation log for this ID:\n" + FormatOperationLog(id));
				if (!locks.ContainsKey(id))
					Debug.DTrace.Log("FS", "Warning! ReleaseLock(" + id + ") attempted to access non-existant item in locks. Operation log for this ID:\n" + FormatOperationLog(id));
				if (lockrefcounters[id] == -1)
				{
					locks.Remove(id);
					lockrefcounters.Remove(id);
					lock (oplogs) oplogs.Remove(id);
					return;
				}
				lockrefcounters[id]--;
				if (lockrefcounters[id] == 0)
				{
					locks.Remove(id);
					lockrefcounters.Remove(id);
					lock (oplogs) oplogs.Remove(id);
				}
			}
		}

		/// <summary>
		/// Runs under the exclusive lock taken in Init; a second reader of an unchanged file gets a
		/// new MemoryStream over the same buffer instead of another disk read.
		/// </summary>
		private static Stream ObtainCachedCopy(string id, string path)
		{
			lock (cache)
			{
				LogOperation(FileAccessorOperations.ObtainCachedCopy, id);
				if (cache.ContainsKey(id))
				{
					refcounters[id]++;
					return new MemoryStream(cache[id]);
				}
				cache[id] = FSTools.ReadFileIntoBuffer(path);
				// Readers of a copy that a writer has since dropped still count until released.
				refcounters[id] = refcounters.GetValueOrDefault(id) + 1;
				return new MemoryStream(cache[id]);
			}
		}

		/// <summary>
		/// Undoes one ObtainCachedCopy; at zero both the count and whatever buffer is cached for
		/// the id are removed.
		/// </summary>
		private static void ReleaseCachedCopy(string id)
		{
			lock (cache)
			{
				LogOperation(FileAccessorOperations.ReleaseCachedCopy, id);
				if (!refcounters.ContainsKey(id))
					Debug.DTrace.Log("FS", "Warning! ReleaseCachedCopy(" + id + ") attempted to access non-existant item in refcounters. Operation log for this ID:\n" + FormatOperationLog(id));
				refcounters[id]--;
				if (refcounters[id] == 0)
				{
					refcounters.Remove(id);
					cache.Remove(id);
				}
			}
		}

		private void Init(string path, FileAccessorModes mode, TimeSpan timeout)
		{
			if (mode == FileAccessorModes.Dummy)
				throw new ArgumentException("Attempted to instantiate a FileAccessor specifying a file path and the Dummy mode.");
			// E.g. "C:/Data/A.TXT" becomes "c:\data\a.txt", so paths differing only in case or
			// slash direction share one lock.
			id = path.ToLower().Replace("/", "\\");
			Debug.DTrace.Log("FS","FileAccessor(" + id + ", " + mode.ToString() + ", " + timeout.ToString() + ") instantiated");
			this.mode = mode;
			// Only ReadLongCommit asks for a shared lock; every other mode asks for it exclusively
			// and throws TimeoutException if it is not granted in time.
			if (!ObtainLock(id, mode!=FileAccessorModes.ReadLongCommit, timeout))
			{
				Debug.DTrace.Log("FS", "Unable to obtain lock for " + path + " within timeout (" + timeout.ToString() + "). Giving up. Lock log:\n" + FormatOperationLog(id));
				throw new TimeoutException("Obtaining lock for file " + path + " timed out.");
			}
			// If opening throws, the lock is given back before rethrowing, so a failed constructor
			// leaves nothing held.
			try
			{
				if (mode == FileAccessorModes.ReadLongCommit)
				{
					Stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
					return;
				}
				else if (mode == FileAccessorModes.Write)
				{
					// A writer holds the lock, so the next cached reader loads the new content.
					lock (cache) cache.Remove(id);
					Stream = File.Open(path, FileMode.Create, FileAccess.Write, FileShare.Write);
					return;
				}
				else if (mode == FileAccessorModes.Append)
				{
					lock (cache) cache.Remove(id);
					Stream = File.Open(path, FileMode.Append, FileAccess.Write, FileShare.Write);
					return;
				}
			}
			catch (Exception e) // For some reason exceptions can be thrown when a file is accessed other than IO and Access ones.
			{
				Debug.DTrace.Log("FS", "Warning! Attempting to open file ("+id+") for FileAccessor in "+mode.ToString()+" mode ended up in exception ("+e.Message+"). Operation log for this file:\n"+FormatOperationLog(id));
				ReleaseLock(id);
				throw;
			}
			// Cached readers give the lock back as soon as the buffer is loaded, or fails to load.
			try
			{
				Stream = ObtainCachedCopy(id, path);
			}
			finally
			{
				ReleaseLock(id);
			}
			return;
		}

		public FileAccessor(string path, FileAccessorModes mode, TimeSpan timeout)
		{
			Init(path, mode, timeout);
		}

		/// <summary>
		/// Waits for the lock without limit.
		/// </summary>
		public FileAccessor(string path, FileAccessorModes mode)
		{
			Init(path, mode, TimeSpan.MaxValue);
		}

		/// <summary>
		/// Dummy mode wraps a caller's stream with no lock, id or cache, so release only disposes
		/// or rewinds it.
		/// </summary>
		public FileAccessor(Stream s)
		{
			Debug.DTrace.Log("FS", "FileAccessor(stream, Dummy) instantiated");
			if (s == null)
				throw new ArgumentNullException("Attempted to instantiate FileAccessor with a null stream argument.");
			Stream = s;
			id = null;
			mode = FileAccessorModes.Dummy;
		}

		/// <summary>
		/// A repeated call returns at once because of released. Cached readers take the exclusive
		/// lock again before lowering the count, so their release waits for any writer or cached
		/// load on the id to finish.
		/// </summary>
		public void ReleaseFile()
		{
			if (released)
				return;
			Debug.DTrace.Log("FS", "FileAccessor(" + (id ?? "stream") + ", " + mode.ToString() + ") released");
			released = true;
			if (mode == FileAccessorModes.Dummy)
			{
				if (Stream!=null)
				{
					Stream.Dispose();
					Stream = null;
				}
				return;
			}
			if ((mode == FileAccessorModes.ReadLongCommit)||(mode==FileAccessorModes.Write)||(mode==FileAccessorModes.Append))
			{
                Stream.Dispose();
                ReleaseLock(id);
                return;
			}
			ObtainLock(id, true, TimeSpan.MaxValue);
			ReleaseCachedCopy(id);
			ReleaseLock(id);
		}

		/// <summary>
		/// Only for Dummy mode, otherwise InvalidOperationException: rewinds the wrapped stream and
		/// drops the reference without disposing it, leaving the stream usable by its owner.
		/// </summary>
		public void ReleaseStreamGently()
		{
			if (mode != FileAccessorModes.Dummy)
				throw new InvalidOperationException();
			Debug.DTrace.Log("FS", "FileAccessor(stream, Dummy) released gently");
			if (released)
				return;
			released = true;
			Stream.Seek(0, SeekOrigin.Begin);
			Stream = null;
		}
	}
}
