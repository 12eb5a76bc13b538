using System.IO;
using System.Net.Http;
using System.Text.Json;
using FreeJackLauncher.Helpers;
using FreeJackLauncher.Models;

namespace FreeJackLauncher.Services;

public class PatcherService : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _gameRoot;

    public PatcherService(string gameRoot, string baseUrl)
    {
        _gameRoot = gameRoot;
        _http = FastHttpClient.Create(baseUrl);
    }

    /// <summary>
    /// Fetches manifest.json with one automatic retry. Every attempt is
    /// written to patcher_debug.log; returns null once all attempts failed.
    /// </summary>
    public async Task<PatchManifest?> FetchManifestAsync(CancellationToken ct = default)
    {
        // Two attempts in all. The filter on the first handler sends the final failure to the
        // second handler instead.
        const int maxAttempts = 2;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            var t0 = DateTime.Now;
            try
            {
                // Outer 90s ceiling per attempt.
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The timeout applies per attempt, so two timed-out attempts can take about 180
                // seconds in total.
                attemptCts.CancelAfter(TimeSpan.FromSeconds(90));

                // Log writes swallow their own errors so that a locked or read-only log cannot
                // fail the fetch.
                try { File.AppendAllText(Path.Combine(_gameRoot, "patcher_debug.log"), $"{DateTime.Now:O} FetchManifestAsync attempt {attempt} STARTING (timeout 90s)\n"); } catch {}
                using var response = await _http.GetAsync("manifest.json", attemptCts.Token);
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync(attemptCts.Token);
                try { File.AppendAllText(Path.Combine(_gameRoot, "patcher_debug.log"), $"{DateTime.Now:O} FetchManifestAsync attempt {attempt} SUCCESS in {(DateTime.Now - t0).TotalSeconds:F1}s, {json.Length} bytes\n"); } catch {}
                // Parse errors are also caught below, so a malformed manifest is retried once and
                // then yields null.
                return JsonSerializer.Deserialize<PatchManifest>(json);
            }
            catch (Exception ex) when (attempt < maxAttempts)
            {
                // Don't propagate — try once more.
                // Log both the exception and its InnerException.
                try
                {
                    var inner = ex.InnerException;
                    var innerStr = inner != null ? $"  inner: {inner.GetType().Name}: {inner.Message}" : "  (no inner)";
                    File.AppendAllText(
                        Path.Combine(_gameRoot, "patcher_debug.log"),
                        $"{DateTime.Now:O} FetchManifestAsync attempt {attempt} FAILED in {(DateTime.Now - t0).TotalSeconds:F1}s: {ex.GetType().Name}: {ex.Message}\n{innerStr}\n");
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Cancellation through ct ends up here too, so the caller gets null rather than an
                // OperationCanceledException.
                try
                {
                    File.AppendAllText(
                        Path.Combine(_gameRoot, "patcher_debug.log"),
                        $"{DateTime.Now:O} FetchManifestAsync giving up after retry for {_http.BaseAddress} in {(DateTime.Now - t0).TotalSeconds:F1}s\n{ex}\n");
                }
                catch { }
                return null;
            }
        }
        // Every loop path returns or continues, but C# still needs a return after the loop.
        return null;
    }

    /// <summary>
    /// Client-owned per-user files that must NEVER be overwritten by the
    /// patcher.
    /// </summary>
    private static readonly HashSet<string> ProtectedPlayerFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Bin/proxy_settings.ini",
    };

    /// <summary>
    /// Backslashes are normalized and case is ignored, so "bin\PROXY_SETTINGS.INI" matches as well.
    /// </summary>
    public static bool IsProtectedPlayerFile(string manifestPath)
        => ProtectedPlayerFiles.Contains(manifestPath.Replace('\\', '/'));

    /// <summary>Maps a manifest path to a full local path inside the game folder.</summary>
    private string ResolveLocalPath(string manifestPath)
    {
        // An empty game root resolves against the current directory.
        var root = Path.GetFullPath(string.IsNullOrEmpty(_gameRoot) ? "." : _gameRoot);
        var full = Path.GetFullPath(Path.Combine(root, manifestPath.Replace('/', Path.DirectorySeparatorChar)));
        var rootWithSep = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        // The trailing separator stops a sibling folder from passing the check: "C:\Game2\x" must
        // not count as inside "C:\Game".
        if (!full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Manifest path '{manifestPath}' resolves outside the game folder.");
        return full;
    }

    private Dictionary<string, CacheEntry> LoadHashCache()
    {
        try
        {
            var cachePath = Path.Combine(_gameRoot, "Bin", "hash_cache.json");
            if (!File.Exists(cachePath)) return new();
            // An unreadable or corrupt cache degrades to an empty one, which only forces every
            // present file to be re-hashed.
            return JsonSerializer.Deserialize<Dictionary<string, CacheEntry>>(File.ReadAllText(cachePath)) ?? new();
        }
        catch { return new(); }
    }

    private void SaveHashCache(Dictionary<string, CacheEntry> cache)
    {
        try
        {
            var cachePath = Path.Combine(_gameRoot, "Bin", "hash_cache.json");
            // A lost cache write costs only re-hashing on the next run.
            File.WriteAllText(cachePath, JsonSerializer.Serialize(cache));
        }
        catch { /* ignore cache write failures */ }
    }

    public async Task<List<PatchFileEntry>> GetOutdatedFilesAsync(PatchManifest manifest, CancellationToken ct = default)
    {
        var outdated = new List<PatchFileEntry>();
        var cache = LoadHashCache();
        var cacheChanged = false;

        foreach (var entry in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();

            // Never patch-overwrite files that the player owns. Treat as already-current.
            if (IsProtectedPlayerFile(entry.Path)) continue;

            // A manifest path that escapes the game folder throws here and aborts the whole scan.
            var localPath = ResolveLocalPath(entry.Path);
            if (!File.Exists(localPath))
            {
                outdated.Add(entry);
                // Drop stale cache entry if file was deleted
                if (cache.Remove(entry.Path)) cacheChanged = true;
                continue;
            }

            var info = new FileInfo(localPath);

            // Fast path: if size + mtime match the cached entry, trust it without re-hashing.
            if (cache.TryGetValue(entry.Path, out var cached)
                && cached.Size == info.Length
                && cached.MtimeTicks == info.LastWriteTimeUtc.Ticks
                && string.Equals(cached.Hash, entry.Hash, StringComparison.OrdinalIgnoreCase))
            {
                continue; // up to date, skip hashing
            }

            // Slow path: size/mtime mismatch — re-hash. This also covers the case where
            // the user touched the file (which would now have a different mtime).
            var hash = await HashHelper.ComputeSha256Async(localPath, ct);

            if (!string.Equals(hash, entry.Hash, StringComparison.OrdinalIgnoreCase))
            {
                outdated.Add(entry);
                // Removing the entry keeps a mismatching file off the fast path until it has been
                // re-verified.
                if (cache.Remove(entry.Path)) cacheChanged = true;
            }
            else
            {
                // Hash matched — record it with current size/mtime so the fast path hits next time.
                cache[entry.Path] = new CacheEntry(info.Length, info.LastWriteTimeUtc.Ticks, hash);
                cacheChanged = true;
            }
        }

        // The file is rewritten only when an entry was added or removed.
        if (cacheChanged) SaveHashCache(cache);
        return outdated;
    }

    public async Task DownloadFilesAsync(
        List<PatchFileEntry> files,
        IProgress<PatchProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Files are processed in order, and any exception stops the rest of the batch.
        for (var i = 0; i < files.Count; i++)
        {
            var entry = files[i];
            switch (entry.Mode)
            {
                case "delta":
                    await DownloadDeltaAsync(entry, i + 1, files.Count, progress, ct);
                    break;
                case "chunked":
                    await DownloadChunkedAsync(entry, i + 1, files.Count, progress, ct);
                    break;
                default:
                    await DownloadFullAsync(entry, i + 1, files.Count, progress, ct);
                    break;
            }

            // Post-download integrity check — catches partial or truncated writes.
            //
            // TRUST MODEL — hash always wins:
            //   - manifest hash present + matches  → accept
            //   - manifest hash present + mismatch → reject, caller
            //                                        surfaces an error
            //   - no manifest hash                 → no check here
            if (!string.IsNullOrEmpty(entry.Hash))
            {
                // This check runs for every mode. It is the only whole-file verification for delta
                // and chunked updates.
                var expected = entry.Hash;
                var localPath = ResolveLocalPath(entry.Path);
                if (!File.Exists(localPath))
                    throw new InvalidDataException($"Download for {entry.Path} completed but the file isn't on disk.");

                var actual = await HashHelper.ComputeSha256Async(localPath, ct);
                if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        $"Hash mismatch for {entry.Path} after {entry.Mode ?? "full"} download: " +
                        $"expected {expected}, got {actual}. Manifest and server are out of sync.");
                }
            }
        }
    }

    /// <summary>
    /// Download a delta patch and apply it using xdelta3.
    /// Falls back to full download if delta fails or xdelta3 is missing.
    /// </summary>
    private async Task DownloadDeltaAsync(
        PatchFileEntry entry,
        int current,
        int total,
        IProgress<PatchProgress>? progress,
        CancellationToken ct)
    {
        var localPath = ResolveLocalPath(entry.Path);

        // Can't do a delta if we don't have the old file
        if (!File.Exists(localPath))
        {
            await DownloadFullAsync(entry, current, total, progress, ct);
            return;
        }

        // Prefer the per-base `Deltas` list and fall back to the flat
        // OldHash/DeltaUrl fields. If none of the deltas match the local file,
        // fall through to a FULL download rather than throwing — delta bytes
        // must never be treated as a complete file.
        var candidates = new List<(string oldHash, string? url, long size)>();
        // Deltas entries are added before the flat fields, so FirstOrDefault prefers them when
        // both match the local hash.
        if (entry.Deltas != null)
            foreach (var d in entry.Deltas)
                if (!string.IsNullOrEmpty(d.OldHash) && !string.IsNullOrEmpty(d.Url))
                    candidates.Add((d.OldHash, d.Url, d.Size));
        if (!string.IsNullOrEmpty(entry.OldHash) && !string.IsNullOrEmpty(entry.DeltaUrl))
            candidates.Add((entry.OldHash, entry.DeltaUrl, entry.DeltaSize));

        if (candidates.Count == 0)
        {
            await DownloadFullAsync(entry, current, total, progress, ct);
            return;
        }

        // The local hash selects the delta whose base matches; a delta applied to the wrong base
        // would produce garbage.
        var localHash = await HashHelper.ComputeSha256Async(localPath, ct);
        var match = candidates.FirstOrDefault(c => string.Equals(c.oldHash, localHash, StringComparison.OrdinalIgnoreCase));
        // With no match, FirstOrDefault returns a default tuple, whose url is null.
        if (match.url == null)
        {
            // No delta matches this local file (corrupt/unknown base) — full download.
            await DownloadFullAsync(entry, current, total, progress, ct);
            return;
        }
        progress?.Report(new PatchProgress(current, total, $"{entry.Path} (downloading patch)", 0, match.size));
        var deltaUrl = match.url;
        // The patch and the output sit next to the target, so the final move stays on the same
        // volume.
        var deltaPath = localPath + ".xdelta";

        // Download delta file
        var deltaData = await _http.GetByteArrayAsync(deltaUrl, ct);
        await File.WriteAllBytesAsync(deltaPath, deltaData, ct);

        progress?.Report(new PatchProgress(current, total, $"{entry.Path} (applying patch)", match.size, match.size));

        // Find xdelta3 binary
        var newPath = localPath + ".new";
        var xdeltaPath = FindXdelta3();
        if (xdeltaPath == null)
        {
            // No xdelta3 available — fall back to full download
            File.Delete(deltaPath);
            await DownloadFullAsync(entry, current, total, progress, ct);
            return;
        }

        // Apply delta: xdelta3 -d -f -s old new.xdelta output
        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = xdeltaPath,
            Arguments = $"-d -f -s \"{localPath}\" \"{deltaPath}\" \"{newPath}\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
        };

        using var proc = System.Diagnostics.Process.Start(startInfo);
        if (proc != null)
        {
            await proc.WaitForExitAsync(ct);
            if (proc.ExitCode == 0)
            {
                // Success — replace old file
                File.Delete(localPath);
                File.Move(newPath, localPath);
                File.Delete(deltaPath);
                return;
            }
        }

        // Delta apply failed — clean up and fall back to full
        if (File.Exists(newPath)) File.Delete(newPath);
        File.Delete(deltaPath);
        await DownloadFullAsync(entry, current, total, progress, ct);
    }

    /// <summary>Look for xdelta3.exe in the app directory and game root.</summary>
    private string? FindXdelta3()
    {
        var searchPaths = new[]
        {
            AppDomain.CurrentDomain.BaseDirectory,  // beside the .exe (side-by-side)
            _gameRoot,                               // game root
            Path.Combine(_gameRoot, "Bin"),          // game bin
        };

        foreach (var dir in searchPaths)
        {
            if (string.IsNullOrEmpty(dir)) continue;
            // The first hit wins: the app directory beats the game root, and the game root beats
            // Bin.
            foreach (var name in new[] { "xdelta3.exe", "xdelta.exe", "xdelta3" })
            {
                var path = Path.Combine(dir, name);
                if (File.Exists(path)) return path;
            }
        }

        return null;
    }

    private async Task DownloadFullAsync(
        PatchFileEntry entry,
        int current,
        int total,
        IProgress<PatchProgress>? progress,
        CancellationToken ct)
    {
        var localPath = ResolveLocalPath(entry.Path);
        var tmpPath = localPath + ".tmp";
        var dir = Path.GetDirectoryName(localPath);
        if (dir != null) Directory.CreateDirectory(dir);

        // Use the entry's URL when given, otherwise the path relative to BaseAddress.
        var requestUri = string.IsNullOrEmpty(entry.Url) ? entry.Path : entry.Url;

        // ResponseHeadersRead streams the body instead of buffering the whole file in memory.
        using var response = await _http.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
        {
            // Build a clear, actionable error. 404s are common when the upstream
            // manifest references files not yet uploaded — surface it in a way
            // the user can report and we can act on.
            var resolved = requestUri;
            try
            {
                if (_http.BaseAddress != null)
                    resolved = new Uri(_http.BaseAddress, requestUri).ToString();
            }
            catch { /* fallback shows just the relative URI */ }

            throw new HttpRequestException(
                $"HTTP {(int)response.StatusCode} {response.ReasonPhrase} " +
                $"downloading '{entry.Path}' from {resolved}. " +
                $"The manifest lists this file but the CDN doesn't have it — " +
                $"either the upload failed or the manifest is stale.",
                inner: null,
                statusCode: response.StatusCode);
        }

        // Without a Content-Length header, progress uses the manifest size as the total.
        var totalBytes = response.Content.Headers.ContentLength ?? entry.Size;

        await using (var contentStream = await response.Content.ReadAsStreamAsync(ct))
        await using (var fileStream = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
        {
            var buffer = new byte[8192];
            long downloaded = 0;
            int read;
            while ((read = await contentStream.ReadAsync(buffer, ct)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, read), ct);
                downloaded += read;
                progress?.Report(new PatchProgress(current, total, entry.Path, downloaded, totalBytes));
            }
        }

        // The temp file is verified before touching the existing file, so a bad download never
        // replaces a working copy.
        var actualHash = await HashHelper.ComputeSha256Async(tmpPath, ct);
        if (!string.IsNullOrEmpty(entry.Hash) &&
            !string.Equals(actualHash, entry.Hash, StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(tmpPath); } catch { }
            throw new InvalidDataException(
                $"Hash mismatch for {entry.Path}: expected {entry.Hash}, got {actualHash}. " +
                $"Server file and manifest are out of sync — refusing to install.");
        }

        // File.Move without overwrite throws on an existing target.
        if (File.Exists(localPath)) File.Delete(localPath);
        File.Move(tmpPath, localPath);
    }

    private async Task DownloadChunkedAsync(
        PatchFileEntry entry,
        int current,
        int total,
        IProgress<PatchProgress>? progress,
        CancellationToken ct)
    {
        var localPath = ResolveLocalPath(entry.Path);
        var dir = Path.GetDirectoryName(localPath);
        if (dir != null) Directory.CreateDirectory(dir);

        // Download chunk manifest
        var chunksUrl = entry.ChunksUrl ?? entry.Url + ".chunks.json";
        var chunksJson = await _http.GetStringAsync(chunksUrl, ct);
        var chunkManifest = JsonSerializer.Deserialize<ChunkManifest>(chunksJson);
        // A "null" chunk manifest writes nothing. The post-download hash check then catches it if
        // the entry has a hash.
        if (chunkManifest == null) return;

        var chunkSize = chunkManifest.ChunkSize;
        var serverHashes = chunkManifest.Chunks;
        var numChunks = serverHashes.Count;
        int chunksDownloaded = 0;

        if (!File.Exists(localPath))
        {
            // No local file — download all chunks in order (no seeking needed)
            using var fs = new FileStream(localPath, FileMode.Create, FileAccess.Write);
            for (var i = 0; i < numChunks; i++)
            {
                // Path separators are flattened, so "Bin/game.dll" chunk 0 is fetched from
                // "chunks/Bin_game.dll/0".
                var chunkUrl = $"chunks/{entry.Path.Replace('/', '_')}/{i}";
                var data = await _http.GetByteArrayAsync(chunkUrl, ct);
                await fs.WriteAsync(data, ct);
                chunksDownloaded++;
                // The byte count is chunks × chunkSize, so a short final chunk can push it
                // slightly past entry.Size.
                progress?.Report(new PatchProgress(current, total,
                    $"{entry.Path} chunk {i + 1}/{numChunks}",
                    (long)chunksDownloaded * chunkSize, entry.Size));
            }
        }
        else
        {
            // Existing file — hash local chunks, only download changed ones
            var localHashes = await ComputeLocalChunkHashes(localPath, chunkSize, ct);

            var changedChunks = new List<int>();
            for (var i = 0; i < numChunks; i++)
            {
                // Indexes beyond the local chunk count mean the local file is shorter, so those
                // chunks count as changed.
                if (i >= localHashes.Count || !string.Equals(localHashes[i], serverHashes[i], StringComparison.OrdinalIgnoreCase))
                    changedChunks.Add(i);
            }

            // Returns early only if nothing changed and the file is not longer than the server's.
            // A longer file still goes on to be trimmed.
            if (changedChunks.Count == 0 && localHashes.Count <= numChunks) return; // all chunks match, nothing to trim

            progress?.Report(new PatchProgress(current, total,
                $"{entry.Path}: {changedChunks.Count}/{numChunks} chunks to update",
                0, changedChunks.Count * (long)chunkSize));

            // FileMode.Open keeps the unchanged bytes; only the listed chunks are overwritten.
            using var fs = new FileStream(localPath, FileMode.Open, FileAccess.Write, FileShare.Read);
            foreach (var i in changedChunks)
            {
                var chunkUrl = $"chunks/{entry.Path.Replace('/', '_')}/{i}";
                var data = await _http.GetByteArrayAsync(chunkUrl, ct);
                // The long cast avoids int overflow past 2 GiB. For example, chunk 3 with
                // 1,048,576-byte chunks seeks to offset 3,145,728.
                fs.Seek((long)i * chunkSize, SeekOrigin.Begin);
                await fs.WriteAsync(data, ct);
                chunksDownloaded++;
                progress?.Report(new PatchProgress(current, total,
                    $"{entry.Path} ({chunksDownloaded}/{changedChunks.Count} chunks)",
                    (long)chunksDownloaded * chunkSize, changedChunks.Count * (long)chunkSize));
            }

            // Trim file to correct size if needed
            if (chunkManifest.TotalSize < fs.Length)
                fs.SetLength(chunkManifest.TotalSize);
        }
    }

    private static async Task<List<string>> ComputeLocalChunkHashes(string path, int chunkSize, CancellationToken ct)
    {
        var hashes = new List<string>();
        var buffer = new byte[chunkSize];
        // Chunk boundaries must line up with the server's: chunk i covers bytes i×chunkSize up to
        // (i+1)×chunkSize.
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, chunkSize, useAsync: true);
        int read;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // FileStream.Read doesn't guarantee a full chunkSize per call —
            // loop until we have the whole chunk or hit EOF. Otherwise
            // comparing locally-read bytes against server chunk hashes generates
            // false mismatches on every larger file.
            var totalRead = 0;
            while (totalRead < chunkSize && (read = await fs.ReadAsync(buffer.AsMemory(totalRead, chunkSize - totalRead), ct)) > 0)
                totalRead += read;
            // Zero bytes means EOF. A short final chunk is hashed over only the bytes actually
            // read.
            if (totalRead == 0) break;
            var hash = System.Security.Cryptography.SHA256.HashData(buffer.AsSpan(0, totalRead));
            hashes.Add(Convert.ToHexStringLower(hash));
        }
        return hashes;
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Keyed by manifest path. Size and UTC mtime ticks must both match for the cached hash to be
    /// reused.
    /// </summary>
    private record CacheEntry(long Size, long MtimeTicks, string Hash);
}
