/*
 * Holds the user's Jira connection, the JQL and the refresh period, stored as jira.json through
 * AppDataFile. A new instance has an empty Site, so it is not configured.
 */
namespace ClaudeIndicators;

/// <summary>The user's Jira connection, kept as jira.json beside cards.json.</summary>
public sealed class JiraSettings
{
    /// <summary>
    /// This is used when RefreshMinutes is zero or negative, whether it was read from the file or
    /// typed in.
    /// </summary>
    private const int DefaultRefreshMinutes = 5;

    /// <summary>e.g. https://example.atlassian.net</summary>
    public string Site { get; set; } = "";
    public string Email { get; set; } = "";
    public string ApiToken { get; set; } = "";
    public string Jql { get; set; } = "assignee = currentUser() AND statusCategory != Done ORDER BY updated DESC";
    public int RefreshMinutes { get; set; } = DefaultRefreshMinutes;

    /// <summary>
    /// Needs an absolute http or https Site plus a non-blank Email and ApiToken. The Jql is not
    /// checked.
    /// </summary>
    public bool IsConfigured =>
        Uri.TryCreate(Site, UriKind.Absolute, out var site) && site.Scheme is "https" or "http"
        && !string.IsNullOrWhiteSpace(Email) && !string.IsNullOrWhiteSpace(ApiToken);

    public TimeSpan RefreshInterval =>
        TimeSpan.FromMinutes(RefreshMinutes > 0 ? RefreshMinutes : DefaultRefreshMinutes);

    public string BrowseUrl(string key) => Site.TrimEnd('/') + "/browse/" + key;

    /// <summary>Settings that are not configured when jira.json is missing or malformed.</summary>
    public static JiraSettings Load() => AppDataFile.Load<JiraSettings>("jira.json");

    public void Save() => AppDataFile.Save("jira.json", this);
}
