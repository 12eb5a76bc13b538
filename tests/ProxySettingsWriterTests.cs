/*
 * Writes proxy_settings.ini into a temp game's Bin folder and reads it back. The tests check the
 * managed sections' values and order, the default sections, and what survives from a player's
 * existing file.
 */
using FreeJackLauncher.Models;
using FreeJackLauncher.Services;

namespace FreeJackLauncher.Tests;

public class ProxySettingsWriterTests
{
    private readonly string _game = Directory.CreateTempSubdirectory().FullName;
    private string Ini => Path.Combine(_game, "Bin", "proxy_settings.ini");

    /// <summary>
    /// Bin exists in every test, as MainViewModel requires before it calls the writer.
    /// </summary>
    public ProxySettingsWriterTests() => Directory.CreateDirectory(Path.Combine(_game, "Bin"));

    private string[] WriteAndReadLines(LauncherSettings settings)
    {
        ProxySettingsWriter.Write(_game, settings);
        return File.ReadAllLines(Ini);
    }

    [Fact]
    public void Write_WithoutAFile_WritesTheSettingsAndTheDefaultSections()
    {
        var lines = WriteAndReadLines(new LauncherSettings
        {
            DisplayMode = 2, ResolutionIndex = 12, Msaa = 4, Anisotropic = 2, UpscaleFilter = 1,
            WidescreenExperimental = true, VoiceLanguage = "ko",
        });

        // The managed sections come first in a fixed order, with a blank line between them. Index
        // 12 writes 1920 by 1080, DisplayMode lands in borderless, and the flag is written as
        // widescreen=1.
        Assert.Equal(
            ["[display]", "width=1920", "height=1080", "upscale=1", "borderless=2", "widescreen=1", "",
             "[graphics]", "msaa=4", "anisotropic=2", "upscale_filter=1", "",
             "[audio]"],
            lines.Take(13));
        Assert.Contains("voice_lang=ko", lines);
        // After the three managed sections come exactly these three default sections.
        Assert.Equal(["[loose]", "[clothing]", "[modding]"], lines.Where(l => l.StartsWith('[')).Skip(3));
        Assert.Contains("sc07=1,1", lines);
    }

    [Fact]
    public void Write_KeepsThePlayersSections_AddsNoSecondLoose_AndRegeneratesTheManagedOnes()
    {
        // A player file with a stale managed section, their own section and a capitalised Loose.
        File.WriteAllLines(Ini,
        [
            "[display]", "width=1",
            "[MyMod]", "speed=3",
            "[Loose]", "loose_override=0",
            "[audio]", "voice_lang=xx",
        ]);

        var lines = WriteAndReadLines(new LauncherSettings());

        // The player's sections follow the managed ones. [Loose] counts as the loose section
        // whatever its case, so no [loose] is added.
        Assert.Equal(["[display]", "[graphics]", "[audio]", "[MyMod]", "[Loose]", "[clothing]", "[modding]"],
            lines.Where(l => l.StartsWith('[')));
        Assert.Contains("speed=3", lines);
        Assert.Contains("loose_override=0", lines);
        // Old managed values are dropped, not merged.
        Assert.DoesNotContain("width=1", lines);
        Assert.DoesNotContain("voice_lang=xx", lines);
    }

    /// <summary>
    /// An index of 99 clamps to the widest entry and 0 gives 800. An unknown language falls back to
    /// ko, and JP is written as jp.
    /// </summary>
    [Theory]
    [InlineData(99, "fr", "width=2560", "voice_lang=ko")]
    [InlineData(0, "JP", "width=800", "voice_lang=jp")]
    public void Write_ClampsTheResolutionIndex_AndChecksTheVoiceLanguage(int index, string voice, string width, string voiceLine)
    {
        var lines = WriteAndReadLines(new LauncherSettings { ResolutionIndex = index, VoiceLanguage = voice });
        Assert.Contains(width, lines);
        Assert.Contains(voiceLine, lines);
    }
}
