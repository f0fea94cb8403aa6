using System.Diagnostics;
using System.IO.Compression;
using System.IO.Hashing;
using System.Text;
using Newtonsoft.Json.Linq;
using StockSubmitter.Net;

namespace SyncLib.Tests;

public class SyncFlowTests
{
    public SyncFlowTests() => Engine.Init();

    static void Write(string dir, string rel, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, rel)));
        File.WriteAllText(Path.Combine(dir, rel), text);
    }

    static SortedDictionary<string, string> Contents(string dir) =>
        new(Directory.GetFiles(dir, "*", SearchOption.AllDirectories).ToDictionary(f => Path.GetRelativePath(dir, f).Replace('\\', '/'), File.ReadAllText));

    static SyncTask EmptyTask(string dir) => new(dir, Array.Empty<SyncFileInformation>(), 0);

    [Fact]
    public async Task SnapshotReadsMtimeAndHashesTheOtherFiles()
    {
        var dir = Engine.TempDir();
        Write(dir, "mtime.dat", "12345\n");
        Write(dir, "a.txt", "alpha");
        Write(dir, "sub/b.txt", "beta");

        var task = (await SyncTask.GetSyncTask(dir, (done, total) => { })).ResultData;

        Assert.Equal(12345, task.ModificationTime);
        Assert.Equal(new[] { ("a.txt", 5L, (long)XxHash32.HashToUInt32("alpha"u8)), ("sub/b.txt", 4L, (long)XxHash32.HashToUInt32("beta"u8)) },
            task.Files.Select(f => (f.Path, f.Size, f.Hash)).OrderBy(f => f.Path));
    }

    [Fact]
    public async Task UpdateBringsTheInstalledFolderToTheServersFiles()
    {
        var root = Engine.TempDir();
        var server = Path.Combine(root, "server", "app");
        Write(server, "sub/a.txt", "new A");
        Write(server, "top.txt", "same");
        Write(server, "new.txt", "added");
        var installed = Path.Combine(root, "installed");
        Write(installed, "sub/a.txt", "old A");
        Write(installed, "top.txt", "same");
        Write(installed, "gone.txt", "extra");
        var port = LoopbackServer.FreePort();
        using var listener = SyncServer.Program.Start(Path.Combine(root, "server"), port);
        var url = "http://127.0.0.1:" + port;
        var staging = Path.Combine(root, "staging");
        var list = Path.Combine(root, "list.json");
        string[] args = { url + "/api", url + "/files/app", "app", installed, staging, list };

        Assert.Equal(0, await SyncExample.Program.Main(args));

        var mtime = Directory.GetFiles(server, "*", SearchOption.AllDirectories).Max(f => new DateTimeOffset(File.GetLastWriteTimeUtc(f)).ToUnixTimeSeconds());
        var staged = Contents(staging);
        Assert.Equal(mtime.ToString(), staged["mtime.dat"]);
        Assert.Equal(new[] { "mtime.dat", "new.txt", "sub/a.txt" }, staged.Keys);
        Assert.All(staged.Where(kv => kv.Key != "mtime.dat"), kv => Assert.Equal(File.ReadAllText(Path.Combine(server, kv.Key)), kv.Value));
        var steps = JArray.Parse(File.ReadAllText(list)).Select(s => ((int)s["type"], Path.GetRelativePath(installed, (string)s["dstpath"]).Replace('\\', '/')));
        Assert.Equal(new[] { (1, "gone.txt"), (0, "mtime.dat"), (0, "new.txt"), (0, "sub/a.txt") }, steps.OrderBy(s => s.Item2));

        UpdateFinisherCore.Program.Main(new[] { list });

        var result = Contents(installed);
        Assert.True(result.Remove("mtime.dat", out var written));
        Assert.Equal(mtime.ToString(), written);
        Assert.Equal(Contents(server), result);
        Assert.Equal(0, await SyncExample.Program.Main(args));
        Assert.False(File.Exists(list));
    }

    [Fact]
    public async Task UnknownTaskIdIsAnUnknownSubmitError()
    {
        var root = Engine.TempDir();
        var port = LoopbackServer.FreePort();
        using var listener = SyncServer.Program.Start(root, port);

        var r = await new SyncAPI("http://127.0.0.1:" + port + "/api", "", "nope").GetDifferences(EmptyTask(root));

        Assert.Equal(ErrorTypes.UnknownSubmitError, r.Error.ErrorType);
    }

    [Fact]
    public async Task FileListedOutsideTheFoldersIsSkipped()
    {
        var root = Engine.TempDir();
        var installed = Path.Combine(root, "installed");
        var staging = Path.Combine(root, "staging");
        Directory.CreateDirectory(installed);
        Directory.CreateDirectory(staging);
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest))
            gz.Write("abc"u8);
        using var srv = new LoopbackServer(ctx => ctx.Request.Url.AbsolutePath switch
        {
            "/api/getmtime" => LoopbackServer.Reply(ctx, "{\"ok\":1,\"mtime\":5}"),
            "/api/getinfo" => LoopbackServer.Reply(ctx, "{\"ok\":1,\"data\":[{\"path\":\"../outside.txt\",\"size\":3,\"hash\":1},{\"path\":\"in.txt\",\"size\":3,\"hash\":1}]}"),
            _ => LoopbackServer.Reply(ctx, ms.ToArray())
        });

        var r = await Synchronizer.SyncFromServer(new SyncAPI(srv.Url + "api", srv.Url + "files", "app"), EmptyTask(installed), staging,
            (done, total) => { }, (done, total) => { }, CancellationToken.None);

        Assert.Equal(new[] { "in.txt", "mtime.dat" }, Contents(staging).Keys);
        Assert.Equal(new[] { "installed", "staging" }, Directory.GetFileSystemEntries(root).Select(Path.GetFileName).Order());
        Assert.DoesNotContain(r.ResultData, step => step.DestinationPath.Contains("outside"));
    }

    [Fact]
    public async Task RefusingServerIsAConnectionErrorAfterTheRetries()
    {
        var watch = Stopwatch.StartNew();

        var r = await new SyncAPI("http://127.0.0.1:" + LoopbackServer.FreePort() + "/api", "", "app").GetDifferences(EmptyTask(Engine.TempDir()));

        Assert.Equal(ErrorTypes.ConnectionError, r.Error.ErrorType);
        // Five tries with a wait of 3 s between each two.
        Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(11.5), watch.Elapsed.ToString());
    }
}
