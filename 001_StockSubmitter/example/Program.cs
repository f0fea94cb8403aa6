/*
 * Runs one update from the command line: it reads the installed folder into a SyncTask, passes
 * that with a SyncAPI for the server and the staging folder to Synchronizer.SyncFromServer, and
 * saves the returned steps as a JSON array in the list file. Exit code 2 means too few arguments,
 * 1 a failed folder read or update, and 0 success, including the case with nothing to update.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SyncLib;

namespace SyncExample
{
    /// <summary>
    /// A whole update with SyncLib: snapshots the installed folder, asks the update server what
    /// changed, downloads it into the staging folder and writes the steps as UpdateFinisherCore's
    /// list.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Arguments by position: API URL, download root, task id, installed folder, staging
            // folder, list file. Any beyond the sixth are ignored.
            if (args.Length < 6)
            {
                Console.WriteLine("Usage: Example <api url> <download root> <task id> <installed folder> <staging folder> <list file>");
                return 2;
            }

            Synchronizer.Init();
            // args[3] is the installed folder. Its scan progress is discarded by the empty
            // callback.
            var task = await SyncTask.GetSyncTask(args[3], (done, total) => { });
            if (!task.Success)
            {
                Console.WriteLine("Unable to read the installed folder: " + task.Error.ErrorMessage);
                return 1;
            }

            // CreateDirectory does nothing when the staging folder already exists.
            Directory.CreateDirectory(args[4]);
            var result = await Synchronizer.SyncFromServer(new SyncAPI(args[0], args[1], args[2]), task.ResultData, args[4],
                (done, total) => Console.WriteLine("Downloaded " + done + " of " + total + " bytes"),
                (done, total) => Console.WriteLine("Files " + done + " of " + total),
                CancellationToken.None, Console.WriteLine);
            if (!result.Success)
            {
                Console.WriteLine("Update failed: " + result.Error.ErrorMessage);
                return 1;
            }

            // An empty step array is still success, and no list file is written in that case.
            if (result.ResultData.Length == 0)
            {
                Console.WriteLine("No update found.");
                return 0;
            }

            // Each step becomes {"type": number, "srcpath", "dstpath"}. The cast to int stores the
            // enum's numeric value rather than its name.
            var list = new JArray(result.ResultData.Select(step => new JObject { ["type"] = (int)step.Type, ["srcpath"] = step.SourcePath, ["dstpath"] = step.DestinationPath }));
            File.WriteAllText(args[5], list.ToString());
            Console.WriteLine(result.ResultData.Length + " steps written to " + args[5]);
            return 0;
        }
    }
}
