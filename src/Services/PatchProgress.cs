/*
 * Immutable progress snapshot for patching: file position among the total, a display label, and
 * byte counts so far and expected.
 */
namespace FreeJackLauncher.Services;

public record PatchProgress(
    int Current,
    int Total,
    string FileName,
    long BytesDownloaded,
    long BytesTotal);
