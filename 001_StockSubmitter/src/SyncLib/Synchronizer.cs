/*
 * Builds a description of local files and brings a folder in step with the server. GetSyncTask
 * takes or walks a file list, gathers per-file information with combined byte progress, and keeps
 * the base path and a modification time. SyncFromServer asks the API for differences against that
 * task and drops entries whose paths leave the target or base folder. It writes inline contents,
 * downloads the rest in parallel into the target folder, and returns steps that copy those files
 * into the base path or remove files there.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Collections.Generic;

namespace SyncLib
{
	public class SyncTask
	{
		public SyncTask(string basepath, SyncFileInformation[] files, long mtime)
		{
			BasePath = basepath;
			Files = files;
			ModificationTime = mtime;
		}
		public string BasePath { get; private set; }
		public SyncFileInformation[] Files { get; }
		public long ModificationTime { get; }
		/// <summary>
		/// Sizes every file first so progress has a fixed total, then gathers information one file
		/// at a time, offsetting each file's progress by the bytes already done. An entry with a
		/// non-zero ModificationTime becomes the task's time instead of a listed file, the last
		/// such entry winning. The first failure ends the walk and is returned as the error; an
		/// empty list reports (0, 0) and yields no files and time 0.
		/// </summary>
		public static async Task<StockSubmitter.Net.OperationResult<SyncTask>> GetSyncTask(string basepath, string[] files, Action<long, long> progress)
		{
			long tdone = 0, ttotal = 0, mtime = 0;
			var len = files.Length;
			var infos = new List<SyncFileInformation>();
			for (int i = 0; i < len; i++)
				ttotal += new FileInfo(Path.Combine(basepath, files[i])).Length;
			progress(0, ttotal);
			for (int i = 0; i < len; i++)
			{
				var fi = await SyncFileInformation.GetFileInformation(basepath, files[i], delegate (long done, long total)
				{
					progress(tdone + done, ttotal);
				});
				if (!fi.Success)
					return (StockSubmitter.Net.OperationResult<SyncTask>)fi.Error;
				if (fi.ResultData.ModificationTime != 0)
					mtime = fi.ResultData.ModificationTime;
				else
					infos.Add(fi.ResultData);
				tdone += fi.ResultData.Size;
				progress(tdone, ttotal);
			}
			return new StockSubmitter.Net.OperationResult<SyncTask>(new SyncTask(basepath, infos.ToArray(), mtime));
		}
		/// <summary>
		/// Recursively lists files as paths relative to basepath, "" meaning basepath itself; files
		/// in subfolders come before a folder's own files, e.g. sub's b.txt is listed before a.txt.
		/// </summary>
		static string[] GetFilesInDirectory(string basepath, string path)
		{
			var files = new List<string>();
			var di = new DirectoryInfo(path == "" ? basepath : Path.Combine(basepath, path));
			var adirs = di.GetDirectories();
			foreach (var di2 in adirs)
			{
				var af = GetFilesInDirectory(basepath, Path.Combine(path, di2.Name));
				var len2 = af.Length;
				for (int j = 0; j < len2; j++)
					files.Add(af[j]);
			}
			var afil = di.GetFiles();
			foreach (var di2 in afil)
			{
				files.Add(Path.Combine(path, di2.Name));
			}
			return files.ToArray();
		}
		public static async Task<StockSubmitter.Net.OperationResult<SyncTask>> GetSyncTask(string dir, Action<long, long> progress)
		{
			return await GetSyncTask(dir, GetFilesInDirectory(dir, ""), progress);
		}
		public void SetBasePath(string path)
		{
			BasePath = path;
		}
	}

	public class Synchronizer
	{
		/// <summary>
		/// Sets up the in-memory trace read back by GetDebugLog and configures the HTTP layer with
		/// the temporary folder and its timeouts.
		/// </summary>
		public static void Init()
		{
			Debug.DTrace.InitMemory();
			StockSubmitter.Net.HTTP.Init(10,1,Path.GetTempPath());
			StockSubmitter.Net.HTTP.SetTimeouts(60, 60);
		}
		public static string GetDebugLog()
		{
			return Debug.DTrace.GetMemoryLog();
		}

		/// <summary>
		/// A difference with Size -1 becomes a Remove step under BasePath, one with inline Content
		/// is written straight into trgpath, and any other is downloaded there concurrently. The
		/// token is passed only to the downloads; if any download fails, the first failed one in
		/// start order supplies the returned error and no steps are returned.
		/// </summary>
		public static async Task<StockSubmitter.Net.OperationResult<SyncCompletionTaskItem[]>> SyncFromServer(SyncAPI api, SyncTask task, string trgpath, Action<long, long> progress,Action<int,int> fprogress, CancellationToken token,Action<string> log=null)
		{
			long ttotal = 0, tdone = 0;
			int fdone = 0;
			List<Task<StockSubmitter.Net.OperationResult<bool>>> tasks = new List<Task<StockSubmitter.Net.OperationResult<bool>>>();
			List<int> diffindexes = new List<int>();
			List<SyncCompletionTaskItem> ctaskitems = new List<SyncCompletionTaskItem>();
			Dictionary<string,long> doneidx=new Dictionary<string, long>();
			Dictionary<string,long> totalidx=new Dictionary<string, long>();
			object locker=new object();
			log?.Invoke("Comparing files...");
			var agdr = await api.GetDifferences(task,log);
			log?.Invoke("Completed ("+((agdr.Success) ? ("Success") : agdr.Error.ErrorMessage)+")");
			if (!agdr.Success)
				return (StockSubmitter.Net.OperationResult<SyncCompletionTaskItem[]>)agdr.Error;
			SyncDifferenceItem[] diff = agdr.ResultData;
			var listed = new List<SyncDifferenceItem>();
			foreach (var item in diff)
			{
				// A path is kept only if it resolves inside both folders, since files are written
				// under trgpath and the steps point into BasePath.
				if (IsInsideFolder(trgpath, item.Path) && IsInsideFolder(task.BasePath, item.Path))
					listed.Add(item);
				else
					log?.Invoke("Skipping file outside the target folder: " + item.Path);
			}
			diff = listed.ToArray();
			var len = diff.Length;
			log?.Invoke("Differences found: "+len);
			if (len == 0)
				return new StockSubmitter.Net.OperationResult<SyncCompletionTaskItem[]>(new SyncCompletionTaskItem[0]);
			for (int i = 0; i < len; i++)
				if (diff[i].Size!=-1L)
					ttotal += diff[i].Size;
			progress(tdone, ttotal);
			log?.Invoke("Downloading files...");
			// Only downloads report files done, so remove and inline entries are kept out of it.
			var ftotal = Array.FindAll(diff, d => d.Size != -1L && d.Content == null).Length;
			for (int i = 0; i < len; i++)
			{
				if (diff[i].Size == -1L)
				{
					ctaskitems.Add
					(
						new SyncCompletionTaskItem
						(
							SyncCompletionTaskItemTypes.Remove,
							"",
							Path.Combine(task.BasePath, diff[i].Path)
						)
					);
					continue;
				}
				// Downloads already started report under the lock, so these are written under it too.
				lock (locker)
					totalidx[diff[i].Path] = diff[i].Size;
				// Inline content counts as fully done at once.
				if (diff[i].Content != null)
				{
					var trgfp = Path.Combine(trgpath, diff[i].Path);
					FS.FSTools.WriteFile(Encoding.UTF8.GetBytes(diff[i].Content),trgfp);
					lock (locker)
					{
						doneidx[diff[i].Path]=diff[i].Size;
						tdone += diff[i].Size;
					}
					ctaskitems.Add
					(
						new SyncCompletionTaskItem
						(
							SyncCompletionTaskItemTypes.Copy,
							trgfp,
							Path.Combine(task.BasePath, diff[i].Path)
						)
					);
					continue;
				}
				lock (locker)
					doneidx[diff[i].Path] = 0;
				diffindexes.Add(i);
				// The callback reports a file's cumulative bytes; only the increase since its last
				// report is added to tdone. E.g. a 100-byte file reporting 40 then 100 adds 40 and
				// 60, and the second report, reaching the size with a positive increase, counts
				// the file done once. fp must equal the Path passed in, as it keys doneidx and
				// totalidx.
				tasks.Add(api.DownloadFile(trgpath, diff[i].Path, delegate (string fp, long done, long total)
				{
					lock (locker)
					{
						var ddone = done - doneidx[fp];
						doneidx[fp] = done;
						tdone += ddone;
						progress(tdone, ttotal);
						if (ddone > 0 && done >= totalidx[fp])
							fprogress(++fdone, ftotal);
					}
				},token));
			}

			await Task.WhenAll(tasks.ToArray());
			log?.Invoke("Completed.");
			// Marks the byte total complete whatever the callbacks last reported.
			tdone = ttotal;
			progress(tdone, ttotal);
			len = tasks.Count;
			for (int i = 0; i < len; i++)
			{
				var diffidx = diffindexes[i];
				if (!tasks[i].Result.Success)
				{
					log?.Invoke("File " + diff[diffidx].Path + " downloading failed: " + tasks[i].Result.Error.ErrorMessage);
					return (StockSubmitter.Net.OperationResult<SyncCompletionTaskItem[]>)tasks[i].Result.Error;
				}
				// Download steps are inserted at the front, ahead of remove and inline steps and
				// in reverse start order; '/' in server paths becomes the platform separator.
				ctaskitems.Insert(0, new SyncCompletionTaskItem(SyncCompletionTaskItemTypes.Copy, Path.Combine(trgpath, diff[diffidx].Path.Replace('/', Path.DirectorySeparatorChar)), Path.Combine(task.BasePath, diff[diffidx].Path.Replace('/', Path.DirectorySeparatorChar))));
			}
			log?.Invoke("All files downloaded successfully.");
			return new StockSubmitter.Net.OperationResult<SyncCompletionTaskItem[]>(ctaskitems.ToArray());
		}

		/// <summary>
		/// Resolves relpath against basepath (the current directory when empty) and checks that the
		/// full path still starts with the root plus a trailing separator. So "../x" or a rooted
		/// path elsewhere fails, and a sibling "/data2" does not pass as inside "/data"; case is
		/// ignored only on Windows.
		/// </summary>
		private static bool IsInsideFolder(string basepath, string relpath)
		{
			if (relpath == null)
				return false;
			var root = Path.GetFullPath(string.IsNullOrEmpty(basepath) ? "." : basepath);
			if (!root.EndsWith(Path.DirectorySeparatorChar))
				root += Path.DirectorySeparatorChar;
			var full = Path.GetFullPath(Path.Combine(root, relpath));
			return full.StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
		}
	}
}
