namespace RalroLio.Services;

public static class ClientConfigService
{
    // Writes the client locale into <install>/WTF/Config.wtf so the game
    // language matches the launcher's language selection. The first line of
    // the file is replaced by the locale line.
    public static void SetLocale(string installPath, string localeCode)
    {
        try
        {
            var configPath = Path.Combine(installPath, "WTF", "Config.wtf");
            // If Config.wtf does not exist, nothing is created or written; the locale is applied
            // only once the client has made the file.
            if (!File.Exists(configPath))
            {
                return;
            }

            var lines = File.ReadAllLines(configPath).ToList();
            var localeLine = $"SET locale \"{localeCode}\"";
            // An empty file gets the locale as its only line.
            if (lines.Count == 0)
            {
                lines.Add(localeLine);
            }
            else
            {
                lines[0] = localeLine;
            }

            File.WriteAllLines(configPath, lines);
        }
        catch
        {
            // Best effort - failing to set the locale must never block launch.
        }
    }
}
