/*
 * Checks when the launcher wants to replace itself, and that applying an update demands a hash.
 */
using System.Security.Cryptography;
using FreeJackLauncher.Models;
using FreeJackLauncher.Services;

namespace FreeJackLauncher.Tests;

public class SelfUpdateServiceTests
{
    [Fact]
    public async Task Check_WantsAnUpdateOnlyForAnotherHash_AndApplyRefusesAManifestWithoutHash()
    {
        var ownHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Environment.ProcessPath!)));
        // Convert.ToHexString is uppercase, so an uppercase hash of the running executable must
        // count as no change.
        Assert.False(await SelfUpdateService.CheckAsync(new LauncherUpdate { Hash = ownHash }));
        // No hash means no update.
        Assert.False(await SelfUpdateService.CheckAsync(new LauncherUpdate()));
        // Any other hash asks for an update.
        Assert.True(await SelfUpdateService.CheckAsync(new LauncherUpdate { Hash = new string('0', 64) }));

        await Assert.ThrowsAsync<InvalidDataException>(
            () => SelfUpdateService.ApplyAsync("http://127.0.0.1/", new LauncherUpdate()));
    }
}
