using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using ClaudeIndicators.Shared;
using Xunit;

// The tests share one temp HOME and LocalApplicationData, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClaudeIndicators.Tests;

/// <summary>Points HOME and XDG_DATA_HOME at a fresh temp folder before any class reads a path.</summary>
public static class TestHome
{
    public static readonly string Root = Directory.CreateTempSubdirectory("claude-indicators-tests-").FullName;

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("HOME", Root);
        // GetFolderPath gives "" for a folder that doesn't exist, so this one is made first.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
        };
    }

    public static string Claude => Path.Combine(Root, ".claude");

    /// <summary>Empties ~/.claude and the program's own folder, for a test that starts clean.</summary>
    public static void Reset()
    {
        foreach (var dir in new[] { Claude, Path.Combine(Root, "data", "ClaudeIndicators") })
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        Directory.CreateDirectory(IndicatorContract.StateDirectory);
    }

    /// <summary>Writes a file under the temp HOME, creating its folder.</summary>
    public static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

/// <summary>A small HTTP server on 127.0.0.1 that answers each request with what the test says.</summary>
public sealed class FakeServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private int _requests;

    public FakeServer(Func<HttpListenerRequest, (int Status, byte[] Body)> answer)
    {
        Url = $"http://127.0.0.1:{TestHome.FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                Interlocked.Increment(ref _requests);
                var (status, body) = answer(context.Request);
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    public FakeServer(Func<HttpListenerRequest, (int Status, string Body)> answer)
        : this(request =>
        {
            var (status, body) = answer(request);
            return (status, Encoding.UTF8.GetBytes(body));
        })
    {
    }

    /// <summary>e.g. http://127.0.0.1:5123/</summary>
    public string Url { get; }
    public int Requests => _requests;

    public void Dispose() => _listener.Close();
}
