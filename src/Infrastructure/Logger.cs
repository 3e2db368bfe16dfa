using System;
using System.IO;

namespace Alsaren.Infrastructure
{
    /// <summary>
    /// The program log: one file per day under the data folder's Logs folder, echoed to the console.
    /// </summary>
    public static class Logger
    {
        private static readonly object Locker = new object();

        /// <summary>
        /// This is evaluated on every write, so logging moves to a new file when the local date
        /// changes.
        /// </summary>
        public static string FileName => Path.Combine(ServiceManager.GetPath("LogFolder"), DateTime.Now.ToString("yyyyMMdd") + ".log");

        public static void WriteLine(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public static void WriteLineError(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        /// <summary>
        /// This writes exactly as WriteLine does.
        /// </summary>
        public static void ForceWriteLine(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public static void ForceWriteLineIf(bool condition, string format, params object[] args)
        {
            if (condition)
            {
                Write("INFO", format, args);
            }
        }

        private static void Write(string level, string format, object[] args)
        {
            // Without arguments the text is written verbatim, so braces need no escaping; with
            // arguments a malformed format throws to the caller.
            var message = args == null || args.Length == 0 ? format : string.Format(format, args);
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, message);
            // One lock keeps each line whole and keeps the console and the file in the same order.
            lock (Locker)
            {
                Console.WriteLine(line);
                try
                {
                    var file = FileName;
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.AppendAllText(file, line + System.Environment.NewLine);
                }
                catch (Exception)
                {
                    // The console line stays when the log folder cannot be written.
                }
            }
        }
    }
}
