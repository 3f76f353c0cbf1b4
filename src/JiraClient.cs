/*
 * Searches Jira Cloud for the issues that match the user's JQL and turns the JSON answer into
 * JiraIssue records. The URL, basic credentials and filter all come from JiraSettings. The body is
 * read before the status is checked, so a 400 can show Jira's own text. Refusals, a missing site
 * and a rejected filter become JiraException, while other failures such as a 500, a timeout or bad
 * JSON surface unchanged. Fields that are missing or of the wrong kind become empty strings, or
 * null for the date.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ClaudeIndicators;

/// <summary>Jira Cloud's issue search, with the user's filter.</summary>
public static class JiraClient
{
    /// <summary>
    /// Only these fields are asked for, and they are the only ones the parsing below reads.
    /// </summary>
    private const string Fields = "summary,status,issuetype,priority,updated";
    private const int MaxResults = 50;

    /// <summary>
    /// A single client serves every search. Past 30 seconds the send throws a
    /// TaskCanceledException, which passes on unchanged.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>What the user can fix in settings throws JiraException; any other failure passes
    /// on as it is.</summary>
    public static async Task<IReadOnlyList<JiraIssue>> SearchAsync(JiraSettings settings)
    {
        // TrimEnd means a Site with or without a trailing slash gives a single slash before
        // "rest". The JQL is escaped because it contains spaces, quotes and "=".
        var url = $"{settings.Site.TrimEnd('/')}/rest/api/3/search/jql?jql={Uri.EscapeDataString(settings.Jql)}"
                  + $"&fields={Fields}&maxResults={MaxResults}";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Basic auth is the Base64 of the UTF-8 text "email:token".
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{settings.Email}:{settings.ApiToken}")));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        using var response = await Http.SendAsync(request);
        // The body is read for every status, because the 400 case below needs it.
        var body = await response.Content.ReadAsStringAsync();
        // Only the statuses the user can fix are matched here. Anything else that is not a
        // success, such as a 500, throws HttpRequestException from EnsureSuccessStatusCode.
        switch (response.StatusCode)
        {
            case HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden:
                throw new JiraException("Jira refused the email or API token; check Jira settings");
            case HttpStatusCode.NotFound:
                throw new JiraException($"No Jira site at {settings.Site}");
            case HttpStatusCode.BadRequest:
                // ErrorMessages returns null when the body holds no messages, so the generic text
                // is used instead.
                throw new JiraException(ErrorMessages(body) ?? "Jira rejected the filter");
        }
        response.EnsureSuccessStatusCode();

        using var doc = JsonDocument.Parse(body);
        var issues = new List<JiraIssue>();
        // If "issues" is missing, GetProperty throws and that exception passes on to the caller.
        foreach (var issue in doc.RootElement.GetProperty("issues").EnumerateArray())
        {
            // A default JsonElement has ValueKind Undefined, so Text and Name give null or "" for
            // every field rather than throwing.
            var fields = issue.TryGetProperty("fields", out var f) ? f : default;
            issues.Add(new JiraIssue(
                Key: Text(issue, "key") ?? "",
                Summary: Text(fields, "summary") ?? "",
                Status: Name(fields, "status"),
                IssueType: Name(fields, "issuetype"),
                Priority: Name(fields, "priority"),
                UpdatedUtc: DateTimeOffset.TryParse(Text(fields, "updated"), CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var updated) ? updated.UtcDateTime : null));
        }
        return issues;
    }

    /// <summary>Jira's own words for a bad request, e.g. an error in the JQL.</summary>
    private static string? ErrorMessages(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // The messages are joined with spaces, so ["a","b"] gives "a b". A missing or empty
            // array gives "".
            var messages = doc.RootElement.TryGetProperty("errorMessages", out var m) && m.ValueKind == JsonValueKind.Array
                ? string.Join(" ", m.EnumerateArray().Select(e => e.GetString()))
                : "";
            // "" becomes null, so the caller falls back to its own text.
            return messages.Length > 0 ? messages : null;
        }
        catch (JsonException)
        {
            // A body that is not JSON, such as an HTML error page, also gives null.
            return null;
        }
    }

    /// <summary>
    /// Gives null when obj is not an object, when the property is absent, or when its value is not
    /// a string, for example a number or JSON null.
    /// </summary>
    private static string? Text(JsonElement obj, string property) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(property, out var value)
            && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>status, issuetype and priority are objects named by their "name".</summary>
    private static string Name(JsonElement fields, string property) =>
        fields.ValueKind == JsonValueKind.Object && fields.TryGetProperty(property, out var value)
            ? Text(value, "name") ?? "" : "";
}
