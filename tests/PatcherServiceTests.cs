/*
 * Runs PatcherService against a local PatchServer and a fresh temp game folder. The tests cover
 * fetching the manifest, finding outdated files, and patching them whole, by chunk or by xdelta3
 * delta, plus the refusals and the retry log. Each test serves its files and manifest first, then
 * fetches the manifest through FetchAsync before any other call.
 */
using System.Diagnostics;
using System.Text;
using FreeJackLauncher.Models;
using FreeJackLauncher.Services;
using static FreeJackLauncher.Tests.PatchServer;

namespace FreeJackLauncher.Tests;

public class PatcherServiceTests : IDisposable
{
    private readonly PatchServer _server = new();
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own empty game folder.
    /// </summary>
    private readonly string _game = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => _server.Dispose();

    private string Local(string path) => Path.Combine(_game, path);

    private void WriteLocal(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Local(path))!);
        File.WriteAllText(Local(path), text);
    }

    /// <summary>Serves manifest.json with these file entries and fetches it as the launcher does.</summary>
    private async Task<(PatcherService, PatchManifest)> FetchAsync(params object[] files)
    {
        // The anonymous entries serialize with their lowercase names, which the patcher reads as
        // the manifest's fields.
        _server.PutJson("manifest.json", new { files });
        var patcher = new PatcherService(_game, _server.BaseUrl);
        var manifest = await patcher.FetchManifestAsync();
        // A null manifest means the fetch failed, so the test stops here.
        Assert.NotNull(manifest);
        return (patcher, manifest);
    }

    [Fact]
    public async Task Patch_DownloadsMissingAndChangedFiles_NeverThePlayersIni_ThenNothingIsOutdated()
    {
        byte[] a = Encoding.UTF8.GetBytes("new file a"), b = Encoding.UTF8.GetBytes("new file b"), ini = Encoding.UTF8.GetBytes("[display]");
        _server.Put("Data/a.bin", a);
        _server.Put("Data/b.bin", b);
        _server.Put("Bin/proxy_settings.ini", ini);
        // b.bin exists locally with other content; a.bin does not exist at all.
        WriteLocal("Data/b.bin", "old b");
        // The ini differs from the served one, yet it must stay the player's copy.
        WriteLocal("Bin/proxy_settings.ini", "player's own");
        var (patcher, manifest) = await FetchAsync(
            new { path = "Data/a.bin", hash = Sha(a), size = a.Length },
            new { path = "Data/b.bin", hash = Sha(b), size = b.Length, mode = "full" },
            new { path = "Bin/proxy_settings.ini", hash = Sha(ini), size = ini.Length });
        using var _ = patcher;

        var outdated = await patcher.GetOutdatedFilesAsync(manifest);
        // The ini is left out despite its hash mismatch, and the order follows the manifest.
        Assert.Equal(["Data/a.bin", "Data/b.bin"], outdated.Select(e => e.Path));

        var progress = new ProgressLog<PatchProgress>();
        await patcher.DownloadFilesAsync(outdated, progress);
        Assert.Equal(a, File.ReadAllBytes(Local("Data/a.bin")));
        Assert.Equal(b, File.ReadAllBytes(Local("Data/b.bin")));
        Assert.Equal("player's own", File.ReadAllText(Local("Bin/proxy_settings.ini")));
        // File 2 of 2 reports all of b.bin's bytes.
        Assert.Contains(new PatchProgress(2, 2, "Data/b.bin", b.Length, b.Length), progress.Items);
        // Downloaded files now pass the check, so a second run has nothing to do.
        Assert.Empty(await patcher.GetOutdatedFilesAsync(manifest));
    }

    [Fact]
    public async Task HashCache_TrustsAFileWhoseSizeAndTimeAreUnchanged_RehashesATouchedOne()
    {
        WriteLocal("Data/c.bin", "same");
        // The cache is written in Bin, so the folder is made first.
        Directory.CreateDirectory(Local("Bin"));
        var (patcher, manifest) = await FetchAsync(new { path = "Data/c.bin", hash = Sha(Encoding.UTF8.GetBytes("same")) });
        using var _ = patcher;
        Assert.Empty(await patcher.GetOutdatedFilesAsync(manifest));
        Assert.True(File.Exists(Local("Bin/hash_cache.json")));

        var time = File.GetLastWriteTimeUtc(Local("Data/c.bin"));
        // Same length, different bytes, and the old write time put back, so size and time still
        // match the cache.
        File.WriteAllText(Local("Data/c.bin"), "SAME");
        File.SetLastWriteTimeUtc(Local("Data/c.bin"), time);
        // Still up to date, which shows the cached hash is used instead of reading the file.
        Assert.Empty(await patcher.GetOutdatedFilesAsync(manifest));

        File.SetLastWriteTimeUtc(Local("Data/c.bin"), time.AddMinutes(1));
        // A changed time alone forces a rehash, and the new bytes no longer match.
        Assert.Single(await patcher.GetOutdatedFilesAsync(manifest));
    }

    /// <summary>
    /// Serves Data/name as 4-byte chunks, patches a local file that holds local, and returns what
    /// the file holds then.
    /// </summary>
    private async Task<string> PatchChunkedAsync(string name, string local, string[] chunks)
    {
        var content = Encoding.UTF8.GetBytes(string.Concat(chunks));
        WriteLocal($"Data/{name}", local);
        // Chunk i is served at chunks/Data_name/i, with the Data/ prefix flattened into the folder
        // name.
        for (var i = 0; i < chunks.Length; i++)
            _server.Put($"chunks/Data_{name}/{i}", Encoding.UTF8.GetBytes(chunks[i]));
        // The chunk list's own URL ends in .chunks.json, so it never matches the "chunks/" filter
        // these tests count requests by.
        _server.PutJson($"Data/{name}.chunks.json", new
        {
            chunk_size = 4,
            chunks = chunks.Select(c => Sha(Encoding.UTF8.GetBytes(c))),
            total_size = content.Length,
        });
        var (patcher, manifest) = await FetchAsync(new
        {
            path = $"Data/{name}", hash = Sha(content), size = content.Length,
            mode = "chunked", chunks_url = $"Data/{name}.chunks.json",
        });
        using var _ = patcher;

        await patcher.DownloadFilesAsync(await patcher.GetOutdatedFilesAsync(manifest));
        return File.ReadAllText(Local($"Data/{name}"));
    }

    [Fact]
    public async Task Chunked_RewritesOnlyTheChangedChunk_AndTrimsTheFile()
    {
        // The local file has four chunks. The second differs from BBBB, and a fourth, DDDD, lies
        // beyond the 12-byte total, so one chunk is fetched and the tail is cut.
        Assert.Equal("AAAABBBBCCCC", await PatchChunkedAsync("big.bin", "AAAAXXXXCCCCDDDD", ["AAAA", "BBBB", "CCCC"]));
        // Exactly one chunk request, and it is for chunk 1.
        Assert.Single(_server.Requests, r => r.Contains("chunks/"));
        Assert.Contains("patch/chunks/Data_big.bin/1", _server.Requests);
    }

    [Fact]
    public async Task Chunked_TrimsAFileWhoseChunksAllMatch_ButWhichHasMoreOfThem()
    {
        // Both chunks match, so nothing is fetched and only the trim to 8 bytes remains.
        Assert.Equal("AAAABBBB", await PatchChunkedAsync("short.bin", "AAAABBBBCCCC", ["AAAA", "BBBB"]));
        Assert.DoesNotContain(_server.Requests, r => r.Contains("chunks/"));
    }

    [Fact]
    public async Task Delta_IsAppliedWithXdelta3()
    {
        var oldData = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Range(0, 400).Select(i => $"line {i}\n")));
        var newData = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(oldData).Replace("line 200", "LINE two hundred"));
        // PATH is split on ':', so this finds xdelta3 only on a Unix-style PATH. First throws if
        // the tool is not installed.
        var xdelta3 = Environment.GetEnvironmentVariable("PATH")!.Split(':')
            .Select(dir => Path.Combine(dir, "xdelta3")).First(File.Exists);
        File.Copy(xdelta3, Local("xdelta3"));
        var work = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(work, "old"), oldData);
        File.WriteAllBytes(Path.Combine(work, "new"), newData);
        // Encodes the delta from old to new into d. The wait ensures d is complete before it is
        // read.
        using (var encode = Process.Start(xdelta3, ["-e", "-s", Path.Combine(work, "old"), Path.Combine(work, "new"), Path.Combine(work, "d")]))
            await encode.WaitForExitAsync();
        var delta = File.ReadAllBytes(Path.Combine(work, "d"));
        _server.Put("deltas/game.dat.xd", delta);
        Directory.CreateDirectory(Local("Data"));
        File.WriteAllBytes(Local("Data/game.dat"), oldData);

        // The delta applies only to a local file whose hash is old_hash, which Data/game.dat has.
        var (patcher, manifest) = await FetchAsync(new
        {
            path = "Data/game.dat", hash = Sha(newData), size = newData.Length, mode = "delta",
            deltas = new[] { new { old_hash = Sha(oldData), url = "deltas/game.dat.xd", size = delta.Length } },
        });
        using var _ = patcher;

        await patcher.DownloadFilesAsync(await patcher.GetOutdatedFilesAsync(manifest));
        Assert.Equal(newData, File.ReadAllBytes(Local("Data/game.dat")));
        // The whole file was never requested.
        Assert.DoesNotContain("patch/Data/game.dat", _server.Requests);
        // No temporary or delta file is left beside the result.
        Assert.Equal(["game.dat"], Directory.GetFiles(Local("Data")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task Download_RefusesAWrongHash_NamesAMissingFile_AndRefusesAPathOutsideTheGame()
    {
        _server.Put("Data/bad.bin", Encoding.UTF8.GetBytes("not what the manifest says"));
        // gone.bin is listed but not served.
        var (patcher, manifest) = await FetchAsync(
            new { path = "Data/bad.bin", hash = Sha(Encoding.UTF8.GetBytes("expected")) },
            new { path = "Data/gone.bin", hash = "" });
        using var _ = patcher;

        var outdated = await patcher.GetOutdatedFilesAsync(manifest);
        // The wrong hash is refused, and the download leaves no file in Data.
        await Assert.ThrowsAsync<InvalidDataException>(() => patcher.DownloadFilesAsync([outdated[0]]));
        Assert.Empty(Directory.GetFiles(Local("Data")));

        var notFound = await Assert.ThrowsAsync<HttpRequestException>(() => patcher.DownloadFilesAsync([outdated[1]]));
        // The error names the quoted path that could not be fetched.
        Assert.Contains("'Data/gone.bin'", notFound.Message);

        manifest.Files.Add(new PatchFileEntry { Path = "../outside.bin" });
        // An entry escaping the game folder fails the outdated check itself, before any download.
        await Assert.ThrowsAsync<InvalidDataException>(() => patcher.GetOutdatedFilesAsync(manifest));
    }

    [Fact]
    public async Task Manifest_FromAnUnreachableServer_IsNullAfterTheRetry_AndLogged()
    {
        // FreePort gives a port with nothing listening, so both attempts fail.
        using var patcher = new PatcherService(_game, $"http://127.0.0.1:{FreePort()}");
        Assert.Null(await patcher.FetchManifestAsync());
        // The log is written into the game folder even though the fetch failed.
        var log = File.ReadAllText(Local("patcher_debug.log"));
        Assert.Contains("attempt 1 FAILED", log);
        Assert.Contains("attempt 2 STARTING", log);
        Assert.Contains("giving up", log);
    }
}
