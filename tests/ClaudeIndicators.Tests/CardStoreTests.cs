/*
 * Tests CardStore against a FakeServer that imitates Jira's search. The tests cover card order,
 * automatic links by branch or session name, manual pins, the "working on" mark across stores,
 * failure texts and the state with no connection. Each test resets TestHome and builds a fresh
 * SessionStore. A test changes _keys or _failure to change what the fake answers between
 * refreshes.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Xunit;

namespace ClaudeIndicators.Tests;

public sealed class CardStoreTests : IDisposable
{
    private readonly SessionStore _sessions;
    private readonly FakeServer _jira;
    /// <summary>
    /// These are the issue keys the fake returns, in this order. A test reassigns the array to drop
    /// a card from the filter.
    /// </summary>
    private string[] _keys = ["PROJ-1", "PROJ-2"];
    /// <summary>
    /// When this is set, it is returned only after the path and credentials pass. That lets a test
    /// get a 400 or 500 with valid settings.
    /// </summary>
    private (int Status, string Body)? _failure;

    public CardStoreTests()
    {
        TestHome.Reset();
        _sessions = new SessionStore();
        _jira = new FakeServer(Answer);
    }

    public void Dispose()
    {
        _jira.Dispose();
        _sessions.Dispose();
    }

    /// <summary>
    /// Each read builds a new instance, so a test that edits one copy, like wrongToken, leaves the
    /// others unchanged.
    /// </summary>
    private JiraSettings Settings => new() { Site = _jira.Url.TrimEnd('/'), Email = "me@example.com", ApiToken = "secret" };

    /// <summary>Jira's search, for the basic credentials of Settings only.</summary>
    private (int, string) Answer(HttpListenerRequest request)
    {
        var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("me@example.com:secret"));
        // The checks run in this order: the path and a non-empty jql (else 404), then credentials
        // (else 401), then the injected failure. A wrong Site path therefore gives 404 and a wrong
        // token gives 401.
        if (request.Url!.AbsolutePath != "/rest/api/3/search/jql" || string.IsNullOrEmpty(request.QueryString["jql"]))
            return (404, "");
        if (request.Headers["Authorization"] != basic) return (401, "");
        if (_failure is { } failure) return failure;
        return (200, JsonSerializer.Serialize(new
        {
            issues = _keys.Select(key => new
            {
                key,
                fields = new { summary = "Card " + key, status = new { name = "In Progress" }, updated = "2026-01-02T03:04:05.000+0000" },
            }),
            isLast = true,
        }));
    }

    private CardItem Card(CardStore cards, string key) => Assert.Single(cards.Cards, c => c.Key == key);

    /// <summary>
    /// Makes a session folder and, when asked, a git HEAD on the given branch. It writes a
    /// "working" indicator and, with a name, a registry entry. It then refreshes the store and
    /// returns that single light.
    /// </summary>
    private SessionLight Session(string id, string? name = null, string? branch = null)
    {
        var cwd = SessionStoreTests.Folder(id);
        if (branch != null) TestHome.Write(Path.Combine(cwd, ".git", "HEAD"), "ref: refs/heads/" + branch);
        SessionStoreTests.Indicator(id, "working", cwd, DateTime.UtcNow);
        if (name != null) SessionStoreTests.Registry(id, "busy", cwd, name: name);
        _sessions.Refresh();
        return Assert.Single(_sessions.Sessions, s => s.SessionId == id);
    }

    [Fact]
    public async Task Refresh_ShowsTheFilterCardsAndLinksASessionOnTheirBranch()
    {
        // The branch name contains PROJ-2, which is what links the session to that card.
        var session = Session("s-" + Guid.NewGuid(), branch: "feature/PROJ-2-fix");
        using var cards = new CardStore(_sessions, Settings);

        await cards.RefreshAsync();

        // The fake sends PROJ-1 first, so this expected order differs from the answer's order.
        Assert.Equal(new[] { "PROJ-2", "PROJ-1" }, cards.Cards.Select(c => c.Key));
        Assert.Matches(@"^Updated \d\d:\d\d$", cards.StatusText);
        Assert.False(cards.HasError);
        var linked = Card(cards, "PROJ-2");
        Assert.Same(session, linked.LinkedSession);
        Assert.Equal(LightState.Working, linked.LinkState);
        Assert.Contains("(on branch feature/PROJ-2-fix)", linked.ToolTip);
        var free = Card(cards, "PROJ-1");
        Assert.Equal(Settings.Site + "/browse/PROJ-1", free.Url);
        Assert.Equal(("Card PROJ-1", "In Progress"), (free.Summary, free.Status));
        Assert.Null(free.LinkedSession);
        Assert.Equal("Jira · 2 cards", cards.Title);
    }

    [Fact]
    public async Task LinkTo_PinsASessionThatThenLeavesOtherCards_AndUnpins()
    {
        // A session whose name contains both keys links to both cards automatically.
        var both = Session("s-" + Guid.NewGuid(), name: "PROJ-1 and PROJ-2");
        var other = Session("s-" + Guid.NewGuid());
        using var cards = new CardStore(_sessions, Settings);
        await cards.RefreshAsync();
        Assert.All(cards.Cards, c => Assert.Same(both, c.LinkedSession));

        // Pinning the shared session's card PROJ-2 to another session, then PROJ-1 to the shared
        // one, makes both links manual.
        cards.LinkTo(Card(cards, "PROJ-2"), other);
        cards.LinkTo(Card(cards, "PROJ-1"), both);

        Assert.Same(other, Card(cards, "PROJ-2").LinkedSession);
        Assert.Contains("linked manually", Card(cards, "PROJ-1").ToolTip);
        cards.LinkTo(Card(cards, "PROJ-2"), null);
        // PROJ-2 is automatic again, but the session named after it is pinned to PROJ-1.
        Assert.Null(Card(cards, "PROJ-2").LinkedSession);
        Assert.Null(cards.ManualLinkOf(Card(cards, "PROJ-2")));
        Assert.Equal(both.SessionId, cards.ManualLinkOf(Card(cards, "PROJ-1")));
    }

    [Fact]
    public async Task WorkingOn_SurvivesANewStore_AndIsForgottenWhenTheCardLeavesTheFilter()
    {
        // The first store is disposed before the second is built, so the mark has to come back
        // from what was persisted.
        using (var first = new CardStore(_sessions, Settings))
        {
            await first.RefreshAsync();
            first.SetWorkingOn(Card(first, "PROJ-2"), true);
        }
        using var cards = new CardStore(_sessions, Settings);

        await cards.RefreshAsync();

        Assert.True(Card(cards, "PROJ-2").IsWorkingOn);
        // The card marked as being worked on is listed first.
        Assert.Equal("PROJ-2", cards.Cards[0].Key);
        // PROJ-2 drops out of the filter for one refresh. When it returns, its mark is gone.
        _keys = ["PROJ-1"];
        await cards.RefreshAsync();
        _keys = ["PROJ-1", "PROJ-2"];
        await cards.RefreshAsync();
        Assert.False(Card(cards, "PROJ-2").IsWorkingOn);
    }

    [Fact]
    public async Task Failures_ShowWhatTheUserCanFixAsItIs()
    {
        // Each call builds a new CardStore with the given settings and returns the status after
        // one refresh, which must be an error.
        async Task<string> StatusAfterRefresh(JiraSettings settings)
        {
            var cards = new CardStore(_sessions, settings);
            await cards.RefreshAsync();
            Assert.True(cards.HasError);
            return cards.StatusText;
        }

        // A 400 with errorMessages shows Jira's message word for word.
        _failure = (400, """{"errorMessages":["Error in the JQL Query"]}""");
        Assert.Equal("Error in the JQL Query", await StatusAfterRefresh(Settings));
        // A 500 has no special case, so only the generic prefix is checked.
        _failure = (500, "");
        Assert.StartsWith("Jira refresh failed: ", await StatusAfterRefresh(Settings));
        var wrongToken = Settings;
        wrongToken.ApiToken = "wrong";
        Assert.Equal("Jira refused the email or API token; check Jira settings", await StatusAfterRefresh(wrongToken));
        var wrongSite = Settings;
        // The extra path makes the fake answer 404.
        wrongSite.Site += "/nothing-here";
        Assert.Equal($"No Jira site at {wrongSite.Site}", await StatusAfterRefresh(wrongSite));
    }

    [Fact]
    public async Task NotConfigured_ShowsNotConnectedAndFetchesNothing()
    {
        // "not a url" fails IsConfigured even though the email and token are set.
        using var cards = new CardStore(_sessions, new JiraSettings { Site = "not a url", Email = "me@example.com", ApiToken = "secret" });

        cards.Start();
        await cards.RefreshAsync();

        Assert.Equal("Not connected", cards.StatusText);
        // Neither Start nor RefreshAsync sent a single request to the fake.
        Assert.Equal(0, _jira.Requests);
        Assert.Empty(cards.Cards);
    }
}
