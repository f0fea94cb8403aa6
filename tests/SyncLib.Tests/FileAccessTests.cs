/*
 * Checks FileAccessor's modes and the FSTools helpers, each test in its own temporary folder.
 * ReadCached readers share one copy until all of them are released, Write, Append and
 * ReadLongCommit accessors wait for locks with timeouts, and Dummy accessors wrap a stream they
 * are given.
 */
using System.Text;
using SyncLib.FS;

namespace SyncLib.Tests;

public class FileAccessTests
{
    readonly string dir = Engine.TempDir();

    public FileAccessTests() => Engine.Init();

    static string Read(FileAccessor f) => new StreamReader(f.Stream).ReadToEnd();

    [Fact]
    public void CachedReadersShareOneCopyUntilAllAreReleased()
    {
        var path = Path.Combine(dir, "a.txt");
        File.WriteAllText(path, "old");
        var first = new FileAccessor(path, FileAccessorModes.ReadCached);
        File.WriteAllText(path, "new");
        var second = new FileAccessor(path, FileAccessorModes.ReadCached);

        // The second reader gets the copy cached when the file still read "old".
        Assert.Equal(("old", "old"), (Read(first), Read(second)));
        first.ReleaseFile();
        second.ReleaseFile();
        // Only after both cached readers are released does a new reader see "new".
        var third = new FileAccessor(path, FileAccessorModes.ReadCached);
        Assert.Equal("new", Read(third));
        // The writer gets the lock while third still holds its cached copy, and fourth then reads
        // "newer" rather than that copy.
        var writer = new FileAccessor(path, FileAccessorModes.Write, TimeSpan.FromSeconds(1));
        writer.Stream.Write("newer"u8);
        writer.ReleaseFile();
        var fourth = new FileAccessor(path, FileAccessorModes.ReadCached);
        Assert.Equal("newer", Read(fourth));
        third.ReleaseFile();
        fourth.ReleaseFile();
    }

    [Fact]
    public void MissingFileReadCachedLeavesThePathUnlocked()
    {
        var path = Path.Combine(dir, "missing.txt");

        // The failed open must not leave a lock behind; otherwise the 300 ms writer below would
        // time out.
        Assert.Throws<FileNotFoundException>(() => new FileAccessor(path, FileAccessorModes.ReadCached));
        new FileAccessor(path, FileAccessorModes.Write, TimeSpan.FromMilliseconds(300)).ReleaseFile();
    }

    [Fact]
    public async Task WriterWaitsForTheLockAndTimesOut()
    {
        var path = Path.Combine(dir, "w.txt");
        var writer = new FileAccessor(path, FileAccessorModes.Write);

        // The second writer gives up after 300 ms while the first holds the lock. The folder is
        // passed to CheckIfDirectoryIsBusy lower-cased and with backslashes.
        Assert.Throws<TimeoutException>(() => new FileAccessor(path, FileAccessorModes.Write, TimeSpan.FromMilliseconds(300)));
        Assert.True(FileAccessor.CheckIfDirectoryIsBusy(dir.ToLower().Replace("/", "\\")));
        var release = Task.Delay(300).ContinueWith(_ => writer.ReleaseFile());
        // Waits, within 10 s, until the background task releases the first writer about 300 ms
        // later.
        var second = new FileAccessor(path, FileAccessorModes.Write, TimeSpan.FromSeconds(10));
        await release;
        second.Stream.Write("x"u8);
        second.ReleaseFile();
        Assert.False(FileAccessor.CheckIfDirectoryIsBusy(dir.ToLower().Replace("/", "\\")));
        Assert.Equal("x", File.ReadAllText(path));
    }

    [Fact]
    public void LongReadersShareTheLockAndKeepWritersOut()
    {
        var path = Path.Combine(dir, "l.txt");
        File.WriteAllText(path, "data");
        var first = new FileAccessor(path, FileAccessorModes.ReadLongCommit, TimeSpan.FromSeconds(1));
        var second = new FileAccessor(path, FileAccessorModes.ReadLongCommit, TimeSpan.FromSeconds(1));

        Assert.Equal(("data", "data"), (Read(first), Read(second)));
        first.ReleaseFile();
        // One ReadLongCommit reader is still open, so Append cannot get the lock until the last
        // reader is released.
        Assert.Throws<TimeoutException>(() => new FileAccessor(path, FileAccessorModes.Append, TimeSpan.FromMilliseconds(300)));
        second.ReleaseFile();
        new FileAccessor(path, FileAccessorModes.Append, TimeSpan.FromSeconds(1)).ReleaseFile();
    }

    [Fact]
    public void DummyAccessorsWrapAStream()
    {
        var stream = new MemoryStream(Encoding.ASCII.GetBytes("abc"));
        var gentle = new FileAccessor(stream);
        gentle.Stream.ReadByte();
        // A gentle release rewinds the stream to 0 and leaves it open, even after ReleaseFile. A
        // plain ReleaseFile closes it.
        gentle.ReleaseStreamGently();
        gentle.ReleaseFile();

        Assert.Equal(0, stream.Position);
        new FileAccessor(stream).ReleaseFile();
        Assert.False(stream.CanRead);
        // Dummy mode with a path throws ArgumentException, and a gentle release of a real file
        // accessor throws InvalidOperationException.
        Assert.Throws<ArgumentException>(() => new FileAccessor(Path.Combine(dir, "d"), FileAccessorModes.Dummy));
        Assert.Throws<InvalidOperationException>(() => new FileAccessor(Path.Combine(dir, "d"), FileAccessorModes.Write).ReleaseStreamGently());
    }

    [Theory]
    [InlineData(4000)]
    [InlineData(10 * 1024 * 1024 + 5)]
    public void CopyStreamCopiesFromThePosition(int size)
    {
        var data = new byte[size];
        Random.Shared.NextBytes(data);
        var src = new MemoryStream(data) { Position = 0 };
        var dst = new MemoryStream();

        FSTools.CopyStream(src, dst);

        Assert.Equal(data, dst.ToArray());
    }

    [Fact]
    public void DirectoryFilesAreFilteredByExtension()
    {
        File.WriteAllText(Path.Combine(dir, "a.txt"), "");
        File.WriteAllText(Path.Combine(dir, "b.bak"), "");
        File.WriteAllText(Path.Combine(dir, "c.jpg"), "");

        // "*" includes every file while ".bak" is excluded. The second call gives the extension as
        // "jpg" without a dot. A missing folder gives null, not an empty result.
        Assert.Equal(new[] { "a.txt", "c.jpg" }, FSTools.GetDirectoryFiles(dir, new[] { "*" }, new[] { ".bak" }).Select(Path.GetFileName).Order());
        Assert.Equal(new[] { "c.jpg" }, FSTools.GetDirectoryFiles(dir, new[] { "jpg" }, Array.Empty<string>()).Select(Path.GetFileName));
        Assert.Null(FSTools.GetDirectoryFiles(Path.Combine(dir, "none"), new[] { "*" }, Array.Empty<string>()));
    }
}
