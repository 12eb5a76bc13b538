using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using FreeJackLauncher.Helpers;
using FreeJackLauncher.Models;

namespace FreeJackLauncher.Services;

/// <summary>
/// Self-update for FreeJackLauncher.exe.
///
/// Flow:
///   1. The manifest carries a launcher hash
///   2. SelfUpdateService checks whether the running EXE matches it
///   3. If not, download to FreeJackLauncher.new.exe, write a tiny swap
///      script, exec it, and exit the current process. The swap script
///      waits briefly, replaces the old EXE, and relaunches.
///
/// CMD's MOVE handles cross-volume cases with a copy-then-delete fallback.
/// </summary>
public static class SelfUpdateService
{
    /// <summary>
    /// True if the running EXE does NOT match the manifest hash (an update
    /// is needed). False otherwise.
    /// </summary>
    public static async Task<bool> CheckAsync(LauncherUpdate update, CancellationToken ct = default)
    {
        // A manifest without a hash never reports an update, so it cannot trigger ApplyAsync
        // through this check.
        if (update is null || string.IsNullOrEmpty(update.Hash)) return false;
        var exePath = Environment.ProcessPath;
        if (exePath is null || !File.Exists(exePath)) return false;

        var localHash = await HashHelper.ComputeSha256Async(exePath, ct);
        // The comparison ignores case, so uppercase and lowercase hex digests compare equal.
        return !string.Equals(localHash, update.Hash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Snapshot of download progress, surfaced to the WPF window.</summary>
    public readonly record struct DownloadProgress(long BytesDownloaded, long? TotalBytes);

    /// <summary>
    /// Download the new EXE next to the current one, verify hash, then spawn
    /// a hidden CMD that swaps + relaunches, and exit the current process.
    /// </summary>
    /// <param name="progress">
    /// Optional callback fired every ~256 KB with bytes downloaded and the
    /// total content length (null when the server doesn't send
    /// Content-Length).
    /// </param>
    public static async Task ApplyAsync(
        string baseUrl, LauncherUpdate update,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Unlike CheckAsync, which returns false, this throws, because the download could not be
        // verified.
        if (string.IsNullOrEmpty(update.Hash))
            throw new InvalidDataException(
                "Launcher self-update aborted: manifest carries no launcher hash to verify the download against.");

        var myPath     = Environment.ProcessPath!;
        var myDir      = Path.GetDirectoryName(myPath)!;
        var newPath    = Path.Combine(myDir, "FreeJackLauncher.new.exe");
        var cmdPath    = Path.Combine(myDir, "_update.cmd");

        using var http = FastHttpClient.Create(baseUrl);

        // An empty Url falls back to the default file name, resolved against baseUrl.
        var urlPath = string.IsNullOrEmpty(update.Url) ? "FreeJackLauncher.exe" : update.Url;
        // ResponseHeadersRead streams the body instead of buffering it all, which is what lets
        // progress be reported during the download.
        using var response = await http.GetAsync(urlPath, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        long? total = response.Content.Headers.ContentLength;

        await using (var src = await response.Content.ReadAsStreamAsync(ct))
        await using (var fs  = new FileStream(newPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var buffer = new byte[81920]; // 80 KB
            long downloaded = 0;
            long lastReported = -1;
            int read;
            while ((read = await src.ReadAsync(buffer, ct)) > 0)
            {
                await fs.WriteAsync(buffer.AsMemory(0, read), ct);
                downloaded += read;

                // Throttle progress callbacks: ~256 KB cadence keeps the bar
                // visibly moving without flooding the UI thread.
                if (progress != null && (downloaded - lastReported >= (1 << 18) || downloaded == total))
                {
                    // 1 << 18 is 262,144 bytes, so with 81,920-byte reads a report fires about
                    // every fourth read. When total is null, downloaded == total is never true,
                    // and the final bytes may go unreported.
                    progress.Report(new DownloadProgress(downloaded, total));
                    lastReported = downloaded;
                }
            }
            // The file is closed explicitly so its data is flushed and the handle released before
            // the hash pass reopens it. The await using would only dispose it after this block.
            fs.Close();

            // Hash-verify BEFORE handing off to the external swap CMD. If
            // the bytes don't match the manifest, delete the .new.exe and
            // throw — the existing installed launcher stays in place.
            var localHash = await HashHelper.ComputeSha256Async(newPath, ct);
            if (!string.Equals(localHash, update.Hash, StringComparison.OrdinalIgnoreCase))
            {
                // Any delete failure is swallowed so the hash-mismatch exception is the one that
                // surfaces.
                try { File.Delete(newPath); } catch { /* best-effort cleanup */ }
                throw new InvalidDataException(
                    $"Launcher self-update aborted: server file hash {localHash} " +
                    $"does not match manifest hash {update.Hash}. " +
                    $"Manifest is out of sync with deployed FreeJackLauncher.exe on the patch server.");
            }
        }

        // Script body. We deliberately use the EXE's actual filename inside
        // the script. After an initial settle the move is retried, so slow
        // handle release or AV scanners don't break the swap.
        var exeName = Path.GetFileName(myPath);
        // The script uses bare file names, so it depends on WorkingDirectory being myDir. The
        // final del "%~f0" removes the script itself.
        var script =
            "@echo off\r\n" +
            "setlocal\r\n" +
            $"set TARGET={exeName}\r\n" +
            "set SRC=FreeJackLauncher.new.exe\r\n" +
            "rem Wait initial settle so the parent process exits cleanly.\r\n" +
            "timeout /t 2 /nobreak >nul\r\n" +
            "rem Retry the move for up to 30 seconds. Each failed attempt\r\n" +
            "rem waits 1s and tries again — handles slow handle release,\r\n" +
            "rem AV scanners, etc. We can't `start` the launcher until the\r\n" +
            "rem new bytes are actually in place or we'll loop forever.\r\n" +
            "set /a TRIES=0\r\n" +
            ":movetry\r\n" +
            "move /Y \"%SRC%\" \"%TARGET%\" >nul 2>&1\r\n" +
            "if exist \"%SRC%\" (\r\n" +
            "    set /a TRIES+=1\r\n" +
            "    if %TRIES% LSS 30 (\r\n" +
            "        timeout /t 1 /nobreak >nul\r\n" +
            "        goto movetry\r\n" +
            "    )\r\n" +
            "    rem Gave up — leave the .new.exe in place so a human can\r\n" +
            "    rem rename it manually. Don't relaunch the stale EXE.\r\n" +
            "    exit /b 1\r\n" +
            ")\r\n" +
            "start \"\" \"%TARGET%\"\r\n" +
            "del \"%~f0\"";
        File.WriteAllText(cmdPath, script);

        // Spawn detached + hidden. The script handles its own clean-up.
        var psi = new ProcessStartInfo
        {
            FileName         = cmdPath,
            WorkingDirectory = myDir,
            WindowStyle      = ProcessWindowStyle.Hidden,
            UseShellExecute  = true,
        };
        // UseShellExecute must stay true for a .cmd to launch through the shell and for the Hidden
        // window style to apply.
        Process.Start(psi);

        // Exit the current process so the file is unlocked when cmd runs `move`.
        Environment.Exit(0);
    }
}
