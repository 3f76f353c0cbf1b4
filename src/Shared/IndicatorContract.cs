using System.IO;

namespace ClaudeIndicators.Shared;

/// <summary>
/// Where the user's Claude Code hooks and this program meet: one indicator file,
/// <c>&lt;sessionId&gt;.json</c>, per session, beside the program's own cards.json.
/// </summary>
public static class IndicatorContract
{
    public static string StateDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClaudeIndicators", "state");
}
