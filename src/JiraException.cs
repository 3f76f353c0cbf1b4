namespace ClaudeIndicators;

/// <summary>Something about the Jira setup that the user can fix by opening settings. The message is
/// shown verbatim as the card list's status text.</summary>
public sealed class JiraException : Exception
{
    /// <summary>
    /// CardStore shows this message unprefixed, while other exceptions get a failure prefix.
    /// </summary>
    public JiraException(string message) : base(message) { }
}
