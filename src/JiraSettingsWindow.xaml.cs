using System.Windows;

namespace ClaudeIndicators;

/// <summary>Edits the Jira connection; OK saves it and hands it to the card store.</summary>
public partial class JiraSettingsWindow : Window
{
    private readonly CardStore _cards;

    public JiraSettingsWindow(CardStore cards)
    {
        _cards = cards;
        InitializeComponent();
        var current = cards.Settings;
        SiteBox.Text = current.Site;
        EmailBox.Text = current.Email;
        TokenBox.Password = current.ApiToken;
        JqlBox.Text = current.Jql;
        MinutesBox.Text = current.RefreshMinutes.ToString();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var settings = new JiraSettings
        {
            Site = SiteBox.Text.Trim(),
            Email = EmailBox.Text.Trim(),
            ApiToken = TokenBox.Password.Trim(),
            Jql = JqlBox.Text.Trim(),
            // A number that doesn't read keeps the interval there was.
            RefreshMinutes = int.TryParse(MinutesBox.Text, out var minutes) ? minutes : _cards.Settings.RefreshMinutes,
        };
        settings.Save();
        _cards.ApplySettings(settings);
        DialogResult = true;
    }
}
