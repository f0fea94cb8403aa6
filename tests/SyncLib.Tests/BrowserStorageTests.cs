/*
 * Checks that BrowserStorage merges PutData calls key by key and saves to a file named by type
 * (auth.sst for session, auth.lst for local). A new instance must reload it, and DropStorage must
 * delete both the file and the data.
 */
using Newtonsoft.Json.Linq;
using StockSubmitter.Net;

namespace SyncLib.Tests;

public class BrowserStorageTests
{
    public BrowserStorageTests() => Engine.Init();

    [Theory]
    [InlineData(BrowserStorageTypes.Session, "auth.sst")]
    [InlineData(BrowserStorageTypes.Local, "auth.lst")]
    public void MergedDataIsSavedReloadedAndDropped(BrowserStorageTypes type, string file)
    {
        var dir = Engine.TempDir();
        var storage = new BrowserStorage(dir, type);
        storage.PutData("auth", new JObject { ["a"] = 1, ["b"] = 2 });
        // Overwrites a with 3 and adds c while b survives, until RemoveVariable takes b out.
        storage.PutData("auth", new JObject { ["a"] = 3, ["c"] = 4 });
        storage.RemoveVariable("auth", "b");
        storage.SaveData();

        var reloaded = new BrowserStorage(dir, type).GetStorageData("auth");

        Assert.True(JToken.DeepEquals(new JObject { ["a"] = 3, ["c"] = 4 }, reloaded));
        Assert.True(File.Exists(Path.Combine(dir, file)));
        storage.DropStorage("auth");
        Assert.False(File.Exists(Path.Combine(dir, file)));
        Assert.Null(storage.GetStorageData("auth"));
    }
}
