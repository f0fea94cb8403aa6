/*
 * Drives the update finisher's `Main` with a JSON list of file steps and checks the disk
 * afterwards. Type 0 moves `srcpath` to `dstpath`, and type 1 deletes `dstpath`. Steps run in list
 * order: the list file is removed after full success and kept once a step fails.
 */
using Newtonsoft.Json.Linq;

namespace SyncLib.Tests;

public class UpdateFinisherTests
{
    static JObject Step(int type, string src, string dst) => new() { ["type"] = type, ["srcpath"] = src, ["dstpath"] = dst };

    /// <summary>
    /// Writes the steps as a JSON array to list.json in `dir` and returns that path for `Main`.
    /// </summary>
    static string WriteList(string dir, params JObject[] steps)
    {
        var path = Path.Combine(dir, "list.json");
        File.WriteAllText(path, new JArray(steps).ToString());
        return path;
    }

    [Fact]
    public void AppliesMovesAndDeletesThenRemovesTheList()
    {
        var dir = Engine.TempDir();
        File.WriteAllText(Path.Combine(dir, "new.txt"), "N");
        File.WriteAllText(Path.Combine(dir, "old.txt"), "O");
        // The target's parent folders do not exist yet, so the move must create them.
        var target = Path.Combine(dir, "sub", "deep", "new.txt");
        var list = WriteList(dir, Step(0, Path.Combine(dir, "new.txt"), target), Step(1, "", Path.Combine(dir, "old.txt")));

        UpdateFinisherCore.Program.Main(new[] { list });

        Assert.Equal("N", File.ReadAllText(target));
        Assert.False(File.Exists(Path.Combine(dir, "old.txt")));
        Assert.False(File.Exists(list));
    }

    [Fact]
    public void StopsAtTheFirstFailureAndKeepsTheList()
    {
        var dir = Engine.TempDir();
        File.WriteAllText(Path.Combine(dir, "a.txt"), "A");
        File.WriteAllText(Path.Combine(dir, "keep.txt"), "K");
        File.WriteAllText(Path.Combine(dir, "c.txt"), "C");
        // The second move fails because its source is missing. That leaves c.txt unchanged and
        // stops before the delete, while the first move has already happened.
        var list = WriteList(dir,
            Step(0, Path.Combine(dir, "a.txt"), Path.Combine(dir, "b.txt")),
            Step(0, Path.Combine(dir, "missing.txt"), Path.Combine(dir, "c.txt")),
            Step(1, "", Path.Combine(dir, "keep.txt")));

        UpdateFinisherCore.Program.Main(new[] { list });

        Assert.Equal("A", File.ReadAllText(Path.Combine(dir, "b.txt")));
        Assert.True(File.Exists(Path.Combine(dir, "keep.txt")));
        Assert.Equal("C", File.ReadAllText(Path.Combine(dir, "c.txt")));
        Assert.True(File.Exists(list));
    }
}
