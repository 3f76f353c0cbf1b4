/*
 * Polls a JSON release feed whose address comes from update.json beside the executable, and
 * exposes the result as change-notifying properties for a UI to bind. A DispatcherTimer runs the
 * first check ten seconds after Start, then every four hours. A manual check takes the same
 * CheckAsync path but also reports through Status and clears any skipped version. IsBusy makes
 * CheckAsync and InstallAsync return early while either is running. InstallAsync installs only the
 * Available entry a prior check set: it verifies the zip's SHA-256, extracts it to a temp folder
 * and launches its install.ps1 in PowerShell.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace ClaudeIndicators;

/// <summary>What the feed says is available.</summary>
public sealed record UpdateInfo(string Version, Uri ZipUrl, string Sha256, string Notes);

/// <summary>
/// Checks for and applies updates from the release feed: fetch the feed, compare, and on
/// install hand off to the release zip's own install.ps1.
/// </summary>
public sealed class UpdateChecker : INotifyPropertyChanged, IDisposable
{
    static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(10);
    static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);
    /// <summary>
    /// One client is shared by every request; a request past the 30-second timeout surfaces as
    /// TaskCanceledException, which both catch filters below handle.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    readonly Uri? _feedUrl;
    readonly System.Windows.Threading.DispatcherTimer _timer;
    UpdateInfo? _available;
    /// <summary>
    /// The version the user dismissed; HasUpdate stays false only while Available still names this
    /// version, and a manual check forgets it.
    /// </summary>
    string? _skippedVersion;
    bool _isBusy;
    string _status = "";

    public UpdateChecker()
    {
        _feedUrl = ReadFeedUrl();
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = FirstCheckDelay };
        _timer.Tick += async (_, _) =>
        {
            _timer.Interval = CheckInterval; // the first tick was the launch check
            await CheckAsync(manual: false);
        };
    }

    /// <summary>Only a real install with a configured feed checks; dev builds and source runs stay silent.</summary>
    public bool IsEnabled =>
        _feedUrl is not null && Version.TryParse(AppVersion.Current, out _);

    public UpdateInfo? Available
    {
        get => _available;
        // Every property derived from Available is raised here, so bound banner, flag and notes
        // refresh together.
        private set
        {
            _available = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasUpdate));
            OnPropertyChanged(nameof(BannerText));
            OnPropertyChanged(nameof(Notes));
        }
    }

    public bool HasUpdate => Available is not null && Available.Version != _skippedVersion;

    public string BannerText => Available is null ? "" : $"Update {Available.Version} available";

    public string Notes => Available?.Notes is { Length: > 0 } notes ? notes : "No release notes.";

    public string Status
    {
        get => _status;
        private set { _status = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasStatus)); }
    }

    public bool HasStatus => Status.Length > 0;

    public bool IsBusy
    {
        get => _isBusy;
        private set { _isBusy = value; OnPropertyChanged(); }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public void Start()
    {
        if (IsEnabled)
        {
            _timer.Start();
        }
    }

    public void Skip()
    {
        // Available is left set, so BannerText and InstallAsync still work; only HasUpdate flips
        // to false.
        _skippedVersion = Available?.Version;
        OnPropertyChanged(nameof(HasUpdate));
    }

    /// <summary>Fetches the feed and updates Available/Status.</summary>
    public async Task CheckAsync(bool manual)
    {
        // An overlapping call is dropped silently, manual or not. For a manual call on a disabled
        // checker, a Current of "dev" fails Version.TryParse, so IsEnabled is false and the
        // local-build message shows.
        if (!IsEnabled || IsBusy)
        {
            if (manual && !IsEnabled)
            {
                Status = AppVersion.Current == "dev"
                    ? "Local build: updates are off"
                    : "No update site configured";
            }
            return;
        }

        try
        {
            IsBusy = true;
            if (manual)
            {
                _skippedVersion = null;
                Status = "Checking…";
            }
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(_feedUrl));
            var root = doc.RootElement;
            // GetProperty throws KeyNotFoundException for a missing key and GetString throws
            // InvalidOperationException for a non-string value; both are in the catch filter
            // below.
            string version = root.GetProperty("version").GetString() ?? "";
            // A relative url such as releases/app.zip resolves against the feed's own folder; an
            // absolute one is used as is.
            var zipUrl = new Uri(_feedUrl!, root.GetProperty("url").GetString());
            string sha256 = root.GetProperty("sha256").GetString() ?? "";
            string notes = root.TryGetProperty("notes", out var n) ? n.GetString() ?? "" : "";
            // Newer and parseable only: a downgraded feed, or a malformed version
            // string either, isn't an update.
            bool newer = Version.TryParse(version, out var v)
                      && Version.TryParse(AppVersion.Current, out var current)
                      && v > current;
            // With Current 1.3.2, a feed version of 1.4.0 sets Available, while 1.3.2 or 1.2.0
            // clears it.
            Available = newer ? new UpdateInfo(version, zipUrl, sha256, notes) : null;
            Status = manual && !newer ? $"You're up to date ({AppVersion.Current})" : "";
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException
                                           or JsonException or KeyNotFoundException
                                           or InvalidOperationException or UriFormatException)
        {
            if (manual)
            {
                Status = "Couldn't reach the update site";
            }
        }
        finally
        {
            IsBusy = false;
            // Only manual results get the delayed clear; background checks set Status to empty
            // anyway.
            if (manual && Status is { Length: > 0 } shown)
            {
                ClearStatusLater(shown);
            }
        }
    }

    void ClearStatusLater(string shown)
    {
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(6),
        };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // Clearing only the captured message keeps a newer status, such as "Downloading…",
            // from being erased six seconds later.
            if (Status == shown)
            {
                Status = "";
            }
        };
        timer.Start();
    }

    /// <summary>Downloads, checksum-verifies, extracts, then hands off to the release's install.ps1.</summary>
    public async Task InstallAsync()
    {
        if (Available is not { } update || IsBusy)
        {
            return;
        }
        // The folder is named by version and emptied first, because ExtractToDirectory fails when
        // it finds files left by an earlier attempt.
        string folder = Path.Combine(Path.GetTempPath(), "ClaudeIndicators-update-" + update.Version);
        try
        {
            IsBusy = true;
            Status = "Downloading…";
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
            Directory.CreateDirectory(folder);
            string zipPath = Path.Combine(folder, "release.zip");
            byte[] bytes = await Http.GetByteArrayAsync(update.ZipUrl);
            // ToHexString yields uppercase hex, so the comparison ignores case and accepts a
            // lowercase hash from the feed.
            string actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
            if (!string.Equals(actual, update.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                Status = "Download didn't match its checksum; not installed";
                // Returning here still runs finally, so IsBusy resets, and nothing is written to
                // disk.
                return;
            }
            await File.WriteAllBytesAsync(zipPath, bytes);
            Status = "Installing…";
            string extracted = Path.Combine(folder, "release");
            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extracted);
            // The first install.ps1 at any depth is taken, so a zip that wraps everything in a
            // top-level folder still works. A missing script throws FileNotFoundException, which
            // is an IOException and so is caught below.
            string? installer = Directory.GetFiles(
                extracted, "install.ps1", SearchOption.AllDirectories).FirstOrDefault()
                ?? throw new FileNotFoundException("install.ps1 isn't in the release");
            // The script is started without waiting on it, so Status stays "Installing…" while
            // IsBusy resets as soon as the launch returns.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell.exe",
                ArgumentList = { "-NoProfile", "-ExecutionPolicy", "Bypass",
                                 "-File", installer },
                WorkingDirectory = Path.GetDirectoryName(installer),
                UseShellExecute = false,
                CreateNoWindow = true,
            });
        }
        catch (Exception error) when (error is HttpRequestException
            or TaskCanceledException or IOException or InvalidDataException
            or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Status = "Update failed: " + error.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    static Uri? ReadFeedUrl()
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "update.json");
            if (!File.Exists(path))
            {
                return null;
            }
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // Only an absolute https address, or http to a loopback host, is accepted; anything
            // else leaves the feed null and IsEnabled false. A non-string feedUrl throws inside
            // GetString and also ends as null.
            return doc.RootElement.TryGetProperty("feedUrl", out var url)
                && Uri.TryCreate(url.GetString(), UriKind.Absolute, out var feed)
                && (feed.Scheme == "https" || (feed.Scheme == "http" && feed.IsLoopback))
                    ? feed : null;
        }
        catch
        {
            return null;
        }
    }

    void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new(name));

    /// <summary>
    /// Only the polling timer needs stopping; each ClearStatusLater timer stops itself after its
    /// single tick.
    /// </summary>
    public void Dispose() => _timer.Stop();
}
