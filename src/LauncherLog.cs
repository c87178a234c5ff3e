/*
 * Appends UTC-timestamped lines to a log file named by the current UTC date, serializing writes
 * with a lock and swallowing any failure.
 */
using System;
using System.IO;

namespace StratixLauncher;

public static class LauncherLog
{
    private static readonly object SyncRoot = new();

    public static void Write(string message)
    {
        try
        {
            StratixPaths.EnsureDirectories();
            var path = Path.Combine(StratixPaths.LogsHome, $"launcher-{DateTime.UtcNow:yyyy-MM-dd}.log");
            var line = $"{DateTime.UtcNow:O} {message}{Environment.NewLine}";
            // The lock stops concurrent callers in this process from interleaving their appends.
            lock (SyncRoot)
            {
                File.AppendAllText(path, line);
            }
        }
        catch
        {
            // Logging must never interrupt the caller.
        }
    }
}
