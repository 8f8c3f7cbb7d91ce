using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Logging.Formats;

namespace Selmevex.Core.Framework.Logging
{
    public enum LoggingLevel
    {
        Error,
        Warn,
        Info,
    }

    public enum LoggingApplicationType
    {
        ServerWrapper,
    }

    /// <summary>
    /// Carries the log entries of a process to where its owner reads them.
    /// </summary>
    public interface ILoggingTransport
    {
        void TransportLogMessage(LoggingLevel level, string topic, string message);
    }
}

namespace Selmevex.Core.Framework.Logging.Documents
{
    /// <summary>
    /// The process's log: each entry goes to the file log, errors to the event log as well, and
    /// every entry to the transport.
    /// </summary>
    public class LoggingDocument
    {
        public static LoggingDocument Instance { get; } = new LoggingDocument();

        private LoggingApplicationType applicationType;
        private CoreEventLogConnector eventLogConnector;
        private CoreFileConnector fileLogConnector;
        private CoreLogEntryFormat logEntryFormat = new CoreLogEntryFormat();
        private ILoggingTransport loggingTransport;

        public void SetApplicationType(LoggingApplicationType type) { applicationType = type; }
        public void SetEventLogConnector(CoreEventLogConnector connector) { eventLogConnector = connector; }
        public void SetFileLogConnector(CoreFileConnector connector) { fileLogConnector = connector; }
        public void SetLogEntryFormat(CoreLogEntryFormat format) { logEntryFormat = format; }
        public void SetLoggingTransport(ILoggingTransport transport) { loggingTransport = transport; }

        public void Log(LoggingLevel level, string topic, string message)
        {
            string entry = logEntryFormat.Format(applicationType, level, topic, message);
            fileLogConnector?.Write(entry);
            if (level == LoggingLevel.Error)
                eventLogConnector?.Write(entry);
            loggingTransport?.TransportLogMessage(level, topic, message);
        }
    }
}

namespace Selmevex.Core.Framework.Logging.Formats
{
    public class CoreLogEntryFormat
    {
        public string Format(LoggingApplicationType applicationType, LoggingLevel level, string topic, string message)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} {3}: {4}", DateTime.Now, applicationType, level, topic, message);
        }
    }
}

namespace Selmevex.Core.Framework.Connectors
{
    /// <summary>
    /// Appends log entries to SelmevexCore.log in the temp path.
    /// </summary>
    public class CoreFileConnector
    {
        private readonly string logFile = Path.Combine(Path.GetTempPath(), "SelmevexCore.log");

        public void Write(string entry)
        {
            File.AppendAllText(logFile, entry + Environment.NewLine);
        }
    }

    /// <summary>
    /// Writes entries to the system's event log under the Core's source.
    /// </summary>
    public class CoreEventLogConnector
    {
        public void Write(string entry)
        {
            try
            {
                EventLog.WriteEntry("Selmevex Core Log", entry, EventLogEntryType.Error);
            }
            catch
            {
                // A machine without an event log, or without the right to write to it, keeps the
                // entry in the file log only.
            }
        }
    }
}
