using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ClaudeIndicators;

/// <summary>A Jira card as shown in the menu. Issue fields are immutable; the link state around it
/// isn't, so the row can update in place without rebuilding.</summary>
public sealed class CardItem : INotifyPropertyChanged
{
    /// <summary>
    /// Update swaps this issue but raises only Summary and Status, so the replacement must carry
    /// the same key.
    /// </summary>
    private JiraIssue _issue;
    private bool _isWorkingOn;
    private SessionLight? _linkedSession;
    private LightState? _linkState;
    private LampAnimation _greenAnimation;
    private string _toolTip = "";

    public CardItem(JiraIssue issue, string url)
    {
        _issue = issue;
        Url = url;
    }

    public string Key => _issue.Key;
    public string Summary => _issue.Summary;
    public string Status => _issue.Status;
    public string Url { get; private set; }
    public JiraIssue Issue => _issue;

    public void Update(JiraIssue issue, string url)
    {
        _issue = issue;
        Url = url;
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(Status));
    }

    /// <summary>User mark — "this is what I'm running right now", independent of any session.</summary>
    public bool IsWorkingOn
    {
        get => _isWorkingOn;
        // IsActive is derived from this property and LinkedSession, so a real change to either
        // must also announce IsActive.
        set { if (Set(ref _isWorkingOn, value)) OnPropertyChanged(nameof(IsActive)); }
    }

    /// <summary>A Claude session working on this card, if any. Null = nothing linked.</summary>
    public SessionLight? LinkedSession
    {
        get => _linkedSession;
        set
        {
            if (!Set(ref _linkedSession, value)) return;
            OnPropertyChanged(nameof(IsActive));
            // CanOpenSession reads through LinkedSession, so it is raised here. It is false
            // whenever no session is linked.
            OnPropertyChanged(nameof(CanOpenSession));
        }
    }

    public LightState? LinkState { get => _linkState; set => Set(ref _linkState, value); }
    public LampAnimation GreenAnimation { get => _greenAnimation; set => Set(ref _greenAnimation, value); }

    /// <summary>The card deserves attention: marked as current, or a session is on it.</summary>
    public bool IsActive => IsWorkingOn || LinkedSession != null;

    public bool CanOpenSession => LinkedSession?.CanOpenInApp ?? false;
    public string ToolTip { get => _toolTip; set => Set(ref _toolTip, value); }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false and raises nothing when the value is equal. Callers chain dependent
    /// notifications only on a real change.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged(string? name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
