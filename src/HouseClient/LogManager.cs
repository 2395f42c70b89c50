/*
 * Writes timestamped error entries to HouseClient.log beside the program.
 */
using System;
using System.IO;

namespace HouseClient
{
    public class LogManager
    {
        /// <summary>
        /// Both overloads share this lock, so entries from several threads in this process are
        /// appended one whole entry at a time.
        /// </summary>
        private static readonly object sync = new object();
        /// <summary>
        /// This is resolved once, against the directory the program runs from rather than the
        /// current directory.
        /// </summary>
        private static readonly string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HouseClient.log");

        public static void Error(string message)
        {
            lock (sync)
            {
                File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
        }

        public static void Error(string tag, Exception e, string detail)
        {
            // The exception's ToString includes its type, message and stack trace, so the entry
            // spans several lines, with detail last.
            Error(tag + ": " + e + Environment.NewLine + detail);
        }
    }
}
