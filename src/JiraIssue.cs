namespace ClaudeIndicators;

/// <summary>One Jira issue as shown on a card. Only the fields worth displaying.</summary>
public sealed record JiraIssue(
    string Key,
    string Summary,
    string Status,
    string IssueType,
    string Priority,
    DateTime? UpdatedUtc);
