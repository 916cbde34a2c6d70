/*
 * Stores user preferences as preferences.json in the launcher data folder. Load falls back to a
 * default instance when the file is missing or unreadable, and Save creates the folder before
 * writing indented JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZendaTix;

sealed class LauncherPreferences
{
    [JsonPropertyName("auto_launch")]
    public bool AutoLaunch { get; set; }

    /// <summary>
    /// The converter writes the enum by name, such as Normal, not as a number.
    /// </summary>
    [JsonPropertyName("default_launch_mode")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public LaunchMode DefaultLaunchMode { get; set; } = LaunchMode.Normal;

    public static LauncherPreferences Load(InstallLayout layout) => JsonFile.Read<LauncherPreferences>(GetPath(layout)) ?? new LauncherPreferences();

    public void Save(InstallLayout layout)
    {
        Directory.CreateDirectory(layout.LauncherDataDirectory);
        File.WriteAllText(GetPath(layout), JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static string GetPath(InstallLayout layout) => Path.Combine(layout.LauncherDataDirectory, "preferences.json");
}
