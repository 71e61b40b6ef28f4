/*
 * Keeps launcher configuration in three places: fixed server links built in code, per-user
 * preferences in a JSON file under the roaming application data folder, and a state JSON file
 * inside the game install folder. Writes use indented JSON. Reads use default serializer options,
 * whose case-sensitive property names match what the default writer emits. A missing preferences
 * file yields defaults, while a missing state file yields null rather than an empty object.
 */
using System.Text.Json;
using RalroLio.Models;

namespace RalroLio.Services;

public class AppSettings
{
    public string ManifestUrl { get; set; } = string.Empty;
    public string DiscordUrl { get; set; } = string.Empty;
    public string WebsiteUrl { get; set; } = string.Empty;

    /// <summary>
    /// Discord Application ID registered at https://discord.com/developers/applications.
    /// Drives the Rich Presence (game activity) shown on the player's Discord profile.
    /// Empty = Rich Presence disabled.
    /// </summary>
    public string DiscordAppId { get; set; } = string.Empty;
}

public class LauncherSettings
{
    public string InstallPath { get; set; } = string.Empty;
    public string Language { get; set; } = "en";
    public bool DesktopShortcutCreated { get; set; }
}

public static class ConfigService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Builds a new object from literals on every call and reads nothing from disk, so changing
    /// these values needs a rebuild.
    /// </summary>
    public static AppSettings LoadAppSettings()
    {
        return new AppSettings
        {
            ManifestUrl = "https://galvator.example/launcher/manifest.php",
            DiscordUrl = "https://discord.gg/example-invite",
            WebsiteUrl = "https://galvator.example",
            DiscordAppId = "YOUR_DISCORD_APP_ID"
        };
    }

    public static LauncherSettings LoadLauncherSettings()
    {
        var path = GetLauncherSettingsPath();
        if (!File.Exists(path))
        {
            return new LauncherSettings();
        }

        var json = File.ReadAllText(path);
        // A file holding the JSON literal null deserializes to null and falls back to defaults;
        // malformed JSON throws JsonException to the caller.
        return JsonSerializer.Deserialize<LauncherSettings>(json) ?? new LauncherSettings();
    }

    public static void SaveLauncherSettings(LauncherSettings settings)
    {
        var path = GetLauncherSettingsPath();
        var parent = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(parent))
        {
            // Creates the RalroLio folder under application data so the first save on a fresh
            // profile has a folder to write into.
            Directory.CreateDirectory(parent);
        }

        File.WriteAllText(path, JsonSerializer.Serialize(settings, JsonOptions));
    }

    public static LauncherState? LoadState(string installPath)
    {
        var path = GetStatePath(installPath);
        if (!File.Exists(path))
        {
            return null;
        }

        // Can still return null when the file holds the JSON literal null; malformed content
        // throws.
        return JsonSerializer.Deserialize<LauncherState>(File.ReadAllText(path));
    }

    public static void SaveState(string installPath, LauncherState state)
    {
        var path = GetStatePath(installPath);
        // Unlike SaveLauncherSettings, no directory is created here: the install folder must
        // already exist or WriteAllText throws.
        File.WriteAllText(path, JsonSerializer.Serialize(state, JsonOptions));
    }

    public static string GetLauncherSettingsPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, "RalroLio", "launcher.json");
    }

    public static string GetStatePath(string installPath)
    {
        // State lives beside the game files, so pointing InstallPath at another folder reads that
        // folder's state file instead.
        return Path.Combine(installPath, "galvator_state.json");
    }
}
