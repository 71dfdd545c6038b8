/*
 * Where CliOutput sends results and how it formats them. Every case writes to a file with --quiet,
 * the path that attaches no console.
 */
using System.Text.Json;
using MemoryForgeUltimate;
using MemoryForgeUltimate.Services;
using Xunit;

namespace MemoryForgeUltimate.Tests;

public class CliOutputTests
{
    private static (int Code, string Text) Run(ActionResult result, params string[] flags)
    {
        string file = Path.Combine(Path.GetTempPath(), $"mf-output-{Guid.NewGuid():N}", "out.txt");
        int code;
        using (var output = new CliOutput(new ArgBag(["status", "--quiet", "--output", file, .. flags])))
        {
            output.InitializeConsole();
            output.VerboseText("STAGE 1/24");
            code = output.Action(result);
        }
        string text = File.ReadAllText(file);
        Directory.Delete(Path.GetDirectoryName(file)!, true);
        return (code, text);
    }

    [Fact]
    public void Action_WritesOneTextLineToTheFileAndReturnsTheExitCode()
    {
        var ok = Run(new ActionResult(true, "Dry run", "Would clear the log."));
        var failed = Run(new ActionResult(false, "RAM clean", "Denied.", 12), "--verbose");

        Assert.Equal(0, ok.Code);
        Assert.Equal("OK DRY-RUN freed_mb=0 detail=Would clear the log." + Environment.NewLine, ok.Text);
        Assert.Equal(1, failed.Code);
        Assert.Equal("STAGE 1/24" + Environment.NewLine + "FAILED RAM-CLEAN freed_mb=12 detail=Denied." + Environment.NewLine, failed.Text);
    }

    [Fact]
    public void Json_WritesOneDocumentOnOneLineWithoutVerboseText()
    {
        var (code, text) = Run(new ActionResult(true, "RAM clean", "Trimmed.", 640), "--json", "--verbose");

        Assert.Equal(0, code);
        Assert.Single(text.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        using var json = JsonDocument.Parse(text);
        Assert.True(json.RootElement.GetProperty("ok").GetBoolean());
        Assert.Equal("RAM clean", json.RootElement.GetProperty("title").GetString());
        Assert.Equal("Trimmed.", json.RootElement.GetProperty("message").GetString());
        Assert.Equal(640, json.RootElement.GetProperty("freedMb").GetInt64());
    }

    [Fact]
    public void OutputPathThatCannotBeOpened_SetsInitializationError()
    {
        // A folder can't be created where a file already stands.
        string blocker = Path.GetTempFileName();
        using var output = new CliOutput(new ArgBag(["status", "--output", Path.Combine(blocker, "out.txt")]));
        File.Delete(blocker);

        Assert.StartsWith("Unable to open output file: ", output.InitializationError);
    }
}
