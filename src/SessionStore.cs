using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using ClaudeIndicators.Shared;

namespace ClaudeIndicators;

/// <summary>
/// Holds one SessionLight per open Claude session and keeps it in sync with the
/// indicator files. The file watcher is the push channel that makes the lights
/// live; the periodic timer exists only to re-evaluate the staleness thresholds,
/// which by definition change with no file event.
/// </summary>
public sealed class SessionStore : IDisposable
{
    /// <summary>No progress for this long while "working" means the session is deemed interrupted.</summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(15);

    /// <summary>Indicator files of long-dead, unregistered sessions are garbage-collected.</summary>
    private static readonly TimeSpan ForgetAfter = TimeSpan.FromHours(12);

    /// <summary>
    /// A light first seen already "done" counts as fresh only if its turn ended
    /// no longer ago than this.
    /// </summary>
    private static readonly TimeSpan FreshOnStartup = TimeSpan.FromMinutes(2);

    public ObservableCollection<SessionLight> Sessions { get; } = [];

    /// <summary>Raised after every refresh, so the window can recompute machine-level rollups.</summary>
    public event EventHandler? Refreshed;

    private readonly FileSystemWatcher _watcher;
    private readonly DispatcherTimer _debounce;
    private readonly DispatcherTimer _tick;
    private readonly Dictionary<string, DateTime> _dismissed = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _freshDone = new(StringComparer.OrdinalIgnoreCase);

