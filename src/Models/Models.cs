/*
 * Holds the launcher's settings and patch-server data shapes for System.Text.Json.
 * ControllerConfig keeps two keyboard virtual-key codes and two gamepad button names per game
 * action. It also has static tables that list the actions, their default keys and the gamepad
 * button names, filter which keys may be captured for a binding, and turn codes into display text.
 * LauncherSettings wraps it with connection, display and launch options and a resolution table.
 * The patch classes mirror the manifest, per-file entries, delta patches, chunk hashes and the
 * launcher update record.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FreeJackLauncher.Models;

/// <summary>
/// Has no JsonPropertyName attributes, so its keys in the settings JSON are the property names as
/// shaped by the serializer options. Properties absent from the JSON keep the initializers below.
/// </summary>
public class ControllerConfig
{
    public bool ControllerEnabled { get; set; } = false;
    public int Deadzone { get; set; } = 25;

    /// <summary>
    /// Primary keyboard bindings hold Windows virtual-key codes and default to the values in
    /// DefaultVKeys; VKeyName renders them, for example 0x26 as Up and 0x53 as S.
    /// </summary>
    public int MoveUp    { get; set; } = 0x26;
    public int MoveDown  { get; set; } = 0x28;
    public int MoveLeft  { get; set; } = 0x25;
    public int MoveRight { get; set; } = 0x27;
    public int Jump         { get; set; } = 0x20;
    public int Drift        { get; set; } = 0x10;
    public int StrikeAttack { get; set; } = 0x53;
    public int SpecialSkill { get; set; } = 0x41;
    public int CameraLeft   { get; set; } = 0x51;
    public int CameraCenter { get; set; } = 0x57;
    public int CameraRight  { get; set; } = 0x45;

    /// <summary>
    /// Primary gamepad bindings store names from GamepadButtons rather than codes, and
    /// PadButtonDisplay turns them into labels.
    /// </summary>
    public string PadMoveUp       { get; set; } = "LStickUp";
    public string PadMoveDown     { get; set; } = "LStickDown";
    public string PadMoveLeft     { get; set; } = "LStickLeft";
    public string PadMoveRight    { get; set; } = "LStickRight";
    public string PadJump         { get; set; } = "A";
    public string PadDrift        { get; set; } = "LT";
    public string PadStrikeAttack { get; set; } = "B";
    public string PadSpecialSkill { get; set; } = "X";
    public string PadCameraLeft   { get; set; } = "LB";
    public string PadCameraCenter { get; set; } = "Y";
    public string PadCameraRight  { get; set; } = "RB";

    /// <summary>
    /// Secondary keyboard slots default to 0x00, which VKeyName shows as None and which IsBindable
    /// rejects, leaving zero free to mean unbound.
    /// </summary>
    public int MoveUp2    { get; set; } = 0x00;
    public int MoveDown2  { get; set; } = 0x00;
    public int MoveLeft2  { get; set; } = 0x00;
    public int MoveRight2 { get; set; } = 0x00;
    public int Jump2         { get; set; } = 0x00;
    public int Drift2        { get; set; } = 0x00;
    public int StrikeAttack2 { get; set; } = 0x00;
    public int SpecialSkill2 { get; set; } = 0x00;
    public int CameraLeft2   { get; set; } = 0x00;
    public int CameraCenter2 { get; set; } = 0x00;
    public int CameraRight2  { get; set; } = 0x00;

    /// <summary>
    /// Secondary pad slots add the D-Pad as a second movement set and RT as a second drift; the
    /// rest start as None.
    /// </summary>
    public string PadMoveUp2       { get; set; } = "DPadUp";
    public string PadMoveDown2     { get; set; } = "DPadDown";
    public string PadMoveLeft2     { get; set; } = "DPadLeft";
    public string PadMoveRight2    { get; set; } = "DPadRight";
    public string PadJump2         { get; set; } = "None";
    public string PadDrift2        { get; set; } = "RT";
    public string PadStrikeAttack2 { get; set; } = "None";
    public string PadSpecialSkill2 { get; set; } = "None";
    public string PadCameraLeft2   { get; set; } = "None";
    public string PadCameraCenter2 { get; set; } = "None";
    public string PadCameraRight2  { get; set; } = "None";

    /// <summary>
    /// None comes first, so a picker built from this array lists the unbound choice at the top.
    /// Every default pad binding above is an entry here.
    /// </summary>
    public static readonly string[] GamepadButtons =
    [
        "None",
        "A", "B", "X", "Y", "LB", "RB", "LT", "RT",
        "DPadUp", "DPadDown", "DPadLeft", "DPadRight",
        "LStickUp", "LStickDown", "LStickLeft", "LStickRight",
        "RStickUp", "RStickDown", "RStickLeft", "RStickRight",
        "Start", "Back", "LStickPress", "RStickPress"
    ];

    /// <summary>
    /// Only stick, D-Pad and stick-click names gain spaced labels; anything else, such as LB or an
    /// unknown string, is returned unchanged.
    /// </summary>
    public static string PadButtonDisplay(string btn) => btn switch
    {
        "LStickUp"   => "L-Stick Up",
        "LStickDown" => "L-Stick Down",
        "LStickLeft" => "L-Stick Left",
        "LStickRight"=> "L-Stick Right",
        "RStickUp"   => "R-Stick Up",
        "RStickDown" => "R-Stick Down",
        "RStickLeft" => "R-Stick Left",
        "RStickRight"=> "R-Stick Right",
        "DPadUp"     => "D-Pad Up",
        "DPadDown"   => "D-Pad Down",
        "DPadLeft"   => "D-Pad Left",
        "DPadRight"  => "D-Pad Right",
        "LStickPress"=> "L-Stick Click",
        "RStickPress"=> "R-Stick Click",
        _ => btn
    };

    /// <summary>
    /// Keys match the first elements of Actions and the names of the primary keyboard properties,
    /// and each value equals that property's initializer, giving one table of per-action defaults.
    /// </summary>
    public static readonly Dictionary<string, int> DefaultVKeys = new()
    {
        ["MoveUp"]     = 0x26,
        ["MoveDown"]   = 0x28,
        ["MoveLeft"]   = 0x25,
        ["MoveRight"]  = 0x27,
        ["Jump"]       = 0x20,
        ["Drift"]      = 0x10,
        ["StrikeAttack"] = 0x53,
        ["SpecialSkill"] = 0x41,
        ["CameraLeft"]   = 0x51,
        ["CameraCenter"] = 0x57,
        ["CameraRight"]  = 0x45,
    };

    /// <summary>
    /// Fixes the order of the eleven actions and pairs each property-name key with its UI label.
    /// </summary>
    public static readonly (string Key, string Label)[] Actions =
    [
        ("MoveUp",       "Move Up"),
        ("MoveDown",     "Move Down"),
        ("MoveLeft",     "Move Left"),
        ("MoveRight",    "Move Right"),
        ("Jump",         "Jump / Skill"),
        ("Drift",        "Drift"),
        ("StrikeAttack", "Strike Attack"),
        ("SpecialSkill", "Special Skill / Item"),
        ("CameraLeft",   "Camera Left"),
        ("CameraCenter", "Camera Center"),
        ("CameraRight",  "Camera Right"),
    ];

    // Precomputed at class-init: flat O(1) bind-capture validation.
    // Regions: 0x08-0x09 ctrl; 0x0D enter; 0x10-0x12 shift/ctrl/alt; 0x14 caps;
    //          0x20 space; 0x21-0x28 arrows+pgup/pgdn; 0x2D-0x2E ins/del;
    //          0x30-0x39 digits; 0x41-0x5A letters; 0x60-0x69 numpad; 0x6A-0x6F numpad ops;
    //          0x70-0x7B F1-F12; 0x90 numlock; 0x91 scrolllock; 0xA0-0xA5 L/R shift/ctrl/alt;
    //          0xBA-0xC0 OEM punct; 0xDB-0xDE OEM brackets.
    // NOT bindable: 0x01-0x07 mouse buttons, 0x1B Esc.
    private static readonly HashSet<int> BindableVKeys = BuildBindableVKeys();

    private static HashSet<int> BuildBindableVKeys()
    {
        // Scattered single keys are listed literally, and the contiguous runs are added by the
        // loops below. The 0x21-0x28 loop also takes End (0x23) and Home (0x24), as VKeyName names
        // them.
        var s = new HashSet<int>
        {
            0x08, 0x09, 0x0D,
            0x10, 0x11, 0x12, 0x14,
            0x20, 0x2D, 0x2E,
            0x6A, 0x6B, 0x6D, 0x6E, 0x6F,
            0x90, 0x91,
            0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5,
            0xBA, 0xBB, 0xBC, 0xBD, 0xBE, 0xBF, 0xC0,
            0xDB, 0xDC, 0xDD, 0xDE,
        };
        for (int vk = 0x21; vk <= 0x28; vk++) s.Add(vk); // arrows + pgup/dn
        for (int vk = 0x30; vk <= 0x39; vk++) s.Add(vk); // digit row
        for (int vk = 0x41; vk <= 0x5A; vk++) s.Add(vk); // A–Z
        for (int vk = 0x60; vk <= 0x69; vk++) s.Add(vk); // numpad digits
        for (int vk = 0x70; vk <= 0x7B; vk++) s.Add(vk); // F1–F12
        return s;
    }

    // Normalize left-specific vkeys to their generic codes.
    public static int NormalizeVKey(int vk) => vk switch
    {
        0xA0 => 0x10, // L-Shift → Shift
        0xA2 => 0x11, // L-Ctrl  → Ctrl
        0xA4 => 0x12, // L-Alt   → Alt
        _ => vk
    };

    // Returns true if vk is accepted for binding (mouse and Esc excluded).
    public static bool IsBindable(int vk) => BindableVKeys.Contains(vk);

    /// <summary>
    /// Digit and letter codes equal their ASCII characters, so the cast prints them directly.
    /// Numpad digits subtract 0x60 (0x63 gives Num3), and function keys subtract 0x70 and add one
    /// (0x7B gives F12). Left and generic modifiers share a label, Esc is named although it is not
    /// bindable, and any unlisted code falls back to two-digit hex.
    /// </summary>
    public static string VKeyName(int vk) => vk switch
    {
        0x00 => "None",
        0x08 => "Backspace",
        0x09 => "Tab",
        0x0D => "Enter",
        0x10 => "Shift",
        0x11 => "Ctrl",
        0x12 => "Alt",
        0x1B => "Esc",
        0x20 => "Space",
        0x25 => "Left",
        0x26 => "Up",
        0x27 => "Right",
        0x28 => "Down",
        0x30 or 0x31 or 0x32 or 0x33 or 0x34 or
        0x35 or 0x36 or 0x37 or 0x38 or 0x39 => ((char)vk).ToString(),
        0x41 or 0x42 or 0x43 or 0x44 or 0x45 or 0x46 or 0x47 or 0x48 or 0x49 or 0x4A or
        0x4B or 0x4C or 0x4D or 0x4E or 0x4F or 0x50 or 0x51 or 0x52 or 0x53 or 0x54 or
        0x55 or 0x56 or 0x57 or 0x58 or 0x59 or 0x5A => ((char)vk).ToString(),
        0x60 or 0x61 or 0x62 or 0x63 or 0x64 or 0x65 or 0x66 or 0x67 or 0x68 or 0x69 => $"Num{vk - 0x60}",
        0x70 or 0x71 or 0x72 or 0x73 or 0x74 or 0x75 or 0x76 or 0x77 or 0x78 or 0x79 or
        0x7A or 0x7B => $"F{vk - 0x70 + 1}",
        0x14 => "CapsLock",
        0x21 => "PgUp",
        0x22 => "PgDn",
        0x23 => "End",
        0x24 => "Home",
        0x2D => "Insert",
        0x2E => "Delete",
        0x6A => "Num*",
        0x6B => "Num+",
        0x6D => "Num-",
        0x6E => "Num.",
        0x6F => "Num/",
        0x90 => "NumLock",
        0x91 => "ScrollLock",
        0xA0 => "Shift",
        0xA1 => "R-Shift",
        0xA2 => "Ctrl",
        0xA3 => "R-Ctrl",
        0xA4 => "Alt",
        0xA5 => "R-Alt",
        0xBA => ";",
        0xBB => "=",
        0xBC => ",",
        0xBD => "-",
        0xBE => ".",
        0xBF => "/",
        0xC0 => "`",
        0xDB => "[",
        0xDC => "\\",
        0xDD => "]",
        0xDE => "'",
        _ => $"0x{vk:X2}",
    };
}

/// <summary>
/// Each property carries an explicit snake_case JSON name, so renaming a property leaves the stored
/// key unchanged; the controller key nests a whole ControllerConfig.
/// </summary>
public class LauncherSettings
{
    [JsonPropertyName("server_ip")]
    public string ServerIp { get; set; } = "203.0.113.10";

    [JsonPropertyName("server_port")]
    public int ServerPort { get; set; } = 20010;

    [JsonPropertyName("patch_url")]
    public string PatchUrl { get; set; } = "https://patch-server.example";

    [JsonPropertyName("voice_language")]
    public string VoiceLanguage { get; set; } = "ko";

    [JsonPropertyName("display_mode")]
    public int DisplayMode { get; set; } = 0;

    /// <summary>
    /// Indexes Resolutions; the default of 2 selects 1024 x 768 (Base).
    /// </summary>
    [JsonPropertyName("resolution_index")]
    public int ResolutionIndex { get; set; } = 2;

    [JsonPropertyName("upscale_filter")]
    public int UpscaleFilter { get; set; } = 0;

    [JsonPropertyName("msaa")]
    public int Msaa { get; set; } = 8;

    [JsonPropertyName("anisotropic")]
    public int Anisotropic { get; set; } = 16;

    [JsonPropertyName("after_launch")]
    public int AfterLaunch { get; set; } = 0;

    [JsonPropertyName("widescreen_experimental")]
    public bool WidescreenExperimental { get; set; } = false;

    [JsonPropertyName("controller")]
    public ControllerConfig Controller { get; set; } = new();

    /// <summary>
    /// Each row pairs a width and height with its label. ResolutionIndex refers to a row by
    /// position, so inserting or reordering rows changes which resolution a saved index means.
    /// </summary>
    public static readonly (int W, int H, string Label)[] Resolutions =
    [
        (  800,  600, "800 x 600"),
        ( 1024,  600, "1024 x 600"),
        ( 1024,  768, "1024 x 768 (Base)"),
        ( 1280,  720, "1280 x 720"),
        ( 1280,  800, "1280 x 800"),
        ( 1280,  960, "1280 x 960 (4:3)"),
        ( 1280, 1024, "1280 x 1024"),
        ( 1360,  768, "1360 x 768"),
        ( 1366,  768, "1366 x 768"),
        ( 1440,  900, "1440 x 900"),
        ( 1600,  900, "1600 x 900"),
        ( 1680, 1050, "1680 x 1050"),
        ( 1920, 1080, "1920 x 1080 (Full HD)"),
        ( 2560, 1440, "2560 x 1440 (QHD)"),
    ];
}

/// <summary>
/// manifest.json on the patch server. Launcher is null when the manifest carries no launcher
/// entry.
/// </summary>
public class PatchManifest
{
    /// <summary>
    /// Defaults to an empty list, so a manifest without a files key deserializes to zero entries
    /// instead of null.
    /// </summary>
    [JsonPropertyName("files")]
    public List<PatchFileEntry> Files { get; set; } = new();

    [JsonPropertyName("launcher")]
    public LauncherUpdate? Launcher { get; set; }
}

/// <summary>
/// One game file. Path is relative to the game folder and, without a Url, also the download path.
/// Mode is "chunked", "delta" or anything else for a full download.
/// </summary>
public class PatchFileEntry
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("hash")]
    public string Hash { get; set; } = "";

    /// <summary>
    /// Declared as long, so sizes above int.MaxValue (about 2 GiB) fit.
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("mode")]
    public string? Mode { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("chunks_url")]
    public string? ChunksUrl { get; set; }

    /// <summary>
    /// OldHash, DeltaUrl and DeltaSize describe a single delta, while Deltas can list several, each
    /// keyed by its own OldHash.
    /// </summary>
    [JsonPropertyName("old_hash")]
    public string? OldHash { get; set; }

    [JsonPropertyName("delta_url")]
    public string? DeltaUrl { get; set; }

    /// <summary>
    /// Stays 0 when the key is absent.
    /// </summary>
    [JsonPropertyName("delta_size")]
    public long DeltaSize { get; set; }

    [JsonPropertyName("deltas")]
    public List<DeltaEntry>? Deltas { get; set; }
}

/// <summary>
/// An xdelta3 patch from the file whose hash is OldHash to the entry's current version.
/// </summary>
public class DeltaEntry
{
    [JsonPropertyName("old_hash")]
    public string? OldHash { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("size")]
    public long Size { get; set; }
}

/// <summary>
/// The chunks_url document of a chunked entry: the SHA-256 of each ChunkSize slice, in order.
/// </summary>
public class ChunkManifest
{
    /// <summary>
    /// Slice i starts at byte i × ChunkSize; with a ChunkSize of 1,048,576, the hash at index 2
    /// covers the bytes from 2,097,152 onward.
    /// </summary>
    [JsonPropertyName("chunk_size")]
    public int ChunkSize { get; set; }

    [JsonPropertyName("chunks")]
    public List<string> Chunks { get; set; } = new();

    [JsonPropertyName("total_size")]
    public long TotalSize { get; set; }
}

/// <summary>
/// Both fields default to empty strings rather than null, so a launcher entry missing either key
/// still deserializes with non-null values.
/// </summary>
public class LauncherUpdate
{
    [JsonPropertyName("hash")]
    public string Hash { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";
}
