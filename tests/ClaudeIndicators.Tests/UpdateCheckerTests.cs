using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace ClaudeIndicators.Tests;

public sealed class UpdateCheckerTests : IDisposable
{
    private static readonly string UpdateJson = Path.Combine(AppContext.BaseDirectory, "update.json");
    private readonly FakeServer _site;
    private readonly byte[] _zip = Release();
    private string _version = "99.0.0";
    private string? _sha256;

    public UpdateCheckerTests()
    {
        TestHome.Reset();
        _site = new FakeServer(request => request.Url!.AbsolutePath switch
        {
            "/feed.json" => (200, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
            {
                version = _version, url = "release.zip", sha256 = _sha256 ?? Convert.ToHexString(SHA256.HashData(_zip)), notes = "Faster lamps",
            }))),
            "/release.zip" => (200, _zip),
            _ => (404, Array.Empty<byte>()),
        });
        FeedAt(_site.Url + "feed.json");
    }

    public void Dispose()
    {
        File.Delete(UpdateJson);
        if (Directory.Exists(UpdateFolder)) Directory.Delete(UpdateFolder, recursive: true);
        _site.Dispose();
    }

    /// <summary>update.json beside the running program names the feed.</summary>
    private static void FeedAt(string url) => File.WriteAllText(UpdateJson, JsonSerializer.Serialize(new { feedUrl = url }));

    private static byte[] Release()
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("app/install.ps1").Open()))
            writer.Write("Write-Output 'installing'");
        return stream.ToArray();
    }

    private string UpdateFolder => Path.Combine(Path.GetTempPath(), "ClaudeIndicators-update-" + _version);

    /// <summary>stubs/ of this checkout, found by walking up from the test's output folder.</summary>
    private static string Stubs()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "powershell.exe"))) return Path.Combine(dir.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs/ not found above " + AppContext.BaseDirectory);
    }

    [Fact]
    public async Task Check_ShowsANewerRelease_SkipHidesIt_AndInstallHandsItToPowerShell()
    {
        using var updates = new UpdateChecker();

        await updates.CheckAsync(manual: true);

        Assert.True(updates.HasUpdate);
        Assert.Equal(("Update 99.0.0 available", "Faster lamps"), (updates.BannerText, updates.Notes));
        updates.Skip();
        Assert.False(updates.HasUpdate);

        await updates.CheckAsync(manual: true);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Stubs() + Path.PathSeparator + path);
        try { await updates.InstallAsync(); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }

        Assert.Equal("Installing…", updates.Status);
        Assert.True(File.Exists(Path.Combine(UpdateFolder, "release", "app", "install.ps1")));
    }

    [Fact]
    public async Task Install_RefusesADownloadWhoseChecksumDiffers()
    {
        _version = "98.0.0";
        _sha256 = "00";
        using var updates = new UpdateChecker();
        await updates.CheckAsync(manual: true);

        await updates.InstallAsync();

        Assert.Equal("Download didn't match its checksum; not installed", updates.Status);
        Assert.Empty(Directory.GetFileSystemEntries(UpdateFolder));
    }

    [Fact]
    public async Task Check_SaysUpToDateAtTheRunningVersion_AndWhenTheSiteIsUnreachable()
    {
        _version = AppVersion.Current;
        using (var current = new UpdateChecker())
        {
            await current.CheckAsync(manual: true);
            Assert.False(current.HasUpdate);
            Assert.Equal($"You're up to date ({AppVersion.Current})", current.Status);
        }

        FeedAt($"http://127.0.0.1:{TestHome.FreePort()}/feed.json");
        using var unreachable = new UpdateChecker();
        await unreachable.CheckAsync(manual: true);
        Assert.Equal("Couldn't reach the update site", unreachable.Status);

        // Plain http is taken only from this machine.
        FeedAt("http://updates.example.com/feed.json");
        using var plain = new UpdateChecker();
        await plain.CheckAsync(manual: true);
        Assert.Equal("No update site configured", plain.Status);
    }
}
