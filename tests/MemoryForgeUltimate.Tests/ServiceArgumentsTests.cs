/*
 * The Windows service's settings travel through its binPath: WindowsServiceManager writes them as
 * flags and ServiceArguments.Parse reads them back when the service starts.
 */
using MemoryForgeUltimate;
using Xunit;

namespace MemoryForgeUltimate.Tests;

public class ServiceArgumentsTests
{
    [Fact]
    public async Task InstallDryRun_GivesABinPathThatParsesBackToTheSameSettings()
    {
        var result = await WindowsServiceManager.ExecuteAsync("install-service", new MonitorSettings(82.6, 10, 20, 600, true), true);

        Assert.True(result.Success);
        // The quoted executable path comes first; the flags follow it.
        string flags = result.Message[(result.Message.LastIndexOf('"') + 2)..];
        Assert.StartsWith("--windows-service ", flags);
        Assert.Equal(new MonitorSettings(83, 10, 20, 600, true), ServiceArguments.Parse(flags.Split(' ')));
    }

    [Fact]
    public void Parse_ClampsOutOfRangeValuesAndFallsBackOnMissingOnes()
    {
        Assert.Equal(new MonitorSettings(99, 1, 3600, 0, false),
            ServiceArguments.Parse(["--windows-service", "--threshold", "120", "--interval", "0", "--trigger-seconds", "9999", "--cooldown", "-5"]));
        Assert.Equal(new MonitorSettings(50, 5, 15, 300, true),
            ServiceArguments.Parse(["--THRESHOLD", "10", "--interval", "abc", "--cache", "--cooldown"]));
    }
}
