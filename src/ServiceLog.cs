/*
 * Appends timestamped lines to a shared service log in the machine-wide application data folder,
 * and swallows every failure.
 */
namespace MemoryForgeUltimate;

internal static class ServiceLog
{
    private static readonly object Sync = new();
    /// <summary>
    /// CommonApplicationData does not depend on a user profile, so the service can write here
    /// without a desktop session.
    /// </summary>
    private static readonly string Folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MemoryForgeUltimate");
    public static string PathName => System.IO.Path.Combine(Folder, "service.log");

    public static void Write(string message)
    {
        try
        {
            // The lock keeps concurrent writers in this process from interleaving lines. Creating
            // the directory on every write recreates it if it has been deleted.
            lock (Sync)
            {
                System.IO.Directory.CreateDirectory(Folder);
                System.IO.File.AppendAllText(PathName, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never break the background service.
        }
    }
}
