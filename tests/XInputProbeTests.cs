/*
 * Checks how XInputProbe decides a button or axis is held, and what ReadFirst reports when XInput
 * is absent.
 */
using FreeJackLauncher.Services;

namespace FreeJackLauncher.Tests;

public class XInputProbeTests
{
    [Fact]
    public void IsHeld_ReadsButtons_AndThresholdsTriggersAndSticks()
    {
        // Bit 0x1000 reads as A but not as B.
        Assert.True(XInputProbe.IsHeld(new XInputProbe.Reading { Buttons = 0x1000 }, "A", 25));
        Assert.False(XInputProbe.IsHeld(new XInputProbe.Reading { Buttons = 0x1000 }, "B", 25));

        // With a deadzone of 25, a trigger at 30 is not held and one at 31 is.
        Assert.False(XInputProbe.IsHeld(new XInputProbe.Reading { LeftTrigger = 30 }, "LT", 25));
        Assert.True(XInputProbe.IsHeld(new XInputProbe.Reading { LeftTrigger = 31 }, "LT", 25));

        // 25 % of 32767 is 8191.
        Assert.False(XInputProbe.IsHeld(new XInputProbe.Reading { LY = 8191 }, "LStickUp", 25));
        // -8192 is past the threshold downward, so negative Y counts as down.
        Assert.True(XInputProbe.IsHeld(new XInputProbe.Reading { LY = -8192 }, "LStickDown", 25));

        // A deadzone of 5 counts as 10, which is 3276.
        Assert.False(XInputProbe.IsHeld(new XInputProbe.Reading { LX = 2000 }, "LStickRight", 5));
        Assert.True(XInputProbe.IsHeld(new XInputProbe.Reading { LX = 3277 }, "LStickRight", 5));
    }

    [Fact]
    public void ReadFirst_WithoutXInput_IsNullInSlotZero_AndMarksItUnavailable()
    {
        // The test host has no XInput, so no reading comes back, the slot is 0 and Available turns
        // false.
        Assert.Null(XInputProbe.ReadFirst(out var slot));
        Assert.Equal(0, slot);
        Assert.False(XInputProbe.Available);
    }
}
