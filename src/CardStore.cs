using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Threading;

namespace ClaudeIndicators;

/// <summary>Polls Jira and keeps the card list fresh. Polling cadence is set by
/// JiraSettings.RefreshInterval.</summary>
public sealed class CardStore : INotifyPropertyChanged, IDisposable
{
    private readonly SessionStore _sessions;
    private readonly DispatcherTimer _timer;
    private readonly Marks _marks;
    private JiraSettings _settings;
    private bool _isRefreshing;
    private bool _hasError;
    private string _statusText = "";
    private List<string> _order = new();

    public ObservableCollection<CardItem> Cards { get; } = new();

    public CardStore(SessionStore sessions, JiraSettings settings)
    {
        _sessions = sessions;
        _settings = settings;
        _marks = Marks.Load();
        _timer = new DispatcherTimer { Interval = settings.RefreshInterval };
        // RefreshAsync catches its own failures inside the try, so this async handler does not
        // throw on the dispatcher.
        _timer.Tick += async (_, _) => await RefreshAsync();
        // Link state follows session state: when a session's light changes, the link to a card may
        // change too, and the card's light with it.
        _sessions.Refreshed += (_, _) => Relink();
    }

    public JiraSettings Settings => _settings;
    public bool IsConfigured => _settings.IsConfigured;

    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }

    public bool HasError
    {
        get => _hasError;
        private set => Set(ref _hasError, value);
    }

    /// <summary>Header for the Jira submenu.</summary>
    public string Title => Cards.Count == 1 ? "Jira · 1 card" : $"Jira · {Cards.Count} cards";

    public void Start()
    {
        // When not configured, the timer stays stopped and nothing is fetched.
        if (!IsConfigured) { StatusText = "Not connected"; return; }
        _timer.Start();
        // The first fetch runs now rather than one interval later.
        _ = RefreshAsync();
    }

    /// <summary>Swap in new settings: new poll interval, immediate refresh, cards rebuilt if needed.</summary>
    public void ApplySettings(JiraSettings settings)
    {
        _settings = settings;
        // Start re-checks IsConfigured, so settings that are no longer configured leave polling
        // stopped.
        _timer.Stop();
        _timer.Interval = settings.RefreshInterval;
        OnPropertyChanged(nameof(Settings));
        OnPropertyChanged(nameof(IsConfigured));
        Start();
    }

    public async Task RefreshAsync()
    {
        // Blocks overlapping searches, for example a tick arriving while a manual refresh is still
        // awaited. The finally below clears the flag even after a failure.
        if (_isRefreshing || !IsConfigured) return;
        _isRefreshing = true;
        StatusText = "Refreshing…";
        try
        {
            var issues = await JiraClient.SearchAsync(_settings);
            Apply(issues);
            HasError = false;
            StatusText = $"Updated {DateTime.Now:HH:mm}";
        }
        catch (JiraException ex)
        {
            HasError = true;
            StatusText = ex.Message;
        }
        catch (Exception ex)
        {
            HasError = true;
            StatusText = "Jira refresh failed: " + ex.Message;
        }
        finally { _isRefreshing = false; }
    }

    public void SetWorkingOn(CardItem card, bool workingOn)
    {
        // Set at once so the row reacts now. Relink then re-derives the flag from the saved marks.
        card.IsWorkingOn = workingOn;
        if (workingOn) _marks.WorkingOn.Add(card.Key);
        else _marks.WorkingOn.Remove(card.Key);
        _marks.Save();
        Relink();
    }

    /// <summary>Pin a session to a card, or (null) to go back to automatic matching.</summary>
    public void LinkTo(CardItem card, SessionLight? session)
    {
        // Removing the pin brings back name and branch matching for this card on the next Relink.
        if (session == null) _marks.Links.Remove(card.Key);
        else _marks.Links[card.Key] = session.SessionId;
        _marks.Save();
        Relink();
    }

    public string? ManualLinkOf(CardItem card) => _marks.Links.GetValueOrDefault(card.Key);

    private void Apply(IReadOnlyList<JiraIssue> issues)
    {
        var keys = issues.Select(i => i.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Drop cards that are no longer returned by the filter.
        foreach (var gone in Cards.Where(c => !keys.Contains(c.Key)).ToList())
            Cards.Remove(gone);

        // Add new cards, refresh existing ones (keeps their link/working marks).
        foreach (var issue in issues)
        {
            var url = _settings.BrowseUrl(issue.Key);
            var existing = Cards.FirstOrDefault(c => string.Equals(c.Key, issue.Key, StringComparison.OrdinalIgnoreCase));
            if (existing != null) existing.Update(issue, url);
            else Cards.Add(new CardItem(issue, url));
        }

        // Forget marks for cards that fell off the filter, so they don't resurface unexpectedly.
        int removed = _marks.WorkingOn.RemoveWhere(k => !keys.Contains(k));
        foreach (var stale in _marks.Links.Keys.Where(k => !keys.Contains(k)).ToList())
            removed += _marks.Links.Remove(stale) ? 1 : 0;
        if (removed > 0) _marks.Save();

        // Keeps the filter's own order as the tiebreak in Sort.
        _order = issues.Select(i => i.Key).ToList();
        OnPropertyChanged(nameof(Title));
        Relink();
    }

    /// <summary>Work out which session (if any) is on each card: a manual link wins outright;
    /// otherwise a session matches by the card key in its name or, failing that, in its branch. The
    /// session making the most demand (needs you > working > done) represents the card.</summary>
    private void Relink()
    {
        var sessions = _sessions.Sessions.ToList();
        // A session pinned to any card is left out of automatic matching for every other card.
        var pinned = _marks.Links.Values.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var card in Cards)
        {
            card.IsWorkingOn = _marks.WorkingOn.Contains(card.Key);

            // Candidates are kept as (session, why) so the tooltip can say what matched.
            var candidates = new List<(SessionLight Session, string Why)>();
            // A pin wins outright. If the pinned session is not present, the card gets no link at
            // all rather than falling back to name or branch.
            if (_marks.Links.TryGetValue(card.Key, out var pinnedId))
            {
                var s = sessions.FirstOrDefault(s => s.SessionId == pinnedId);
                if (s != null) candidates.Add((s, "linked manually"));
            }
            else
            {
                // The word boundaries stop "PROJ-1" from matching inside "PROJ-12" or "XPROJ-1".
                // It still matches in "feature/PROJ-1-fix".
                var matcher = new Regex(@"\b" + Regex.Escape(card.Key) + @"\b", RegexOptions.IgnoreCase);
                foreach (var s in sessions.Where(s => !pinned.Contains(s.SessionId)))
                {
                    var name = s.Name;
                    // A name match skips the branch test, so each session is listed once per card.
                    if (name != null && matcher.IsMatch(name)) { candidates.Add((s, "name matches")); continue; }
                    var branch = s.Branch;
                    if (branch != null && matcher.IsMatch(branch)) candidates.Add((s, $"on branch {branch}"));
                }
            }
            // With no candidates this yields the default tuple, whose Session is null, and that
            // clears the link. Among equal urgency the first session in store order wins.
            var best = candidates.OrderByDescending(l => Urgency(l.Session.State)).FirstOrDefault();
            card.LinkedSession = best.Session;
            card.LinkState = best.Session?.State;
            card.GreenAnimation = best.Session?.GreenAnimation ?? LampAnimation.Steady;
            card.ToolTip = DescribeCard(card, candidates);
        }
        // Sorting comes after linking because IsActive may just have changed.
        Sort();
    }

    private void Sort()
    {
        var sorted = Cards
            .OrderByDescending(c => c.IsActive) // cards with work on them first, in either sense
            .ThenBy(c => _order.FindIndex(k => string.Equals(k, c.Key, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // Moves rows in place instead of rebuilding, so bound rows survive. Slots before i already
        // hold their final cards.
        for (int i = 0; i < sorted.Count; i++)
        {
            var current = Cards.IndexOf(sorted[i]);
            if (current != i) Cards.Move(current, i);
        }
    }

    /// <summary>
    /// Example: a Working session (2) outranks a Done one (1). Stale and any other state rank 0.
    /// </summary>
    private static int Urgency(LightState state) => state switch
    {
        LightState.Attention => 3,
        LightState.Working => 2,
        LightState.Done => 1,
        _ => 0,
    };

    private static string DescribeCard(CardItem card, List<(SessionLight Session, string Why)> links)
    {
        var issue = card.Issue;
        // Empty fields are dropped so no doubled " · " appears.
        var meta = string.Join(" · ", new[] { issue.Status, issue.IssueType, issue.Priority }
            .Where(f => !string.IsNullOrEmpty(f)));
        var lines = $"{card.Key}  {meta}\n{card.Summary}";
        if (links.Count == 0)
        {
            lines += "\n\nNo Claude session linked (name a session or branch after the key, or link one from the menu)";
        }
        else
        {
            lines += "\n" + string.Concat(links.Select(l =>
                $"\n{l.Session.Label}: {StateText(l.Session.State)} ({l.Why})"));
        }
        if (card.IsWorkingOn) lines += "\n\nMarked as working on";
        return lines + (card.CanOpenSession ? "\n\nDouble-click to open the session" : "\n\nDouble-click to open in Jira");
    }

    private static string StateText(LightState state) => state switch
    {
        LightState.Working => "working",
        LightState.Attention => "needs you",
        LightState.Stale => "no recent activity",
        _ => "done",
    };

    /// <summary>What the user has pinned down about cards, persisted across restarts.</summary>
    private sealed class Marks
    {
        private static readonly string Path = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClaudeIndicators", "cards.json");

        public HashSet<string> WorkingOn { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Links { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        public static Marks Load()
        {
            try
            {
                // The deserializer builds the collections with default case-sensitive comparers,
                // so they are copied into case-insensitive ones.
                if (File.Exists(Path) && JsonSerializer.Deserialize<Marks>(File.ReadAllText(Path)) is { } m)
                    return new Marks
                    {
                        // Case-insensitive, like the matching itself: "proj-1" and "PROJ-1" are the same card.
                        WorkingOn = new HashSet<string>(m.WorkingOn, StringComparer.OrdinalIgnoreCase),
                        Links = new Dictionary<string, string>(m.Links, StringComparer.OrdinalIgnoreCase),
                    };
            }
            catch { }
            // A missing, unreadable or malformed file starts with empty marks instead of failing
            // startup.
            return new Marks();
        }

        public void Save()
        {
            try
            {
                // The folder may not exist on first save. Write failures are ignored, so marks
                // then live only in memory.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                File.WriteAllText(Path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged(string? name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Stops polling only.
    /// </summary>
    public void Dispose() => _timer.Stop();
}
