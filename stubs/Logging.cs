// Stand-in for the client's logging assembly (IxneVia.Client.CommonUtils.Logging): writes every line to the console.
using System;

namespace IxneVia.Client.CommonUtils.Logging
{
    public interface ILogger
    {
        void LogInfo(string format, params object[] args);
        void LogWarning(string format, params object[] args);
        void LogError(string format, params object[] args);
        void LogVerbose(string format, params object[] args);
        void LogErrorEx(string message, Exception ex);
        void LogWarningEx(string message, Exception ex);
        void LogCriticalEx(string message, Exception ex);
        void HandleCatch(Exception ex);
    }

    public static class LogHelper
    {
        private static readonly ILogger s_Logger = new ConsoleLogger();

        public static bool LogVerboseEnabled { get; set; }

        /// <summary>
        /// The stand-in has one console log, whichever log the caller asks for.
        /// </summary>
        public static ILogger GetLogger(bool isMainLog = true)
        {
            return s_Logger;
        }

        private class ConsoleLogger : ILogger
        {
            public void LogInfo(string format, params object[] args) => write("INFO", format, args);
            public void LogWarning(string format, params object[] args) => write("WARN", format, args);
            public void LogError(string format, params object[] args) => write("ERROR", format, args);

            public void LogVerbose(string format, params object[] args)
            {
                if (LogVerboseEnabled)
                    write("VERBOSE", format, args);
            }

            public void LogErrorEx(string message, Exception ex) => write("ERROR", message + " " + ex, null);
            public void LogWarningEx(string message, Exception ex) => write("WARN", message + " " + ex, null);
            public void LogCriticalEx(string message, Exception ex) => write("CRITICAL", message + " " + ex, null);
            public void HandleCatch(Exception ex) => write("ERROR", ex.ToString(), null);

            // A message is a format only when args are given: callers log JSON text, braces and all.
            private static void write(string level, string format, object[] args)
            {
                string text = args == null || args.Length == 0 ? format : string.Format(format, args);
                Console.WriteLine("{0:HH:mm:ss.fff} {1} {2}", DateTime.Now, level, text);
            }
        }
    }
}
