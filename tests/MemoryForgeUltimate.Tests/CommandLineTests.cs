/*
 * How a command line is recognised and split: CliHost.IsCliRequest, ArgBag's command word and
 * options, and the clamping and fallbacks of its number readers.
 */
using MemoryForgeUltimate;
using Xunit;

namespace MemoryForgeUltimate.Tests;

public class CommandLineTests
{
    [Theory]
    [InlineData(true, "--json", "--cli")]
    [InlineData(true, "STATUS", "--json")]
    [InlineData(true, "--help")]
    [InlineData(true, "-h")]
    [InlineData(true, "/?")]
    [InlineData(false, "--json", "foo")]
    [InlineData(false)]
    public void IsCliRequest_RecognisesCliFlagHelpSwitchesAndKnownCommandWords(bool expected, params string[] args)
    {
        Assert.Equal(expected, CliHost.IsCliRequest(args));
    }

    [Fact]
    public void ArgBag_TakesCommandWordAndOptions()
    {
        var args = new ArgBag(["--cli", "--quiet", "force-kill", "--pid", "42", "--yes", "--pid", "7", "--priority", "-5"]);

        Assert.Equal("force-kill", args.Command);
        Assert.True(args.Flag("yes"));
        Assert.Null(args.Value("yes"));
        Assert.True(args.Flag("quiet"));
        Assert.Equal("7", args.Value("PID"));
        Assert.Equal("-5", args.Value("priority"));
        Assert.False(args.Flag("cli"));
        Assert.Equal("help", new ArgBag(["status", "-h"]).Command);
        Assert.Null(new ArgBag(["--cli"]).Command);
    }

    [Fact]
    public void IntAndDouble_ClampParsedNumbersAndFallBackOnMissingOrText()
    {
        var args = new ArgBag(["processes", "--top", "0", "--interval", "abc", "--threshold", "120", "--cooldown", "99999"]);

        Assert.Equal(1, args.Int("top", 25, 1, 5000));
        Assert.Equal(5, args.Int("interval", 5, 1, 3600));
        Assert.Equal(15, args.Int("trigger-seconds", 15, 0, 3600));
        Assert.Equal(5000, args.Int("cooldown", 300, 1, 5000));
        Assert.Equal(99, args.Double("threshold", 82, 50, 99));
        Assert.Equal(82, args.Double("missing", 82, 50, 99));
    }

    [Theory]
    [InlineData("0")]
    [InlineData("abc")]
    public void RequiredInt_RejectsZeroAndTextWithAnError(string pid)
    {
        string file = Path.Combine(Path.GetTempPath(), $"mf-required-{Guid.NewGuid():N}.txt");
        var args = new ArgBag(["end-process", "--pid", pid, "--quiet", "--output", file]);
        using (var output = new CliOutput(args))
        {
            output.InitializeConsole();
            Assert.Null(args.RequiredInt("pid", output));
        }
        Assert.Equal("ERROR --pid requires a positive integer.", File.ReadAllText(file).Trim());
        File.Delete(file);
    }
}
