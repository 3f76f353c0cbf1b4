using System.IO;
using System.Text.Json;

namespace ClaudeIndicators;

/// <summary>Where the main window last stood, kept as window.json beside cards.json. No position
/// (null) lets the window place itself.</summary>
public sealed class WindowSettings
{
    private static readonly string Path = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClaudeIndicators", "window.json");

    public double? Left { get; set; }
    public double? Top { get; set; }

    public static WindowSettings Load()
    {
        try
        {
            if (File.Exists(Path) && JsonSerializer.Deserialize<WindowSettings>(File.ReadAllText(Path)) is { } s)
                return s;
        }
        catch { }
        // A missing, unreadable or malformed file gives the default position.
        return new WindowSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            File.WriteAllText(Path, JsonSerializer.Serialize(this));
        }
        catch { } // the position is then lost at exit, nothing worse
    }
}
