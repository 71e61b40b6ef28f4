// Stand-in for the Galvator game client, built to Galvator.exe and served with
// the client files. When started it notes its working folder in
// Logs/launched.txt, writes WTF/Config.wtf with the default locale when there
// is none (as the real client does on its first start), and exits.
using System;
using System.IO;

internal static class Galvator
{
    private static void Main()
    {
        var folder = Environment.CurrentDirectory;
        Directory.CreateDirectory(Path.Combine(folder, "Logs"));
        File.AppendAllText(Path.Combine(folder, "Logs", "launched.txt"), "Galvator started in " + folder + Environment.NewLine);

        var config = Path.Combine(folder, "WTF", "Config.wtf");
        if (!File.Exists(config))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(config, "SET locale \"enUS\"" + Environment.NewLine + "SET gxWindow \"1\"" + Environment.NewLine);
        }
    }
}
