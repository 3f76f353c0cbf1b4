using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ClaudeIndicators;

/// <summary>The small topmost window: a lamp per session, the usage bars, the update banner, and
/// the context menu with the Jira cards.</summary>
public partial class MainWindow : Window
{
    private readonly WorkerStore _workers;
    private readonly WindowSettings _settings;

    public MainWindow(SessionStore store, CardStore cards, WorkerStore workers, UsageStore usage,
                      UpdateChecker updates, WindowSettings settings)
    {
        Store = store;
        Cards = cards;
        Usage = usage;
        Updates = updates;
        _workers = workers;
        _settings = settings;
        InitializeComponent();
        DataContext = this;

        if (settings.Left is { } left && settings.Top is { } top)
        {
            Left = left;
            Top = top;
        }
        else
        {
            // No saved position: the top right corner of the work area, once the size is known.
            Loaded += (_, _) =>
            {
                Left = SystemParameters.WorkArea.Right - ActualWidth - 16;
                Top = SystemParameters.WorkArea.Top + 16;
            };
        }

        Store.Refreshed += (_, _) => ShowRollup();
        ShowRollup();
    }

    public SessionStore Store { get; }
    public CardStore Cards { get; }
    public UsageStore Usage { get; }
    public UpdateChecker Updates { get; }

    /// <summary>The taskbar's text counts the lights by state, e.g. "Claude · 1 needs you · 2 working".</summary>
    private void ShowRollup()
    {
        var parts = new[]
        {
            (State: LightState.Attention, Text: "needs you"),
            (State: LightState.Working, Text: "working"),
            (State: LightState.Done, Text: "done"),
            (State: LightState.Stale, Text: "no activity"),
        }
        .Select(p => (Count: Store.Sessions.Count(s => s.State == p.State), p.Text))
        .Where(p => p.Count > 0)
        .Select(p => $"{p.Count} {p.Text}");
        Title = string.Join(" · ", parts.Prepend("Claude"));
    }

    private static void Open(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            // Nothing is registered for that URL (no desktop app, no browser): nothing opens.
        }
    }

    private void SavePosition()
    {
        _settings.Left = Left;
        _settings.Top = Top;
        _settings.Save();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 1) return;
        DragMove();
        SavePosition();
    }

    private void Window_Closing(object sender, CancelEventArgs e) => SavePosition();

    private void Light_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2 && ((FrameworkElement)sender).DataContext is SessionLight { CanOpenInApp: true } light)
        {
            Open($"claude://code/{light.HostSessionId}");
            e.Handled = true;
        }
    }

    private void Dismiss_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is SessionLight light) Store.Dismiss(light);
    }

    private void DismissFinished_Click(object sender, RoutedEventArgs e) => Store.DismissFinished();

    /// <summary>A double-click on a card opens its session in the desktop app, else its page.</summary>
    private void CardHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2 || ((FrameworkElement)sender).DataContext is not CardItem card) return;
        Open(card.CanOpenSession ? $"claude://code/{card.LinkedSession!.HostSessionId}" : card.Url);
        e.Handled = true;
    }

    /// <summary>Each time the Jira submenu shows, a card's own submenu is built from the marks as
    /// they stand: "Working on this" and "Link session".</summary>
    private void CardRow_Loaded(object sender, RoutedEventArgs e)
    {
        var row = (MenuItem)sender;
        if (row.DataContext is not CardItem card) return;
        row.Items.Clear();

        var working = new MenuItem { Header = "Working on this", IsCheckable = true, IsChecked = card.IsWorkingOn };
        working.Click += (_, _) => Cards.SetWorkingOn(card, working.IsChecked);
        row.Items.Add(working);

        var link = new MenuItem { Header = "Link session" };
        var manual = Cards.ManualLinkOf(card);
        foreach (var session in Store.Sessions)
        {
            // A TextBlock, so an underscore in a label stays text and is no access key.
            var item = new MenuItem
            {
                Header = new TextBlock { Text = session.Label },
                IsChecked = string.Equals(manual, session.SessionId, StringComparison.OrdinalIgnoreCase),
            };
            item.Click += (_, _) => Cards.LinkTo(card, session);
            link.Items.Add(item);
        }
        var automatic = new MenuItem { Header = "Automatic", IsChecked = manual == null };
        automatic.Click += (_, _) => Cards.LinkTo(card, null);
        link.Items.Add(automatic);
        row.Items.Add(link);
    }

    private async void RefreshJira_Click(object sender, RoutedEventArgs e) => await Cards.RefreshAsync();

    private void JiraSettings_Click(object sender, RoutedEventArgs e) =>
        new JiraSettingsWindow(Cards) { Owner = this }.ShowDialog();

    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e) => await Updates.CheckAsync(manual: true);

    private async void Install_Click(object sender, RoutedEventArgs e) => await Updates.InstallAsync();

    private void Skip_Click(object sender, RoutedEventArgs e) => Updates.Skip();

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();
}
