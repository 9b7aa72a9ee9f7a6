using System;
using System.IO;
using System.Text;

namespace Torvoza.Core
{
    /// <summary>
    /// Writes the failures that the data-access classes catch to a log file a day, under Log\ beside
    /// the program. Background jobs call it from pool threads, so writes are serialised.
    /// </summary>
    public class Log
    {
        public static readonly Log Instance = new Log();

        private readonly object fileLock = new object();

        public void SaveLog(string source, Exception ex)
        {
            SaveLog(source, ex, null);
        }

        public void SaveLog(string source, Exception ex, string sql)
        {
            DateTime now = DateTime.Now;
            StringBuilder entry = new StringBuilder();
            entry.AppendLine(now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + source);
            entry.AppendLine(ex.ToString());
            if (!string.IsNullOrEmpty(sql))
            {
                entry.AppendLine(sql);
            }
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            lock (fileLock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, now.ToString("yyyyMMdd") + ".log"), entry.ToString());
            }
        }
    }
}
