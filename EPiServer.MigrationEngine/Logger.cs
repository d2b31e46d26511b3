using System;

namespace EPiServer.Migration
{
	/// <summary>
	/// Handles logging in Migration Handler
	/// </summary>
	public class Logger
	{
		/// <summary>
		/// Write message to log
		/// </summary>
		/// <param name="level"></param>
		/// <param name="message"></param>
		public void Write(LogLevel level, string message)
        {
           // Output goes only to System.Diagnostics.Trace, so messages appear only where a trace
           // listener is configured; the timestamp uses local time and the current culture.
           System.Diagnostics.Trace.WriteLine(string.Format("[{0}][{1}] {2}", DateTime.Now.ToString(), level.ToString(), message));
        }

		/// <summary>
		/// Write formatted message to eventlog
		/// </summary>
		/// <param name="level"></param>
		/// <param name="format"></param>
		/// <param name="arg"></param>
		public void Write(LogLevel level, string format, object arg)
		{
			// The single argument fills {0}; braces in the format that are not placeholders make
			// string.Format throw.
			Write(level, string.Format(format, arg));
		}

		/// <summary>
		/// Write formatted message to eventlog
		/// </summary>
		/// <param name="level"></param>
		/// <param name="format"></param>
		/// <param name="args"></param>
		public void Write(LogLevel level, string format, params object[] args)
		{
			Write(level, string.Format(format, args));
		}

		/// <summary>
		/// Write message & exception to eventlog
		/// </summary>
		/// <param name="level"></param>
		/// <param name="message"></param>
		/// <param name="exception"></param>
		public void Write(LogLevel level, string message, Exception exception)
		{
			// The message and the full exception text are written as two separate entries with the
			// same level.
			Write(level, message);
			Write(level, exception.ToString());
		}
	}
}
