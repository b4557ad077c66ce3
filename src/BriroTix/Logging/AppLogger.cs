using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using l2M;
using NLog;
using S3;

namespace BriroTix.Logging
{
	/// <summary>
	/// Обёртка над NLog.Logger, хранящая последние сообщения в памяти.
	/// </summary>
	public class AppLogger
	{
		public AppLogger(string loggerName)
		{
			_loggerName = loggerName;
			_logger     = LogManager.LogFactory.GetLogger(_loggerName);
		}

		/// <summary>
		/// Shared by every AppLogger instance, so the history mixes messages from all logger names
		/// in arrival order.
		/// </summary>
		private static readonly ConcurrentQueue<LoggedMessage> Logs = new ConcurrentQueue<LoggedMessage>();

		/// <summary>
		/// At most one entry is dropped per call, and only when the oldest is more than 3600
		/// seconds old. If ten entries have expired, it takes ten new messages to remove them all.
		/// </summary>
		private static void AddMessageToMemory(ref string loggerName, LogLevel level, ref string message)
		{
			long                          nowSeconds  = System.DateTimeOffset.Now.ToUnixTimeSeconds();
			// The head of the queue is the oldest entry. Enumerating a ConcurrentQueue works on a
			// snapshot, so concurrent writers do not break this read.
			LoggedMessage                 firstLog = Logs.FirstOrDefault();
			if (firstLog != null && nowSeconds - firstLog.LogTime > 3600)
			{
				Logs.TryDequeue(out LoggedMessage _);
			}

			Logs.Enqueue(new LoggedMessage(ref loggerName, nowSeconds, level, ref message));
		}

		private class LoggedMessage
		{
			public LoggedMessage(ref string loggerName, long logTime, LogLevel level, ref string message)
			{
				LogTime = logTime;
				// Stored as one preformatted line. For example, logger "AB" logging "x" at Error
				// becomes "AB: [Error] x".
				Message = $"{loggerName}: ["+ level.Name +"] "+ message;
			}

			public long   LogTime { get; }
			public string Message { get; }
		}

		private string _message;
		private readonly Logger _logger;
		private string _loggerName;

		/// <summary>
		/// Returns the last message passed to this instance, after any string.Format was applied.
		/// </summary>
		public string UsedName => this._message;

		private void AddLogMessageToMemory(LogLevel level, ref string message)
		{
			_message = message;
			AddMessageToMemory(ref _loggerName, level, ref message);
		}

		/// <summary>
		/// Returns one line per entry, oldest first. Any failure comes back as text rather than an
		/// exception.
		/// </summary>
		public static string GetLastLogMessagesInMemory()
		{
			try
			{
				List<LoggedMessage> logs    = Logs.ToList();
				StringBuilder       subLogs = new StringBuilder();
				foreach (LoggedMessage log in logs)
				{
					subLogs.Append(log.Message);
					subLogs.AppendLine();
				}

				return subLogs.ToString();
			}
			catch (System.Exception e)
			{
				return "Failed to get logs from memory. Error: " + e.Message;
			}
		}

		/// <summary>
		/// The message is a format string, so literal braces that are not placeholders make
		/// string.Format throw FormatException.
		/// </summary>
		public void Error([Localizable(false)]string message, object a)
		{
			message = string.Format(message, a);
			this._logger.Error(message);
			AddLogMessageToMemory(LogLevel.Error, ref message);
		}

		public void Error([Localizable(false)]string message, bool showWarningMessage = false)
		{
			_logger.Error(message);
			if (showWarningMessage)
			{
				// Runs only when showWarningMessage is set, and is skipped when K45 returns null.
				YA.K45()?.vW0(message, null, null, null, false);
			}

			AddLogMessageToMemory(LogLevel.Error, ref message);
		}

		/// <summary>
		/// NLog receives the whole exception, but the memory history keeps only its Message.
		/// </summary>
		public void Error(System.Exception exception)
		{
			_logger.Error(exception);
			string msg = exception.Message;
			AddLogMessageToMemory(LogLevel.Error, ref msg);
		}

