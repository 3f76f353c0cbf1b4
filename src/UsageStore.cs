using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Threading;

namespace ClaudeIndicators;

/// <summary>Polls the account's rate-limit usage with Claude Code's sign-in token and keeps one
/// UsageWindow per limit.</summary>
public sealed class UsageStore : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(5);

    private static readonly string CredentialsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", ".credentials.json");

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly DispatcherTimer _timer;
    private readonly string _baseUrl;
    private bool _isRefreshing;

    /// <summary>Session (5 hr) first, then the week, then each model's week.</summary>
    public ObservableCollection<UsageWindow> Windows { get; } = new();

    public UsageStore()
    {
        // ANTHROPIC_BASE_URL points the poll at another server, such as a stand-in on this machine.
        _baseUrl = (Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL") is { Length: > 0 } url
            ? url : "https://api.anthropic.com").TrimEnd('/');
        _timer = new DispatcherTimer { Interval = PollInterval };
        // RefreshAsync catches its own failures, so this async handler does not throw on the
        // dispatcher.
        _timer.Tick += async (_, _) => await RefreshAsync();
    }

    public void Start()
    {
        _timer.Start();
        _ = RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        if (_isRefreshing) return;
        // Without a sign-in there is nothing to show and nothing to ask.
        if (ReadToken() is not { } token)
        {
            Windows.Clear();
            return;
        }
        _isRefreshing = true;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _baseUrl + "/api/oauth/usage");
            request.Headers.Authorization = new("Bearer", token);
            request.Headers.Add("anthropic-beta", "oauth-2025-04-20");
            using var response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var windows = doc.RootElement.EnumerateObject()
                .Where(p => p.Value.ValueKind == JsonValueKind.Object && TitleOf(p.Name) is not null)
                .OrderBy(p => p.Name == "five_hour" ? 0 : p.Name == "seven_day" ? 1 : 2)
                .Select(p => new UsageWindow(TitleOf(p.Name)!,
                    p.Value.TryGetProperty("utilization", out var u) && u.TryGetDouble(out var percent) ? percent : 0,
                    p.Value.TryGetProperty("resets_at", out var r) && r.ValueKind == JsonValueKind.String
                        && DateTimeOffset.TryParse(r.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var resets)
                        ? resets.UtcDateTime : null))
                .ToList();
            Windows.Clear();
            foreach (var window in windows) Windows.Add(window);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or JsonException)
        {
            // A failed poll keeps the last windows.
        }
        finally { _isRefreshing = false; }
    }

    private const string ModelWeekPrefix = "seven_day_";

    /// <summary>five_hour "Session (5 hr)", seven_day "Week", seven_day_opus "Week (Opus)"; null for
    /// anything that is not a rate-limit window.</summary>
    private static string? TitleOf(string name) => name switch
    {
        "five_hour" => "Session (5 hr)",
        "seven_day" => "Week",
        _ when name.StartsWith(ModelWeekPrefix, StringComparison.Ordinal) =>
            $"Week ({CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name[ModelWeekPrefix.Length..].Replace('_', ' '))})",
        _ => null,
    };

    private static string? ReadToken()
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(CredentialsPath));
            return doc.RootElement.TryGetProperty("claudeAiOauth", out var oauth)
                && oauth.TryGetProperty("accessToken", out var token)
                && token.ValueKind == JsonValueKind.String
                && token.GetString() is { Length: > 0 } value ? value : null;
        }
        catch
        {
            // No credentials file, or one that can't be read: not signed in.
            return null;
        }
    }

    public void Dispose() => _timer.Stop();
}
