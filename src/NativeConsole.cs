/*
 * kernel32's console functions. The program is a Windows GUI executable, so the command line has
 * no console until CliOutput attaches to the parent's or allocates its own.
 */
using System.Runtime.InteropServices;

namespace MemoryForgeUltimate;

internal static class NativeConsole
{
    [DllImport("kernel32.dll", SetLastError = true)] public static extern bool AttachConsole(uint processId);
    [DllImport("kernel32.dll", SetLastError = true)] public static extern bool AllocConsole();
    [DllImport("kernel32.dll", SetLastError = true)] public static extern bool FreeConsole();
}
