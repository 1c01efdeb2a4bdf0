// Stand-in for Unity's Debug: writes to the console (messages to stdout, warnings and errors to stderr) and
// raises Application.logMessageReceivedThreaded. Safe to call from any thread.
using System;
using System.Diagnostics;

namespace UnityEngine
{
	public static class Debug
	{
		static readonly object consoleLock = new object();

		public static void Log(object message) => Write(LogType.Log, message);

		public static void LogWarning(object message) => Write(LogType.Warning, message);

		public static void LogError(object message) => Write(LogType.Error, message);

		public static void LogException(Exception exception)
		{
			Emit(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", exception.ToString());
		}

		static void Write(LogType type, object message)
		{
			string text = message == null ? "Null" : message.ToString();
			Emit(type, text, new StackTrace(2, false).ToString(), text);
		}

		static void Emit(LogType type, string condition, string stackTrace, string consoleText)
		{
			lock (consoleLock)
			{
				if (type == LogType.Log)
					Console.Out.WriteLine(consoleText);
				else
					Console.Error.WriteLine(type + ": " + consoleText);
			}
			Application.RaiseLogMessage(condition, stackTrace, type);
		}
	}
}
