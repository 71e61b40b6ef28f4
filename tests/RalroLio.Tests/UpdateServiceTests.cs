/*
 * Drives `UpdateService` against a loopback `TestServer` and a temp install folder. The tests
 * cover a first install and the recheck that follows, downloading a locally changed file again,
 * skipped and rejected manifest paths, failures from a bad hash or HTTP errors, and reading news
 * cards from a page. xUnit builds a new instance for each test, so every test gets its own server,
 * `HttpClient` and folder, and `Dispose` releases them.
 */
using System.Text.Json;
using RalroLio.Services;

namespace RalroLio.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    private readonly TestServer _server = new();
    private readonly HttpClient _http = new();
    private readonly UpdateService _updateService;
    private readonly string _installPath = Path.Combine(Path.GetTempPath(), "ralrolio-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A `Progress` with no handler attached, so progress reports go nowhere.
    /// </summary>
    private readonly Progress<UpdateProgress> _progress = new();

    public UpdateServiceTests()
    {
        _updateService = new UpdateService(_http);
    }

    [Fact]
    public async Task Play_downloads_the_client_then_finds_it_up_to_date()
    {
        var served = _server.ServeFiles(("Galvator.exe", "client"), ("Data/patch-1.mpq", "patch data"));
        // The manifest is serialized with web defaults (camelCase) and served as the body of
        // `manifest.php`.
        _server.Serve("launcher/manifest.php", JsonSerializer.Serialize(served, new JsonSerializerOptions(JsonSerializerDefaults.Web)));

        var manifest = await _updateService.GetManifestAsync(_server.BaseUrl + "launcher/manifest.php", CancellationToken.None);
        // A `true` result means files were fetched into the empty install folder.
        Assert.True(await _updateService.CheckAndUpdateAsync(manifest, _installPath, _progress, CancellationToken.None));

        Assert.Equal("client", File.ReadAllText(Path.Combine(_installPath, "Galvator.exe")));
        Assert.Equal("patch data", File.ReadAllText(Path.Combine(_installPath, "Data", "patch-1.mpq")));
        // The saved state in the install folder must list both manifest files.
        Assert.Equal(2, ConfigService.LoadState(_installPath)!.Files.Count);

        // The second check must return `false` without a single new HTTP request, so the decision
        // rests on local files and saved state alone.
        var requests = _server.Requests.Count;
        Assert.False(await _updateService.CheckAndUpdateAsync(manifest, _installPath, _progress, CancellationToken.None));
        Assert.Equal(requests, _server.Requests.Count);
    }

    [Fact]
    public async Task Changed_file_is_downloaded_again_and_cache_is_cleared_only_after_first_installation()
    {
        var manifest = _server.ServeFiles(("Data/patch-1.mpq", "patch data"));
        // A `Cache` folder that exists before the first install must survive it; the assertion
        // after the call checks this.
        Directory.CreateDirectory(Path.Combine(_installPath, "Cache"));
        Assert.True(await _updateService.CheckAndUpdateAsync(manifest, _installPath, _progress, CancellationToken.None));
        Assert.True(Directory.Exists(Path.Combine(_installPath, "Cache")));

        var localFile = Path.Combine(_installPath, "Data", "patch-1.mpq");
        File.WriteAllText(localFile, "PATCH DATA");
        // Different content plus a later write time make the file differ from the saved state,
        // which should trigger a new download.
        File.SetLastWriteTimeUtc(localFile, DateTime.UtcNow.AddMinutes(1));
        Assert.True(await _updateService.CheckAndUpdateAsync(manifest, _installPath, _progress, CancellationToken.None));

        Assert.Equal("patch data", File.ReadAllText(localFile));
        // `Cache` is removed on this later update, unlike on the first installation.
        Assert.False(Directory.Exists(Path.Combine(_installPath, "Cache")));
    }

    [Fact]
    public async Task Protected_and_ignored_paths_are_never_downloaded_and_nested_client_folder_is_flattened()
    {
        // The `WTF`, `Cache` and `Logs` paths and a dot-named segment are all expected to be
        // skipped, which the empty `Requests` list confirms.
        var manifest = _server.ServeFiles(("WTF/Config.wtf", "a"), ("Cache/a.wdb", "b"), ("Logs/a.log", "c"), ("Data/.hidden/a", "d"));
        // A client nested in a `Galvator` subfolder is expected to be moved up into the install
        // root, and the subfolder removed.
        Directory.CreateDirectory(Path.Combine(_installPath, "Galvator", "Data"));
        File.WriteAllText(Path.Combine(_installPath, "Galvator", "Data", "common.mpq"), "common");

        // Returns `false` because every manifest entry was skipped and nothing was downloaded.
        Assert.False(await _updateService.CheckAndUpdateAsync(manifest, _installPath, _progress, CancellationToken.None));

        Assert.Empty(_server.Requests);
        Assert.Equal("common", File.ReadAllText(Path.Combine(_installPath, "Data", "common.mpq")));
        Assert.False(Directory.Exists(Path.Combine(_installPath, "Galvator")));
    }

    [Fact]
    public async Task Bad_hash_escaping_path_and_manifest_http_error_throw()
    {
        var badHash = _server.ServeFiles(("Galvator.exe", "client"));
        // The hash is swapped for the hash of `other`, so the downloaded `client` bytes fail the
        // check.
        badHash.Files[0].Sha256 = TestServer.Sha256("other");
        await Assert.ThrowsAsync<InvalidDataException>(() => _updateService.CheckAndUpdateAsync(badHash, _installPath, _progress, CancellationToken.None));
        // After the hash failure, no file of any kind may remain in the install folder.
        Assert.Empty(Directory.GetFiles(_installPath, "*", SearchOption.AllDirectories));

        // A "../" segment counts as hidden and is skipped; a rooted path reaches the destination check.
        var escapedPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "escaped.txt");
        // The rooted path lies under a fresh GUID temp folder; the assertion after the call checks
        // that no file was written there.
        var escaping = _server.ServeFiles(("../escaped.txt", "x"), (escapedPath, "x"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _updateService.CheckAndUpdateAsync(escaping, _installPath, _progress, CancellationToken.None));
        Assert.False(File.Exists(escapedPath));

        // A 404 for the manifest must surface as an `HttpRequestException`.
        await Assert.ThrowsAsync<HttpRequestException>(() => _updateService.GetManifestAsync(_server.BaseUrl + "missing.php", CancellationToken.None));
    }

    [Fact]
    public async Task News_gives_three_cards_with_article_link_plain_summary_and_date()
    {
        // Builds one card of the news page: an optional opening link, an image, a `time` with a
        // `datetime` attribute, and a summary paragraph.
        string Card(string link, string date, string summary) =>
            $"""<div class="card bg-dark">{link}<img src="https://game-site.example/img/{date}.jpg"><div class="card-body"><time datetime="{date}">x</time><div class="article-content"><p>{summary}</p></div></div></div>""";
        // Five cards are served: the first has no link and is expected to be dropped, and of the
        // remaining four only the first three are kept.
        _server.Serve("news/", string.Concat(
            Card(string.Empty, "2026-01-01", "No link"),
            Card("""<a href="https://game-portal.example/news/view/1">""", "2026-11-05T10:00:00", "Patch &amp; <b>fixes</b>\n  today"),
            Card("""<a href="https://game-portal.example/news/view/2">""", "2026-10-01", "Second"),
            Card("""<a href="https://game-portal.example/news/view/3">""", "2026-09-01", "Third"),
            Card("""<a href="https://game-portal.example/news/view/4">""", "2026-08-01", "Fourth")));

        var news = await _updateService.GetNewsAsync(_server.BaseUrl + "news/", CancellationToken.None);

        // The summary is decoded, stripped of tags and whitespace-collapsed: `Patch &amp;
        // <b>fixes</b>\n  today` becomes `Patch & fixes today`.
        Assert.Equal(["Patch & fixes today", "Second", "Third"], news.Select(item => item.Summary));
        // The `datetime` value with a time part is expected to show as a two-digit day, a short
        // month name and a four-digit year.
        Assert.Equal("05 Nov 2026", news[0].PublishedAt);
        Assert.Equal("https://game-portal.example/news/view/1", news[0].ArticleUrl);
    }

    public void Dispose()
    {
        _server.Dispose();
        _http.Dispose();
        // The install folder exists only if the test created it, so it is checked before deletion.
        if (Directory.Exists(_installPath))
        {
            Directory.Delete(_installPath, recursive: true);
        }
    }
}
