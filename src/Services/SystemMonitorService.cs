/*
 * Reads live system figures: memory load, overall and per-core CPU, system-disk usage, network
 * throughput, uptime, and a per-process list with CPU share. CPU, network and per-process CPU come
 * from cumulative counters, so each reading is the change since the previous call on the same
 * instance, and the previous values are kept in the instance's fields. The constructor takes the
 * first overall CPU and network values, so the first Capture already returns real figures for
 * them. Per-core values and a process's CPU share read 0 until a second sample exists.
 */
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using MemoryForgeUltimate.Models;

namespace MemoryForgeUltimate.Services;

/// <summary>
/// One reading from Capture. Percentages run from 0 to 100; CoreCpuPercent is empty when the
/// per-core counters can't be read.
/// </summary>
public sealed record SystemSnapshot(
    double CpuPercent,
    double RamPercent,
    ulong TotalRamBytes,
    ulong AvailableRamBytes,
    double DiskUsedPercent,
    long DiskFreeBytes,
    long DiskTotalBytes,
    double DownloadMbps,
    double UploadMbps,
    int ProcessCount,
    TimeSpan Uptime,
    IReadOnlyList<double> CoreCpuPercent);

public sealed class SystemMonitorService
{
    /// <summary>
    /// Joins the two 32-bit halves into one 64-bit count; High=1 and Low=5 give 4,294,967,301.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct FileTime { public uint Low; public uint High; public ulong Value => ((ulong)High << 32) | Low; }
    /// <summary>
    /// Length has to hold the struct's size before the call; Capture sets it. Load is a percentage
    /// from 0 to 100.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct MemoryStatus { public uint Length, Load; public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual; }
    /// <summary>
    /// One record per processor; the fields must stay in this order to match the native record,
    /// because the buffer is walked in steps of this struct's size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct ProcessorPerformanceInformation { public long IdleTime; public long KernelTime; public long UserTime; public long DpcTime; public long InterruptTime; public uint InterruptCount; }
    [DllImport("kernel32.dll")] private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
    [DllImport("kernel32.dll")] private static extern bool GetSystemTimes(out FileTime idle, out FileTime kernel, out FileTime user);
    [DllImport("kernel32.dll")] private static extern ulong GetTickCount64();
    [DllImport("kernel32.dll")] private static extern uint GetActiveProcessorCount(ushort groupNumber);
    [DllImport("ntdll.dll")] private static extern int NtQuerySystemInformation(int systemInformationClass, IntPtr systemInformation, uint systemInformationLength, out uint returnLength);
    private ulong _lastIdle, _lastKernel, _lastUser;
    private DateTime _lastNetwork = DateTime.UtcNow; private long _lastReceived, _lastSent;
    /// <summary>
    /// Keyed by process ID; IDs that stop appearing are removed at the end of each CaptureProcesses
    /// call.
    /// </summary>
    private readonly Dictionary<int, (TimeSpan Total, DateTime At)> _processCpu = new();
    /// <summary>
    /// Per-core counters from the last call; empty until the first ReadCoreCpu call.
    /// </summary>
    private (long Idle, long Kernel, long User)[] _lastCoreTimes = Array.Empty<(long, long, long)>();

    public SystemMonitorService() { FileTime i,k,u; GetSystemTimes(out i,out k,out u); _lastIdle=i.Value; _lastKernel=k.Value; _lastUser=u.Value; var n=ReadNetworkBytes(); _lastReceived=n.Received; _lastSent=n.Sent; }