		public void Fatal([Localizable(false)]string message, bool showErrorMessage = false)
		{
			_logger.Fatal(message);
			if (showErrorMessage)
			{
				YA.K45()?.tWt(message, null);
			}

			AddLogMessageToMemory(LogLevel.Fatal, ref message);
		}

		/// <summary>
		/// Logs at Error and records the message in the history before throwing, so the message is
		/// kept even if the caller catches the exception.
		/// </summary>
		[a26("=> halt")]
		public void Throw([Localizable(false)]string message)
		{
			Error(message);
			throw new System.Exception(message);
		}

		public void Info([Localizable(false)]string message, string arg1)
		{
			message = string.Format(message, arg1);
			this._logger.Info(message);
			AddLogMessageToMemory(LogLevel.Info, ref message);
		}

		public void Info([Localizable(false)]string message)
		{
			_logger.Info(message);
			AddLogMessageToMemory(LogLevel.Info, ref message);
		}

		public void Debug([Localizable(false)]string message)
		{
			_logger.Debug(message);
			AddLogMessageToMemory(LogLevel.Debug, ref message);
		}

		public void Debug(int message)
		{
			_logger.Debug(message);
			string msg = message.ToString();
			AddLogMessageToMemory(LogLevel.Debug, ref msg);
		}

		public void Warn([Localizable(false)]string message, string a)
		{
			message = string.Format(message, a);
			this._logger.Warn(message);
			AddLogMessageToMemory(LogLevel.Warn, ref message);
		}

		public void Warn([Localizable(false)]string message)
		{
			_logger.Warn(message);
			AddLogMessageToMemory(LogLevel.Warn, ref message);
		}

		public void Warn(System.Exception exception)
		{
			_logger.Warn(exception);
			string msg = exception.Message;
			AddLogMessageToMemory(LogLevel.Warn, ref msg);
		}

		public void Fatal(System.Exception exception)
		{
			_logger.Fatal(exception);
			string msg = exception.Message;
			AddLogMessageToMemory(LogLevel.Fatal, ref msg);
		}

		public void InfoCode(string code)
		{
			string message = $"Code {code}";
			_logger.Info(message);
			AddLogMessageToMemory(LogLevel.Info, ref message);
		}

		public void InfoCodeAndData(string code, bool data)
		{
			string message = $"Code {code}. Data: {data}";
			_logger.Info(message);
			AddLogMessageToMemory(LogLevel.Info, ref message);
		}

		public void InfoCodeAndData(string code, int data)
		{
			string message = $"Code {code}. Data: {data}";
			_logger.Info(message);
			AddLogMessageToMemory(LogLevel.Info, ref message);
		}

		public void InfoCode(string code, string data)
		{
			string message = $"Code {code}. Data: {data}";
			_logger.Info(message);
			AddLogMessageToMemory(LogLevel.Info, ref message);
		}

		public void WarnCode(string code)
		{
			string message = $"Code: {code}";
			_logger.Warn(message);
			AddLogMessageToMemory(LogLevel.Warn, ref message);
		}

		public void WarnCode(string code, string data)
		{
			string message = $"Code {code}. Data: {data}";
			_logger.Warn(message);
			AddLogMessageToMemory(LogLevel.Warn, ref message);
		}

		public void WarnCode(string code, System.Exception e)
		{
			// Interpolating the exception uses its ToString, so the type and stack trace go into
			// both NLog and the history.
			string message = $"Code {code}. Exception: {e}";
			_logger.Warn(message);
			AddLogMessageToMemory(LogLevel.Warn, ref message);
		}

		public void ErrorCode(string code)
		{
			string message = $"Code: {code}";
			_logger.Error(message);
			AddLogMessageToMemory(LogLevel.Error, ref message);
		}

		public void ErrorCode(string code, string data)
		{
			string message = $"Code {code}. Data: {data}";
			_logger.Error(message);
			AddLogMessageToMemory(LogLevel.Error, ref message);
		}

		public void ErrorCode(string code, System.Exception e)
		{
			string message = $"Code {code}. Exception: {e}";
			_logger.Error(message);
			AddLogMessageToMemory(LogLevel.Error, ref message);
		}
	}
}
