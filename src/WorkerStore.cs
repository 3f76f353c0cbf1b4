namespace ClaudeIndicators;

/// <summary>
/// App builds, starts and disposes this store and hands it to MainWindow, but nothing in the
/// program says yet what a worker is, so it holds those members and nothing more.
/// </summary>
public sealed class WorkerStore : IDisposable
{
    public void Start() { }

    public void Dispose() { }
}
