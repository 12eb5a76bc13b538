/*
 * Loads and saves launcher_settings.json in a temp game folder. The tests cover migration of old
 * values, defaults for a missing or broken file, and a round trip of the controller bindings.
 */
using FreeJackLauncher.Models;
using FreeJackLauncher.Services;

namespace FreeJackLauncher.Tests;

public class SettingsServiceTests
{
    private readonly string _game = Directory.CreateTempSubdirectory().FullName;
    private string SettingsFile => Path.Combine(_game, "launcher_settings.json");

    [Fact]
    public void Load_MigratesAStoredOldServerIpAndPatchUrl_AndSavesTheNewValues()
    {
        File.WriteAllText(SettingsFile,
            """{ "server_ip": "203.0.113.10", "patch_url": "https://old-patch.example", "server_port": 1234 }""");

        // The stored server IP and patch URL are replaced by new ones while the port is kept, and
        // the new values are written straight back to disk.
        var settings = SettingsService.Load(_game);

        Assert.Equal(("203.0.113.20", "https://patch.example", 1234), (settings.ServerIp, settings.PatchUrl, settings.ServerPort));
        var onDisk = File.ReadAllText(SettingsFile);
        Assert.Contains("\"203.0.113.20\"", onDisk);
        Assert.Contains("\"https://patch.example\"", onDisk);
    }

    [Fact]
    public void Load_GivesDefaults_CreatingNoFileWhenMissing_AndLeavingBrokenJsonAsItWas()
    {
        var defaults = new LauncherSettings();
        Assert.Equal(defaults.PatchUrl, SettingsService.Load(_game).PatchUrl);
        // A missing file gives defaults without creating one.
        Assert.False(File.Exists(SettingsFile));

        File.WriteAllText(SettingsFile, "{ \"server_ip\": ");
        Assert.Equal(defaults.ServerIp, SettingsService.Load(_game).ServerIp);
        // Broken JSON gives defaults and is not overwritten.
        Assert.Equal("{ \"server_ip\": ", File.ReadAllText(SettingsFile));
    }

    [Fact]
    public void Save_StoresTheControllerBindings_ThatLoadBringsBack()
    {
        var settings = new LauncherSettings();
        settings.Controller.Jump = 0x4A;
        settings.Controller.PadJump2 = "RB";
        settings.Controller.ControllerEnabled = true;
        SettingsService.Save(_game, settings);

        // Reloading returns the changed key, the second pad button and the enabled flag.
        var loaded = SettingsService.Load(_game).Controller;
        Assert.Equal((0x4A, "RB", true), (loaded.Jump, loaded.PadJump2, loaded.ControllerEnabled));
    }
}
