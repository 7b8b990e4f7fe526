using System;
using System.IO;

namespace Onvif_IP_Camera_Manager.LOG
{
    /// <summary>
    /// Appends time-stamped lines to the log file beside the program.
    /// </summary>
    public static class Log
    {
        public static readonly string LogFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt");
        private static readonly object Sync = new object();

        public static void Write(string message)
        {
            Append("INFO", message);
        }

        /// <summary>
        /// Writes a motion or sound event.
        /// </summary>
        public static void Motion(string message)
        {
            Append("MOTION/SOUND", message);
        }

        private static void Append(string kind, string message)
        {
            lock (Sync)
                File.AppendAllText(LogFilePath,
                    string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, kind, message, Environment.NewLine));
        }
    }
}
