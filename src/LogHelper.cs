using System;
using System.IO;

namespace Infrastructure
{
    /// <summary>
    /// Writes the program's log: Log.txt beside the program, one line per message with its time.
    /// </summary>
    public static class LogHelper
    {
        private static readonly object locker = new object();

        public static void Info(string message)
        {
            lock (locker)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " INFO " + message + Environment.NewLine);
            }
        }
    }
}
