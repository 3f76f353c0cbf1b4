namespace ClaudeIndicators;

/// <summary>Where the main window last stood, kept as window.json beside cards.json. No position
/// (null) lets the window place itself.</summary>
public sealed class WindowSettings
{
    public double? Left { get; set; }
    public double? Top { get; set; }

    public static WindowSettings Load() => AppDataFile.Load<WindowSettings>("window.json");

    public void Save() => AppDataFile.Save("window.json", this);
}
