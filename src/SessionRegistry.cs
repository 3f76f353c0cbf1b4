using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace ClaudeIndicators;

/// <summary>
/// One archived record from Claude Code's own PID registry
/// (~/.claude/sessions/&lt;pid&gt;.json). Claude Code removes the file on a clean
/// exit, so a record with IsAlive=true is a session still running right now.
/// </summary>
public sealed record RegistryEntry(
    string SessionId,
    string? Name,
    string? Cwd,
    string? Status,
    string? HostSessionId,
    DateTime? StatusUpdatedUtc,
    bool IsAlive);

/// <summary>
/// Reads Claude Code's session PID registry as a fast session index. It can be
/// wrong or empty, so treat it as a cache.
///
/// Live entries are cross-checked against the OS process start time, not just
/// pid existence, because Windows reuses pids and a dead record can otherwise
/// attach to an unrelated process.
/// </summary>
public static class SessionRegistry
{
    private static readonly string SessionsDirectory =
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".claude",
            "sessions");

    /// <summary>
    /// Loads the registry keyed case-insensitively by sessionId. Unreadable or
    /// malformed files are skipped. When two files share a sessionId (live and a
    /// stale leftover from a crashed process) the live one wins.
    /// </summary>
    public static Dictionary<string, RegistryEntry> Load()
    {
        var result = new Dictionary<string, RegistryEntry>(StringComparer.OrdinalIgnoreCase);

        string[] files;
        try
        {
            // A missing directory throws DirectoryNotFoundException, an IOException, so no
            // registry yields an empty index.
            files = System.IO.Directory.GetFiles(SessionsDirectory, "*.json");
        }
        catch (IOException)
        {
            return result;
        }
        catch (UnauthorizedAccessException)
        {
            return result;
        }

        foreach (var file in files)
        {
            var entry = TryRead(file);
            if (entry is null)
            {
                continue;
            }
            // A later file replaces an earlier one only when it is alive and the earlier is not,
            // so among two dead or two live records the first enumerated stays; enumeration order
            // is not defined.
            if (!result.TryGetValue(entry.SessionId, out var existing)
                || (!existing.IsAlive && entry.IsAlive))
            {
                result[entry.SessionId] = entry;
            }
        }

        return result;
    }

    private static RegistryEntry? TryRead(string file)
    {
        try
        {
            // FileShare.Delete too: a session can be stopped mid-read, and a
            // delete in flight must not throw on our side.
            using var stream = new FileStream(
                file,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var doc = JsonDocument.Parse(stream);
            var root = doc.RootElement;

            var sessionId = GetString(root, "sessionId");
            // A record without a string sessionId and an int32 pid cannot be keyed or checked, so
            // it is skipped.
            if (string.IsNullOrEmpty(sessionId)
                || !root.TryGetProperty("pid", out var pidElement)
                || !pidElement.TryGetInt32(out var pid))
            {
                return null;
            }

            DateTime? statusUpdated = null;
            if (root.TryGetProperty("statusUpdatedAt", out var when)
                && when.ValueKind == JsonValueKind.Number
                && when.TryGetInt64(out var ms))
            {
                // statusUpdatedAt is Unix epoch milliseconds; 1000 becomes 1970-01-01 00:00:01
                // UTC. An out-of-range value throws and the catch below drops the whole record.
                statusUpdated = DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;
            }

            return new RegistryEntry(
                SessionId: sessionId,
                Name: NullIfBlank(GetString(root, "name")),
                Cwd: GetString(root, "cwd"),
                Status: GetString(root, "status"),
                HostSessionId: GetString(root, "hostSessionId"),
                StatusUpdatedUtc: statusUpdated,
                IsAlive: IsSameProcessAlive(pid, GetString(root, "procStart")));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// True only when a process with this pid is running AND its start time
    /// matches what the registry recorded, ruling out pid reuse by an unrelated
    /// process. A missing procStart falls back to bare process existence.
    /// </summary>
    private static bool IsSameProcessAlive(int pid, string? procStart)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            // A missing or non-numeric procStart falls back to bare existence, so such a record
            // can still match a reused pid.
            if (!long.TryParse(procStart, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fileTime))
            {
                return true;
            }
            try
            {
                // procStart is compared as a Windows FILETIME in UTC, 100-nanosecond ticks since
                // 1601; any mismatch, even one tick, counts as a reused pid.
                return process.StartTime.ToFileTimeUtc() == fileTime;
            }
            catch
            {
                // Elevated or just-exiting process: existence is the best signal left.
                return true;
            }
        }
        catch (ArgumentException)
        {
            return false; // no such process
        }
        catch
        {
            // Any other failure while probing is treated as alive, preferring a stale live entry
            // over dropping a running session.
            return true;
        }
    }

    private static string? GetString(JsonElement root, string property)
    {
        // A present but non-string value reads as null, same as an absent property.
        return root.TryGetProperty(property, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
    }

    private static string? NullIfBlank(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
