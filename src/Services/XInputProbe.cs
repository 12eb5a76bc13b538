using System;
using System.Runtime.InteropServices;

namespace FreeJackLauncher.Services;

/// <summary>
/// One-shot P/Invoke into xinput1_4.dll (XInput 1.4, Windows 8.1+) to
/// read the current button state from the first connected gamepad.
///
/// Bind targets that live on an XInput pad (DPadUp, A/B/X/Y, Start,
/// LStickPress, etc.) need this path; keyboard-anchored targets are
/// handled elsewhere, so returning null here when no pad is attached
/// keeps the keyboard path intact.
/// </summary>
public static class XInputProbe
{
    /// <summary>Snapshot of one gamepad's analog inputs.</summary>
    public struct Reading
    {
        /// <summary>
        /// The field order and sizes must match XINPUT_GAMEPAD (2+1+1+4×2 = 12 bytes), because this
        /// struct is marshalled directly inside State.
        /// </summary>
        public ushort Buttons;
        public byte LeftTrigger;
        public byte RightTrigger;
        public short LX;
        public short LY;
        public short RX;
        public short RY;
    }

    /// <summary>False once the XInput DLL or its export was found missing.</summary>
    public static bool Available => !_unavailable;

    /// <summary>
    /// Returns the first state read from any connected gamepad together
    /// with the 1-based slot. Returns <c>null</c> when none are attached
    /// or the DLL is unavailable on the host (Windows &lt; 8.1, etc.).
    /// Slot 0 means "no pad attached".
    /// </summary>
    public static Reading? ReadFirst(out int slot)
    {
        slot = 0;
        // Once the DLL or its export has been found missing, it is never probed again for the life
        // of the process.
        if (_unavailable) return null;

        try
        {
            // XINPUT_STATE = { DWORD dwPacketNumber; XINPUT_GAMEPAD Gamepad; }
            // XINPUT_GAMEPAD = { WORD wButtons; BYTE bLeftTrigger;
            //                     BYTE bRightTrigger; SHORT sThumbLX;
            //                     SHORT sThumbLY; SHORT sThumbRX;
            //                     SHORT sThumbRY; }
            for (int i = 0; i < 4; i++)
            {
                // A return of 0 means success, and any other value means no pad in that slot.
                // Slots 0..3 are scanned and the first connected one wins.
                if (XInputGetState(i, out State st) == 0)
                {
                    slot = i + 1;
                    return st.Gamepad;
                }
            }
        }
        catch (DllNotFoundException) { _unavailable = true; }
        catch (EntryPointNotFoundException) { _unavailable = true; }

        return null;
    }

    /// <summary>
    /// True when the named bind target is currently held on the supplied
    /// pad state. Recognizes canonical anchor names (e.g., "DPadUp", "A",
    /// "LStickPress", "LStickUp", "LT"). Analog sticks are thresholded at
    /// <paramref name="deadzonePercent"/> (clamped to 10..95) so loose
    /// thumbs don't trigger them.
    /// </summary>
    public static bool IsHeld(Reading r, string button, int deadzonePercent)
    {
        // This is a worked example of the threshold. A deadzone of 25 gives 32767*25/100 = 8191. A
        // deadzone of 5 is clamped to 10, giving 3276. Even the largest product, 32767*95, fits in
        // an int.
        int stickThreshold = 0x7FFF * System.Math.Clamp(deadzonePercent, 10, 95) / 100;
        // Names are matched case-sensitively, and anything unrecognised returns false. A positive
        // LY or RY means the stick is pushed up.
        return button switch
        {
            "A" => (r.Buttons & 0x1000) != 0,
            "B" => (r.Buttons & 0x2000) != 0,
            "X" => (r.Buttons & 0x4000) != 0,
            "Y" => (r.Buttons & 0x8000) != 0,
            "LB" => (r.Buttons & 0x0100) != 0,
            "RB" => (r.Buttons & 0x0200) != 0,
            "LT" => r.LeftTrigger > TriggerThreshold,
            "RT" => r.RightTrigger > TriggerThreshold,
            "DPadUp" => (r.Buttons & 0x0001) != 0,
            "DPadDown" => (r.Buttons & 0x0002) != 0,
            "DPadLeft" => (r.Buttons & 0x0004) != 0,
            "DPadRight" => (r.Buttons & 0x0008) != 0,
            "Start" => (r.Buttons & 0x0010) != 0,
            "Back" => (r.Buttons & 0x0020) != 0,
            "LStickPress" => (r.Buttons & 0x0040) != 0,
            "RStickPress" => (r.Buttons & 0x0080) != 0,
            "LStickUp" => r.LY > stickThreshold,
            "LStickDown" => r.LY < -stickThreshold,
            "LStickLeft" => r.LX < -stickThreshold,
            "LStickRight" => r.LX > stickThreshold,
            "RStickUp" => r.RY > stickThreshold,
            "RStickDown" => r.RY < -stickThreshold,
            "RStickLeft" => r.RX < -stickThreshold,
            "RStickRight" => r.RX > stickThreshold,
            _ => false,
        };
    }

    /// <summary>
    /// Trigger values run from 0 to 255, and only readings above 30 count as held.
    /// </summary>
    private const int TriggerThreshold = 30;
    private static bool _unavailable;

    // XInputGetState is the one C export we need.
    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    private static extern int XInputGetState(int userIndex, out State state);

    // Layout matches Microsoft's XINPUT_STATE + XINPUT_GAMEPAD memory layout.
    private struct State
    {
        /// <summary>
        /// The 4-byte PacketNumber must come before Gamepad to match XINPUT_STATE.
        /// </summary>
        public uint PacketNumber;
        public Reading Gamepad;
    }
}
