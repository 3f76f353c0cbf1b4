// Test-only stand-in for the few WPF threading members that the stores use: WindowsBase cannot
// load off Windows. Timers never tick here (the tests call Refresh, RefreshAsync and CheckAsync
// themselves), and BeginInvoke runs its action at once.
namespace System.Windows.Threading;

public sealed class DispatcherTimer
{
    public TimeSpan Interval { get; set; }
    public Dispatcher Dispatcher { get; } = new();
#pragma warning disable CS0067 // never raised: nothing ticks in the tests
    public event EventHandler? Tick;
#pragma warning restore CS0067
    public void Start() { }
    public void Stop() { }
}

public sealed class Dispatcher
{
    public void BeginInvoke(Action action) => action();
}
