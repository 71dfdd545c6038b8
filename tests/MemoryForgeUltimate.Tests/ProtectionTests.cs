/*
 * The processes that ending, boosting and re-prioritising must never touch.
 */
using MemoryForgeUltimate.Services;
using Xunit;

namespace MemoryForgeUltimate.Tests;

public class ProtectionTests
{
    [Theory]
    [InlineData("lsass", true)]
    [InlineData("CSRSS", true)]
    [InlineData("Memory Compression", true)]
    [InlineData("notepad", false)]
    public void IsCritical_MatchesCriticalNamesInAnyCaseOnly(string name, bool expected)
    {
        Assert.Equal(expected, MemoryCleanerService.IsCritical(name));
    }
}
