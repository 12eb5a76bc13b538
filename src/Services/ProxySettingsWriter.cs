using System;
using System.Collections.Generic;
using System.IO;
using FreeJackLauncher.Models;

namespace FreeJackLauncher.Services;

/// <summary>
/// Writes Bin/proxy_settings.ini (d3d8 proxy settings).
///
/// Coordinate spaces:
///   - LauncherSettings.DisplayMode: 0/1/2 (matching ddraw's borderless flag)
///   - proxy_settings.ini [display].borderless: 0/1/2 — same thing
///   - LauncherSettings.ResolutionIndex: 0..13 (LauncherSettings.Resolutions)
///   - proxy_settings.ini [display].width/height: actual px
///   - proxy_settings.ini [display].upscale: 1 if user picked non-native
///
/// Preserves any unmanaged sections already in the file (loose=, modding=,
/// clothing=, custom rules) so the user's hand edits don't get stomped.
/// </summary>
public static class ProxySettingsWriter
{
    // Default sections. Written only when the file doesn't already have the
    // corresponding [section] — so a manual edit on the player's disk is
    // respected and we never overwrite it.
    private const string DefaultExtraSections =
        "[loose]\r\n" +
        "loose_override=1\r\n" +
        "log_archive_lookups=0\r\n" +
        "\r\n" +
        "[clothing]\r\n" +
        "; Cross-character clothing: special chars (sc##) wear base char (ma##/wa##) outfits.\r\n" +
        "; scNN=base_sex,base_char  (sex 1=male, 2=female; char 1 or 2)\r\n" +
        "; Removing this section makes the proxy fall back to its built-in hardcoded\r\n" +
        "; map — same values as below — so it's safe to delete if you want defaults.\r\n" +
        "enabled=1\r\n" +
        "sc01=2,2\r\n" +
        "sc02=2,1\r\n" +
        "sc03=1,2\r\n" +
        "sc04=2,1\r\n" +
        "sc05=2,1\r\n" +
        "sc06=1,1\r\n" +
        "sc07=1,1\r\n" +
        "\r\n" +
        "[modding]\r\n" +
        "log_d3d_state=0";

