using System;
using System.IO;

namespace JalriVex.NormiumAutoCAD.Services
{
    /// <summary>
    /// Appends time-stamped lines to normium.log in the per-user data folder. Logging never throws,
    /// so a failed write cannot break the job that logs.
    /// </summary>
    public static class PluginLogger
    {
        private static readonly object Sync = new object();

        public static void Log(string message)
        {
            try
            {
                lock (Sync)
                {
                    File.AppendAllText(Path.Combine(AppDataPaths.DataDirectory, "normium.log"),
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
                }
            }
            catch
            {
            }
        }

        public static void LogException(string context, Exception ex)
        {
            Log($"{context}: {ex}");
        }
    }
}
