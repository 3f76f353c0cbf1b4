// Stand-in for the servers ClaudeIndicators talks to, which can't be had on this machine: Jira
// Cloud's issue search and the account's usage endpoint, both answered from the JSON files beside
// this program, and a plain file server for a release feed. For local runs and checks only.
//
//   dotnet run --project stubs/StandIn -- --urls http://127.0.0.1:5080 \
//       --email me@example.com --token jira-token --usage-token usage-token [--files <folder>]
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.FileProviders;

var app = WebApplication.Create(args);
var email = app.Configuration["email"] ?? "";
var token = app.Configuration["token"] ?? "";
var usageToken = app.Configuration["usage-token"] ?? "";
JsonNode ReadData(string file) => JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, file)))!;

// Jira Cloud's search: basic auth with the credentials given at start; the issues of issues.json,
// only those of the project that a "project = KEY" clause names, in the file's order.
app.MapGet("/rest/api/3/search/jql", (HttpRequest request, string? jql, int? maxResults) =>
{
    var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{email}:{token}"));
    if (request.Headers.Authorization != basic) return Results.StatusCode(StatusCodes.Status401Unauthorized);
    if (string.IsNullOrWhiteSpace(jql))
        return Results.BadRequest(new { errorMessages = new[] { "The JQL query is missing or empty." } });

    var project = Regex.Match(jql, @"\bproject\s*=\s*""?(\w+)""?", RegexOptions.IgnoreCase);
    var issues = ReadData("issues.json").AsArray()
        .Where(i => !project.Success
            || ((string?)i!["key"])?.StartsWith(project.Groups[1].Value + "-", StringComparison.OrdinalIgnoreCase) == true)
        .Take(maxResults ?? 50)
        .Select(i => i!.DeepClone())
        .ToArray();
    return Results.Json(new JsonObject { ["issues"] = new JsonArray(issues), ["isLast"] = true });
});

// The account's rate-limit usage, for the bearer token given at start.
app.MapGet("/api/oauth/usage", (HttpRequest request) =>
    usageToken.Length > 0 && request.Headers.Authorization == "Bearer " + usageToken
        ? Results.Content(ReadData("usage.json").ToJsonString(), "application/json")
        : Results.StatusCode(StatusCodes.Status401Unauthorized));

// The files of a folder, e.g. a release feed and its zip.
if (app.Configuration["files"] is { Length: > 0 } files)
    app.UseStaticFiles(new StaticFileOptions
    {
        FileProvider = new PhysicalFileProvider(Path.GetFullPath(files)),
        ServeUnknownFileTypes = true,
    });

app.Run();
