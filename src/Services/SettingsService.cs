using System.IO;
using System.Text.Json;
using FreeJackLauncher.Models;

namespace FreeJackLauncher.Services;

public static class SettingsService
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Hardcoded IP migrations: when any launcher build loads a stored
    /// ServerIp that matches a key here, it silently swaps it for the
    /// mapped value and persists. Lets prior releases auto-migrate to
    /// the new server without requiring the player to delete their
    /// launcher_settings.json. Do NOT remove old keys — they're the
    /// load-bearing migrations for players who never re-launched.
    /// </summary>
    private static readonly (string OldIp, string NewIp)[] ServerIpMigrations =
    {
        ("203.0.113.10", "203.0.113.20"),
    };

    /// <summary>
    /// Same auto-migrate idea for PatchUrl. Players who never updated their
    /// launcher_settings.json after the server host rename keep the old
    /// hostname pinned — this map lets the launcher follow the rename
    /// automatically.
    /// </summary>
    private static readonly (string OldUrl, string NewUrl)[] PatchUrlMigrations =
    {
        ("https://old-patch.example", "https://patch.example"),
    };

    public static string GetSettingsPath(string gameRoot)
        => Path.Combine(gameRoot, "launcher_settings.json");

    public static LauncherSettings Load(string gameRoot)
    {
        string path = GetSettingsPath(gameRoot);
        // Defaults are returned here without being saved, so no file is created on first run.
        if (!File.Exists(path))
            return new LauncherSettings();

        LauncherSettings s;
        try
        {
            string json = File.ReadAllText(path);
            s = JsonSerializer.Deserialize<LauncherSettings>(json, JsonOpts) ?? new LauncherSettings();
        }
        catch
        {
            // Unreadable or invalid JSON also yields defaults, and the bad file stays on disk
            // untouched.
            return new LauncherSettings();
        }

        // Apply hardcoded migrations and persist immediately so the
        // player's JSON reflects the new defaults on next run.
        bool migrated = false;
        foreach (var (oldIp, newIp) in ServerIpMigrations)
        {
            // The match is exact and case-sensitive, and only one pair applies per load. With A→B
            // listed before B→C, an "A" becomes "B" on this load and "C" on the next.
            if (s.ServerIp == oldIp)
            {
                s.ServerIp = newIp;
                migrated = true;
                break;
            }
        }
        foreach (var (oldUrl, newUrl) in PatchUrlMigrations)
        {
            if (s.PatchUrl == oldUrl)
            {
                s.PatchUrl = newUrl;
                migrated = true;
                break;
            }
        }
        // If the save fails, the migrated values are still returned, and the migration simply runs
        // again on the next load.
        if (migrated) { try { Save(gameRoot, s); } catch { /* best-effort */ } }

        return s;
    }

    public static void Save(string gameRoot, LauncherSettings settings)
    {
        string path = GetSettingsPath(gameRoot);
        string json = JsonSerializer.Serialize(settings, JsonOpts);
        File.WriteAllText(path, json);
    }
}
