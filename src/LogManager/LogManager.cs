/*
 * Appends timestamped lines to a log file named after the current process, in the program's base
 * folder, through one shared LogManager instance; Log.WriteLine is the static entry point the
 * other classes call.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace LogManagerNameSpace
{
    public class LogManager
    {
        private static readonly LogManager _instance = new LogManager();
        public static LogManager Instance
        {
            get
            {
                return _instance;
            }
        }

        private object logLock = new object();
        private string logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Process.GetCurrentProcess().ProcessName + ".log");

        public void Log(string message)
        {
            // The lock keeps appends from threads of this process from interleaving; it does
            // nothing to coordinate with other processes writing the same file.
            lock (logLock)
            {
                File.AppendAllText(logFilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
        }
    }

    public static class Log
    {
        public static void WriteLine(string message)
        {
            LogManager.Instance.Log(message);
        }
    }
}