    public static void Write(string gameRoot, LauncherSettings settings)
    {
        string path = Path.Combine(gameRoot, "Bin", "proxy_settings.ini");
        // An out-of-range saved index is clamped rather than allowed to throw. With 14 entries,
        // an index of 20 uses entry 13 and -1 uses entry 0.
        var (w, h, _) = LauncherSettings.Resolutions[Math.Clamp(
            settings.ResolutionIndex, 0, LauncherSettings.Resolutions.Length - 1)];
        // Only 1024x768 counts as native, so it writes upscale=0. Any other size, such as
        // 1280x960, writes upscale=1.
        bool upscale = w != 1024 || h != 768;

        // Read existing file's unmanaged sections so we don't clobber user
        // edits or other tools' sections.
        string unmanaged = ReadUnmanagedSections(path, out var existingSections);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("[display]");
        sb.AppendLine($"width={w}");
        sb.AppendLine($"height={h}");
        sb.AppendLine($"upscale={(upscale ? 1 : 0)}");
        sb.AppendLine($"borderless={settings.DisplayMode}");
        sb.AppendLine($"widescreen={(settings.WidescreenExperimental ? 1 : 0)}");
        sb.AppendLine();
        sb.AppendLine("[graphics]");
        sb.AppendLine($"msaa={settings.Msaa}");
        sb.AppendLine($"anisotropic={settings.Anisotropic}");
        sb.AppendLine($"upscale_filter={settings.UpscaleFilter}");
        sb.AppendLine();
        // [audio] — jp routes every supported char's voice to the JP variant;
        // ko keeps the OG voice. Empty / unknown values fall back to ko.
        sb.AppendLine("[audio]");
        string lang = settings.VoiceLanguage;
        // The set ignores case, so "JP" is accepted here and written as "jp" two lines below.
        if (string.IsNullOrEmpty(lang) || !ValidVoiceLangs.Contains(lang)) lang = "ko";
        sb.AppendLine("; voice_lang = ko (OG Korean) or jp (route per-char voices to JP variants).");
        sb.AppendLine($"voice_lang={lang.ToLowerInvariant()}");
        sb.AppendLine();

        // Append unmanaged sections (preserved verbatim).
        sb.Append(unmanaged);

        // Append the canonical default sections only if the user's file
        // didn't already contain a [loose], [clothing], or [modding] section.
        // Match-by-section-name so a manual edit anywhere in the file counts.
        bool hasLoose   = existingSections.Contains("loose");
        bool hasClothing = existingSections.Contains("clothing");
        bool hasModding = existingSections.Contains("modding");
        // Default sections are only considered when at least one of the three is missing.
        if (!(hasLoose && hasClothing && hasModding))
        {
            // Split the default-block string into individual sections so
            // we can decide which ones are missing.
            foreach (var (name, body) in EnumerateDefaultSections())
            {
                // Default names are lowercased and the seen set ignores case, so a "[Loose]"
                // header on disk still counts as present.
                if (existingSections.Contains(name)) continue;
                sb.Append(body);
            }
        }

        // The whole file is replaced. Managed sections come first, then the preserved sections in
        // their original order, then any missing defaults.
        File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// Parse DefaultExtraSections into (sectionName, fullSectionText) tuples
    /// so the caller can skip sections the user already has.
    /// </summary>
    private static IEnumerable<(string Name, string Body)> EnumerateDefaultSections()
    {
        // The constant uses CRLF, so it is split on '\n' and the trailing '\r' is trimmed. The
        // last line has no newline, but AppendLine supplies one.
        var lines = DefaultExtraSections.Split('\n');
        var current = new System.Text.StringBuilder();
        string? currentName = null;
        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd('\r');
            string trimmed = line.TrimStart();
            if (trimmed.StartsWith('[') && trimmed.Contains(']'))
            {
                // A header closes the previous section. The blank line before it therefore ends up
                // at the tail of the previous body.
                if (currentName != null) yield return (currentName, current.ToString());
                current.Clear();
                int endIdx = trimmed.IndexOf(']');
                currentName = trimmed.Substring(1, endIdx - 1).Trim().ToLowerInvariant();
            }
            current.AppendLine(line);
        }
        if (currentName != null) yield return (currentName, current.ToString());
    }

    /// <summary>
    /// Read the existing file's sections that we DON'T manage
    /// (everything except display/graphics/audio), preserve them
    /// verbatim, and report which section names were already present
    /// so the caller can decide whether to layer in the defaults.
    /// </summary>
    private static string ReadUnmanagedSections(string path, out HashSet<string> sectionsSeen)
    {
        // Both lookups on this set ignore case. If there is no file, the set stays empty and every
        // default section gets appended.
        sectionsSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return string.Empty;

        var sb = new System.Text.StringBuilder();
        bool inUnmanaged = false;

        foreach (var rawLine in File.ReadAllLines(path))
        {
            // Only the header test uses the trimmed copy. The untrimmed rawLine is what gets
            // preserved.
            string line = rawLine.TrimStart();
            if (line.StartsWith('[') && line.Contains(']'))
            {
                int endIdx = line.IndexOf(']');
                string sectionName = line.Substring(1, endIdx - 1).Trim();
                sectionsSeen.Add(sectionName);
                // Lines before the first header are dropped because inUnmanaged starts false.
                // Every managed section is dropped as well, since it is regenerated.
                inUnmanaged = !ManagedSections.Contains(sectionName);
            }
            if (inUnmanaged)
                sb.AppendLine(rawLine);
        }

        return sb.ToString();
    }

    private static readonly HashSet<string> ManagedSections = new(StringComparer.OrdinalIgnoreCase)
    {
        "display", "graphics", "audio"
    };

    // Voice routing values. Anything outside this set falls back to "ko" so
    // a stale settings.json from a prior build can't break the proxy parse.
    private static readonly HashSet<string> ValidVoiceLangs = new(StringComparer.OrdinalIgnoreCase)
    {
        "ko", "jp"
    };
}
