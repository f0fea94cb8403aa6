/*
 * Applies a list of file operations, given as a JSON array whose path is the first argument, then
 * deletes that list. Main parses the array and hands it to CompleteUpdate, which walks the entries
 * in order: type 1 deletes dstpath, and any other type moves srcpath onto dstpath. The list is
 * removed only when every entry succeeds. An error stops at that entry, keeping both the earlier
 * changes and the list.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace UpdateFinisherCore
{
    class Program
    {
        static string ReadTextFile(string path)
        {
            // FileShare.Read lets other processes keep reading the list while it is open here.
            using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (StreamReader sr = new StreamReader(fs))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        public static string GetExecutablePath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        static void CompleteUpdate(JArray list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                int type = list[i]["type"].Value<int>();
                string dstpath = list[i]["dstpath"].Value<string>();
                // Deletion needs no srcpath, so a type 1 entry may omit it, and a dstpath that
                // does not exist is not an error.
                if (type == 1)
                {
                    if (File.Exists(dstpath))
                        File.Delete(dstpath);
                    continue;
                }

                if (!Directory.Exists(Path.GetDirectoryName(dstpath)))
                    Directory.CreateDirectory(Path.GetDirectoryName(dstpath));
                // An existing target is replaced by the move itself, so a move that fails leaves
                // it in place.
                File.Move(list[i]["srcpath"].Value<string>(), dstpath, true);
            }
        }
        
        // args[0] - path to configuration (replacements) file
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("No arguments specified.");
                return;
            }

            string filepath = args[0];
            if (!File.Exists(filepath))
            {
                Console.WriteLine("Update finisher configuration file is not found: " + filepath);
                return;
            }

            JArray updfilesjson;
            try
            {
                updfilesjson = JArray.Parse(ReadTextFile(filepath));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed reading updated files list : " + ex.Message);
                return;
            }

            try
            {
                CompleteUpdate(updfilesjson);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to complete update process : " + ex.Message);
                return;
            }

            // This line is reached only after all entries were applied, so a failed run leaves the
            // list for another attempt.
            File.Delete(filepath);
        }
    }
}
