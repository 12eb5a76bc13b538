using System;
using Microsoft.Win32;

namespace FreeJackLauncher.Services;

/// <summary>
/// Two jobs at boot, in order of importance:
///
/// 1. <c>HKCU\Software\FreeJack\&lt;BUILD.TAG&gt;</c> — per-install identity.
///    Holds the canonical install path for the build, the launcher exe
///    path, version, and build tag.
///
/// 2. <c>HKCU\Software\Classes\discord-&lt;AppId&gt;</c> — Discord's URL
///    protocol registration for Ask-to-Join. Tied to the specific Discord
///    Application ID.
///
/// The launcher overwrites both keys every boot. Whichever build was
/// launched last "wins" the protocol registration.
/// </summary>
public static class RegistrationService
{
    // Build identity for the per-install registry key.
    private const string OurKeyPath         = @"Software\FreeJack\Dalvovio-2.04.36";
    private const string DiscordAppId       = "YOUR_DISCORD_APP_ID";
    private const string BuildTag           = "GK";
    private const string BuildVersion       = "2.04.36";

    /// <summary>Write both keys. Best-effort — failures are logged but don't
    /// block startup (the launcher is still useful without protocol
    /// registration, just join-by-Discord won't work).</summary>
    public static void WriteAllKeys(string gameRoot)
    {
        // Without a process path there is nothing to point the registry at, so neither key is
        // written.
        var launcherPath = Environment.ProcessPath ?? "";
        if (string.IsNullOrEmpty(launcherPath)) return;

        // Each key has its own try block, so a failure on one still lets the other be written.
        try { WriteOurKey(gameRoot, launcherPath); }
        catch (Exception ex) { Console.Error.WriteLine($"[REG] our key write failed: {ex.Message}"); }

        try { WriteDiscordUriKey(launcherPath); }
        catch (Exception ex) { Console.Error.WriteLine($"[REG] discord URI key write failed: {ex.Message}"); }
    }

    private static void WriteOurKey(string gameRoot, string launcherPath)
    {
        // Per-install identity.
        using var key = Registry.CurrentUser.CreateSubKey(OurKeyPath);
        key!.SetValue("InstallPath", gameRoot);
        key.SetValue("LauncherPath", launcherPath);
        key.SetValue("Version",      BuildVersion);
        key.SetValue("Build",        BuildTag);
    }

    private static void WriteDiscordUriKey(string launcherPath)
    {
        // Standard Windows URL-protocol scheme: HKCU\Software\Classes\<scheme>
        // with an "URL Protocol" value and a shell\open\command subtree
        // pointing at the handler executable.
        const string scheme     = "discord-" + DiscordAppId;
        const string schemePath = @"Software\Classes\" + scheme;

        using (var root = Registry.CurrentUser.CreateSubKey(schemePath))
        {
            // The default value is the scheme's display name. An empty "URL Protocol" value is
            // what marks the key as a URL handler to Windows.
            root!.SetValue("", "URL:FreeJack join protocol");
            root.SetValue("URL Protocol", "");
        }
        using (var cmdKey = Registry.CurrentUser.CreateSubKey(schemePath + @"\shell\open\command"))
        {
            // Windows substitutes the full invoked URI for %1. The quotes keep paths and URIs that
            // contain spaces as single arguments.
            cmdKey!.SetValue("", $"\"{launcherPath}\" --join \"%1\"");
        }
    }
}
