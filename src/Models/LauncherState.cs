/*
 * Persisted updater state for one install: the manifest version last applied and, keyed by
 * relative path, each verified file's size, hash and write time.
 */
namespace RalroLio.Models;

public class LauncherState
{
    public string InstallPath { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public Dictionary<string, FileRecord> Files { get; set; } = new();
}

public class FileRecord
{
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public long LastWriteTicks { get; set; }
}
