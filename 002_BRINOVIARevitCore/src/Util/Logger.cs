using System;
using System.Globalization;
using System.IO;

namespace BRINOVIA.Revit.Core.Util
{
    /// <summary>Appends timestamped lines to revit.log in the BRINOVIA folder of the user's application data.</summary>
    public class Logger
    {
        /// <summary>
        /// The lock is static, so every Logger in the process shares it, even loggers writing to
        /// different paths.
        /// </summary>
        private static readonly object _lock = new object();

        public string Path { get; }

        public Logger(string dir = null)
        {
            Path = System.IO.Path.Combine(dir ?? DefaultDir(), "revit.log");
        }

        public static string DefaultDir() =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRINOVIA");

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        /// <summary>
        /// Only the outer exception is written; inner exceptions are left out.
        /// </summary>
        public void Error(string message, Exception ex = null) =>
            Write("ERROR", ex == null ? message : message + ": " + ex.GetType().Name + ": " + ex.Message + Environment.NewLine + ex.StackTrace);

        private void Write(string level, string message)
        {
            try
            {
                lock (_lock)
                {
                    // The folder is created on every write, so one removed while the program runs
                    // comes back.
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                    // The time is local, and invariant culture keeps the timestamp format the same
                    // under every user culture.
                    File.AppendAllText(Path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                                             + " " + level + " " + message + Environment.NewLine);
                }
            }
            catch (Exception) { /* logging must never throw */ }
        }
    }
}
