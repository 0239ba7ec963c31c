namespace Dormebex.NBase {
	using System;
	using log4net;

	public class CollisionLogHelperClass {

		/// <summary>
		/// Every instance shares this one static logger named "CollisionLog", so output routing and
		/// levels are set in the log4net configuration for that name, not per instance.
		/// </summary>
		private static readonly ILog _logger = LogManager.GetLogger("CollisionLog");

		#region logging

		#region Debug
		/// <summary>
		/// Writes a debug level log entry.
		/// </summary>
		/// <param name="message">Message to log.</param>
		public void Debug(object message) {
			// Each wrapper checks for a null logger first, so a missing logger drops the message
			// silently instead of throwing. Keep this guard in any new overload.
			if (_logger != null) {
				_logger.Debug(message);
			}
		}

		/// <summary>
		/// Writes a debug level log entry.
		/// </summary>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="args">Arguments referenced by the format message.</param>
		public void DebugFormat(string format, params object[] args) {
			if (_logger != null) {
				// The args array goes straight to log4net, so the format string's placeholders
				// must match its length.
				_logger.DebugFormat(format, args);
			}
		}

		/// <summary>
		/// Writes a debug level log entry.
		/// </summary>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="arg0">Argument object referenced by the format message.</param>
		public void DebugFormat(string format, object arg0) {
			if (_logger != null) {
				// The fixed one-, two- and three-argument overloads mirror log4net's own, so
				// callers with few arguments skip the params array.
				_logger.DebugFormat(format, arg0);
			}
		}

		/// <summary>
		/// Writes a debug level log entry.
		/// </summary>
		/// <param name="provider">An <see cref="IFormatProvider"/> that supplies culture-specific formatting messages.</param>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="args">Arguments referenced by the format message.</param>
		public void DebugFormat(IFormatProvider provider, string format, params object[] args) {
			if (_logger != null) {
				// The provider applies only to this call's formatting. The other overloads use
				// log4net's default culture.
				_logger.DebugFormat(provider, format, args);
			}
		}

		/// <summary>
		/// Writes a debug level log entry.
		/// </summary>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="arg0">Argument object referenced by the format message.</param>
		/// <param name="arg1">Argument object referenced by the format message.</param>
		public void DebugFormat(string format, object arg0, object arg1) {
			if (_logger != null) {
				_logger.DebugFormat(format, arg0, arg1);
			}
		}

		/// <summary>
		/// Writes a debug level log entry.
		/// </summary>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="arg0">Argument object referenced by the format message.</param>
		/// <param name="arg1">Argument object referenced by the format message.</param>
		/// <param name="arg2">Argument object referenced by the format message.</param>
		public void DebugFormat(string format, object arg0, object arg1, object arg2) {
			if (_logger != null) {
				_logger.DebugFormat(format, arg0, arg1, arg2);
			}
		}
		#endregion

		#region Error

		/// <summary>
		/// Writes an error level log entry.
		/// </summary>
		/// <param name="message">Message to log.</param>
		public void Error(object message) {
			if (_logger != null) {
				_logger.Error(message);
			}
		}

		/// <summary>
		/// Writes an error level log entry.
		/// </summary>
		/// <param name="message">Message to log.</param>
		/// <param name="exception">Exception being logged.</param>
		public void Error(object message, Exception exception) {
			if (_logger != null) {
				// The exception is passed separately rather than formatted into the message, so
				// the configured layout decides how it is rendered.
				_logger.Error(message, exception);
			}
		}

		/// <summary>
		/// Writes an error level log entry.
		/// </summary>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="args">Arguments referenced by the format message.</param>
		public void ErrorFormat(string format, params object[] args) {
			if (_logger != null) {
				_logger.ErrorFormat(format, args);
			}
		}

		/// <summary>
		/// Writes an error level log entry.
		/// </summary>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="arg0">Argument object referenced by the format message.</param>
		public void ErrorFormat(string format, object arg0) {
			if (_logger != null) {
				_logger.ErrorFormat(format, arg0);
			}
		}

		/// <summary>
		/// Writes an error level log entry.
		/// </summary>
		/// <param name="provider">An <see cref="IFormatProvider"/> that supplies culture-specific formatting messages.</param>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="args">Arguments referenced by the format message.</param>
		public void ErrorFormat(IFormatProvider provider, string format, params object[] args) {
			if (_logger != null) {
				_logger.ErrorFormat(provider, format, args);
			}
		}

		/// <summary>
		/// Writes an error level log entry.
		/// </summary>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="arg0">Argument object referenced by the format message.</param>
		/// <param name="arg1">Argument object referenced by the format message.</param>
		public void ErrorFormat(string format, object arg0, object arg1) {
			if (_logger != null) {
				_logger.ErrorFormat(format, arg0, arg1);
			}
		}

		/// <summary>
		/// Writes an error level log entry.
		/// </summary>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="arg0">Argument object referenced by the format message.</param>
		/// <param name="arg1">Argument object referenced by the format message.</param>
		/// <param name="arg2">Argument object referenced by the format message.</param>
		public void ErrorFormat(string format, object arg0, object arg1, object arg2) {
			if (_logger != null) {
				_logger.ErrorFormat(format, arg0, arg1, arg2);
			}
		}
		#endregion

		#region Fatal

		/// <summary>
		/// Writes a fatal level log entry.
		/// </summary>
		/// <param name="message">Message to log.</param>
		public void Fatal(object message) {
			if (_logger != null) {
				_logger.Fatal(message);
			}
		}

		/// <summary>
		/// Writes a fatal level log entry.
		/// </summary>
		/// <param name="message">Message to log.</param>
		/// <param name="exception">Exception being logged.</param>
		public void Fatal(object message, Exception exception) {
			if (_logger != null) {
				_logger.Fatal(message, exception);
			}
		}

		/// <summary>
		/// Writes a fatal level log entry.
		/// </summary>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="args">Arguments referenced by the format message.</param>
		public void FatalFormat(string format, params object[] args) {
			if (_logger != null) {
				_logger.FatalFormat(format, args);
			}
		}

		/// <summary>
		/// Writes a fatal level log entry.
		/// </summary>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="arg0">Argument object referenced by the format message.</param>
		public void FatalFormat(string format, object arg0) {
			if (_logger != null) {
				_logger.FatalFormat(format, arg0);
			}
		}

		/// <summary>
		/// Writes a fatal level log entry.
		/// </summary>
		/// <param name="provider">An <see cref="IFormatProvider"/> that supplies culture-specific formatting messages.</param>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="args">Arguments referenced by the format message.</param>
		public void FatalFormat(IFormatProvider provider, string format, params object[] args) {
			if (_logger != null) {
				_logger.FatalFormat(provider, format, args);
			}
		}

		/// <summary>
		/// Writes a fatal level log entry.
		/// </summary>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="arg0">Argument object referenced by the format message.</param>
		/// <param name="arg1">Argument object referenced by the format message.</param>
		public void FatalFormat(string format, object arg0, object arg1) {
			if (_logger != null) {
				_logger.FatalFormat(format, arg0, arg1);
			}
		}

		/// <summary>
		/// Writes a fatal level log entry.
		/// </summary>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="arg0">Argument object referenced by the format message.</param>
		/// <param name="arg1">Argument object referenced by the format message.</param>
		/// <param name="arg2">Argument object referenced by the format message.</param>
		public void FatalFormat(string format, object arg0, object arg1, object arg2) {
			if (_logger != null) {
				_logger.FatalFormat(format, arg0, arg1, arg2);
			}
		}
		#endregion

		#region Info

		/// <summary>
		/// Writes a info level log entry.
		/// </summary>
		/// <param name="message">Message to log.</param>
		public void Info(object message) {
			if (_logger != null) {
				_logger.Info(message);
			}
		}

		/// <summary>
		/// Writes a info level log entry.
		/// </summary>
		/// <param name="message">Message to log.</param>
		/// <param name="exception">Exception being logged.</param>
		public void Info(object message, Exception exception) {
			if (_logger != null) {
				_logger.Info(message, exception);
			}
		}

		/// <summary>
		/// Writes a info level log entry.
		/// </summary>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="args">Arguments referenced by the format message.</param>
		public void InfoFormat(string format, params object[] args) {
			if (_logger != null) {
				_logger.InfoFormat(format, args);
			}
		}

		/// <summary>
		/// Writes a info level log entry.
		/// </summary>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="arg0">Argument object referenced by the format message.</param>
		public void InfoFormat(string format, object arg0) {
			if (_logger != null) {
				_logger.InfoFormat(format, arg0);
			}
		}

		/// <summary>
		/// Writes a info level log entry.
		/// </summary>
		/// <param name="provider">An <see cref="IFormatProvider"/> that supplies culture-specific formatting messages.</param>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="args">Arguments referenced by the format message.</param>
		public void InfoFormat(IFormatProvider provider, string format, params object[] args) {
			if (_logger != null) {
				_logger.InfoFormat(provider, format, args);
			}
		}

		/// <summary>
		/// Writes a info level log entry.
		/// </summary>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="arg0">Argument object referenced by the format message.</param>
		/// <param name="arg1">Argument object referenced by the format message.</param>
		public void InfoFormat(string format, object arg0, object arg1) {
			if (_logger != null) {
				_logger.InfoFormat(format, arg0, arg1);
			}
		}

		/// <summary>
		/// Writes a info level log entry.
		/// </summary>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="arg0">Argument object referenced by the format message.</param>
		/// <param name="arg1">Argument object referenced by the format message.</param>
		/// <param name="arg2">Argument object referenced by the format message.</param>
		public void InfoFormat(string format, object arg0, object arg1, object arg2) {
			if (_logger != null) {
				_logger.InfoFormat(format, arg0, arg1, arg2);
			}
		}
		#endregion

		#region Warn

		/// <summary>
		/// Writes a warn level log entry.
		/// </summary>
		/// <param name="message">Message to log.</param>
		public void Warn(object message) {
			if (_logger != null) {
				_logger.Warn(message);
			}
		}

		/// <summary>
		/// Writes a warn level log entry.
		/// </summary>
		/// <param name="message">Message to log.</param>
		/// <param name="exception">Exception being logged.</param>
		public void Warn(object message, Exception exception) {
			if (_logger != null) {
				_logger.Warn(message, exception);
			}
		}

		/// <summary>
		/// Writes a warn level log entry.
		/// </summary>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="args">Arguments referenced by the format message.</param>
		public void WarnFormat(string format, params object[] args) {
			if (_logger != null) {
				_logger.WarnFormat(format, args);
			}
		}

		/// <summary>
		/// Writes a warn level log entry.
		/// </summary>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="arg0">Argument object referenced by the format message.</param>
		public void WarnFormat(string format, object arg0) {
			if (_logger != null) {
				_logger.WarnFormat(format, arg0);
			}
		}

		/// <summary>
		/// Writes a warn level log entry.
		/// </summary>
		/// <param name="provider">An <see cref="IFormatProvider"/> that supplies culture-specific formatting messages.</param>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="args">Arguments referenced by the format message.</param>
		public void WarnFormat(IFormatProvider provider, string format, params object[] args) {
			if (_logger != null) {
				_logger.WarnFormat(provider, format, args);
			}
		}

		/// <summary>
		/// Writes a warn level log entry.
		/// </summary>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="arg0">Argument object referenced by the format message.</param>
		/// <param name="arg1">Argument object referenced by the format message.</param>
		public void WarnFormat(string format, object arg0, object arg1) {
			if (_logger != null) {
				_logger.WarnFormat(format, arg0, arg1);
			}
		}

		/// <summary>
		/// Writes a warn level log entry.
		/// </summary>
		/// <param name="format">Format message with arguments.</param>
		/// <param name="arg0">Argument object referenced by the format message.</param>
		/// <param name="arg1">Argument object referenced by the format message.</param>
		/// <param name="arg2">Argument object referenced by the format message.</param>
		public void WarnFormat(string format, object arg0, object arg1, object arg2) {
			if (_logger != null) {
				_logger.WarnFormat(format, arg0, arg1, arg2);
			}
		}
		#endregion

		#region is*Enabled

		#region IsDebugEnabled
		/// <summary>
		/// Determins whether the Debug level is enabled for this logger.
		/// </summary>
		/// <value><c>true</c> if Debug enabled; otherwise, <c>false</c>.</value>
		public bool IsDebugEnabled() {
			// This reports false when there is no logger, so guarded callers skip building costly
			// messages. That matches the wrappers above, which write nothing in that case.
			if (_logger != null) { return _logger.IsDebugEnabled; }
			return false;
		}
		#endregion // IsDebugEnabled

		#region IsErrorEnabled
		/// <summary>
		/// Determins whether the Error level is enabled for this logger.
		/// </summary>
		/// <value><c>true</c> if Error level is enabled; otherwise, <c>false</c>.</value>
		public bool IsErrorEnabled() {
			if (_logger != null) { return _logger.IsErrorEnabled; }
			return false;
		}
		#endregion // IsErrorEnabled

		#region IsFatalEnabled
		/// <summary>
		/// Determins whether the Fatal level is enabled for this logger.
		/// </summary>
		/// <value><c>true</c> if Fatal level is enabled; otherwise, <c>false</c>.</value>
		public bool IsFatalEnabled() {
			if (_logger != null) { return _logger.IsFatalEnabled; }
			return false;
		}
		#endregion // IsFatalEnabled

		#region IsInfoEnabled
		/// <summary>
		/// Determins whether the Info level is enabled for this logger.
		/// </summary>
		/// <value><c>true</c> if Info level is enabled; otherwise, <c>false</c>.</value>
		public bool IsInfoEnabled() {
			if (_logger != null) { return _logger.IsInfoEnabled; }
			return false;
		}
		#endregion // IsInfoEnabled

		#region IsWarnEnabled
		/// <summary>
		/// Determins whether the Warn level is enabled for this logger.
		/// </summary>
		/// <value><c>true</c> if Warn level is enabled; otherwise, <c>false</c>.</value>
		public bool IsWarnEnabled() {
			if (_logger != null) { return _logger.IsWarnEnabled; }
			return false;
		}
		#endregion // IsWarnEnabled

		#endregion // is*Enabled

		#endregion // logging
	}
}
