using System;
using System.IO;

namespace Drarovia.Scatter
{
    /// <summary>
    /// Appends timestamped lines to scatter.log in the folder given to Init. Safe to call from any
    /// thread; before Init nothing is written.
    /// </summary>
    public static class Logger
    {
        private static readonly object logLock = new object();
        private static string logFilePath;

        public static void Init(string logDirectoryPath)
        {
            Directory.CreateDirectory(logDirectoryPath);
            logFilePath = Path.Combine(logDirectoryPath, "scatter.log");
        }

        public static void LogException(Exception e)
        {
            Write("EXCEPTION", e.ToString());
        }

        public static void LogException(string text, Exception e)
        {
            Write("EXCEPTION", text + ": " + e);
        }

        public static void LogError(string text)
        {
            Write("ERROR", text);
        }

        public static void LogVerbose(string text)
        {
            Write("VERBOSE", text);
        }

        private static void Write(string level, string text)
        {
            if (logFilePath == null)
            {
                return;
            }
            lock (logLock)
            {
                try
                {
                    File.AppendAllText(logFilePath, string.Format("{0:u} {1} {2}{3}", DateTime.UtcNow, level, text, Environment.NewLine));
                }
                catch (IOException)
                {
                    // A log that can't be written must not take the program down.
                }
            }
        }
    }
}