    public SessionStore()
    {
        // The directory must exist before the FileSystemWatcher is constructed, because the
        // watcher throws on a missing path.
        Directory.CreateDirectory(IndicatorContract.StateDirectory);

        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        // The timer is stopped first so that each burst of events yields exactly one refresh.
        _debounce.Tick += (_, _) => { _debounce.Stop(); Refresh(); };

        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _tick.Tick += (_, _) => Refresh();

        _watcher = new FileSystemWatcher(IndicatorContract.StateDirectory, "*.json")
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
        };
        _watcher.Created += OnFileEvent;
        _watcher.Changed += OnFileEvent;
        _watcher.Deleted += OnFileEvent;
        _watcher.Renamed += OnFileEvent;
        _watcher.Error += OnFileEvent;
    }

    public void Start()
    {
        // The first refresh runs before the watcher is enabled. The startup dismissals below
        // therefore see the full initial state, and the file deletions they cause raise no events
        // yet.
        Refresh();
        // Done is not a state you should wake up to. A turn that finished before this
        // tool started is old news, so whatever came in that way is acknowledged. It
        // comes back as soon as the session shows activity again.
        foreach (var light in Sessions.Where(s => s is not null && s.State == LightState.Done && !s.IsFreshDone).ToList())
            Dismiss(light);

        // Events are enabled only after the initial pass and the startup dismissals are complete.
        _watcher.EnableRaisingEvents = true;
        _tick.Start();
    }

    public void Dismiss(SessionLight light)
    {
        // The mark is keyed by session id and compared against LastActivityUtc in Refresh.
        _dismissed[light.SessionId] = DateTime.UtcNow;
        _freshDone.Remove(light.SessionId);
        if (light.FilePath is not null)
            TryDelete(light.FilePath);
        Sessions.Remove(light);
        Refreshed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>One press, everything finished: idle lights are done with and go off the map.</summary>
    public void DismissFinished()
    {
        // Stale lights count as finished too. Each dismissal also deletes the light's indicator
        // file.
        foreach (var light in Sessions.Where(s => s.State is LightState.Done or LightState.Stale).ToList())
            Dismiss(light);
    }

    public void Refresh()
    {
        var now = DateTime.UtcNow;
        var registry = SessionRegistry.Load();
        var snapshots = new Dictionary<string, Snapshot>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in SafeEnumerate())
        {
            var snapshot = TryRead(file);
            if (snapshot is null)
                continue;

            registry.TryGetValue(snapshot.SessionId, out var reg);

            // A session that exited will not write its indicator again, so its file goes.
            var exited = reg is not null && !reg.IsAlive;

            // No registry entry and no activity for a long time: an unregistered session
            // that died leaves its file behind.
            var unregisteredDead = reg is null && now - snapshot.LastActivityUtc > ForgetAfter;

            if (exited || unregisteredDead)
            {
                TryDelete(file);
                continue;
            }
            // Reconcile runs before the snapshot is stored, so every later step, including the
            // Done/Stale decision, sees the reconciled state.
            snapshots[snapshot.SessionId] = snapshot with { State = Reconcile(snapshot, reg) };
        }

        // Registry entries with no indicator file yet (freshly opened session that has
        // not signalled) still deserve a light so the user sees it exists.
        foreach (var reg in registry.Values.Where(r => r.IsAlive && !snapshots.ContainsKey(r.SessionId)))
        {
            // A synthetic snapshot has no FilePath, so dismissing it deletes nothing. Without a
            // registry timestamp its activity is "now", or the dismiss mark if there is one, so it
            // does not pass that mark.
            snapshots[reg.SessionId] = new Snapshot(
                reg.SessionId, null, reg.Status == "busy" ? "working" : "done",
                reg.Cwd, null, "Claude reports: " + reg.Status, null,
                reg.StatusUpdatedUtc ?? (_dismissed.TryGetValue(reg.SessionId, out var dismissedAt) ? dismissedAt : now));
        }

        var shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Sessions are visited in ordinal id order, so lights created in the same pass are always
        // appended to the collection in the same order, whatever order the dictionary holds them
        // in.
        foreach (var snapshot in snapshots.Values.OrderBy(s => s.SessionId, StringComparer.Ordinal))
        {
            // Acknowledged until something moves. Resurfaces (and the mark clears) only if the
            // session has shown activity since the dismiss, so a wrongly dropped light comes
            // back on its own and a genuinely finished session stays off the map.
            if (_dismissed.TryGetValue(snapshot.SessionId, out var dismissedAt))
            {
                // The comparison is "<=", so a light reappears only when its activity time is
                // strictly later than the moment it was dismissed. Both values are UTC.
                if (snapshot.LastActivityUtc <= dismissedAt) continue;
                _dismissed.Remove(snapshot.SessionId);
            }

            registry.TryGetValue(snapshot.SessionId, out var reg);

            var alive = reg is not null && reg.IsAlive;
            var existing = Sessions.FirstOrDefault(s => s.SessionId == snapshot.SessionId);
            // This is captured before a new light is created. Null therefore means "first seen
            // this pass", which is how TrackFreshDone tells a startup light from one that turned
            // Done while being watched.
            var previousState = existing?.State;
            if (existing is null)
            {
                existing = new SessionLight(snapshot.SessionId);
                Sessions.Add(existing);
            }

            existing.FilePath = snapshot.FilePath;
            var transcript = snapshot.TranscriptPath ?? Transcripts.Locate(
                snapshot.SessionId,
                snapshot.Cwd ?? reg?.Cwd);
            var info = Transcripts.Read(transcript);

            existing.Name = reg?.Name ?? info?.Title;
            existing.Model = info?.Model;
            // With no token count the window is passed as 0 rather than looked up.
            existing.SetContext(info?.ContextTokens, info?.ContextTokens is long tokens ? ContextWindow.For(tokens) : 0);
            // The "!" is sound here, because alive is true only when reg is non-null.
            existing.HostSessionId = alive && IsDesktopSessionId(reg!.HostSessionId) ? reg!.HostSessionId : null;
            existing.Cwd = snapshot.Cwd ?? reg?.Cwd;
            existing.Branch = GitHead.BranchOf(existing.Cwd);
            existing.RawState = snapshot.State;
            existing.Event = snapshot.Event;
            existing.Detail = snapshot.Detail;
            existing.LastActivityUtc = snapshot.LastActivityUtc;
            existing.State = ToLightState(snapshot.State, now - snapshot.LastActivityUtc, reg);

            // Freshness uses UpdatedUtc, the time the indicator was written, rather than
            // LastActivityUtc. A transcript touched later would otherwise make an old Done look
            // recent.
            TrackFreshDone(existing, previousState, snapshot.UpdatedUtc, now);

            shown.Add(snapshot.SessionId);
        }

        // Sessions whose files vanished this pass (unregistered, indicator deleted).
        foreach (var gone in Sessions.Where(s => !shown.Contains(s.SessionId)).ToList())
        {
            _freshDone.Remove(gone.SessionId);
            Sessions.Remove(gone);
        }

        ApplyLabels(now);
        Refreshed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// An indicator still saying "working" while the registry has since reported the
    /// live session idle is taken as done.
    /// </summary>
    private static string? Reconcile(Snapshot snapshot, RegistryEntry? reg)
        => snapshot.State == "working" && reg is not null && reg.IsAlive
            && reg.Status == "idle" && reg.StatusUpdatedUtc is { } updated && updated > snapshot.UpdatedUtc
            ? "done" : snapshot.State;

    /// <summary>
    /// A Done light is fresh when it turned Done while this tool was watching, or, when
    /// first seen, if its turn ended within FreshOnStartup.
    /// </summary>
    private void TrackFreshDone(SessionLight light, LightState? previousState, DateTime doneSinceUtc, DateTime now)
    {
        // Leaving Done clears the fresh mark, so the next transition into Done counts as fresh
        // again. A light that stays Done keeps whatever mark it already has.
        if (light.State != LightState.Done)
        {
            _freshDone.Remove(light.SessionId);
        }
        else if (previousState is { } previous ? previous != LightState.Done : now - doneSinceUtc < FreshOnStartup)
        {
            _freshDone.Add(light.SessionId);
        }

        light.IsFreshDone = _freshDone.Contains(light.SessionId);
    }

    /// <summary>Session ids of the desktop app: local_ followed by an alphanumeric id.</summary>
    private static bool IsDesktopSessionId(string? id)
        => id is not null && Regex.IsMatch(id, "^local_[A-Za-z0-9-]{1,64}$");

    private static LightState ToLightState(string? state, TimeSpan idle, RegistryEntry? reg)
        => state switch
        {
            "attention" => LightState.Attention,
            "working" when idle <= StaleAfter => LightState.Working,
            // A stale "working" is only trusted while Claude still reports the app as busy.
            "working" when reg?.Status == "busy" => LightState.Working,
            "working" => LightState.Stale,
            _ => LightState.Done,
        };

    /// <summary>Pure presentation: the cards' words, never their data.</summary>
    private void ApplyLabels(DateTime now)
    {
        foreach (var s in Sessions)
        {
            s.Label = s.Name ?? s.FolderName;
            s.SubLabel = s.Name is null ? "" : s.FolderName;
        }

        // Two sessions can still share a name; disambiguate by short id only (presentation).
        foreach (var group in Sessions.GroupBy(s => s.Label, StringComparer.OrdinalIgnoreCase)
                                      .Where(g => g.Count() > 1))
        {
            foreach (var s in group)
                s.Label = $"{s.Label} ·{s.SessionId[..Math.Min(4, s.SessionId.Length)]}";
        }

        foreach (var s in Sessions)
        {
            var word = s.State == LightState.Working ? "Working" : s.State == LightState.Attention ? "Needs you"
                : s.State == LightState.Stale ? "No activity — interrupted or closed?"
                : "Done — waiting for your next prompt";
            var title = s.Name is null ? "" : $"{s.Name}\n";
            var branch = s.Branch is null ? "" : $" ({s.Branch})";
            var extra = string.IsNullOrWhiteSpace(s.Detail) ? "" : "\n" + s.Detail;
            if (s.HasContext)
                extra += "\nContext " + s.ContextText + (s.Model is null ? "" : $" ({s.Model})");
            s.ToolTip = $"{title}{s.Cwd}{branch}\n{word}{extra}\nLast activity {FormatAge(now - s.LastActivityUtc)} ago\nSession {s.SessionId}"
                + (s.CanOpenInApp ? "\n\nDouble-click to open in Claude" : "");
        }
    }

    /// <summary>
    /// For example, 42 s gives "42s", 130 s gives "2m", and 3725 s gives "1h 2m". A negative age,
    /// from a timestamp ahead of the local clock, is shown as "0s".
    /// </summary>
    private static string FormatAge(TimeSpan age)
        => age.TotalSeconds < 60 ? $"{(int)Math.Max(0, age.TotalSeconds)}s"
         : age.TotalMinutes < 60 ? $"{(int)age.TotalMinutes}m"
         : $"{(int)age.TotalHours}h {age.Minutes}m";

    private static IEnumerable<string> SafeEnumerate()
    {
        try
        {
            return Directory.GetFiles(IndicatorContract.StateDirectory, "*.json");
        }
        catch (IOException)
        {
            return [];
        }
    }

    /// <summary>
    /// Unreadable files are skipped, not fatal: the hook may be mid-replace, or a manual
    /// echo may have written something that is not valid JSON.
    /// </summary>
    private static Snapshot? TryRead(string file)
    {
        // There are up to three attempts, 15 ms apart, to ride out a writer holding the file.
        // FileNotFoundException derives from IOException, so its catch must stay above the
        // IOException one. If the order were swapped, a deleted file would be retried instead of
        // skipped.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // The file is shared for ReadWrite and Delete so the hook can rewrite or replace
                // it while it is being read here.
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var doc = JsonDocument.Parse(stream);
                var root = doc.RootElement;

                var sessionId = Get(root, "sessionId");
                // An indicator without a session id cannot be matched to a light or a registry
                // entry, so it is ignored.
                if (string.IsNullOrEmpty(sessionId))
                    return null;

                // Inside the file rather than only as a filesystem date, which can be
                // rewritten independently of the content and would then be trusted.
                var updatedUtc = DateTime.TryParse(Get(root, "updatedUtc"),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var inside)
                    ? inside.ToUniversalTime() : File.GetLastWriteTimeUtc(file);

                // The transcript moves on during a turn without the indicator being
                // rewritten, so its write time counts as activity too.
                var transcriptPath = Get(root, "transcriptPath");
                // Activity is the later of the indicator time and the transcript write time. It is
                // never earlier than UpdatedUtc.
                var lastActivity = updatedUtc;
                if (!string.IsNullOrEmpty(transcriptPath) && File.Exists(transcriptPath))
                {
                    var watched = File.GetLastWriteTimeUtc(transcriptPath);
                    if (watched > lastActivity)
                        lastActivity = watched;
                }

                return new Snapshot(sessionId, file, Get(root, "state"), Get(root, "cwd"),
                                    Get(root, "event"), Get(root, "detail"), transcriptPath,
                                    lastActivity)
                {
                    UpdatedUtc = updatedUtc
                };
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (IOException)
            {
                Thread.Sleep(15);
            }
            catch (JsonException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                Thread.Sleep(15);
            }
        }

        // After three transient failures the file is skipped for this pass. The next refresh tries
        // again.
        return null;
    }

    private static string? Get(JsonElement root, string property)
        => root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(property, out var value)
            && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // Already gone, or briefly locked. Next refresh decides again.
        }
    }

    private void OnFileEvent(object sender, EventArgs e)
    {
        // One turn rewrites this file several times in a fraction of a second; a single
        // trailing refresh is all any of those edits need.
        _debounce.Dispatcher.BeginInvoke(() =>
        {
            _debounce.Stop();
            _debounce.Start();
        });
    }

    public void Dispose()
    {
        // The watcher is disposed first so that no further events queue another debounce restart.
        _watcher.Dispose();
        _debounce.Stop();
        _tick.Stop();
    }

    private sealed record Snapshot(string SessionId, string? FilePath, string? State, string? Cwd,
                                   string? Event, string? Detail, string? TranscriptPath,
                                   DateTime LastActivityUtc)
    {
        // When the indicator itself was last written; defaults to the activity time.
        public DateTime UpdatedUtc { get; init; } = LastActivityUtc;
    }
}

/// <summary>What the tool learns from a transcript: how the session is called, how full its context is, and what model it runs on.</summary>
public sealed record TranscriptInfo(string? Title, long? ContextTokens, string? Model);
