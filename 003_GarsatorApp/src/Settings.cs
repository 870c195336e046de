using System.Text.Json;

namespace Garsator.App;

/// <summary>The user's settings, in one file of theirs: settings.json in the shell's folder.</summary>
sealed class Settings
{
    static string FilePath => Path.Combine(Shell.Folder, "settings.json");

    public static Settings Current { get; } = Load();

    /// <summary>Whether the window's X quits GARSATOR rather than leaving it running in the background.</summary>
    public bool QuitOnClose { get; set; }

    /// <summary>Whether connection alerts are wanted.</summary>
    public bool ConnectionAlerts { get; set; } = true;

    /// <summary>When a connection alert last went out, in Unix seconds (ConnectionAlert's cooldown).</summary>
    public double? LastAlertAt { get; set; }

    /// <summary>The environment the window loads (AppEnvironment.Serialize); null for the build's default.</summary>
    public string? Environment { get; set; }

    static Settings Load()
    {
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new Settings();
        }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Shell.Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Shell.Log($"[settings] not saved: {e.Message}");
        }
    }
}
