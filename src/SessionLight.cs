using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ClaudeIndicators;

/// <summary>What a session's lamp shows.</summary>
public enum LightState { Working, Attention, Done, Stale }

/// <summary>How the green lamp moves: a Done that turned Done while the program watched pulses.</summary>
public enum LampAnimation { Steady, Pulse }

/// <summary>One open Claude session as a lamp. SessionStore updates the row in place on every
/// refresh, so bound rows survive.</summary>
public sealed class SessionLight : INotifyPropertyChanged
{
    private string? _filePath;
    private string? _name;
    private string? _model;
    private string? _hostSessionId;
    private string? _cwd;
    private string? _branch;
    private string? _rawState;
    private string? _event;
    private string? _detail;
    private DateTime _lastActivityUtc;
    private LightState _state;
    private bool _isFreshDone;
    private string _label = "";
    private string _subLabel = "";
    private string _toolTip = "";
    private long? _contextTokens;
    private long _contextWindow;

    public SessionLight(string sessionId) => SessionId = sessionId;

    public string SessionId { get; }

    /// <summary>The indicator file; null for a light that only the registry knows of.</summary>
    public string? FilePath { get => _filePath; set => Set(ref _filePath, value); }
    public string? Name { get => _name; set => Set(ref _name, value); }
    public string? Model { get => _model; set => Set(ref _model, value); }

    /// <summary>The desktop app's id for the session; set only while that session is alive.</summary>
    public string? HostSessionId
    {
        get => _hostSessionId;
        set { if (Set(ref _hostSessionId, value)) OnPropertyChanged(nameof(CanOpenInApp)); }
    }

    public string? Cwd
    {
        get => _cwd;
        set { if (Set(ref _cwd, value)) OnPropertyChanged(nameof(FolderName)); }
    }

    public string? Branch { get => _branch; set => Set(ref _branch, value); }
    public string? RawState { get => _rawState; set => Set(ref _rawState, value); }
    public string? Event { get => _event; set => Set(ref _event, value); }
    public string? Detail { get => _detail; set => Set(ref _detail, value); }
    public DateTime LastActivityUtc { get => _lastActivityUtc; set => Set(ref _lastActivityUtc, value); }

    public LightState State
    {
        get => _state;
        set { if (Set(ref _state, value)) OnPropertyChanged(nameof(GreenAnimation)); }
    }

    public bool IsFreshDone
    {
        get => _isFreshDone;
        set { if (Set(ref _isFreshDone, value)) OnPropertyChanged(nameof(GreenAnimation)); }
    }

    public string Label { get => _label; set => Set(ref _label, value); }
    public string SubLabel { get => _subLabel; set => Set(ref _subLabel, value); }
    public string ToolTip { get => _toolTip; set => Set(ref _toolTip, value); }

    /// <summary>The last folder of Cwd, e.g. "app" for "C:\src\app"; "" without a Cwd.</summary>
    public string FolderName =>
        Cwd?.TrimEnd('\\', '/').Split('\\', '/').LastOrDefault() ?? "";

    public bool CanOpenInApp => HostSessionId != null;

    public LampAnimation GreenAnimation =>
        State == LightState.Done && IsFreshDone ? LampAnimation.Pulse : LampAnimation.Steady;

    public bool HasContext => _contextTokens is > 0 && _contextWindow > 0;

    /// <summary>e.g. "76% (152k of 200k)"; "" without a context.</summary>
    public string ContextText => HasContext
        ? $"{_contextTokens * 100 / _contextWindow}% ({Tokens(_contextTokens!.Value)} of {Tokens(_contextWindow)})"
        : "";

    public void SetContext(long? tokens, long window)
    {
        if (_contextTokens == tokens && _contextWindow == window) return;
        _contextTokens = tokens;
        _contextWindow = window;
        OnPropertyChanged(nameof(HasContext));
        OnPropertyChanged(nameof(ContextText));
    }

    private static string Tokens(long count) =>
        count >= 1_000_000 ? $"{count / 1_000_000.0:0.#}M" : $"{count / 1000}k";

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
