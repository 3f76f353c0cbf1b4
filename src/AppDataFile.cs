using System.IO;
using System.Text.Json;

namespace ClaudeIndicators;

/// <summary>The program's own settings files, kept as JSON beside cards.json.</summary>
internal static class AppDataFile
{
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClaudeIndicators");

    /// <summary>A missing, unreadable or malformed file gives the defaults.</summary>
    public static T Load<T>(string name) where T : new()
    {
        try
        {
            var path = Path.Combine(Folder, name);
            if (File.Exists(path) && JsonSerializer.Deserialize<T>(File.ReadAllText(path)) is { } value)
                return value;
        }
        catch { }
        return new T();
    }

    /// <summary>As with cards.json, a failed write leaves the values in memory only.</summary>
    public static void Save<T>(string name, T value)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, name),
                JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