    public SystemSnapshot Capture()
    {
        var mem = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() }; GlobalMemoryStatusEx(ref mem);
        var cpu = ReadCpu();
        var coreCpu = ReadCoreCpu();
        // Picks the ready drive whose root, such as "C:\", matches the Windows system directory;
        // if none matches, total and free stay 0 and the used percentage is 0.
        var disk = DriveInfo.GetDrives().FirstOrDefault(d => d.IsReady && d.Name.Equals(Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase));
        long diskTotal = disk?.TotalSize ?? 0, diskFree = disk?.AvailableFreeSpace ?? 0;
        // The 0.1-second floor keeps two calls made almost at once from dividing by zero.
        var net = ReadNetworkBytes(); var now = DateTime.UtcNow; var seconds = Math.Max(.1, (now-_lastNetwork).TotalSeconds);
        // Byte change × 8 / seconds / 1,000,000 gives Mbps; 2,500,000 bytes over 2 s is 10 Mbps.
        // Negative changes count as 0, because the sum over active adapters drops when an adapter
        // goes down.
        double down = Math.Max(0, net.Received-_lastReceived)*8.0/seconds/1_000_000.0;
        double up = Math.Max(0, net.Sent - _lastSent)*8.0/seconds/1_000_000.0;
        _lastReceived = net.Received; _lastSent = net.Sent; _lastNetwork = now;
        // Used percentage = (total − free) × 100 / total, so 500 GB total with 100 GB free gives
        // 80. Uptime comes from the milliseconds since boot.
        return new(cpu, mem.Load, mem.TotalPhys, mem.AvailPhys, diskTotal == 0 ? 0 : (diskTotal-diskFree)*100.0/diskTotal, diskFree, diskTotal, down, up, Process.GetProcesses().Length, TimeSpan.FromMilliseconds(GetTickCount64()), coreCpu);
    }

    /// <summary>
    /// Available physical RAM alone, for a caller that measures a clean and needs no other reading.
    /// </summary>
    internal static ulong ReadAvailableRamBytes()
    {
        var mem = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() }; GlobalMemoryStatusEx(ref mem);
        return mem.AvailPhys;
    }

    public IReadOnlyList<ProcessRow> CaptureProcesses()
    {
        var now = DateTime.UtcNow; var rows = new List<ProcessRow>(); var seen = new HashSet<int>();
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                seen.Add(p.Id); var total = p.TotalProcessorTime; double percent = 0;
                // CPU share = CPU milliseconds used / wall milliseconds / processor count × 100;
                // 500 ms over 1000 ms on 4 processors gives 12.5%.
                if (_processCpu.TryGetValue(p.Id, out var old)) { var ms = (now-old.At).TotalMilliseconds; if (ms > 0) percent = Math.Clamp((total-old.Total).TotalMilliseconds / ms / Environment.ProcessorCount * 100,0,100); }
                _processCpu[p.Id] = (total, now);
                // Reading the priority class can throw for processes that deny access, so those
                // rows show "Protected".
                string priority; try { priority = p.PriorityClass.ToString(); } catch { priority = "Protected"; }
                // Working set in whole MB, rounded down by integer division.
                rows.Add(new() { Id = p.Id, Name = p.ProcessName, MemoryMb = p.WorkingSet64 / 1024 / 1024, CpuPercent = percent, Threads = p.Threads.Count, Priority = priority });
            }
            catch { } finally { p.Dispose(); }
        }
        // The keys are copied into a list first, because removing entries while enumerating the
        // dictionary would throw.
        foreach (var id in _processCpu.Keys.Where(id => !seen.Contains(id)).ToList()) _processCpu.Remove(id);
        return rows.OrderByDescending(p => p.MemoryMb).ToList();
    }

    private double ReadCpu()
    {
        if (!GetSystemTimes(out var i, out var k, out var u)) return 0;
        // GetSystemTimes' kernel time includes idle time, so busy = kernel + user − idle; kernel
        // 600, user 400 and idle 700 give a total of 1000 with 300 busy, which is 30%.
        ulong idle=i.Value-_lastIdle, kernel=k.Value-_lastKernel, user=u.Value-_lastUser; _lastIdle=i.Value; _lastKernel=k.Value; _lastUser=u.Value; ulong total=kernel+user;
        return total == 0 ? 0 : Math.Clamp((total-idle)*100.0/total,0,100);
    }

    private IReadOnlyList<double> ReadCoreCpu()
    {
        int recordSize = Marshal.SizeOf<ProcessorPerformanceInformation>();
        // 0xFFFF asks for the count across all processor groups; if that returns 0, the .NET
        // processor count is used, with a minimum of 1.
        uint cores = GetActiveProcessorCount(0xFFFF); if (cores == 0) cores = (uint)Math.Max(1, Environment.ProcessorCount);
        uint byteCount = checked((uint)(recordSize * cores));
        for (int attempt=0; attempt<3; attempt++)
        {
            IntPtr buffer = Marshal.AllocHGlobal(checked((int)byteCount));
            try
            {
                int status = NtQuerySystemInformation(8, buffer, byteCount, out uint required);
                // 0xC0000004 is STATUS_INFO_LENGTH_MISMATCH. The buffer is reallocated at the size
                // the call reports, with at most three attempts in all.
                if (status == unchecked((int)0xC0000004) && required > byteCount) { byteCount = required; continue; }
                if (status < 0 || required < recordSize) return Array.Empty<double>();
                // The reply size divided by the record size gives the processor count; 384 bytes
                // of 48-byte records is 8.
                int processors = checked((int)(required / (uint)recordSize));
                var current = new (long Idle, long Kernel, long User)[processors]; var result = new double[processors];
                // Deltas are taken only when the previous sample had the same number of
                // processors; otherwise every core reads 0 and this sample becomes the new
                // baseline.
                bool canCompare = _lastCoreTimes.Length == processors && _lastCoreTimes.Length > 0;
                for (int i=0;i<processors;i++)
                {
                    var item = Marshal.PtrToStructure<ProcessorPerformanceInformation>(IntPtr.Add(buffer, i*recordSize));
                    current[i] = (item.IdleTime, item.KernelTime, item.UserTime);
                    if (canCompare)
                    {
                        long idle = item.IdleTime-_lastCoreTimes[i].Idle, kernel = item.KernelTime-_lastCoreTimes[i].Kernel, user = item.UserTime-_lastCoreTimes[i].User;
                        long total = kernel+user; result[i] = total <= 0 ? 0 : Math.Clamp((total-idle)*100.0/total,0,100);
                    }
                }
                _lastCoreTimes = current; return result;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        return Array.Empty<double>();
    }

    private static (long Received, long Sent) ReadNetworkBytes()
    {
        long total = 0, sent = 0;
        // Sums the byte counters of active adapters other than loopback; an adapter whose
        // statistics can't be read adds nothing.
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
        {
            try { var stats = n.GetIPStatistics(); total += stats.BytesReceived; sent += stats.BytesSent; } catch { }
        }
        return (total, sent);
    }
}
