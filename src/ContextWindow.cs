using System.IO;
using System.Text.Json;

namespace ClaudeIndicators;

/// <summary>
/// The session's context window, which has two sizes and no explicit signal of which one a
/// session runs under.
/// </summary>
public static class ContextWindow
{
    /// <summary>
    /// Limits in tokens: 200,000 standard and 1,000,000 extended.
    /// </summary>
    const long Standard = 200_000;
    const long Extended = 1_000_000;

    static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "settings.json");

    // Whether the configured model carries the [1m] suffix, cached by the settings file's write time.
    static (DateTime Stamp, bool Extended) _settings;

    /// <summary>
    /// Window size: a session whose latest turn is already past the standard window runs
    /// the extended one. Anything at or under the standard window still may, and the
    /// configured-model suffix decides.
    /// </summary>
    public static long For(long tokens)
        => tokens > Standard || ConfiguredForExtended() ? Extended : Standard;

    static bool ConfiguredForExtended()
    {
        try
        {
            var info = new FileInfo(SettingsPath);
            if (!info.Exists)
            {
                // No settings file means no extended model, and nothing is cached, so the file's
                // later appearance is picked up.
                return false;
            }
            if (_settings.Stamp == info.LastWriteTimeUtc)
            {
                return _settings.Extended;
            }
            using var stream = new FileStream(
                info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Comments and trailing commas are allowed so a hand-edited settings file still
            // parses.
            using var doc = JsonDocument.Parse(stream, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            bool extended = doc.RootElement.TryGetProperty("model", out var model)
                && model.ValueKind == JsonValueKind.String
                && model.GetString()!.Contains("[1m]", StringComparison.OrdinalIgnoreCase);
            _settings = (info.LastWriteTimeUtc, extended);
            return extended;
        }
        catch
        {
            // An unreadable or malformed file counts as standard and is retried on the next call.
            return false;
        }
    }
}
