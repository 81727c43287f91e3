using System;
using System.IO;

namespace global.helper
{
    public static class Utils
    {
        /// <summary>
        /// Appends a dated line to Logs/&lt;name&gt;.log under the program's folder, or to the
        /// day's file when no name is given.
        /// </summary>
        public static void WriteLogToFile(string message, string name = "")
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, (string.IsNullOrEmpty(name) ? DateTime.Now.ToString("yyyyMMdd") : name) + ".log");
            File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
        }

        /// <summary>
        /// Whether the process has a console to write to; a service or a process without a
        /// terminal has none.
        /// </summary>
        public static bool IsConsolePresent()
        {
            try
            {
                return Console.WindowHeight > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
