using System.IO;
using System.Text;
using System.Text.Json;

namespace ClaudeIndicators;

/// <summary>
/// Finds a Claude Code session's .jsonl and reads the bits the indicator needs.
/// </summary>
public static class Transcripts
{
    /// <summary>
    /// Transcripts live under the user profile's .claude\projects, one folder per project, one
    /// .jsonl per session.
    /// </summary>
    static readonly string ProjectsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "projects");

    // Single JSONL lines can run large, so the final usage-bearing message may sit well
    // before the end of the file. 1 MB covers most sessions; the read widens to
    // MaxTailBytes once the smaller window comes up empty while the file is bigger than it.
    const int TailBytes = 1 << 20;
    /// <summary>
    /// 8 MB caps the widened read so a huge transcript never gets parsed whole.
    /// </summary>
    const int MaxTailBytes = 8 << 20;

    // Path probes are cached. The cwd guess can miss, so the fallback checks every
    // project folder for the session's file rather than trusting the cwd guess alone.
    static readonly Dictionary<string, (DateTime Stamp, string? Path)> Located = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Parsed results keyed by path and the file's last write time; an unchanged file skips the
    /// read entirely.
    /// </summary>
    static readonly Dictionary<string, (DateTime Stamp, TranscriptInfo Info)> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Where the session's transcript lives, or null if it can't be found yet.</summary>
    public static string? Locate(string sessionId, string? cwd)
    {
        if (Located.TryGetValue(sessionId, out var cached))
        {
            // A hit stays until the file turns out to be gone; only misses expire.
            // Otherwise every poll would walk all project folders again.
            if (cached.Path is not null
                    ? File.Exists(cached.Path)
                    : DateTime.UtcNow - cached.Stamp < TimeSpan.FromMinutes(1))
            {
                return cached.Path;
            }
        }

        string? found = null;
        try
        {
            string file = sessionId + ".jsonl";
            if (!string.IsNullOrEmpty(cwd))
            {
                string guess = Path.Combine(ProjectsDirectory, ProjectFolderName(cwd), file);
                if (File.Exists(guess))
                {
                    found = guess;
                }
            }
            // Falls back to scanning every project folder when the cwd guess misses or no cwd is
            // given; the first folder holding the file wins.
            found ??= Directory.EnumerateDirectories(ProjectsDirectory)
                .Select(dir => Path.Combine(dir, file))
                .FirstOrDefault(File.Exists);
        }
        catch
        {
            // Directory not created yet or unreadable; the miss is retried after a minute.
        }
        // Misses are cached too, so a session with no transcript yet is probed at most once a
        // minute.
        Located[sessionId] = (DateTime.UtcNow, found);
        return found;
    }

    /// <summary>
    /// The session's latest title, context fill, and model. Null when the file is
    /// missing or unreadable, which reads the same as "unknown" to every caller.
    /// </summary>
    public static TranscriptInfo? Read(string? transcriptPath)
    {
        if (string.IsNullOrEmpty(transcriptPath))
        {
            return null;
        }
        try
        {
            var info = new FileInfo(transcriptPath);
            if (!info.Exists)
            {
                return null;
            }
            // Reused only when the write time matches exactly; any append invalidates the entry.
            if (Cache.TryGetValue(transcriptPath, out var cached) && cached.Stamp == info.LastWriteTimeUtc)
            {
                return cached.Info;
            }
            var parsed = ReadTail(info, TailBytes);
            // The latest usage-bearing entry can sit deeper than the 1 MB window in
            // long-running sessions. Widen once, only while the smaller window found
            // nothing, so the common case still parses just the tail.
            if (parsed.ContextTokens is null && info.Length > TailBytes)
            {
                parsed = ReadTail(info, MaxTailBytes);
            }
            // A title set before the tail window isn't seen again; carry the last
            // known title forward rather than blanking it.
            var result = parsed with { Title = parsed.Title ?? cached.Info?.Title };
            // The carried-forward title is cached too, so it survives later reads that again see
            // no title.
            Cache[transcriptPath] = (info.LastWriteTimeUtc, result);
            return result;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Forward pass over the last <paramref name="tailBytes"/> of the file; the latest
    /// title and the latest non-sidechain usage entry win.
    /// </summary>
    static TranscriptInfo ReadTail(FileInfo info, int tailBytes)
    {
        using var stream = new FileStream(
            info.FullName, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // For a 3 MB file and a 1 MB window this starts at the 2 MB mark; a smaller file is read
        // from the start.
        long offset = Math.Max(0, stream.Length - tailBytes);
        stream.Seek(offset, SeekOrigin.Begin);

        using var reader = new StreamReader(stream, Encoding.UTF8);
        if (offset > 0)
        {
            reader.ReadLine(); // landed mid-line; the fragment is not valid JSON
        }

        string? title = null;
        long? contextTokens = null;
        string? model = null;
        // Later lines overwrite earlier ones, so the last matching line in the window wins.
        while (reader.ReadLine() is { } line)
        {
            // Cheap substring checks pick the lines worth parsing.
            if (line.Contains("\"custom-title\"", StringComparison.Ordinal))
            {
                // A line that fails to parse keeps the previous title instead of clearing it.
                title = ReadTitle(line) ?? title;
            }
            else if (line.Contains("\"type\":\"assistant\"", StringComparison.Ordinal)
                && line.Contains("\"usage\"", StringComparison.Ordinal)
                && !line.Contains("\"isSidechain\":true", StringComparison.Ordinal)
                && ReadUsage(line) is (var tokens, var entryModel))
            {
                contextTokens = tokens;
                model = entryModel;
            }
        }
        return new TranscriptInfo(title, contextTokens, model);
    }

    static string? ReadTitle(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            return doc.RootElement.TryGetProperty("customTitle", out var t)
                && t.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(t.GetString())
                ? t.GetString()!.Trim()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    static (long Tokens, string? Model)? ReadUsage(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            if (!doc.RootElement.TryGetProperty("message", out var message)
                || !message.TryGetProperty("usage", out var usage)
                || usage.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            // Context use is the sum of all four counts; a missing or non-integer field counts as
            // zero. For example 10 + 2,000 + 150,000 + 500 = 152,510.
            long tokens = Number(usage, "input_tokens")
                + Number(usage, "cache_creation_input_tokens")
                + Number(usage, "cache_read_input_tokens")
                + Number(usage, "output_tokens");
            // A zero or negative total is no usage, so the line is skipped and an earlier entry
            // stays current.
            if (tokens <= 0)
            {
                return null;
            }
            string? model = message.TryGetProperty("model", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString()
                : null;
            return (tokens, model);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    static long Number(JsonElement obj, string property)
        => obj.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out long n) ? n : 0;

    // Claude Code maps every non-alphanumeric path character to a dash.
    static string ProjectFolderName(string cwd)
    {
        var sb = new StringBuilder(cwd.Length);
        foreach (char c in cwd)
        {
            // Only ASCII letters and digits survive, so "C:\src\app" becomes "C--src-app", and
            // non-ASCII letters become dashes too.
            sb.Append(char.IsAsciiLetterOrDigit(c) ? c : '-');
        }
        return sb.ToString();
    }
}
