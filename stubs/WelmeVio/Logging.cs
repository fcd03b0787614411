// Stand-in for the maker's WelmeVio.Logging: every entry is appended to logs/mounttool.log in the
// stand-in host folder.
using System;
using System.IO;

namespace WelmeVio.Logging
{
    public enum ErrorLevel
    {
        PreErrorOnly,
        Warning,
        AMBERError,
        Error,
        REDError,
        HardError
    }

    public enum EventLevel
    {
        Information,
        Warning,
        Error
    }

    public static class EventLog
    {
        private static readonly object fileLock = new object();

        public static void AlternateLog(string source, string message)
        {
            Write("Info", source, message, null);
        }

        public static void LogDebug(string source, string message)
        {
            Write("Debug", source, message, null);
        }

        public static void LogError(ErrorLevel level, string source, string code, string message, Exception exception)
        {
            Write(level.ToString(), source, Coded(code, message), exception);
        }

        public static void LogError(object sender, ErrorLevel level, string code, string method, Exception exception, string details)
        {
            Write(level.ToString(), (sender == null ? "" : sender.GetType().Name + ".") + method, Coded(code, details), exception);
        }

        public static void LogError(ErrorLevel level, string code, string source, string message)
        {
            Write(level.ToString(), source, Coded(code, message), null);
        }

        public static void LogEvent(EventLevel level, string source, string message)
        {
            Write(level.ToString(), source, message, null);
        }

        public static void LogMethodStart(string method)
        {
            Write("Debug", method, "start", null);
        }

        public static void LogMethodEnd(string method)
        {
            Write("Debug", method, "end", null);
        }

        public static void LogUnhandledException(string source, string code, Exception exception)
        {
            Write(ErrorLevel.Error.ToString(), source, Coded(code, "unhandled exception"), exception);
        }

        private static string Coded(string code, string message)
        {
            return string.IsNullOrEmpty(code) ? message : code + ": " + message;
        }

        private static void Write(string level, string source, string message, Exception exception)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}{4}{5}", DateTime.Now, level, source, message,
                exception == null ? "" : Environment.NewLine, exception);
            lock (fileLock)
            {
                File.AppendAllText(Path.Combine(HostMachine.Folder("logs"), "mounttool.log"), line + Environment.NewLine);
            }
        }
    }
}
