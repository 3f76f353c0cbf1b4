using System.Reflection;

namespace ClaudeIndicators;

/// <summary>The running build's own version, for telling the user what they updated from.</summary>
public static class AppVersion
{
    /// <summary>e.g. "1.4.2", without any "+metadata" suffix; "dev" when the assembly carries no
    /// informational version.</summary>
    public static string Current { get; } =
        typeof(AppVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0]
        ?? "dev";
}
