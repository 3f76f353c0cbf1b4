namespace ClaudeIndicators;

/// <summary>
/// One rate-limit window on the account: <c>Percent</c> runs 0-100 and <c>ResetsUtc</c>
/// is when the window resets, in UTC.
/// </summary>
public sealed record UsageWindow(string Title, double Percent, DateTime? ResetsUtc)
{
    /// <summary>Bar fill: Percent clamped for a value that drifts past 100.</summary>
    public double Fraction => Math.Clamp(Percent / 100, 0, 1);

    /// <summary>
    /// One decimal at most: 42.0 reads "42%", 42.46 reads "42.5%".
    /// </summary>
    public string PercentText => $"{Percent:0.#}%";

    public string ResetText
    {
        get
        {
            if (ResetsUtc is not { } reset)
            {
                return "";
            }
            var remaining = reset - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                // A reset time already past reads "resetting" until fresh data arrives.
                return "resetting";
            }
            // Under a day reads as a countdown; past that the weekday and local time are the answer.
            return remaining < TimeSpan.FromDays(1)
                ? remaining.TotalHours < 1
                    ? $"resets in {remaining.Minutes} min"
                    : $"resets in {(int)remaining.TotalHours} hr {remaining.Minutes} min"
                : "resets " + reset.ToLocalTime().ToString("ddd h:mm tt", System.Globalization.CultureInfo.CurrentCulture);
        }
    }

    /// <summary>Styling tier by fill.</summary>
    public string Level => Percent switch
    {
        >= 90 => "Critical",
        >= 70 => "Warning",
        _ => "Normal",
    };
}
