using System.Net;
using Xunit;

namespace ClaudeIndicators.Tests;

public sealed class UsageStoreTests : IDisposable
{
    private readonly FakeServer _api;
    private bool _refuse;

    public UsageStoreTests()
    {
        TestHome.Reset();
        _api = new FakeServer(request =>
            _refuse || request.Url!.AbsolutePath != "/api/oauth/usage"
                || request.Headers["Authorization"] != "Bearer token-1" || request.Headers["anthropic-beta"] != "oauth-2025-04-20"
                ? (401, "")
                : (200, """
                    {"seven_day":{"utilization":10.5,"resets_at":"2026-12-20T08:00:00+00:00"},
                     "five_hour":{"utilization":42.0,"resets_at":"2026-12-13T15:00:00+00:00"},
                     "seven_day_opus":null,
                     "seven_day_sonnet":{"utilization":95,"resets_at":null}}
                    """));
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", _api.Url);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", null);
        _api.Dispose();
    }

    private static void SignIn() =>
        TestHome.Write(Path.Combine(TestHome.Claude, ".credentials.json"), """{"claudeAiOauth":{"accessToken":"token-1"}}""");

    [Fact]
    public async Task Refresh_GivesAWindowForEachLimitTheAccountHas()
    {
        SignIn();
        using var usage = new UsageStore();

        await usage.RefreshAsync();

        Assert.Equal(new[]
        {
            new UsageWindow("Session (5 hr)", 42.0, new DateTime(2026, 12, 13, 15, 0, 0, DateTimeKind.Utc)),
            new UsageWindow("Week", 10.5, new DateTime(2026, 12, 20, 8, 0, 0, DateTimeKind.Utc)),
            new UsageWindow("Week (Sonnet)", 95, null),
        }, usage.Windows);
    }

    [Fact]
    public async Task Refresh_AsksNothingWithoutASignIn_AndKeepsTheLastWindowsWhenRefused()
    {
        using var usage = new UsageStore();
        await usage.RefreshAsync();
        Assert.Equal(0, _api.Requests);
        Assert.Empty(usage.Windows);

        SignIn();
        await usage.RefreshAsync();
        _refuse = true;
        await usage.RefreshAsync();

        Assert.Equal(2, _api.Requests);
        Assert.Equal(3, usage.Windows.Count);
    }

    [Fact]
    public void UsageWindow_CountsDownClampsAndGrades()
    {
        var now = DateTime.UtcNow;
        Assert.Equal("", new UsageWindow("t", 0, null).ResetText);
        Assert.Equal("resetting", new UsageWindow("t", 0, now.AddMinutes(-1)).ResetText);
        Assert.Equal("resets in 29 min", new UsageWindow("t", 0, now.AddMinutes(29.5)).ResetText);
        Assert.Equal("resets in 2 hr 5 min", new UsageWindow("t", 0, now.AddMinutes(125.5)).ResetText);
        var later = now.AddDays(3);
        Assert.Equal("resets " + later.ToLocalTime().ToString("ddd h:mm tt"), new UsageWindow("t", 0, later).ResetText);

        Assert.Equal(new[] { "Normal", "Warning", "Critical" },
            new[] { 69.9, 70, 90 }.Select(p => new UsageWindow("t", p, null).Level));
        Assert.Equal((1.0, 0.0, 0.425), (new UsageWindow("t", 150, null).Fraction,
            new UsageWindow("t", -5, null).Fraction, new UsageWindow("t", 42.5, null).Fraction));
        Assert.Equal("42%", new UsageWindow("t", 42.0, null).PercentText);
    }
}
