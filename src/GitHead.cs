using System.IO;

namespace ClaudeIndicators;

/// <summary>
/// Reads a git worktree's HEAD without spawning git: walk up from the session's folder to the
/// `.git` — a directory in a main checkout, or a `gitdir:` redirect file in a linked worktree — then
/// read the branch out of HEAD. A detached HEAD (or anything unreadable) returns null and the branch
/// just doesn't count for matching.
/// </summary>
public static class GitHead
{
    private const string RefPrefix = "ref: refs/heads/";

    public static string? BranchOf(string? cwd)
    {
        if (string.IsNullOrEmpty(cwd)) return null;
        try
        {
            // Walking up finds the repository even when the session works in a subfolder. The
            // nearest .git wins.
            for (var dir = new DirectoryInfo(cwd); dir != null; dir = dir.Parent)
            {
                var dotGit = Path.Combine(dir.FullName, ".git");
                if (Directory.Exists(dotGit)) return ReadHead(dotGit);
                // A .git file belongs to a linked worktree and redirects to its real git
                // directory.
                if (File.Exists(dotGit)) return ReadHead(ResolveGitDirFile(dotGit, dir.FullName));
            }
        }
        catch { } // worktree vanished mid-read, permissions, etc. — the branch just doesn't count
        return null;
    }

    /// <summary>A linked worktree's `.git` is a file holding `gitdir: &lt;path&gt;`, relative to the
    /// workTree when not absolute.</summary>
    private static string? ResolveGitDirFile(string dotGitFile, string workTree)
    {
        var line = File.ReadLines(dotGitFile).FirstOrDefault()?.Trim();
        // Any other first line gives null, which ReadHead turns into no branch.
        if (line == null || !line.StartsWith("gitdir:", StringComparison.OrdinalIgnoreCase)) return null;
        var path = line["gitdir:".Length..].Trim();
        // Example: worktree C:\src\wt with "gitdir: ../repo/.git/worktrees/wt" resolves to
        // C:\src\repo\.git\worktrees\wt.
        return Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(workTree, path));
    }

    private static string? ReadHead(string? gitDir)
    {
        if (gitDir == null) return null;
        var head = Path.Combine(gitDir, "HEAD");
        if (!File.Exists(head)) return null;
        var line = File.ReadLines(head).FirstOrDefault()?.Trim();
        // Example: "ref: refs/heads/feature/PROJ-1" gives "feature/PROJ-1". A detached HEAD holds
        // a hash and gives null.
        return line is { } l && l.StartsWith(RefPrefix, StringComparison.Ordinal) ? l[RefPrefix.Length..] : null;
    }
}
