using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace RalvoVex.Managers
{
    /// <summary>
    /// Writes entries to the event log under the service's name; Verbose entries only while verbose
    /// mode is on.
    /// </summary>
    internal static class EventLogManager
    {
        private const string SOURCE = "ZalvoTro";
        private const string TEXT_LOG_FILE = "ZalvoTroServiceLog.txt";

        public static void Write(LogMessageSource source, string message, int eventId, LogLevel level)
        {
            if (level == LogLevel.Verbose && !RegistryManager.IsVerbose)
                return;

            EventLogEntryType type;
            switch (level)
            {
                case LogLevel.Error: type = EventLogEntryType.Error; break;
                case LogLevel.Warning: type = EventLogEntryType.Warning; break;
                default: type = EventLogEntryType.Information; break;
            }

            try
            {
                EventLog.WriteEntry(SOURCE, $"{source}: {message}", type, eventId);
            }
            catch (Exception ex)
            {
                LogTextFile($"{source}: {message}", ex);
            }
        }

        public static void WriteError(LogMessageSource source, string message, int eventId, Exception exception = null)
        {
            if (exception != null)
                message += Environment.NewLine + exception;

            Write(source, message, eventId, LogLevel.Error);
        }

        /// <summary>
        /// Appends to a text file beside the service, for failures before the event log can be used.
        /// </summary>
        public static void LogTextFile(string message, Exception exception)
        {
            try
            {
                var file = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), TEXT_LOG_FILE);
                File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message} {exception}{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }
}
