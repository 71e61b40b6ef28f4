/*
 * Fetches a JSON manifest and a scraped news page, and brings an install folder into line with the
 * manifest. CheckAndUpdateAsync first moves files out of a nested client folder, then walks the
 * manifest, skipping ignored paths and deciding for each file whether its size, stored write time
 * or a fresh SHA-256 shows it is current. Stale or missing files are downloaded up to four at a
 * time to a temporary file, hash-checked, then moved into place. The per-file records in
 * LauncherState let later runs skip rehashing, and ConfigService saves that state at the end of
 * both the no-op and the download path.
 */
using System.Net.Http.Json;
using RalroLio.Models;

namespace RalroLio.Services;

public enum UpdateStage
{
    VerifyingFile,
    UpdatingFile
}

public class UpdateService
{
    /// <summary>
    /// Entries matching these paths are never checked or downloaded, so the local copy stays as it
    /// is; matching is case-insensitive after backslashes become slashes.
    /// </summary>
    private static readonly string[] ProtectedRelativePaths =
    [
        "WTF/Config.wtf"
    ];

    /// <summary>
    /// These are prefix matches, so every entry under these folders is skipped; the trailing slash
    /// keeps an entry like "LogsArchive/a" from matching.
    /// </summary>
    private static readonly string[] IgnoredRelativePathPrefixes =
    [
        "Logs/",
        "Errors/",
        "Cache/"
    ];

    private static readonly string[] IgnoredRelativePaths =
    [
        "galvator_state.json"
    ];

    /// <summary>
    /// Caps concurrent downloads in phase 2; BufferSize is both the file stream buffer and the copy
    /// chunk, so each byte callback reports at most 1 MiB.
    /// </summary>
    private const int ParallelDownloads = 4;
    private const int BufferSize = 1024 * 1024;
    private readonly HttpClient _http;

    public UpdateService(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// A non-success status throws with its code, reason and URL; a body that deserializes to null,
    /// such as the JSON literal null, throws instead of returning null.
    /// </summary>
    public async Task<Manifest> GetManifestAsync(string manifestUrl, CancellationToken ct)
    {
        using var manifestResponse = await _http.GetAsync(manifestUrl, ct);
        if (!manifestResponse.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"{(int)manifestResponse.StatusCode} {manifestResponse.ReasonPhrase} : {manifestUrl}");
        }

        var manifest = await manifestResponse.Content.ReadFromJsonAsync<Manifest>(ct);
        return manifest ?? throw new InvalidOperationException("Le manifeste distant est vide ou invalide.");
    }

    /// <summary>
    /// Scrapes up to three news cards from raw HTML with regular expressions, so results depend on
    /// the page's exact markup; cards with no article link or summary are skipped and do not count
    /// toward the three.
    /// </summary>
    public async Task<IReadOnlyList<NewsItem>> GetNewsAsync(string newsUrl, CancellationToken ct)
    {
        var html = await _http.GetStringAsync(newsUrl, ct);
        var news = new List<NewsItem>();
        // The lazy .*? ends each card at the first run of three closing div tags; (?is) makes
        // matching case-insensitive and lets . cross newlines.
        var cards = System.Text.RegularExpressions.Regex.Matches(
            html,
            """(?is)<div\s+class="card\s+bg-dark".*?</div>\s*</div>\s*</div>""");

        foreach (System.Text.RegularExpressions.Match card in cards)
        {
            var articleUrl = Extract(card.Value, @"href=""(https://game-portal\.example/news/view/[^""]+)""");
            var imageUrl = Extract(card.Value, @"<img[^>]+src=""([^""]+)""");
            // The summary is the inner HTML of the first article-content element, up to its first
            // closing div.
            var rawSummaryHtml = Extract(card.Value, @"(?is)article-content[^>]*>(.*?)</div>");
            var rawDate = Extract(card.Value, @"<time[^>]+datetime=""([^""]+)""");

            if (string.IsNullOrWhiteSpace(articleUrl) || string.IsNullOrWhiteSpace(rawSummaryHtml))
            {
                continue;
            }

            // Tags become spaces before entities are decoded, so "a<br>b" yields "a b"; whitespace
            // runs are then collapsed and trimmed.
            var summary = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(rawSummaryHtml, "<[^>]+>", " "));
            summary = System.Text.RegularExpressions.Regex.Replace(summary, @"\s+", " ").Trim();

            news.Add(new NewsItem
            {
                Summary = summary,
                ImageUrl = imageUrl,
                ArticleUrl = articleUrl,
                PublishedAt = FormatNewsDate(rawDate)
            });

            if (news.Count == 3)
            {
                break;
            }
        }

