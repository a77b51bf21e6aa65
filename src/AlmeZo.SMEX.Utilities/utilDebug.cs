using System;
using System.Diagnostics;

namespace AlmeZo.SMEX.Utilities
{
	/// <summary>
	/// Debug log of the product, written through System.Diagnostics.Trace.
	/// It must not use utilE12TransportScanConfig: the settings log while they are being built.
	/// </summary>
	public sealed class utilDebug
	{
		/// <summary>
		/// Each line is "[TAG] location: text", where the tag tells which helper wrote it.
		/// </summary>
		public static void LogMsg(string sMsg, string sLocation)
		{
			Trace.WriteLine(String.Format("[MSG] {0}: {1}", sLocation, sMsg));
		}

		public static void LogException(Exception e, string sLocation)
		{
			// The exception is formatted with its ToString, so type, message and stack trace go
			// into one entry.
			Trace.WriteLine(String.Format("[EXCEPTION] {0}: {1}", sLocation, e));
		}

		public static void LogOpFail(string sMsg, string sLocation)
		{
			Trace.WriteLine(String.Format("[FAIL] {0}: {1}", sLocation, sMsg));
		}

		public static void LogFuncCallIn(string sFunc, string sLocation)
		{
			Trace.WriteLine(String.Format("[IN] {0}: {1}", sLocation, sFunc));
		}

		public static void LogFuncCallOut(string sFunc, string sLocation)
		{
			Trace.WriteLine(String.Format("[OUT] {0}: {1}", sLocation, sFunc));
		}
	}
}
