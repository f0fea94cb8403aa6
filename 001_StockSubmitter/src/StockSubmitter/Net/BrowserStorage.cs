/*
 * Keeps per-key JSON objects for one browser storage type, backed by one file per key. Reads
 * return the cached object if the key was written in this session, otherwise they parse its file
 * afresh. Writes and removals only change the in-memory cache, and nothing reaches disk until
 * SaveData writes every cached entry. The locker object guards the cache, while each JObject is
 * locked on itself while its properties change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SyncLib.Debug;
using Newtonsoft.Json.Linq;

namespace StockSubmitter.Net;

internal class BrowserStorage {
    private readonly       string                             basepath;
    private readonly       Dictionary<string, JObject>        cache        = new();
    private readonly       object                             locker;
    private readonly       BrowserStorageTypes                type;
    private readonly       Dictionary<string, string>         storagepaths = new();
    /// <summary>
    /// Maps each storage type to its file extension; a type missing here makes GetStorageFilePath
    /// throw KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<BrowserStorageTypes, string> extensions   = new() { { BrowserStorageTypes.Session, "sst" }, { BrowserStorageTypes.Local, "lst" } };

    public BrowserStorage(string basepath, BrowserStorageTypes type) {
        this.type = type;
        this.basepath = basepath;
        locker = new object();
        if (!Directory.Exists(basepath)) Directory.CreateDirectory(basepath);
    }

    public void SetStoragePath(string key, string path) => storagepaths[key] = path;

    public bool HasStoragePathOverride(string key) => storagepaths.ContainsKey(key);

    private string GetStorageFilePath(string key) {
        if (storagepaths.ContainsKey(key)) return storagepaths[key];
        // Without an override the file is basepath/key.ext, so key "site" in Local storage under
        // "data" gives "data/site.lst".
        return Path.Combine(basepath, key + "." + extensions[type]);
    }

    /// <summary>
    /// Create mode truncates any existing file, and failures are logged and swallowed, so callers
    /// cannot tell that a write failed.
    /// </summary>
    private static void SaveStorageFile(JObject data, string path) {
        try {
            using var f = new StreamWriter(File.Open(path, FileMode.Create, FileAccess.Write, FileShare.Write));
            f.WriteLine(data.ToString());
            f.Flush();
            f.Close();
        } catch (Exception ex) {
            DTrace.Log("Cookie", "Exception in SaveStorageFile(): " + ex.Message);
        }
    }

    private static JObject? LoadStorageFile(string path) {
        try {
            using var f = new StreamReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read));
            var s = f.ReadToEnd();
            f.Close();
            return JObject.Parse(s);
        } catch (Exception ex) {
            DTrace.Log("Cookie", "Exception in LoadStorageFile(): " + ex.Message);
            return null;
        }
    }

    public JObject? GetStorageData(string key) {
        // A file read is not added to the cache, so until the key is written each call parses the
        // file again and returns a new object.
        lock (locker) if (cache.TryGetValue(key, out var cached)) return cached;
        var path = GetStorageFilePath(key);
        if (File.Exists(path)) return LoadStorageFile(path);
        return null;
    }

    public string DumpStorage(string key) {
        var o = GetStorageData(key);
        if (o == null) return "";
        return o.ToString();
    }

    public void PutData(string key, JObject data) {
        var json = GetStorageData(key);
        // With no stored data, the passed object itself becomes the cached value; otherwise its
        // properties overwrite same-named ones in the existing object.
        if (json == null) json = data;
        else
            lock (json)
                foreach (var kvp in data)
                    json[kvp.Key] = kvp.Value;
        lock (locker) cache[key] = json;
    }

    public void RemoveVariable(string key, string varname) {
        var json = GetStorageData(key);
        if (json == null) return;
        lock (json) {
            if (json.ContainsKey(varname)) json.Remove(varname);
        }

        lock (locker) cache[key] = json;
    }


    public void DropStorage(string key) {
        lock (locker) if (cache.ContainsKey(key)) cache.Remove(key);
        var path = GetStorageFilePath(key);
        if (File.Exists(path)) File.Delete(path);
    }

    public void SaveData() {
        lock (locker)
            foreach (var kvp in cache)
                SaveStorageFile(kvp.Value, GetStorageFilePath(kvp.Key));
    }
}
