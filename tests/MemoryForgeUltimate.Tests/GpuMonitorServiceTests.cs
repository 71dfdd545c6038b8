/*
 * GPU telemetry through a stand-in nvidia-smi: a shell script under the name the code looks for.
 * On Linux the system folder the code checks first is empty, so the name resolves in the working
 * directory, which these tests change; their collection keeps them from running beside others.
 */
using MemoryForgeUltimate.Services;
using Xunit;

namespace MemoryForgeUltimate.Tests;

[CollectionDefinition(nameof(WorkingDirectory), DisableParallelization = true)]
public class WorkingDirectory
{
    /// <summary>Writes a stand-in shell script, with the execute bit it needs on Linux.</summary>
    public static void WriteScript(string path, string text)
    {
        File.WriteAllText(path, text);
#pragma warning disable CA1416 // These tests run on Linux.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
#pragma warning restore CA1416
    }
}

[Collection(nameof(WorkingDirectory))]
public class GpuMonitorServiceTests
{
    private static async Task<GpuSnapshot> CaptureWith(string? csv)
    {
        string folder = Directory.CreateTempSubdirectory("mf-gpu-").FullName;
        string previous = Directory.GetCurrentDirectory();
        try
        {
            if (csv is not null)
            {
                // The stand-in answers only the query the service asks for.
                WorkingDirectory.WriteScript(Path.Combine(folder, "nvidia-smi.exe"), "#!/bin/sh\ncase \"$1\" in --query-gpu=index,name,utilization.gpu,memory.used,memory.total,temperature.gpu) printf '" + csv + "' ;; esac\n");
            }
            Directory.SetCurrentDirectory(folder);
            return await new GpuMonitorService().CaptureAsync();
        }
        finally
        {
            Directory.SetCurrentDirectory(previous);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task NvidiaLine_ParsesIntoNameLoadVramAndTemperature()
    {
        var gpu = await CaptureWith("0, NVIDIA GeForce RTX 4070, 37.5, 2048, 12282, 55\\n");

        Assert.Equal(new GpuSnapshot(true, "NVIDIA GeForce RTX 4070", 37.5, 2048, 12282, 55), gpu);
    }

    [Fact]
    public async Task OutputWithoutNvidiaLineOrNoTool_GivesTheUnavailableSnapshot()
    {
        Assert.Equal(new GpuSnapshot(false, "NVIDIA GPU", 0, 0, 0, 0, "No physical NVIDIA adapter was returned."), await CaptureWith("0, Microsoft Basic Display Adapter, 0, 0, 0, 0\\n"));
        Assert.Equal(new GpuSnapshot(false, "NVIDIA GPU", 0, 0, 0, 0, "Unexpected NVIDIA telemetry format."), await CaptureWith("NVIDIA, 37\\n"));
        Assert.Equal(new GpuSnapshot(false, "NVIDIA GPU", 0, 0, 0, 0, "nvidia-smi was not found."), await CaptureWith(null));
    }
}
