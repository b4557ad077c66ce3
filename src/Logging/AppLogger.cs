/*
 * Wraps one NLog logger per name and mirrors every message into a process-wide in-memory queue.
 * Each write method builds the text and sends it to NLog at some level. It then passes the text to
 * Record, which stores it as this instance's last message and appends a "name: [Level] text" entry
 * to the shared history. Entries older than an hour are trimmed from the front as new ones arrive,
 * and GetRecentLogs joins the current entries into one string. Some error and fatal methods can
 * also raise a user notification through ShellApplication.GetNotifier.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Text;
using AppCore;
using NLog;

namespace Logging
{
    /// <summary>
    /// Writes messages to an NLog logger and keeps recent messages of all loggers in memory.
    /// </summary>
    public class AppLogger
    {
        /// <summary>
        /// The last message written by this logger
        /// </summary>
        private string lastMessage;

        /// <summary>
        /// The underlying NLog logger
        /// </summary>
        private readonly Logger logger;

        /// <summary>
        /// The name of this logger
        /// </summary>
        private string name;

        /// <summary>
        /// Gets the last message written by this logger
        /// </summary>
        public string GetLastMessage() => lastMessage;

        /// <summary>
        /// Only Record calls this, so lastMessage holds the text of the most recent call on this
        /// instance, whatever its level.
        /// </summary>
        private void SetLastMessage(string message) => lastMessage = message;

        /// <summary>
        /// Constructor
        /// </summary>
        public AppLogger(string name)
        {
            this.name = name;
            // The name given here is both the NLog logger name and the source prefix of every
            // history entry this instance adds.
            logger = LogManager.LogFactory.GetLogger(name);
        }

        /// <summary>
        /// Adds a message to the in-memory history and drops the entries that are older than an hour
        /// </summary>
        private static void AddToHistory(string source, LogLevel level, string message)
        {
            // Timestamps are whole Unix seconds taken from the current clock.
            long now = DateTimeOffset.Now.ToUnixTimeSeconds();
            // Expired entries are removed from the front, one thread at a time. With the oldest
            // entry at 1000 and now at 4601, the difference of 3601 exceeds 3600, so that entry is
            // dequeued before the new one is added.
            lock (history)
            {
                while (history.TryPeek(out var oldest) && now - oldest.GetTimestamp() > 3600)
                    history.TryDequeue(out _);
            }
            // The ConcurrentQueue lets several threads enqueue at once without a lock.
            history.Enqueue(new LogEntry(source, now, level, message));
        }

        /// <summary>
        /// Remembers the message as the last one and adds it to the history
        /// </summary>
        private void Record(LogLevel level, string message)
        {
            SetLastMessage(message);
            AddToHistory(name, level, message);
        }

        /// <summary>
        /// Gets the messages kept in memory, one per line
        /// </summary>
        public static string GetRecentLogs()
        {
            try
            {
                // ToList copies the queue's current contents, so messages written by other threads
                // during the loop do not change this result.
                var entries = history.ToList();
                var builder = new StringBuilder();
                foreach (var entry in entries)
                    builder.AppendLine(entry.Message);
                return builder.ToString();
            }
            catch (Exception e)
            {
                // Any failure is returned as part of the text rather than thrown.
                return "Failed to get logs from memory. Error: " + e.Message;
            }
        }

        public void ErrorFormatted([Localizable(false)] string message, object arg)
        {
            // The message is a composite format string, so a placeholder such as {0} is replaced
            // by arg. A malformed brace makes string.Format throw FormatException before anything
            // is logged.
            message = string.Format(message, arg);
            logger.Error(message);
            Record(LogLevel.Error, message);
        }

        public void ErrorAndNotify([Localizable(false)] string message, bool notify = false)
        {
            logger.Error(message);
            // With notify false the notifier is never touched. With true, a null notifier is
            // skipped by the null-conditional call.
            if (notify)
                ShellApplication.GetNotifier()?.ShowError(message, null, null, default(TimeSpan?), false);
            Record(LogLevel.Error, message);
        }

        public void ErrorException(Exception exception)
        {
            logger.Error<Exception>(exception);
            Record(LogLevel.Error, exception.Message);
        }

        public void FatalAndNotify([Localizable(false)] string message, bool notify = false)
        {
            logger.Fatal(message);
            if (notify)
                ShellApplication.GetNotifier()?.ShowFatalError(message, null);
            Record(LogLevel.Fatal, message);
        }

        /// <summary>
        /// Logs the message as an error and throws an exception with it
        /// </summary>
        [JetBrains.Annotations.ContractAnnotation("=> halt")]
        public void ErrorAndThrow([Localizable(false)] string message)
        {
            // The message is logged and recorded before the throw, so it stays in the history even
            // if the caller catches the exception.
            ErrorAndNotify(message, false);
            throw new Exception(message);
        }

        public void Info([Localizable(false)] string message, string arg1)
        {
            message = string.Format(message, arg1);
            logger.Info(message);
            Record(LogLevel.Info, message);
        }

        public void Info([Localizable(false)] string message)
        {
            logger.Info(message);
            Record(LogLevel.Info, message);
        }

        public void DebugMessage([Localizable(false)] string message)
        {
            logger.Debug(message);
            Record(LogLevel.Debug, message);
        }

        public void DebugValue(int value)
        {
            logger.Debug<int>(value);
            Record(LogLevel.Debug, value.ToString());
        }

        public void WarnFormatted([Localizable(false)] string message, string arg)
        {
            message = string.Format(message, arg);
            logger.Warn(message);
            Record(LogLevel.Warn, message);
        }

        public void WarnMessage([Localizable(false)] string message)
        {
            logger.Warn(message);
            Record(LogLevel.Warn, message);
        }

        public void WarnException(Exception exception)
        {
            logger.Warn<Exception>(exception);
            Record(LogLevel.Warn, exception.Message);
        }

        public void FatalException(Exception exception)
        {
            logger.Fatal<Exception>(exception);
            Record(LogLevel.Fatal, exception.Message);
        }

        public void InfoCode(string code)
        {
            // These code methods build a fixed "Code X" or "Code X. Data: Y" text, so each code
            // gives the same searchable prefix in NLog and in the history.
            string message = "Code " + code;
            logger.Info(message);
            Record(LogLevel.Info, message);
        }

        public void InfoCodeBool(string code, bool data)
        {
            string message = $"Code {code}. Data: {data}";
            logger.Info(message);
            Record(LogLevel.Info, message);
        }

        public void InfoCodeInt(string code, int data)
        {
            string message = $"Code {code}. Data: {data}";
            logger.Info(message);
            Record(LogLevel.Info, message);
        }

        public void InfoCodeString(string code, string data)
        {
            string message = "Code " + code + ". Data: " + data;
            logger.Info(message);
            Record(LogLevel.Info, message);
        }

        public void WarnCode(string code)
        {
            string message = "Code: " + code;
            logger.Warn(message);
            Record(LogLevel.Warn, message);
        }

        public void WarnCodeData(string code, string data)
        {
            string message = "Code " + code + ". Data: " + data;
            logger.Warn(message);
            Record(LogLevel.Warn, message);
        }

        public void WarnCodeException(string code, Exception exception)
        {
            // Interpolating the exception uses its ToString, which includes the type, message and
            // stack trace, while WarnException records only the message.
            string message = $"Code {code}. Exception: {exception}";
            logger.Warn(message);
            Record(LogLevel.Warn, message);
        }

        public void ErrorCode(string code)
        {
            string message = "Code: " + code;
            logger.Error(message);
            Record(LogLevel.Error, message);
        }

        public void ErrorCodeData(string code, string data)
        {
            string message = "Code " + code + ". Data: " + data;
            logger.Error(message);
            Record(LogLevel.Error, message);
        }

        public void ErrorCodeException(string code, Exception exception)
        {
            string message = $"Code {code}. Exception: {exception}";
            logger.Error(message);
            Record(LogLevel.Error, message);
        }

        /// <summary>
        /// The messages kept in memory
        /// </summary>
        private static readonly ConcurrentQueue<LogEntry> history = new ConcurrentQueue<LogEntry>();

        /// <summary>
        /// A message kept in memory together with the time it was written
        /// </summary>
        private class LogEntry
        {
            /// <summary>
            /// The timestamp is kept apart from Message so AddToHistory can compare ages without
            /// parsing text.
            /// </summary>
            private long timestamp;

            public LogEntry(string source, long timestamp, LogLevel level, string message)
            {
                this.timestamp = timestamp;
                // With source "ABC", level Warn and message "x", Message becomes "ABC: [Warn] x".
                Message = source + ": [" + level.Name + "] " + message;
            }

            /// <summary>
            /// The time the message was written, in Unix seconds
            /// </summary>
            public long GetTimestamp() => timestamp;

            public string Message { get; private set; }
        }
    }
}