        return news;
    }

    /// <summary>
    /// A failed match has an empty group 1, so a missing field comes back as an empty string rather
    /// than null.
    /// </summary>
    private static string Extract(string value, string pattern)
    {
        return System.Text.RegularExpressions.Regex.Match(value, pattern).Groups[1].Value.Trim();
    }

    /// <summary>
    /// Parses with the invariant culture and formats as day, abbreviated English month and
    /// four-digit year; text that does not parse, including an empty string, is returned unchanged.
    /// </summary>
    private static string FormatNewsDate(string value)
    {
        return DateTime.TryParse(
            value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out var parsed)
            ? parsed.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)
            : value;
    }

    /// <summary>
    /// Returns false when every entry was current or ignored, and true after a download pass. If a
    /// download throws, the exception propagates before state is saved, so the next run rechecks
    /// the fetched files by hash.
    /// </summary>
    public async Task<bool> CheckAndUpdateAsync(
        Manifest manifest,
        string installPath,
        IProgress<UpdateProgress> progress,
        CancellationToken ct)
    {
        Directory.CreateDirectory(installPath);
        // Runs before the checks so that files moved up out of the nested folder are seen by them.
        FlattenNestedClientFolder(installPath);

        var existingState = ConfigService.LoadState(installPath);
        // With no saved state this is a first install, which later keeps the cache folder from
        // being removed.
        var isFirstInstallation = existingState is null;
        var state = existingState ?? new LauncherState { InstallPath = installPath };
        var toUpdate = new List<ManifestFile>();

        // Phase 1 : lister les fichiers à mettre à jour
        for (int i = 0; i < manifest.Files.Count; i++)
        {
            var file = manifest.Files[i];
            progress.Report(new UpdateProgress
            {
                Stage = UpdateStage.VerifyingFile,
                Current = i + 1,
                Total = manifest.Files.Count
            });

            // Ignored entries get no record and no download, but they are still counted in
            // progress so Current reaches Total.
            if (ShouldIgnore(file.Path))
            {
                continue;
            }

            var localPath = Path.Combine(installPath, file.Path);

            // A missing file or a size mismatch forces a download without hashing.
            if (!File.Exists(localPath))
            {
                toUpdate.Add(file);
                continue;
            }

            var info = new FileInfo(localPath);

            if (info.Length != file.Size)
            {
                toUpdate.Add(file);
                continue;
            }

            // Migration d'un ancien etat sans timestamp : si le hash est deja valide,
            // on enregistre le timestamp courant pour eviter un nouveau hash le prochain lancement.
            if (state.Version == manifest.Version
                && state.Files.TryGetValue(file.Path, out var migratedRecord)
                && migratedRecord.LastWriteTicks == 0
                && migratedRecord.Size == file.Size
                && migratedRecord.Sha256 == file.Sha256)
            {
                // The file is not rehashed here: equal versions plus a stored size and hash
                // matching the manifest are accepted, and the record then qualifies for the fast
                // check on later runs.
                migratedRecord.LastWriteTicks = info.LastWriteTimeUtc.Ticks;
                continue;
            }

            // Si le fichier a Deja ete verifie, on comparer le timestamp pour eviter de recalculer le hash
            if (state.Files.TryGetValue(file.Path, out var record) &&
                record.Size == file.Size &&
                record.LastWriteTicks == info.LastWriteTimeUtc.Ticks &&
                record.Sha256 == file.Sha256)
            {
                // Any change to the file alters its write time and falls through to hashing; a
                // record from an older manifest fails the Sha256 comparison.
                continue;
            }

            // This is an exact ordinal string comparison, so the manifest hash must use the same
            // hex casing that HashService returns.
            if (await HashService.ComputeSha256Async(localPath, ct) != file.Sha256)
            {
                toUpdate.Add(file);
                continue;
            }

            // The record takes the current write time, so an untouched file skips hashing on the
            // next run.
            state.Files[file.Path] = new FileRecord
            {
                Size = file.Size,
                Sha256 = file.Sha256,
                LastWriteTicks = info.LastWriteTimeUtc.Ticks
            };
        }

        // State is still saved here so that records created or migrated during the checks persist.
        if (toUpdate.Count == 0)
        {
            state.Version = manifest.Version;
            ConfigService.SaveState(installPath, state);
            return false;
        }

        // A total of zero, when every size is zero, is reported as null.
        var totalBytes = toUpdate.Sum(f => f.Size);
        var counters = new DownloadCounters();
        var reportTimer = System.Diagnostics.Stopwatch.StartNew();

        // Called from parallel workers: the lock serializes reports, and the 200 ms throttle drops
        // non-forced calls, so the forced calls before and after the downloads give a first and a
        // final snapshot.
        void ReportProgress(bool force)
        {
            lock (counters)
            {
                if (!force && reportTimer.ElapsedMilliseconds < 200)
                {
                    return;
                }

                reportTimer.Restart();
                progress.Report(new UpdateProgress
                {
                    Stage = UpdateStage.UpdatingFile,
                    Current = counters.Files,
                    Total = toUpdate.Count,
                    BytesRead = counters.Bytes,
                    BytesTotal = totalBytes > 0 ? totalBytes : null
                });
            }
        }

        ReportProgress(true);

        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = ParallelDownloads,
            CancellationToken = ct
        };

        // Phase 2 : telechargement en parallele
        await Parallel.ForEachAsync(toUpdate, parallelOptions, async (file, token) =>
        {
            // Up to four workers share the counters, so bytes are added atomically.
            await DownloadFileAsync(manifest.FilesBaseUrl, file, installPath,
                read =>
                {
                    Interlocked.Add(ref counters.Bytes, read);
                    ReportProgress(false);
                }, token);

            // Concurrent workers write the same dictionary, so writes are serialized on the state
            // object.
            lock (state)
            {
                // The write time is read after the move into place, so the next run's fast check
                // matches the file as written.
                state.Files[file.Path] = new FileRecord
                {
                    Size = file.Size,
                    Sha256 = file.Sha256,
                    LastWriteTicks = GetLastWriteTicks(installPath, file.Path)
                };
            }

            Interlocked.Increment(ref counters.Files);
            ReportProgress(false);
        });

        ReportProgress(true);

        // The cache is cleared only after a completed download pass on an existing install; a run
        // with nothing to fetch leaves it alone.
        RemovePlayerCache(installPath, isFirstInstallation);
        state.Version = manifest.Version;
        ConfigService.SaveState(installPath, state);

        return true;
    }

    /// <summary>
    /// These are fields rather than properties so that Interlocked can take them by reference; the
    /// instance is also the lock for ReportProgress.
    /// </summary>
    private sealed class DownloadCounters
    {
        public long Bytes;
        public int Files;
    }
    /// <summary>
    /// Telecharge un fichier de facon sante en elevant les erreurs reseau et d'ecriture
    /// Ne doit jamais appliquer un fichier depuis un chemin sensible ou non resolu
    /// </summary>
    private async Task DownloadFileAsync(string filesBaseUrl, ManifestFile file, string installPath,
    Action<int> onBytesRead, CancellationToken ct)
    {
        // Escaping the whole path and then restoring %2F keeps slashes as separators, so "Data/My
        // File.bin" becomes "Data/My%20File.bin".
        var normalizedRelativePath = file.Path.Replace('\\', '/');
        var url = filesBaseUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(normalizedRelativePath).Replace("%2F", "/");
        // A path that resolves outside the install root, such as "../x", throws before any request
        // is made.
        var destination = GetSafeDestinationPath(installPath, normalizedRelativePath)
                          ?? throw new InvalidOperationException($"Chemin invalide dans le manifeste : {file.Path}");
        var directory = Path.GetDirectoryName(destination);

        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The download lands in a sibling ".download" file, so a failed, cancelled or mismatched
        // transfer leaves the existing file in place.
        var tempFile = destination + ".download";

        using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase} : {url}");
            }

            using var httpStream = await response.Content.ReadAsStreamAsync(ct);
            using var fileStream = new FileStream(
                tempFile,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                BufferSize,
                useAsync: true);

            var buffer = new byte[BufferSize];
            int read;
            // Each chunk is reported right after it is written.
            while ((read = await httpStream.ReadAsync(buffer, ct)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, read), ct);
                onBytesRead(read);
            }
        }

        // The hash runs after the using block has closed the stream, so the file is complete on
        // disk; a mismatch deletes the temporary file and throws, which stops the parallel pass.
        if (await HashService.ComputeSha256Async(tempFile, ct) != file.Sha256)
        {
            File.Delete(tempFile);
            throw new InvalidDataException($"Empreinte SHA-256 incorrecte pour le fichier telecharge : {file.Path}");
        }

        // File.Move without overwrite fails when the target exists, so the target is deleted
        // first.
        if (File.Exists(destination))
        {
            File.Delete(destination);
        }

        File.Move(tempFile, destination);
    }


    /// <summary>
    /// Returns 0 when the file is absent, the same value the migration branch treats as a missing
    /// timestamp.
    /// </summary>
    private static long GetLastWriteTicks(string installPath, string relativePath)
    {
        var fullPath = Path.Combine(installPath, relativePath);
        return File.Exists(fullPath) ? File.GetLastWriteTimeUtc(fullPath).Ticks : 0;
    }

    /// <summary>
    /// Locked or inaccessible cache files leave the folder in place without failing the update.
    /// </summary>
    private static void RemovePlayerCache(string installPath, bool isFirstInstallation)
    {
        if (isFirstInstallation)
        {
            return;
        }

        var cachePath = Path.Combine(installPath, "Cache");
        if (!Directory.Exists(cachePath))
        {
            return;
        }

        try
        {
            Directory.Delete(cachePath, recursive: true);
        }
        catch (IOException)
        {
            // Fichiers verrouilles : le cache reste en place.
        }
        catch (UnauthorizedAccessException)
        {
            // Droits insuffisants : le cache reste en place.
        }
    }

    /// <summary>
    /// Backslashes are normalized first, so "WTF\Config.wtf" is protected and "Cache\x" is ignored;
    /// any segment starting with a dot, as in ".git/config", is also skipped.
    /// </summary>
    private static bool ShouldIgnore(string relativePath)
    {
        var normalizedPath = relativePath.Replace('\\', '/');

        return IsProtected(normalizedPath)
            || HasHiddenPathSegment(normalizedPath)
            || IgnoredRelativePaths.Any(path => string.Equals(path, normalizedPath, StringComparison.OrdinalIgnoreCase))
            || IgnoredRelativePathPrefixes.Any(prefix => normalizedPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasHiddenPathSegment(string relativePath)
    {
        return relativePath
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Any(segment => segment.StartsWith(".", StringComparison.Ordinal));
    }

    private static bool IsProtected(string relativePath)
    {
        return ProtectedRelativePaths.Any(p => string.Equals(p, relativePath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Accepts the resolved path only if it starts with the full root plus a separator: with root
    /// C:\Game, "..\GameX\a" resolves to C:\GameX\a and fails, and a path equal to the root also
    /// returns null.
    /// </summary>
    private static string? GetSafeDestinationPath(string installPath, string relativePath)
    {
        var installRoot = Path.GetFullPath(installPath);
        var destination = Path.GetFullPath(Path.Combine(installRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        var rootWithSeparator = installRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        return destination.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase)
            ? destination
            : null;
    }

    /// <summary>
    /// Files in the root take precedence: a nested file moves up, keeping its relative layout, only
    /// when nothing exists at the target, and the nested folder is then deleted with whatever is
    /// left in it.
    /// </summary>
    private static void FlattenNestedClientFolder(string installPath)
    {
        var nestedRoot = Path.Combine(installPath, "Galvator");
        if (!Directory.Exists(nestedRoot))
        {
            return;
        }

        foreach (var nestedFile in Directory.EnumerateFiles(nestedRoot, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(nestedRoot, nestedFile);
            var targetFile = Path.Combine(installPath, relative);
            var targetDir = Path.GetDirectoryName(targetFile);

            if (!string.IsNullOrEmpty(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            if (ShouldIgnore(relative) && File.Exists(targetFile))
            {
                continue;
            }

            if (!File.Exists(targetFile))
            {
                File.Move(nestedFile, targetFile);
            }
        }

        if (Directory.Exists(nestedRoot))
        {
            Directory.Delete(nestedRoot, recursive: true);
        }
    }
}
