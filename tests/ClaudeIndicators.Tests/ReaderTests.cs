using Xunit;

namespace ClaudeIndicators.Tests;

/// <summary>The readers under SessionStore, on the paths its own tests don't take.</summary>
public sealed class ReaderTests
{
    public ReaderTests() => TestHome.Reset();

    private static string Usage(long tokens, bool sidechain = false) =>
        $"{{\"type\":\"assistant\",\"isSidechain\":{(sidechain ? "true" : "false")},"
        + $"\"message\":{{\"model\":\"m\",\"usage\":{{\"input_tokens\":{tokens}}}}}}}\n";

    /// <summary>Lines with neither a title nor usage, to push earlier lines out of the 1 MB tail.</summary>
    private static string Filler(int bytes) =>
        string.Concat(Enumerable.Repeat("""{"type":"user","message":"x"}""" + "\n", bytes / 30 + 1));

    [Fact]
    public void Transcripts_ReadTheTailSkipSidechainsAndCarryTheTitleForward()
    {
        var path = Path.Combine(TestHome.Root, "work", Guid.NewGuid() + ".jsonl");
        // The only main-thread usage sits more than 1 MB before the end, behind a later sidechain one.
        TestHome.Write(path, """{"type":"custom-title","customTitle":" Night build "}""" + "\n"
            + Usage(1200) + Filler(1_100_000) + Usage(999, sidechain: true));

        var first = Transcripts.Read(path)!;

        Assert.Equal(("Night build", 1200L, "m"), (first.Title, first.ContextTokens, first.Model));
        // Growing past the widened window drops the title line from the read; the title stays.
        File.AppendAllText(path, Filler(1_100_000) + Usage(3000));
        var second = Transcripts.Read(path)!;
        Assert.Equal(("Night build", 3000L), (second.Title, second.ContextTokens));
        // A count that is null or a string counts as zero.
        File.AppendAllText(path, """{"type":"assistant","message":{"model":"n","usage":{"input_tokens":4000,"output_tokens":null,"cache_read_input_tokens":"5"}}}""" + "\n");
        var third = Transcripts.Read(path)!;
        Assert.Equal((4000L, "n"), (third.ContextTokens, third.Model));
    }

    [Fact]
    public void Registry_DropsDeadAndReusedPids_AndTheLiveRecordWins()
    {
        var cwd = SessionStoreTests.Folder("registry");
        SessionStoreTests.Registry("dead", "busy", cwd, pid: int.MaxValue);
        SessionStoreTests.Registry("twin", "idle", cwd, pid: int.MaxValue, file: "1");
        SessionStoreTests.Registry("twin", "busy", cwd, file: "2");
        SessionStoreTests.Registry("twin", "idle", cwd, pid: int.MaxValue, file: "3");
        // This run's pid, but a process start that isn't this run's: the pid was reused.
        TestHome.Write(Path.Combine(TestHome.Claude, "sessions", "reused.json"),
            $$"""{"sessionId":"reused","pid":{{Environment.ProcessId}},"procStart":"12345"}""");
        TestHome.Write(Path.Combine(TestHome.Claude, "sessions", "unstamped.json"),
            $$"""{"sessionId":"unstamped","pid":{{Environment.ProcessId}},"statusUpdatedAt":null}""");

        var registry = SessionRegistry.Load();

        Assert.False(registry["dead"].IsAlive);
        Assert.True(registry["twin"].IsAlive);
        Assert.Equal("busy", registry["TWIN"].Status);
        Assert.False(registry["reused"].IsAlive);
        Assert.Null(registry["unstamped"].StatusUpdatedUtc);
    }

    [Fact]
    public void GitHead_ReadsABranchAWorktreeAndADetachedHead()
    {
        var repo = SessionStoreTests.Folder("repo-" + Guid.NewGuid());
        TestHome.Write(Path.Combine(repo, ".git", "HEAD"), "ref: refs/heads/feature/PROJ-1\n");
        TestHome.Write(Path.Combine(repo, ".git", "worktrees", "wt", "HEAD"), "ref: refs/heads/PROJ-2-fix\n");
        var worktree = SessionStoreTests.Folder("wt-" + Guid.NewGuid());
        TestHome.Write(Path.Combine(worktree, ".git"), $"gitdir: ../{Path.GetFileName(repo)}/.git/worktrees/wt\n");
        var detached = SessionStoreTests.Folder("detached-" + Guid.NewGuid());
        TestHome.Write(Path.Combine(detached, ".git", "HEAD"), "0123456789abcdef0123456789abcdef01234567\n");

        Assert.Equal("feature/PROJ-1", GitHead.BranchOf(Directory.CreateDirectory(Path.Combine(repo, "src", "deep")).FullName));
        Assert.Equal("PROJ-2-fix", GitHead.BranchOf(worktree));
        Assert.Null(GitHead.BranchOf(detached));
    }

    [Fact]
    public void ContextWindow_IsExtendedPastTheStandardOrForA1mModel()
    {
        Assert.Equal(200_000, ContextWindow.For(150_000));
        Assert.Equal(1_000_000, ContextWindow.For(200_001));

        TestHome.Write(Path.Combine(TestHome.Claude, "settings.json"), """{ "model": "opus[1m]", }""");
        Assert.Equal(1_000_000, ContextWindow.For(150_000));
    }
}
