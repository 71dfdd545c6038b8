/*
 * Parses a command line, runs one maintenance, monitoring, process-control, service or
 * overlay-test command, and turns its outcome into a process exit code. ArgBag splits the raw
 * arguments into one command word and a set of "--key [value]" options. CliOutput uses those
 * options to decide where text goes (console, file, both or neither) and whether results are
 * printed as one-line text or JSON. RunAsync must create the CliOutput and call InitializeConsole
 * before anything is printed. Each command handler then reports through Text, Result or Action,
 * and Action's 0/1 return is passed straight back as the exit code.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using MemoryForgeUltimate.Services;

namespace MemoryForgeUltimate;

public static class CliHost
{
    /// <summary>
    /// Printed verbatim by the help command. RunAsync returns before any service object is created,
    /// so help needs no system access.
    /// </summary>
    public const string HelpText = """
MemoryForge Ultimate CLI

USAGE
  "MemoryForge Ultimate.exe" --cli <command> [options]

CORE COMMANDS
  status                          System, RAM, CPU, disk, network and NVIDIA telemetry
  sensors                         Test physical NVIDIA GPU, VRAM and temperature telemetry
  processes [--filter text]       List processes; use --top N to control row count
  clean-ram                       Safe working-set trim
  clean-ram-cache                 Safe trim plus Windows standby-cache purge
  auto-optimize                   Choose cleaning based on live RAM pressure
  run-all-24                      Run the complete 24-stage pipeline

PROCESS CONTROL
  end-process --pid N             Request normal close, then terminate if needed
  force-kill --pid N --yes        Force terminate one process
  kill-tree --pid N --yes         Force terminate a process and its child tree
  set-priority --pid N --priority Normal|High|AboveNormal|BelowNormal|Idle

GAMING
  game-mode-on [--pid N] [--clean-first]
  game-mode-off                   Restore saved power plan and priority

UNATTENDED CLEANER
  monitor [--threshold 82] [--interval 5] [--trigger-seconds 15]
          [--cooldown 300] [--cache] [--duration seconds] [--once]

WINDOWS SERVICE (run install/start/stop/remove from an Administrator terminal)
  install-service [monitor options] [--dry-run]
  start-service | stop-service | service-status | uninstall-service
  clear-service-log               Log: %ProgramData%\MemoryForgeUltimate\service.log

VISUAL DIAGNOSTICS (no tray icon is created)
  osd-test | cleaning-osd-test | pet-test [--character NAME] [--seconds 5] | display-test
  Pet names: PixelRobot, Nova, Skye, Atlas, Teddy, CyberFox
  clean-ram --show-osd [--show-results]

OUTPUT AND SAFETY
  --verbose     Show stages and sample-by-sample feedback
  --json        Machine-readable result output
  --quiet       No console output; use exit code or --output
  --output PATH Also write output to a file
  --dry-run     Validate and describe an action without changing the system
  --elevate     Request Administrator approval for original-strength cache operations
  --yes         Required for force-kill and kill-tree

EXIT CODES: 0 success, 1 failure/partial, 2 invalid arguments, 130 cancelled
""";

    /// <summary>
    /// Used only by IsCliRequest to recognise a bare command typed without --cli. The switch in
    /// RunAsync is separate, so a new command must be added in both places or it will only work
    /// when --cli is given.
    /// </summary>
    private static readonly HashSet<string> Commands = new(StringComparer.OrdinalIgnoreCase)
    {
        "help", "status", "sensors", "processes", "clean-ram", "clean-ram-cache", "auto-optimize", "run-all-24",
        "end-process", "force-kill", "kill-tree", "set-priority", "game-mode-on", "game-mode-off", "monitor",
        "osd-test", "cleaning-osd-test", "pet-test", "display-test",
        "install-service", "uninstall-service", "start-service", "stop-service", "service-status", "clear-service-log"
    };

    /// <summary>
    /// Returns true if --cli appears anywhere, if a help switch appears, or if the first token
    /// without a leading dash is a known command, compared case-insensitively. For example,
    /// ["status", "--json"] matches, but ["--json", "foo"] does not, because "foo" is not in
    /// Commands.
    /// </summary>
    public static bool IsCliRequest(string[] args)
    {
        if (args.Any(a => a.Equals("--cli", StringComparison.OrdinalIgnoreCase))) return true;
        if (args.Any(a => a is "--help" or "-h" or "/?")) return true;
        var command = args.FirstOrDefault(a => !a.StartsWith('-'));
        return command is not null && Commands.Contains(command);
    }

    public static async Task<int> RunAsync(string[] rawArgs)
    {
        // Parsing happens before output is set up, because CliOutput reads --json, --quiet,
        // --verbose and --output from the parsed options.
        var args = new ArgBag(rawArgs);
        using var output = new CliOutput(args);
        output.InitializeConsole();
        // An unopenable --output path is reported through the console that was just initialised
        // and exits with 2, the invalid-arguments code.
        if (output.InitializationError is not null) { output.Error(output.InitializationError); return 2; }

        // No command word at all, for example only "--cli", falls back to printing help.
        var command = args.Command ?? "help";
        try
        {
            if (command.Equals("help", StringComparison.OrdinalIgnoreCase))
            {
                output.Text(HelpText);
                return 0;
            }

            // These services are created for every non-help command, even those that use none of
            // them.
            var monitor = new SystemMonitorService();
            var cleaner = new MemoryCleanerService();
            var gpu = new GpuMonitorService();
            var optimizer = new OptimizationService(cleaner, monitor);

            switch (command.ToLowerInvariant())
            {
                case "status":
                    // The first capture is discarded. The second capture, taken 220 ms later, is
                    // the one that is reported.
                    monitor.Capture(); await Task.Delay(220);
                    var system = monitor.Capture();
                    var gpuStatus = await gpu.CaptureAsync();
                    // The text line divides available bytes by 2^30 to get GiB, so 8589934592
                    // bytes prints as available_gb=8.00. In JSON mode, the full system and gpu
                    // objects are serialised instead.
                    output.Result(new { ok = true, system, gpu = gpuStatus },
                        $"OK STATUS ram={system.RamPercent:F0}% available_gb={system.AvailableRamBytes / 1073741824d:F2} cpu={system.CpuPercent:F0}% gpu={(gpuStatus.Available ? $"{gpuStatus.Name}:{gpuStatus.UsagePercent:F0}%:{gpuStatus.TemperatureC}C" : "unavailable")}");
                    return 0;

                case "sensors":
                    var sensorStatus = await gpu.CaptureAsync();
                    output.Result(new { ok = sensorStatus.Available, gpu = sensorStatus },
                        sensorStatus.Available
                            ? $"OK SENSORS gpu=\"{sensorStatus.Name}\" usage={sensorStatus.UsagePercent:F0}% temp={sensorStatus.TemperatureC}C vram={sensorStatus.MemoryUsedMb}/{sensorStatus.MemoryTotalMb}MB"
                            : "FAILED SENSORS detail=" + sensorStatus.Error);
                    // Missing GPU telemetry is a failure here (exit 1), while the status command
                    // just prints "unavailable".
                    return sensorStatus.Available ? 0 : 1;

                case "processes":
                    // As with status, the first process snapshot is thrown away and the second,
                    // taken 250 ms later, is listed.
                    monitor.CaptureProcesses(); await Task.Delay(250);
                    var rows = monitor.CaptureProcesses().AsEnumerable();
                    var filter = args.Value("filter");
                    // The filter matches part of the name (ignoring case) or part of the PID, so
                    // "12" matches PID 1234 as well as any name containing "12".
                    if (!string.IsNullOrWhiteSpace(filter)) rows = rows.Where(p => p.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) || p.Id.ToString().Contains(filter));
                    // Missing or non-numeric --top gives 25. Numbers are clamped, so --top 0 lists
                    // 1 row and --top 99999 lists 5000.
                    var top = args.Int("top", 25, 1, 5000);
                    var selected = rows.Take(top).ToList();
                    // In JSON mode, the minimal text is never used, so an empty string is passed.
                    if (output.Json) output.Result(new { ok = true, count = selected.Count, processes = selected }, "");
                    else
                    {
                        output.Text("PID      RAM MB   CPU %  PRIORITY      PROCESS");
                        foreach (var p in selected) output.Text($"{p.Id,-8} {p.MemoryMb,7:N0} {p.CpuPercent,7:F1}  {p.Priority,-13} {p.Name}");
                        output.Text($"OK PROCESSES count={selected.Count}");
                    }
                    return 0;

                case "clean-ram":
                    return await RunCleanAsync(false, args, output, cleaner);
                case "clean-ram-cache":
                    return await RunCleanAsync(true, args, output, cleaner);

                case "auto-optimize":
                    if (args.Flag("dry-run")) return output.Action(new ActionResult(true, "Dry run", "Would inspect RAM pressure and choose safe RAM trim, RAM+cache, or no action."));
                    return output.Action(await optimizer.AutoOptimizeAsync(monitor.Capture(), args.Flag("elevate")));

                case "run-all-24":
                    if (args.Flag("dry-run")) return output.Action(new ActionResult(true, "Dry run", "Would execute all 24 optimization, cleanup, safety, and resource verification stages."));
                    var results = await optimizer.RunAll24Async(new Progress<string>(line => output.VerboseText("STAGE " + line)), args.Flag("elevate"));
                    // Only a FAILED stage counts against success. Stages marked NEEDS ADMIN still
                    // give exit 0 and are only counted in the summary.
                    var success = results.All(r => r.State != "FAILED");
                    output.Result(new { ok = success, features = results }, $"{(success ? "OK" : "PARTIAL")} RUN-ALL-24 completed={results.Count} failed={results.Count(r => r.State == "FAILED")} needs_admin={results.Count(r => r.State == "NEEDS ADMIN")}");
                    // The per-stage table is only printed in verbose text mode, so JSON output
                    // stays a single serialised document.
                    if (output.Verbose && !output.Json)
                        foreach (var result in results) output.Text($"{result.Number:00} {result.State,-11} {result.Name}: {result.Detail}");
                    return success ? 0 : 1;

                case "end-process":
                    return RunProcessAction(args, output, cleaner, false, false, false);
                case "force-kill":
                    return RunProcessAction(args, output, cleaner, true, false, true);
                case "kill-tree":
                    return RunProcessAction(args, output, cleaner, true, true, true);
                case "set-priority":
                    // A missing, non-numeric, zero or negative PID has already been reported by
                    // RequiredInt, so only the exit code is left to return.
                    var pid = args.RequiredInt("pid", output);
                    if (pid is null) return 2;
                    // The name is matched ignoring case, so "high" works. RealTime parses as a
                    // valid enum value, so it has to be rejected explicitly.
                    if (!Enum.TryParse<ProcessPriorityClass>(args.Value("priority") ?? "", true, out var priority) || priority == ProcessPriorityClass.RealTime)
                    {
                        output.Error("Priority must be Idle, BelowNormal, Normal, AboveNormal, or High. RealTime is intentionally blocked.");
                        return 2;
                    }
                    if (args.Flag("dry-run")) return output.Action(new ActionResult(true, "Dry run", $"Would set PID {pid} to {priority}."));
                    return output.Action(cleaner.SetPriority(pid.Value, priority));

                case "game-mode-on":
                    // A missing or unparsable --pid gives null, which activates game mode without
                    // boosting any process.
                    var gamePid = args.OptionalInt("pid");
                    // The cleaning step runs before the dry-run check, so it is guarded separately
                    // to keep a dry run from changing anything.
                    if (args.Flag("clean-first") && !args.Flag("dry-run")) await cleaner.ClearRamAsync(false, false);
                    if (args.Flag("dry-run")) return output.Action(new ActionResult(true, "Dry run", "Would enable high-performance mode" + (gamePid is null ? "" : $" and boost PID {gamePid}") + "."));
                    return output.Action(new GameModeService().Activate(gamePid));
                case "game-mode-off":
                    return args.Flag("dry-run") ? output.Action(new ActionResult(true, "Dry run", "Would restore the saved power plan and boosted process priority.")) : output.Action(new GameModeService().Deactivate());

                case "monitor":
                    return await RunMonitorAsync(args, output);

                case "osd-test":
                    return await RunOsdTestAsync(output, monitor, gpu);

                case "cleaning-osd-test":
                    return await RunCleaningOsdTestAsync(output);

                case "pet-test":
                    return await RunPetTestAsync(args, output, monitor, gpu);

                case "display-test":
                    new DisplayTestWindow().ShowDialog();
                    return output.Action(new ActionResult(true, "Display test", "Display test closed."));

                case "install-service":
                case "start-service":
                case "stop-service":
                case "uninstall-service":
                    // The original command string is passed through unchanged, and monitor options
                    // are parsed for every service action, not only for install.
                    return output.Action(await WindowsServiceManager.ExecuteAsync(command, Settings(args), args.Flag("dry-run")));

                case "service-status":
                    return await ServiceStatusAsync(output);

                case "clear-service-log":
                    return ClearServiceLog(output, args.Flag("dry-run"));

                default:
                    output.Error("Unknown command: " + command + ". Use --cli help.");
                    return 2;
            }
        }
        catch (OperationCanceledException)
        {
            output.Text("STOPPED");
            return 130;
        }
        catch (Exception ex)
        {
            // The full exception, with its stack trace, is shown only under --verbose. Otherwise
            // only the message is shown.
            output.Error(output.Verbose ? ex.ToString() : ex.Message);
            return 1;
        }
    }

    private static async Task<int> RunCleanAsync(bool cache, ArgBag args, CliOutput output, MemoryCleanerService cleaner)
    {
        // Dry run is checked first, so neither the overlay nor the cleaner is touched.
        if (args.Flag("dry-run"))
            return output.Action(new ActionResult(true, "Dry run", cache
                ? "Would run the original full working-set sweep, reduce the Windows system file cache, and purge the standby list."
                : "Would run the original full working-set sweep against every accessible process."));
        // The overlay is optional. It is started before cleaning and finished afterwards with the
        // freed amount, for example "1,234 MB AVAILABLE RAM GAIN".
        CleaningProgressOsdWindow? osd = null;
        if (args.Flag("show-osd"))
        {
            osd = new CleaningProgressOsdWindow();
            await osd.StartAsync(cache);
        }
        output.VerboseText(cache ? "CLEAN Starting RAM and standby-cache clean." : "CLEAN Starting safe RAM trim.");
        var result = await cleaner.ClearRamAsync(cache, args.Flag("elevate"));
        if (osd is not null) await osd.CompleteAsync(result.Success, $"{result.FreedMb:N0} MB AVAILABLE RAM GAIN", args.Flag("show-results"));
        return output.Action(result);
    }

    /// <summary>
    /// Used by end-process (force=false, tree=false, no --yes), force-kill (force only) and
    /// kill-tree (force and tree). The checks run in this order: PID, then --yes, then dry run. A
    /// dry run of a destructive command therefore still needs --yes.
    /// </summary>
    private static int RunProcessAction(ArgBag args, CliOutput output, MemoryCleanerService cleaner, bool force, bool tree, bool requireYes)
    {
        var pid = args.RequiredInt("pid", output); if (pid is null) return 2;
        if (requireYes && !args.Flag("yes")) { output.Error("This destructive command requires --yes."); return 2; }
        if (args.Flag("dry-run")) return output.Action(new ActionResult(true, "Dry run", $"Would {(tree ? "kill process tree" : force ? "force-kill" : "request a normal close for")} PID {pid}."));
        return output.Action(cleaner.EndProcess(pid.Value, force, tree));
    }

    private static async Task<int> RunMonitorAsync(ArgBag args, CliOutput output)
    {
        var settings = Settings(args);
        using var stop = new CancellationTokenSource();
        // A duration of 0, the default, means no time limit. Values are clamped to at most one
        // day.
        var duration = args.Int("duration", 0, 0, 86400);
        if (duration > 0) stop.CancelAfter(TimeSpan.FromSeconds(duration));
        // interrupted tells Ctrl+C apart from the duration running out, which also cancels.
        bool interrupted = false;
        // Setting e.Cancel keeps Ctrl+C from ending the process at once. It cancels the token
        // instead, so the cleaner loop can stop and the finally block can remove this handler.
        ConsoleCancelEventHandler handler = (_, e) => { e.Cancel = true; interrupted = true; stop.Cancel(); };
        Console.CancelKeyPress += handler;
        try
        {
            await new UnattendedCleaner().RunAsync(settings, output.Text, output.VerboseText, stop.Token, args.Flag("once"));
            return 0;
        }
        catch (OperationCanceledException) when (duration > 0 && !interrupted)
        {
            output.Text("OK MONITOR duration_complete");
            return 0;
        }
        finally { Console.CancelKeyPress -= handler; }
    }

    /// <summary>
    /// Out-of-range options are clamped rather than rejected. For example, --threshold 120 becomes
    /// 99, --threshold 10 becomes 50, and a non-numeric --interval falls back to 5.
    /// </summary>
    private static MonitorSettings Settings(ArgBag args) => new(
        args.Double("threshold", 82, 50, 99), args.Int("interval", 5, 1, 3600), args.Int("trigger-seconds", 15, 0, 3600),
        args.Int("cooldown", 300, 0, 86400), args.Flag("cache"));

    private static async Task<int> RunOsdTestAsync(CliOutput output, SystemMonitorService monitor, GpuMonitorService gpu)
    {
        // The CPU-style warm-up capture is repeated here so the overlay shows a second sample
        // rather than the first.
        monitor.Capture(); await Task.Delay(220);
        var window = new OsdWindow();
        window.Update(monitor.Capture(), await gpu.CaptureAsync());
        window.SetPosition("Top Center");
        window.Show();
        // The overlay stays up for a fixed five seconds at the top centre. It is not controlled by
        // any option.
        await Task.Delay(5000);
        window.Close();
        return output.Action(new ActionResult(true, "OSD test", "Five-second performance OSD test completed."));
    }

    private static async Task<int> RunCleaningOsdTestAsync(CliOutput output)
    {
        var window = new CleaningProgressOsdWindow();
        await window.StartAsync(false);
        // The start animation runs for about 1.1 s before the test completion is shown, with the
        // results view enabled.
        await Task.Delay(1100);
        await window.CompleteAsync(true, "TEST COMPLETE", true);
        return output.Action(new ActionResult(true, "Cleaning OSD test", "Cleaning progress OSD test completed."));
    }

    private static async Task<int> RunPetTestAsync(ArgBag args, CliOutput output, SystemMonitorService monitor, GpuMonitorService gpu)
    {
        // When --character is missing, or given with no value, the saved setting is used instead.
        var character = args.Value("character") ?? ApplicationSettings.Load().ResourcePetCharacter;
        string[] allowed = ["PixelRobot", "Nova", "Skye", "Atlas", "Teddy", "CyberFox"];
        // This matches ignoring case and returns the name with its canonical spelling, so "nova"
        // becomes "Nova" before it is passed to the window.
        var selected = allowed.FirstOrDefault(item => item.Equals(character, StringComparison.OrdinalIgnoreCase));
        if (selected is null)
        {
            output.Error("--character must be PixelRobot, Nova, Skye, Atlas, Teddy, or CyberFox.");
            return 2;
        }

        monitor.Capture();
        await Task.Delay(220);
        var window = new ResourcePetWindow();
        window.SetCharacter(selected);
        // After SetCharacter, the window's Character is compared with the requested name. A
        // mismatch is reported as the artwork failing to load, and no window is shown.
        if (!window.Character.Equals(selected, StringComparison.OrdinalIgnoreCase))
            return output.Action(new ActionResult(false, "Pet test", $"The embedded {selected} artwork could not be loaded."));

        // The display time is clamped to 1 to 30 seconds, with a default of 5.
        var seconds = args.Int("seconds", 5, 1, 30);
        window.Update(monitor.Capture(), await gpu.CaptureAsync());
        window.SetPosition("Bottom Right");
        window.Show();
        await Task.Delay(TimeSpan.FromSeconds(seconds));
        window.Close();
        return output.Action(new ActionResult(true, "Pet test", $"{seconds}-second {selected} resource pet test completed."));
    }

    private static async Task<int> ServiceStatusAsync(CliOutput output)
    {
        // Output is redirected so that sc.exe's report can be returned as the action message
        // instead of going straight to the console.
        var start = new ProcessStartInfo("sc.exe") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        start.ArgumentList.Add("query"); start.ArgumentList.Add("MemoryForgeUltimate");
        using var process = Process.Start(start);
        if (process is null) return output.Action(new ActionResult(false, "Service status", "Could not run sc.exe."));
        var text = await process.StandardOutput.ReadToEndAsync(); var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        // Standard output and error are joined and line breaks are turned into spaces, so the text
        // result stays on one "detail=" line. A non-zero sc.exe exit code becomes FAILED.
        return output.Action(new ActionResult(process.ExitCode == 0, "Service status", (text + error).Trim().Replace("\r", " ").Replace("\n", " ")));
    }

    private static int ClearServiceLog(CliOutput output, bool dryRun)
    {
        if (dryRun) return output.Action(new ActionResult(true, "Dry run", "Would clear " + ServiceLog.PathName + "."));
        try
        {
            // The log is emptied rather than deleted. A log that does not exist still counts as
            // cleared successfully.
            if (File.Exists(ServiceLog.PathName)) File.WriteAllText(ServiceLog.PathName, "");
            return output.Action(new ActionResult(true, "Service log", "Service log cleared."));
        }
        catch (Exception ex) { return output.Action(new ActionResult(false, "Service log", ex.Message)); }
    }
}

/// <summary>
/// Turns raw arguments into one command word and a case-insensitive option map. For ["--cli",
/// "force-kill", "--pid", "42", "--yes"], Command is "force-kill", pid maps to "42" and yes maps to
/// null.
/// </summary>
internal sealed class ArgBag
{
    public string? Command { get; }
    private readonly Dictionary<string, string?> _options = new(StringComparer.OrdinalIgnoreCase);

    public ArgBag(string[] raw)
    {
        // --cli is removed before the command is found, so it can appear anywhere without being
        // taken as an option.
        var args = raw.Where(a => !a.Equals("--cli", StringComparison.OrdinalIgnoreCase)).ToList();
        if (args.Any(a => a is "--help" or "-h" or "/?")) Command = "help";
        else { var index = args.FindIndex(a => !a.StartsWith('-')); if (index >= 0) { Command = args[index]; args.RemoveAt(index); } }
        for (var i = 0; i < args.Count; i++)
        {
            // Tokens that don't start with "--", including single-dash ones and stray words, are
            // skipped.
            if (!args[i].StartsWith("--")) continue;
            var key = args[i][2..];
            // The next token is taken as the value unless it starts with "--", so "--pid -5" gives
            // "-5". A repeated key keeps its last value.
            var value = i + 1 < args.Count && !args[i + 1].StartsWith("--") ? args[++i] : null;
            _options[key] = value;
        }
    }

    /// <summary>
    /// A flag is set whenever the key is present, whether or not it has a value.
    /// </summary>
    public bool Flag(string key) => _options.ContainsKey(key);
    public string? Value(string key) => _options.TryGetValue(key, out var value) ? value : null;
    /// <summary>
    /// A missing or unparsable value gives the fallback unchanged. Only a parsed number is clamped
    /// to min..max.
    /// </summary>
    public int Int(string key, int fallback, int min, int max) => int.TryParse(Value(key), out var value) ? Math.Clamp(value, min, max) : fallback;
    public double Double(string key, double fallback, double min, double max) => double.TryParse(Value(key), out var value) ? Math.Clamp(value, min, max) : fallback;
    public int? OptionalInt(string key) => int.TryParse(Value(key), out var value) ? value : null;
    public int? RequiredInt(string key, CliOutput output)
    {
        // Zero and negative numbers are rejected, and the error is printed before returning null,
        // so callers only need to return 2.
        if (int.TryParse(Value(key), out var value) && value > 0) return value;
        output.Error("--" + key + " requires a positive integer."); return null;
    }
}

/// <summary>
/// Sends every line to the console, to an optional file, or to both, following the --quiet, --json
/// and --verbose flags. Action also turns an ActionResult into the exit code.
/// </summary>
internal sealed class CliOutput : IDisposable
{
    private readonly StreamWriter? _file;
    private bool _consoleReady;
    public bool Json { get; }
    public bool Quiet { get; }
    public bool Verbose { get; }
    public string? InitializationError { get; private set; }

    public CliOutput(ArgBag args)
    {
        Json = args.Flag("json"); Quiet = args.Flag("quiet"); Verbose = args.Flag("verbose");
        var path = args.Value("output");
        if (!string.IsNullOrWhiteSpace(path))
        {
            try
            {
                var directory = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                // The file is overwritten, written as UTF-8 without a byte-order mark, and flushed
                // on every line, so it stays complete even if the run is stopped.
                _file = new StreamWriter(path!, false, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
            }
            catch (Exception ex) { InitializationError = "Unable to open output file: " + ex.Message; }
        }
    }

    public void InitializeConsole()
    {
        // With --quiet and a file, no console is needed, so none is attached or allocated, and
        // Text writes only to the file.
        if (Quiet && _file is not null) return;
        // uint.MaxValue is the Win32 value for attaching to the parent process's console. If that
        // fails, a new console is allocated. _consoleReady records whether either one succeeded.
        _consoleReady = NativeConsole.AttachConsole(uint.MaxValue) || NativeConsole.AllocConsole();
        try
        {
            var stdout = new StreamWriter(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false)) { AutoFlush = true };
            var stderr = new StreamWriter(Console.OpenStandardError(), new System.Text.UTF8Encoding(false)) { AutoFlush = true };
            // Standard output and error are re-bound as UTF-8 writers for the console just
            // attached. Failures are ignored, and the existing writers are kept.
            Console.SetOut(stdout); Console.SetError(stderr);
        }
        catch { }
    }

    /// <summary>
    /// Console output depends on both not being quiet and having a console, while the file, if
    /// open, always gets the line.
    /// </summary>
    public void Text(string text) { if (!Quiet && _consoleReady) Console.Out.WriteLine(text); _file?.WriteLine(text); }
    /// <summary>
    /// Verbose lines are dropped in JSON mode, so JSON output is not mixed with free text.
    /// </summary>
    public void VerboseText(string text) { if (Verbose && !Json) Text(text); }
    public void Error(string text) { if (!Quiet && _consoleReady) Console.Error.WriteLine("ERROR " + text); _file?.WriteLine("ERROR " + text); }

    public void Result(object value, string minimal)
    {
        // The JSON is compact, so each result fits on one line of output.
        if (Json) Text(System.Text.Json.JsonSerializer.Serialize(value, new System.Text.Json.JsonSerializerOptions { WriteIndented = false }));
        else Text(minimal);
    }

    public int Action(ActionResult result)
    {
        // The title is upper-cased and its spaces become hyphens, so a "Dry run" result prints as
        // "OK DRY-RUN freed_mb=… detail=Would …".
        Result(new { ok = result.Success, title = result.Title, message = result.Message, freedMb = result.FreedMb },
            $"{(result.Success ? "OK" : "FAILED")} {result.Title.ToUpperInvariant().Replace(' ', '-')} freed_mb={result.FreedMb} detail={result.Message}");
        return result.Success ? 0 : 1;
    }

    /// <summary>
    /// FreeConsole is only called if this object attached to or allocated a console.
    /// </summary>
    public void Dispose() { _file?.Dispose(); if (_consoleReady) NativeConsole.FreeConsole(); }
}
