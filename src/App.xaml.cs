/*
 * Lets only one copy run per user session: a named mutex in the Local namespace admits the first
 * process, and any later one shuts down. It then creates and starts each store, hands them all to
 * the main window, and disposes them in reverse order on exit, releasing the mutex last.
 */
using System.Windows;

namespace ClaudeIndicators;

public partial class App : Application
{
    /// <summary>
    /// Held in a field so the mutex stays owned for the app's whole lifetime.
    /// </summary>
    private System.Threading.Mutex? _singleInstance;
    private SessionStore? _store;
    private CardStore? _cards;
    private WorkerStore? _workers;
    private UsageStore? _usage;
    private UpdateChecker? _updates;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _singleInstance = new System.Threading.Mutex(true, @"Local\ClaudeIndicators.SingleInstance",
            out bool createdNew);
        if (!createdNew)
        {
            Shutdown();
            return;
        }

        _store = new SessionStore();
        _store.Start();

        // CardStore relinks cards whenever the session store refreshes, so the session store must
        // be created first.
        _cards = new CardStore(_store, JiraSettings.Load());
        _cards.Start();

        _workers = new WorkerStore();
        _workers.Start();

        _usage = new UsageStore();
        _usage.Start();

        _updates = new UpdateChecker();
        _updates.Start();

        var window = new MainWindow(_store, _cards, _workers, _usage, _updates, WindowSettings.Load());
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _updates?.Dispose();
        _usage?.Dispose();
        _workers?.Dispose();
        _cards?.Dispose();
        _store?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
