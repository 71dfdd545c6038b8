/*
 * Drives the dashboard window: a one-second timer captures system readings off the UI thread,
 * paints gauges, per-core bars and text, and passes the same readings to the tray icon, the
 * on-screen display and the resource pet. GPU readings and the process list are throttled to about
 * every three seconds unless a refresh is forced. Cleaning, optimization and process actions go
 * through the cleaner and optimizer services and end with a forced refresh. Cleaning and
 * optimization also share one _busy flag, which blocks overlapping work and pauses refreshes.
 * Closing only hides the window to the tray; only the tray exit or an elevated restart sets
 * _allowExit, which lets shutdown run cleanup.
 */
using MemoryForgeUltimate.Models;
using MemoryForgeUltimate.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using System.Windows.Media;
namespace MemoryForgeUltimate;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared colours for the per-core bars: cool below 60 %, busy from 60 %, hot from 85 %, as
    /// chosen in UpdateCoreIndicators.
    /// </summary>
    private static readonly Brush CoolCoreBrush = CreateFrozenBrush("#2DE2E6");
    private static readonly Brush BusyCoreBrush = CreateFrozenBrush("#FFB454");
    private static readonly Brush HotCoreBrush = CreateFrozenBrush("#FF5D8F");

    /// <summary>
    /// One entry per logical processor; the XAML item template binds Label, Value, Display, Accent
    /// and ToolTip by name, so renaming a member breaks the binding without a compile error.
    /// </summary>
    private sealed record CoreUsageIndicator(
        string Label,
        double Value,
        string Display,
        Brush Accent,
        string ToolTip);

    /// <summary>
    /// Filtered view over _processes that the process grid binds to; FilterProcess decides which
    /// rows show.
    /// </summary>
    public ICollectionView ProcessView { get; }
    private readonly SystemMonitorService _monitor=new();
    private readonly MemoryCleanerService _cleaner=new();
    private readonly GameModeService _gameMode=new();
    private readonly GpuMonitorService _gpu=new();
    private readonly OsdWindow _osd=new();
    private readonly ResourcePetWindow _pet=new();
    /// <summary>
    /// Loaded once at construction; every settings handler that changes a value saves this same
    /// instance back.
    /// </summary>
    private readonly MemoryForgePreferences _preferences=ApplicationSettings.Load();
    /// <summary>
    /// Most recent GPU reading, paired with each new system snapshot sent to the overlays even
    /// though it may be up to three seconds older.
    /// </summary>
    private GpuSnapshot _lastGpu;
    private readonly OptimizationService _optimizer;
    /// <summary>
    /// Throttle timestamps start at MinValue so the first refresh always reads the GPU and the
    /// process list.
    /// </summary>
    private DateTime _lastGpuRefresh=DateTime.MinValue;
    private readonly ObservableCollection<ProcessRow> _processes=new();
    private readonly ObservableCollection<string> _activity=new();
    private readonly DispatcherTimer _timer=new() { Interval=TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Null until the first capture finishes; overlay and pet handlers skip their immediate update
    /// while it is null.
    /// </summary>
    private SystemSnapshot? _lastSnapshot;
    private DateTime _lastProcessRefresh=DateTime.MinValue;
    /// <summary>
    /// Stamped when an automatic clean starts, giving a five-minute cooldown between automatic
    /// cleans.
    /// </summary>
    private DateTime _lastAutoClean=DateTime.MinValue;
    /// <summary>
    /// Moment RAM first reached the threshold in the current run of high readings; null whenever
    /// automation is off or a reading falls below.
    /// </summary>
    private DateTime? _pressureStarted;
    /// <summary>
    /// True while a clean or optimization runs; those entry points return early when it is set, and
    /// RefreshAllAsync does nothing, so timer ticks pause.
    /// </summary>
    private bool _busy;
    private bool _allowExit;
    private bool _cleanedUp;
    /// <summary>
    /// Set only while the code itself reverts the startup checkbox, so StartWithWindowsChanged
    /// ignores that change.
    /// </summary>
    private bool _updatingStartupSetting;
    private readonly TrayIconService _tray;
    public MainWindow()
    {
        _optimizer=new OptimizationService(_cleaner,_monitor);
        // Must run before any control is touched; checkbox and combo events raised here or by the
        // next lines are ignored by their handlers because IsLoaded is still false.
        InitializeComponent();
        // Because PetCharacterChanged returns early before load, the chosen character is pushed to
        // the pet explicitly on the next line.
        SelectPetCharacter(_preferences.ResourcePetCharacter);
        _pet.SetCharacter(SelectedPetCharacter());
        AlwaysAdminCheck.IsChecked=_preferences.AlwaysStartAsAdministrator;
        // A missing preference falls back to the current startup state, so nothing changes; a
        // saved true re-creates a missing entry. A saved false does not remove an existing entry,
        // and the preference is then overwritten with the real state.
        if((_preferences.StartWithWindows??StartupManager.IsEnabled)&&!StartupManager.IsEnabled)
        {
            StartupManager.SetEnabled(true,out _);
        }
        _preferences.StartWithWindows=StartupManager.IsEnabled;
        StartWithWindowsCheck.IsChecked=_preferences.StartWithWindows;
        ApplicationSettings.Save(_preferences);
        // Tray callbacks that touch controls queue their work on this window's dispatcher first.
        _tray=new TrayIconService(ShowFromTray,TrayClearRam,TrayClearRamAndCache,TrayAutoOptimize,TrayRunAll24,TrayToggleResourcePet,()=>_pet.IsVisible,ExitApplication);
        DataContext=this;
        ProcessView=CollectionViewSource.GetDefaultView(_processes);
        ProcessView.Filter=FilterProcess;
        ActivityList.ItemsSource=_activity;
        AdminStatus.Text=_cleaner.IsAdministrator ? "ADMINISTRATOR" : "STANDARD USER";
        AdminStatus.Foreground=new SolidColorBrush((Color)ColorConverter.ConvertFromString(_cleaner.IsAdministrator ? "#66F2B5" : "#FFB454"));
        Log("Dashboard started — live readings are active.");
        Log("NVIDIA telemetry will select the physical NVIDIA adapter, not virtual display devices.");
        _timer.Tick += Timer_Tick;
        // The first refresh forces the process list and is awaited before the timer starts, so no
        // tick runs alongside it.
        Loaded+=async (_,_)=>{ await RefreshAllAsync(true); _timer.Start(); };
        Closing+=MainWindow_Closing;
    }

    private void TrayClearRam()
    {
        // BeginInvoke queues the clean on the UI thread and returns at once; RunCleanAsync drops
        // the request if another operation holds _busy.
        Dispatcher.BeginInvoke(async()=>await RunCleanAsync(false));
    }

    private void TrayClearRamAndCache()
    {
        Dispatcher.BeginInvoke(async()=>await RunCleanAsync(true));
    }

    private void TrayAutoOptimize()
    {
        Dispatcher.BeginInvoke(()=>AutoOptimize_Click(this,new RoutedEventArgs()));
    }

    private void TrayRunAll24()
    {
        Dispatcher.BeginInvoke(()=>
        {
            // The window is shown first so the 24-step pass's progress is visible.
            ShowFromTray();
            RunAll24_Click(this,new RoutedEventArgs());
        });
    }

    private void TrayToggleResourcePet()
    {
        Dispatcher.BeginInvoke(()=>
        {
            // Three cases: a visible pet is hidden by unchecking, and the Unchecked event does the
            // work; an unchecked box is checked, and the Checked event shows the pet; a box
            // already checked while the pet is hidden raises no event, so the handler is called
            // directly.
            if(_pet.IsVisible)
            {
                ResourcePetEnabledCheck.IsChecked=false;
                return;
            }
            if(ResourcePetEnabledCheck.IsChecked!=true)
            {
                ResourcePetEnabledCheck.IsChecked=true;
                return;
            }
            ResourcePetEnabledChanged(this,new RoutedEventArgs());
        });
    }

    private void MainWindow_Closing(object? sender,CancelEventArgs e)
    {
        // Closing is cancelled and the window hidden unless an exit path set _allowExit first.
        if(!_allowExit)
        {
            e.Cancel=true;
            Hide();
            return;
        }

        CleanupForExit();
    }

    private void ShowFromTray()
    {
        if(!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(ShowFromTray);
            return;
        }
        if(!IsVisible) Show();
        WindowState=WindowState.Normal;
        Activate();
        // Setting Topmost on and then off brings the window above others without leaving it pinned
        // on top.
        Topmost=true;
        Topmost=false;
        Focus();
    }

    private void ExitApplication()
    {
        // Invoke runs synchronously, so the caller does not return before shutdown has begun.
        Dispatcher.Invoke(()=>
        {
            _allowExit=true;
            Application.Current.Shutdown();
        });
    }

    private void CleanupForExit()
    {
        // The guard makes cleanup run once even if closing is raised again; game mode is
        // deactivated so it is not left active after exit.
        if(_cleanedUp) return;
        _cleanedUp=true;
        _timer.Stop();
        if(_gameMode.IsActive) _gameMode.Deactivate();
        if(_osd.IsVisible) _osd.Close();
        if(_pet.IsVisible) _pet.Close();
        _tray.Dispose();
    }
    private async void Timer_Tick(object? sender,EventArgs e)
    {
        // RefreshAllAsync catches its own exceptions, so none escape this async void handler.
        await RefreshAllAsync(false);
    }

    private async Task RefreshAllAsync(bool forceProcesses)
    {
        // Skipped while a clean or optimization runs; those operations force a refresh themselves
        // when they finish.
        if(_busy) return;
        try
        {
            // Capture runs on the thread pool; the await resumes on the UI thread, so the updates
            // below can touch controls.
            var snapshot=await Task.Run(_monitor.Capture);
            _lastSnapshot=snapshot;
            UpdateSnapshot(snapshot);
            // Needs strictly more than three seconds since the last read, so with one-second ticks
            // the GPU is read about every fourth tick.
            if(DateTime.UtcNow-_lastGpuRefresh>TimeSpan.FromSeconds(3))
            {
                UpdateGpu(await _gpu.CaptureAsync());
                _lastGpuRefresh=DateTime.UtcNow;
            }
            // Same throttle for processes, bypassed when startup, a refresh button or the end of
            // an operation forces it.
            if(forceProcesses || DateTime.UtcNow-_lastProcessRefresh>TimeSpan.FromSeconds(3))
            {
                UpdateProcesses(await Task.Run(_monitor.CaptureProcesses));
                _lastProcessRefresh=DateTime.UtcNow;
            }
            // A clean triggered here runs inside this try, so its failures also land in the catch
            // below.
            await CheckAutomationAsync(snapshot.RamPercent);
        }
        catch(Exception ex)
        {
            // Any failure in capture, display or automation is reported here instead of thrown;
            // the next tick tries again.
            StatusText.Text="MONITOR DEGRADED";
            Log("Monitor warning: "+ex.Message);
        }
    }

    private void UpdateSnapshot(SystemSnapshot s)
    {
        CpuGauge.Value=s.CpuPercent;
        RamGauge.Value=s.RamPercent;
        DiskGauge.Value=s.DiskUsedPercent;
        UpdateCoreIndicators(s.CoreCpuPercent);
        // Bytes to GB by dividing by 1024 three times: 8,589,934,592 bytes gives 8.0 GB.
        double availableGb=s.AvailableRamBytes/1024d/1024/1024;
        double totalGb=s.TotalRamBytes/1024d/1024/1024;
        RamGauge.Detail=$"{availableGb:F1} GB available";
        DiskGauge.Detail=$"{s.DiskFreeBytes/1024d/1024/1024:F0} GB free";
        AvailableRamText.Text=$"{availableGb:F1} GB";
        TotalRamText.Text=$"{totalGb:F1} GB";
        ProcessCountText.Text=s.ProcessCount.ToString("N0");
        DownloadText.Text=$"{s.DownloadMbps:F2} Mbps";
        UploadText.Text=$"{s.UploadMbps:F2} Mbps";
        // Whole days are truncated from TotalDays, then the hour and minute parts are added: 1 day
        // 3 h 5 m 40 s shows "1d 3h 5m".
        UptimeText.Text=$"{(int)s.Uptime.TotalDays}d {s.Uptime.Hours}h {s.Uptime.Minutes}m";
        // The tray receives every snapshot; hidden overlays are skipped, and visible ones get the
        // cached GPU reading.
        _tray.UpdateRam(s.RamPercent,availableGb);
        if(_osd.IsVisible) _osd.Update(s,_lastGpu);
        if(_pet.IsVisible) _pet.Update(s,_lastGpu);
        GamingCpuText.Text=$"CPU  {s.CpuPercent:F0}%";
        GamingCpuBar.Value=s.CpuPercent;
        GamingRamText.Text=$"RAM  {s.RamPercent:F0}%";
        GamingRamBar.Value=s.RamPercent;
        ClockText.Text=DateTime.Now.ToString("HH:mm:ss");
    }

    private void UpdateCoreIndicators(IReadOnlyList<double> corePercentages)
    {
        // An empty list means no per-core data; the label says so and the item list empties.
        CpuCoreCountText.Text=corePercentages.Count==0
            ? "PER-CORE SENSOR UNAVAILABLE"
            : $"{corePercentages.Count} LOGICAL PROCESSORS";
        // A new list replaces the bound items each tick. Labels count from 1; 92.0 is hot, 72.4 is
        // busy and shows "72%", 59.9 is cool.
        CpuCoreItems.ItemsSource=corePercentages.Select((value,index)=>new CoreUsageIndicator(
            $"CPU {index+1}",
            value,
            $"{value:F0}%",
            value>=85 ? HotCoreBrush : value>=60 ? BusyCoreBrush : CoolCoreBrush,
            $"Logical processor {index+1}: {value:F1}% load")).ToList();
    }

    private static Brush CreateFrozenBrush(string color)
    {
        var brush=new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        // A frozen brush is immutable, so one instance can be shared by every indicator and across
        // threads.
        brush.Freeze();
        return brush;
    }

    private void UpdateGpu(GpuSnapshot gpu)
    {
        // Stored before the availability check, so overlays always get the newest reading,
        // including an unavailable one.
        _lastGpu=gpu;
        if(!gpu.Available)
        {
            // When unavailable, the gauge drops to zero with N/A text, and the error message
            // replaces the detail and name.
            GpuGauge.Value=0;
            GpuGauge.ValueText="N/A";
            GpuGauge.Detail=gpu.Error;
            GpuTemperatureText.Text="GPU  N/A";
            GpuNameText.Text=gpu.Error;
            GpuMemoryText.Text="VRAM  N/A";
            if(_osd.IsVisible && _lastSnapshot is not null) _osd.Update(_lastSnapshot,gpu);
            return;
        }
        GpuGauge.ValueText="";
        GpuGauge.Value=gpu.UsagePercent;
        // The vendor prefix is stripped only for the compact gauge detail; the full name goes to
        // the name text. MB are divided by 1024.0, so 6144 MB shows 6.0.
        string shortName=gpu.Name.Replace("NVIDIA GeForce ","");
        GpuGauge.Detail=$"{shortName} • {gpu.MemoryUsedMb/1024.0:F1}/{gpu.MemoryTotalMb/1024.0:F1} GB • {gpu.TemperatureC}°C";
        GpuTemperatureText.Text=$"GPU  {gpu.TemperatureC}°C";
        GpuNameText.Text=gpu.Name;
        GpuMemoryText.Text=$"VRAM  {gpu.MemoryUsedMb/1024.0:F1} / {gpu.MemoryTotalMb/1024.0:F1} GB";
        if(_osd.IsVisible && _lastSnapshot is not null) _osd.Update(_lastSnapshot,gpu);
        if(_pet.IsVisible && _lastSnapshot is not null) _pet.Update(_lastSnapshot,gpu);
    }

    private void UpdateProcesses(IReadOnlyList<ProcessRow> rows)
    {
        // Rows are new objects on every refresh, so grid and game selections are saved by PID and
        // restored by matching PID; a process that has exited loses its selection.
        int? selectedPid=(ProcessGrid.SelectedItem as ProcessRow)?.Id;
        _processes.Clear();
        foreach(var row in rows) _processes.Add(row);
        ProcessView.Refresh();
        // Top five in the order the monitor returns; no sorting is applied here.
        TopProcesses.ItemsSource=rows.Take(5).ToList();
        int? gamePid=(GameProcessCombo.SelectedItem as ProcessRow)?.Id;
        // Game candidates are processes above 150 MB that the cleaner does not flag as critical,
        // largest first. If the previous game is gone, the first candidate is selected.
        var games=rows.Where(p=>p.MemoryMb>150 && !MemoryCleanerService.IsCritical(p.Name)).OrderByDescending(p=>p.MemoryMb).ToList();
        GameProcessCombo.ItemsSource=games;
        if(gamePid is not null) GameProcessCombo.SelectedItem=games.FirstOrDefault(p=>p.Id==gamePid.Value);
        if(GameProcessCombo.SelectedItem is null && games.Count>0) GameProcessCombo.SelectedIndex=0;
        if(selectedPid is not null) ProcessGrid.SelectedItem=_processes.FirstOrDefault(p=>p.Id==selectedPid.Value);
    }

    private async Task CheckAutomationAsync(double ramPercent)
    {
        // RAM must stay at or above the slider value on every reading for 15 s, and five minutes
        // must have passed since the last automatic clean. With threshold 85 and readings of 88 %
        // from t = 0 s, the clean fires at about t = 15 s; one 84 % reading restarts the wait.
        if(AutoCleanCheck.IsChecked!=true)
        {
            _pressureStarted=null;
            return;
        }
        if(ramPercent<ThresholdSlider.Value)
        {
            _pressureStarted=null;
            return;
        }
        // ??= keeps the first moment of the current high run.
        _pressureStarted??=DateTime.UtcNow;
        if(DateTime.UtcNow-_pressureStarted.Value<TimeSpan.FromSeconds(15) ||
           DateTime.UtcNow-_lastAutoClean<TimeSpan.FromMinutes(5))
            return;
        // The cooldown is stamped before cleaning, so even a failed clean counts; pressure is
        // reset, so a fresh 15 s run is needed afterwards.
        _lastAutoClean=DateTime.UtcNow;
        _pressureStarted=null;
        await RunCleanAsync(false,true);
    }

    private async Task RunCleanAsync(bool cache,bool automatic=false)
    {
        if(_busy) return;
        _busy=true;
        // Both clean buttons are disabled and their content saved so the finally block can restore
        // it.
        ClearRamButton.IsEnabled=ClearCacheButton.IsEnabled=false;
        object oldRam=ClearRamButton.Content,oldCache=ClearCacheButton.Content;
        if(cache) ClearCacheButton.Content="CLEANING RAM + CACHE…";
        else ClearRamButton.Content="CLEANING RAM…";
        StatusText.Text=automatic?"AUTO CLEANING":"CLEANING RESOURCES";
        OptimizationProgressText.Text=cache ? "Purging memory and standby cache…" : "Trimming process working sets…";
        // Yields at render priority so the new button text and status are painted before the clean
        // starts.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
        CleaningProgressOsdWindow? cleaningOsd=null;
        ActionResult? result=null;
        // The optional progress overlay starts before the work and is completed in finally
        // whatever the outcome.
        if(CleaningProgressOsdCheck.IsChecked==true)
        {
            cleaningOsd=new CleaningProgressOsdWindow();
            await cleaningOsd.StartAsync(cache);
        }
        try
        {
            // result stays null if this throws, and the overlay then reports FAILED.
            result=await _cleaner.ClearRamAsync(cache,requestElevation:true);
            Log($"{result.Title}: {result.Message} Measured available RAM gain: {result.FreedMb:N0} MB.");
            OptimizationProgressText.Text=result.Success
                ? $"Complete • {result.FreedMb:N0} MB measured gain"
                : "Completed with a warning — see Activity";
        }
        catch(Exception ex)
        {
            Log("RAM clean failed: "+ex.Message);
            OptimizationProgressText.Text="Clean failed — see Activity";
        }
        finally
        {
            if(cleaningOsd is not null)
            {
                await cleaningOsd.CompleteAsync(
                    result?.Success==true,
                    result is null ? "FAILED" : $"{result.FreedMb:N0} MB GAIN",
                    CleaningResultsOsdCheck.IsChecked==true);
            }
            // _busy is cleared before the forced refresh; otherwise RefreshAllAsync would return
            // at once.
            _busy=false;
            ClearRamButton.IsEnabled=ClearCacheButton.IsEnabled=true;
            ClearRamButton.Content=oldRam;
            ClearCacheButton.Content=oldCache;
            StatusText.Text="SYSTEM ONLINE";
            await RefreshAllAsync(true);
        }
    }

    private void Log(string message)
    {
        // Newest entry first; the oldest entries are trimmed so at most 100 remain.
        _activity.Insert(0,$"{DateTime.Now:HH:mm:ss}  {message}");
        while(_activity.Count>100) _activity.RemoveAt(_activity.Count-1);
    }

    private bool FilterProcess(object value)
    {
        if(value is not ProcessRow row) return false;
        // Trimmed text is matched case-insensitively against the name or the PID as text, so "12"
        // keeps PIDs 1234 and 312; empty text shows every row.
        string filter=ProcessSearch?.Text?.Trim()??"";
        if(filter.Length==0) return true;
        return row.Name.Contains(filter,StringComparison.OrdinalIgnoreCase) ||
               row.Id.ToString().Contains(filter,StringComparison.OrdinalIgnoreCase);
    }

    private void Navigate_Click(object sender,RoutedEventArgs e)
    {
        // The button's Tag holds the tab index; buttons without a numeric tag are ignored.
        if(sender is not Button button || !int.TryParse(button.Tag?.ToString(),out int page)) return;
        PageTabs.SelectedIndex=page;
        foreach(var nav in new[]{NavOverview,NavProcesses,NavGaming,NavSettings})
        {
            nav.Background=System.Windows.Media.Brushes.Transparent;
            nav.Foreground=FindResource("MutedBrush") as System.Windows.Media.Brush;
        }
        // After every nav button is reset to muted, the clicked one is highlighted; any index
        // outside 1–3 uses the overview title.
        button.Background=new SolidColorBrush((Color)ColorConverter.ConvertFromString("#193044"));
        button.Foreground=System.Windows.Media.Brushes.White;
        (PageTitle.Text,PageSubtitle.Text)=page switch
        {
            1=>("PROCESS CONTROL","Accurate CPU deltas, filtering, priorities and protected termination"),
            2=>("GAMING MODE","Focused performance controls with full rollback"),
            3=>("AUTOMATION & SETTINGS","Clear triggers, safety controls and honest sensor status"),
            _=>("COMMAND CENTER","Live control over memory and system resources")
        };
    }

    private async void AutoOptimize_Click(object sender,RoutedEventArgs e)
    {
        if(_busy) return;
        _busy=true;
        AutoOptimizeButton.IsEnabled=RunAllButton.IsEnabled=false;
        AutoOptimizeButton.Content="OPTIMIZING…";
        StatusText.Text="AUTO OPTIMIZING";
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
        try
        {
            // Uses the cached snapshot when there is one, otherwise captures a fresh one off the
            // UI thread.
            var snapshot=_lastSnapshot??await Task.Run(_monitor.Capture);
            var result=await _optimizer.AutoOptimizeAsync(snapshot,requestElevation:true);
            Log(result.Title+": "+result.Message);
        }
        catch(Exception ex)
        {
            Log("Auto optimize failed: "+ex.Message);
        }
        finally
        {
            // _busy is cleared before the forced refresh so the refresh is not skipped.
            _busy=false;
            AutoOptimizeButton.IsEnabled=RunAllButton.IsEnabled=true;
            AutoOptimizeButton.Content="AUTO OPTIMIZE";
            StatusText.Text="SYSTEM ONLINE";
            await RefreshAllAsync(true);
        }
    }

    private async void RunAll24_Click(object sender,RoutedEventArgs e)
    {
        if(_busy) return;
        _busy=true;
        AutoOptimizeButton.IsEnabled=RunAllButton.IsEnabled=false;
        // All four action buttons stay disabled for the whole pass.
        ClearRamButton.IsEnabled=ClearCacheButton.IsEnabled=false;
        RunAllButton.Content="RUNNING 0/24";
        OptimizationProgress.Value=0;
        StatusText.Text="24-FEATURE PASS";
        try
        {
            // A Progress created on the UI thread posts each message back to it. The count is the
            // text before the first "/": "7/24 …" sets the bar, whose maximum is 24, to 7. A
            // message without a leading number leaves the bar alone, but the button shows 0/24.
            var progress=new Progress<string>(message=>
            {
                if(int.TryParse(message.Split('/')[0],out int value)) OptimizationProgress.Value=value;
                OptimizationProgressText.Text=message;
                RunAllButton.Content=$"RUNNING {value}/24";
            });
            var results=await _optimizer.RunAll24Async(progress,requestElevation:true);
            foreach(var r in results)
                Log($"#{r.Number:00} [{r.State}] {r.Name}: {r.Detail}");
            // Rows marked ACTION are actions and all others are analyses/checks; warning-type
            // states are also counted separately. So 24 rows with 9 actions and 3 warnings give "9
            // actions, 15 analyses/checks, 3 warnings".
            int actions=results.Count(r=>r.State=="ACTION");
            int warnings=results.Count(r=>r.State is "FAILED" or "WARNING" or "NEEDS ADMIN" or "UNAVAILABLE");
            Log($"24-feature summary: {actions} actions, {results.Count-actions} analyses/checks, {warnings} warnings or unavailable items.");
            OptimizationProgressText.Text=$"Complete • {actions} actions • {warnings} warnings";
        }
        catch(Exception ex)
        {
            Log("24-feature pass failed: "+ex.Message);
            OptimizationProgressText.Text="Failed — see Activity";
            StatusText.Text="OPTIMIZATION WARNING";
        }
        finally
        {
            _busy=false;
            AutoOptimizeButton.IsEnabled=RunAllButton.IsEnabled=true;
            ClearRamButton.IsEnabled=ClearCacheButton.IsEnabled=true;
            RunAllButton.Content="RUN ALL 24";
            StatusText.Text="SYSTEM ONLINE";
            await RefreshAllAsync(true);
        }
    }

    private async void ClearRam_Click(object sender,RoutedEventArgs e)
    {
        await RunCleanAsync(false);
    }

    private async void ClearRamCache_Click(object sender,RoutedEventArgs e)
    {
        await RunCleanAsync(true);
    }

    private async void Refresh_Click(object sender,RoutedEventArgs e)
    {
        // Both refresh buttons also force the process list.
        await RefreshAllAsync(true);
    }

    private async void RefreshProcesses_Click(object sender,RoutedEventArgs e)
    {
        await RefreshAllAsync(true);
    }

    private void ProcessSearch_TextChanged(object sender,TextChangedEventArgs e)
    {
        // Re-runs FilterProcess over every row on each keystroke.
        ProcessView?.Refresh();
    }

    private ProcessRow? SelectedProcess()
    {
        var row=ProcessGrid.SelectedItem as ProcessRow;
        // When nothing is selected, the shared lookup for process actions logs a hint and returns
        // null.
        if(row is null) { Log("Process Control: select a process first."); StatusText.Text="SELECT A PROCESS"; }
        return row;
    }

    private void EndTask_Click(object sender,RoutedEventArgs e)
    {
        var p=SelectedProcess(); if(p is null) return;
        var result=_cleaner.EndProcess(p.Id);
        ShowAction(result);
    }

    private void ForceKill_Click(object sender,RoutedEventArgs e)
    {
        var p=SelectedProcess(); if(p is null) return;
        // Forced kills ask for confirmation first; plain End Task does not.
        if(MessageBox.Show($"Force kill {p.Name} (PID {p.Id})? Unsaved work may be lost.","Confirm Force Kill",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes) return;
        var result=_cleaner.EndProcess(p.Id,true);
        ShowAction(result);
    }

    private void KillTree_Click(object sender,RoutedEventArgs e)
    {
        var p=SelectedProcess(); if(p is null) return;
        if(MessageBox.Show($"Kill {p.Name} and its child processes? Unsaved work may be lost.","Confirm Kill Tree",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes) return;
        var result=_cleaner.EndProcess(p.Id,true,true);
        ShowAction(result);
    }

    private void SetPriority_Click(object sender,RoutedEventArgs e)
    {
        var p=SelectedProcess();
        if(p is null) return;
        if(PriorityCombo.SelectedItem is not System.Windows.Controls.ComboBoxItem item) return;
        // Combo texts match ProcessPriorityClass member names exactly, as the default
        // case-sensitive parse requires; unparsable text does nothing.
        if(!Enum.TryParse(item.Content.ToString(),out System.Diagnostics.ProcessPriorityClass priority)) return;
        var result=_cleaner.SetPriority(p.Id,priority);
        ShowAction(result);
    }

    private async void GameMode_Click(object sender,RoutedEventArgs e)
    {
        ActionResult result;
        // Toggle: deactivates when active; otherwise it optionally cleans first and then activates
        // for the selected game's PID, or null when none is chosen. The clean is silently skipped
        // if another operation holds _busy.
        if(_gameMode.IsActive) result=_gameMode.Deactivate();
        else
        {
            if(GameAutoCleanCheck.IsChecked==true) await RunCleanAsync(false);
            result=_gameMode.Activate((GameProcessCombo.SelectedItem as ProcessRow)?.Id);
        }
        // The button and status read IsActive after the call, so a failed activation still shows
        // inactive.
        GameModeButton.Content=_gameMode.IsActive ? "DEACTIVATE GAME MODE" : "ACTIVATE GAME MODE";
        GameModeButton.Background=new SolidColorBrush((Color)ColorConverter.ConvertFromString(_gameMode.IsActive ? "#E55478" : "#8B5CF6"));
        GameStatusText.Text=_gameMode.IsActive ? "ACTIVE" : "INACTIVE";
        GameStatusText.Foreground=new SolidColorBrush((Color)ColorConverter.ConvertFromString(_gameMode.IsActive ? "#66F2B5" : "#8E9CB2"));
        GameStatusDetail.Text=result.Message;
        ShowAction(result);
    }

    private void ShowAction(ActionResult result,bool dialog=false)
    {
        Log(result.Title+": "+result.Message);
        StatusText.Text=result.Success ? "ACTION COMPLETE" : "ACTION WARNING";
        // Starts a forced refresh without waiting for it.
        RefreshAllAsync(true);
    }

    private string SelectedOsdPosition() => (OsdPositionCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Top Center";

    private void OsdEnabledChanged(object sender,RoutedEventArgs e)
    {
        // Ignored during construction, when XAML-set values can raise the event before the window
        // has loaded.
        if(!IsLoaded) return;
        if(OsdEnabledCheck.IsChecked==true)
        {
            // Opacity and position are applied before showing, and the display is filled at once
            // from cached readings instead of waiting for the next tick.
            _osd.Opacity=OsdOpacitySlider.Value;
            _osd.SetPosition(SelectedOsdPosition());
            if(!_osd.IsVisible) _osd.Show();
            if(_lastSnapshot is not null) _osd.Update(_lastSnapshot,_lastGpu);
            Log("On-screen display enabled.");
        }
        else
        {
            _osd.Hide();
            Log("On-screen display disabled.");
        }
    }

    private void OsdPositionChanged(object sender,System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if(IsLoaded) _osd.SetPosition(SelectedOsdPosition());
    }

    private void OsdOpacityChanged(object sender,RoutedPropertyChangedEventArgs<double> e)
    {
        if(_osd is not null) _osd.Opacity=e.NewValue;
    }

    private async void TestOsd_Click(object sender,RoutedEventArgs e)
    {
        // Remembers whether the display was enabled, so after five seconds it is hidden again only
        // if it was off.
        bool keep=OsdEnabledCheck.IsChecked==true;
        _osd.Opacity=OsdOpacitySlider.Value;
        _osd.SetPosition(SelectedOsdPosition());
        if(!_osd.IsVisible) _osd.Show();
        if(_lastSnapshot is not null) _osd.Update(_lastSnapshot,_lastGpu);
        Log("Five-second OSD test started.");
        await Task.Delay(5000);
        if(!keep) _osd.Hide();
    }

    private void DisplayTest_Click(object sender,RoutedEventArgs e)
    {
        Log("Full-screen display test opened.");
        // Modal: blocks this window until the test window closes.
        new DisplayTestWindow{Owner=this}.ShowDialog();
    }

    private async void TestCleaningOsd_Click(object sender,RoutedEventArgs e)
    {
        // The preview does not depend on any clean; the result stage appears only when the results
        // overlay is enabled.
        var preview=new CleaningProgressOsdWindow();
        await preview.StartAsync(false);
        await Task.Delay(1100);
        await preview.CompleteAsync(true,"TEST COMPLETE",CleaningResultsOsdCheck.IsChecked==true);
        Log("Cleaning progress OSD test completed.");
    }

    private async void TestSensors_Click(object sender,RoutedEventArgs e)
    {
        // Reads the GPU directly, outside the three-second throttle, and also updates the gauges.
        var gpu=await _gpu.CaptureAsync();
        UpdateGpu(gpu);
        Log(gpu.Available
            ? $"Sensor test passed for {gpu.Name}: {gpu.TemperatureC}°C, {gpu.MemoryUsedMb/1024.0:F1}/{gpu.MemoryTotalMb/1024.0:F1} GB VRAM."
            : "Sensor test failed: "+gpu.Error);
        StatusText.Text=gpu.Available ? "SENSOR TEST PASSED" : "SENSOR TEST FAILED";
    }

    /// <summary>
    /// The stable identifier is the item's Tag, not its display text.
    /// </summary>
    private string SelectedPetCharacter()
        => (PetCharacterCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString()
            ?? "PixelRobot";

    private void SelectPetCharacter(string character)
    {
        // Matches the saved identifier case-insensitively; an unknown identifier selects the first
        // item.
        var option=PetCharacterCombo.Items
            .OfType<System.Windows.Controls.ComboBoxItem>()
            .FirstOrDefault(item=>string.Equals(item.Tag?.ToString(),character,StringComparison.OrdinalIgnoreCase));
        PetCharacterCombo.SelectedItem=option ?? PetCharacterCombo.Items[0];
    }

    private void PetCharacterChanged(object sender,System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if(!IsLoaded) return;
        string character=SelectedPetCharacter();
        // Scale and position are re-applied with the new character, and the choice is saved at
        // once.
        _pet.SetCharacter(character);
        _pet.SetScale(PetSizeSlider.Value);
        _pet.SetPosition(SelectedPetPosition());
        _preferences.ResourcePetCharacter=character;
        ApplicationSettings.Save(_preferences);
        if(_lastSnapshot is not null) _pet.Update(_lastSnapshot,_lastGpu);
        Log($"Resource pet changed to {(PetCharacterCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content}.");
    }

    private string SelectedPetPosition()
        => (PetPositionCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString()
            ?? "Bottom Right";

    private void ResourcePetEnabledChanged(object sender,RoutedEventArgs e)
    {
        if(!IsLoaded) return;
        if(ResourcePetEnabledCheck.IsChecked==true)
        {
            // Mirrors OsdEnabledChanged; hiding keeps the same window instance for reuse.
            _pet.SetCharacter(SelectedPetCharacter());
            _pet.Opacity=PetOpacitySlider.Value;
            _pet.SetScale(PetSizeSlider.Value);
            _pet.SetPosition(SelectedPetPosition());
            if(!_pet.IsVisible) _pet.Show();
            if(_lastSnapshot is not null) _pet.Update(_lastSnapshot,_lastGpu);
            Log("Resource pet enabled — drag to move or right-click to hide.");
        }
        else
        {
            _pet.Hide();
            Log("Resource pet disabled.");
        }
    }

    private void PetPositionChanged(object sender,System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if(IsLoaded) _pet.SetPosition(SelectedPetPosition());
    }

    private void PetSizeChanged(object sender,RoutedPropertyChangedEventArgs<double> e)
    {
        if(_pet is null) return;
        _pet.SetScale(e.NewValue);
        // Position is re-applied after every scale change once loaded, so the chosen corner is
        // recomputed for the new size.
        if(IsLoaded) _pet.SetPosition(SelectedPetPosition());
    }

    private void PetOpacityChanged(object sender,RoutedPropertyChangedEventArgs<double> e)
    {
        if(_pet is not null) _pet.Opacity=e.NewValue;
    }

    private async void TestPet_Click(object sender,RoutedEventArgs e)
    {
        // Same five-second pattern as the OSD test: hidden afterwards only if the pet was off.
        bool keep=ResourcePetEnabledCheck.IsChecked==true;
        _pet.SetCharacter(SelectedPetCharacter());
        _pet.Opacity=PetOpacitySlider.Value;
        _pet.SetScale(PetSizeSlider.Value);
        _pet.SetPosition(SelectedPetPosition());
        if(!_pet.IsVisible) _pet.Show();
        if(_lastSnapshot is not null) _pet.Update(_lastSnapshot,_lastGpu);
        Log("Five-second resource pet test started.");
        await Task.Delay(5000);
        if(!keep) _pet.Hide();
    }

    private void ThresholdChanged(object sender,RoutedPropertyChangedEventArgs<double> e)
    {
        // The null check keeps the handler from failing if it runs before the text block exists.
        if(ThresholdText is not null) ThresholdText.Text=$"{e.NewValue:F0}%";
    }

    private void AutomationChanged(object sender,RoutedEventArgs e)
    {
        // Only logs; CheckAutomationAsync reads the checkbox and slider on every tick.
        if(IsLoaded) Log(AutoCleanCheck.IsChecked==true ? $"Automatic safe cleaning enabled at {ThresholdSlider.Value:F0}%." : "Automatic cleaning disabled.");
    }

    private void StartWithWindowsChanged(object sender,RoutedEventArgs e)
    {
        if(!IsLoaded || _updatingStartupSetting) return;
        bool enable=StartWithWindowsCheck.IsChecked==true;
        // On success the preference is saved. On failure the checkbox is reverted with
        // _updatingStartupSetting set, so the revert does not call SetEnabled again.
        if(StartupManager.SetEnabled(enable,out string message))
        {
            _preferences.StartWithWindows=enable;
            ApplicationSettings.Save(_preferences);
            StatusText.Text=enable ? "WINDOWS STARTUP ENABLED" : "WINDOWS STARTUP DISABLED";
            Log(message);
        }
        else
        {
            _updatingStartupSetting=true;
            StartWithWindowsCheck.IsChecked=!enable;
            _updatingStartupSetting=false;
            StatusText.Text="STARTUP SETTING FAILED";
            Log(message);
        }
    }

    private void AlwaysAdminChanged(object sender,RoutedEventArgs e)
    {
        if(!IsLoaded) return;
        bool enableFuture=AlwaysAdminCheck.IsChecked==true;
        _preferences.AlwaysStartAsAdministrator=enableFuture;
        ApplicationSettings.Save(_preferences);
        Log(enableFuture
            ? "Always start as Administrator enabled."
            : "Always start as Administrator disabled.");
        // Nothing more to do when disabling or when already elevated.
        if(!enableFuture || ElevationManager.IsAdministrator) return;
        StatusText.Text="REQUESTING ADMINISTRATOR";
        // The restart passes the current arguments minus the executable path at index 0; on
        // success, _allowExit lets shutdown close the window instead of hiding it.
        if(ElevationManager.TryRestartElevated(Environment.GetCommandLineArgs().Skip(1)))
        {
            _allowExit=true;
            Application.Current.Shutdown();
            return;
        }
        // After a cancelled or failed restart the preference is reverted. Unchecking the box
        // re-enters this handler, which saves false again and logs the disabled message before
        // returning.
        _preferences.AlwaysStartAsAdministrator=false;
        ApplicationSettings.Save(_preferences);
        AlwaysAdminCheck.IsChecked=false;
        StatusText.Text="ADMINISTRATOR REQUEST CANCELLED";
        Log("Administrator restart was cancelled; the setting was restored to off.");
    }

    private void ClearActivity_Click(object sender,RoutedEventArgs e)
    {
        // Cleared first, so the log then holds only the entry recording the clear.
        _activity.Clear();
        Log("Activity log cleared.");
    }
}
