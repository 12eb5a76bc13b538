/*
 * Checks ControllerConfig's static key helpers, and checks that its default key table matches a
 * fresh config.
 */
using FreeJackLauncher.Models;

namespace FreeJackLauncher.Tests;

public class ControllerConfigTests
{
    [Fact]
    public void IsBindable_RefusesEscMouseAndNumpadSeparator_AcceptsKeyboardKeys()
    {
        Assert.All([0x00, 0x01, 0x02, 0x04, 0x1B, 0x6C], vk => Assert.False(ControllerConfig.IsBindable(vk)));
        Assert.All([0x41, 0x5A, 0x30, 0x39, 0x70, 0x7B, 0xA1, 0xA3, 0xA5], vk => Assert.True(ControllerConfig.IsBindable(vk)));
    }

    [Fact]
    public void NormalizeVKey_FoldsLeftHandCodesOnly()
    {
        // 0xA0, 0xA2 and 0xA4 fold to 0x10, 0x11 and 0x12, while 0xA1 is returned unchanged.
        Assert.Equal([0x10, 0x11, 0x12, 0xA1], new[] { 0xA0, 0xA2, 0xA4, 0xA1 }.Select(ControllerConfig.NormalizeVKey));
    }

    [Fact]
    public void Names_ForKeysAndPadButtons()
    {
        // A code with no name comes back as hex, as 0x5B does.
        Assert.Equal(["None", "A", "5", "Num3", "F12", ";", "0x5B"],
            new[] { 0x00, 0x41, 0x35, 0x63, 0x7B, 0xBA, 0x5B }.Select(ControllerConfig.VKeyName));
        Assert.Equal(["R-Stick Left", "D-Pad Up", "LB"],
            new[] { "RStickLeft", "DPadUp", "LB" }.Select(ControllerConfig.PadButtonDisplay));
    }

    [Fact]
    public void DefaultVKeys_EqualTheDefaultsOfAFreshConfig()
    {
        var fresh = new ControllerConfig();
        // Same keys in the same order, so every action has a default.
        Assert.Equal(ControllerConfig.Actions.Select(a => a.Key), ControllerConfig.DefaultVKeys.Keys);
        // Each action name must also be a property of ControllerConfig, read here by reflection.
        foreach (var (action, vk) in ControllerConfig.DefaultVKeys)
            Assert.Equal(vk, typeof(ControllerConfig).GetProperty(action)!.GetValue(fresh));
    }
}
