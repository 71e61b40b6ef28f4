/*
 * Hashes a whole file with SHA-256 asynchronously, honoring cancellation, and returns 64 lowercase
 * hexadecimal characters.
 */
using System.Security.Cryptography;

namespace RalroLio.Services;

public static class HashService
{
    public static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
