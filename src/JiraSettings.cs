using System.IO;
using System.Text.Json;

namespace ClaudeIndicators;

/// <summary>The user's Jira connection, kept as jira.json beside cards.json.</summary>
public sealed class JiraSettings
{
    private static readonly string Path = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClaudeIndicators", "jira.json");

    private const int DefaultRefreshMinutes = 5;

    /// <summary>e.g. https://example.atlassian.net</summary>
    public string Site { get; set; } = "";
    public string Email { get; set; } = "";
    public string ApiToken { get; set; } = "";
    public string Jql { get; set; } = "assignee = currentUser() AND statusCategory != Done ORDER BY updated DESC";
    public int RefreshMinutes { get; set; } = DefaultRefreshMinutes;

    public bool IsConfigured =>
        Uri.TryCreate(Site, UriKind.Absolute, out var site) && site.Scheme is "https" or "http"
        && !string.IsNullOrWhiteSpace(Email) && !string.IsNullOrWhiteSpace(ApiToken);

    public TimeSpan RefreshInterval =>
        TimeSpan.FromMinutes(RefreshMinutes > 0 ? RefreshMinutes : DefaultRefreshMinutes);

    public string BrowseUrl(string key) => Site.TrimEnd('/') + "/browse/" + key;

    public static JiraSettings Load()
    {
        try
        {
            if (File.Exists(Path) && JsonSerializer.Deserialize<JiraSettings>(File.ReadAllText(Path)) is { } s)
                return s;
        }
        catch { }
        // A missing, unreadable or malformed file gives settings that are not configured.
        return new JiraSettings();
    }

    public void Save()
    {
        try
        {
            // As with cards.json, a failed write leaves the settings in memory only.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            File.WriteAllText(Path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
