/*
 * JSON manifest shape: a version, the base URL files download from, and each file's relative path,
 * SHA-256 and size.
 */
namespace RalroLio.Models;

public class Manifest
{
    public string Version { get; set; } = string.Empty;
    public string FilesBaseUrl { get; set; } = string.Empty;
    public List<ManifestFile> Files { get; set; } = new();
}

public class ManifestFile
{
    public string Path { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public long Size { get; set; }
}
