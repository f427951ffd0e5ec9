// Stand-in for the product's GfiLogging and LandetroLogging libraries: each call writes one line to the console.
using System;

namespace GfiLogging
{
	public enum GFILogType
	{
		Error,
		Normal,
		Verbose,
		error,
		info,
		system
	}

	public static class GFILog
	{
		public static void LogEntry(GFILogType type, string format, params object[] args)
		{
			Write(type.ToString(), format, args);
		}

		public static void LogError(string format, params object[] args)
		{
			Write("Error", format, args);
		}

		public static void LogWarning(string format, params object[] args)
		{
			Write("Warning", format, args);
		}

		public static void LogInfo(string format, params object[] args)
		{
			Write("Info", format, args);
		}

		/// <summary>
		/// Formats only when arguments are given, so a finished message with braces is written as it is.
		/// </summary>
		internal static void Write(string type, string format, object[] args)
		{
			string message = args == null || args.Length == 0 ? format : string.Format(format, args);
			Console.WriteLine("{0:HH:mm:ss.fff} [{1}] {2}", DateTime.Now, type, message);
		}
	}
}

namespace LandetroLogging
{
	public enum LANDETROLogType
	{
		Error,
		Informational
	}

	public static class LANDETROLog
	{
		public static bool IsDebugEnabled { get; set; }

		public static void LogEntry(LANDETROLogType type, string format, params object[] args)
		{
			GfiLogging.GFILog.Write(type.ToString(), format, args);
		}

		public static void LogError(string format, params object[] args)
		{
			GfiLogging.GFILog.Write("Error", format, args);
		}

		public static void LogWarning(string format, params object[] args)
		{
			GfiLogging.GFILog.Write("Warning", format, args);
		}

		public static void LogInfo(string format, params object[] args)
		{
			GfiLogging.GFILog.Write("Info", format, args);
		}
	}
}
