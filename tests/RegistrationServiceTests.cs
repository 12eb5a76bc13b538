/*
 * On a host without a Windows registry, registering the install logs both failed key writes to
 * standard error and does not throw.
 */
using FreeJackLauncher.Services;

namespace FreeJackLauncher.Tests;

public class RegistrationServiceTests
{
    [Fact]
    public void WriteAllKeys_WithoutARegistry_LogsBothFailuresAndGoesOn()
    {
        var stderr = new StringWriter();
        var original = Console.Error;
        // Standard error is captured here and restored in finally, so later tests write to the
        // real stream.
        Console.SetError(stderr);
        try { RegistrationService.WriteAllKeys(Directory.CreateTempSubdirectory().FullName); }
        finally { Console.SetError(original); }

        Assert.Contains("[REG] our key write failed", stderr.ToString());
        Assert.Contains("[REG] discord URI key write failed", stderr.ToString());
    }
}
