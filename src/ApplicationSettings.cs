/*
 * Keeps the dashboard's preferences in a JSON file in the user's local application data folder,
 * beside the game-mode state. A missing or unreadable file gives the defaults.
 */
using System.Text.Json;

namespace MemoryForgeUltimate;

public sealed record MemoryForgePreferences
{
    public string ResourcePetCharacter { get; set; } = "PixelRobot";
    /// <summary>
    /// Null until the dashboard first decides it from the registry.
    /// </summary>
    public bool? StartWithWindows { get; set; }
    public bool AlwaysStartAsAdministrator { get; set; }
}

public static class ApplicationSettings
{
    internal static readonly string PathName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MemoryForgeUltimate", "settings.json");

    public static MemoryForgePreferences Load()
    {
        try { return JsonSerializer.Deserialize<MemoryForgePreferences>(File.ReadAllText(PathName)) ?? new(); }
        catch { return new(); }
    }

    public static void Save(MemoryForgePreferences preferences)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
        File.WriteAllText(PathName, JsonSerializer.Serialize(preferences));
    }
}
