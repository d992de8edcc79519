/*
 * Central logging point. WriteLine and Write send text to OutputStream when one is set. The
 * LogMessage and LogError overloads also raise MessageLogged with a severity, text, exception,
 * stack flag and parameters, which InsightsPool subscribes to. Break helpers stop in an attached
 * debugger and report whether they did.
 */
#define STUDIO
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Diagnostics;
using System.Collections.Generic;

namespace PELRILOR.Base{
	public class MyDebug
	{
		public enum LogFlags
		{
			/// <summary>
			/// Values are distinct bits, so they can be combined.
			/// </summary>
			General=0, Critical=1, Screen=2, BenchMark=4
		}

        /// <summary>
        /// While this is null, all text output is silently dropped.
        /// </summary>
        public static StreamWriter OutputStream = null;
        public static FixedList<string> screen_buffer = new FixedList<string>(50);
        public static bool outputToScreen = false;
        public static StreamWriter BenchmarkStream;

        public const string LogsDirectory = "Logs";
        public static void WriteLine(string textline, LogFlags flags = LogFlags.General)
        {
            InternalWriteLine(textline);
        }
        public static void Write(string textline, LogFlags flags = LogFlags.General)
        {
            InternalWrite(textline);
        }
        private static void InternalWrite(string textline)
        {
            {
                if (OutputStream != null)
                    OutputStream.Write(textline);
            }
        }

        private static void InternalWriteLine(string textline)
        {
            {
                if (OutputStream != null)
                    OutputStream.WriteLine(textline);
            }
        }

        public static void WriteLine(object o)
        {
            WriteLine(o.ToString(), LogFlags.General);
        }
        /// <summary>
        /// Returns at once; the object is not written anywhere.
        /// </summary>
        public static void Write(object o)
        {
            return;
        }
        public static event Action<int, string, Exception, bool, Dictionary<string, string>> MessageLogged;
        /// <summary>
        /// Formats only when arguments are given, so a message containing braces passes through
        /// unchanged without them. Reports severity 6, which meets InsightsPool's storage
        /// threshold.
        /// </summary>
        public static void LogMessage(string message, params object[] parameters)
        {
            if (parameters != null && parameters.Length > 0)
                message = string.Format(message, parameters);
            
            WriteLine(message, LogFlags.General);
            if (MessageLogged != null) MessageLogged(6, message, null, false, null);
        }

        public static void LogMessage(int severity_0_to_10, string message, params object[] parameters)
        {
            if (parameters != null && parameters.Length > 0)
                message = string.Format(message, parameters);
            WriteLine(message, LogFlags.General);
            if (MessageLogged != null) MessageLogged(severity_0_to_10, message, null, false, null);
        }

        /// <summary>
        /// The LogType's integer value is used as the severity.
        /// </summary>
        public static void LogMessage(LogType type, string message, params object[] parameters)
        {
            LogMessage((int)type, message, parameters);
        }

        /// <summary>
        /// No formatting is applied. The dictionary becomes the entry's parameters, and
        /// try_save_stack is passed on as the stack flag.
        /// </summary>
        public static void LogMessage(int severity_0_to_10, string message, Dictionary<string, string> datas, bool try_save_stack=false)
        {
            WriteLine(message, LogFlags.General);
            if (MessageLogged != null) MessageLogged(severity_0_to_10, message, null, try_save_stack, datas );
        }

        /// <summary>
        /// A null description writes nothing but still raises the event with the exception and the
        /// stack flag set to true.
        /// </summary>
        public static void LogError(int severity_0_to_10, string error_description, Exception e, params object[] parameters)
        {
            if (error_description != null)
            {
                if (parameters != null && parameters.Length > 0)
                    error_description = string.Format(error_description, parameters);
                WriteLine(error_description, LogFlags.General);
            }
            if (MessageLogged != null) MessageLogged(severity_0_to_10, error_description, e, true, null);
        }

        public static void LogError(LogType type, string error_description, Exception e, params object[] parameters)
        {
            LogError((int)type, error_description, e, parameters);
        }

        [DebuggerHidden]
		public static bool Break()
		{
			if (Debugger.IsAttached)
			{
				Debugger.Break ();
				return true;
			}
			return false;
		}
        [DebuggerHidden]
        public static void BreakDisabled()
        {
        }
		/// <summary>
		/// Rethrows e's InnerException, not e itself, keeping the inner exception's original stack
		/// trace.
		/// </summary>
		public static void RethrowWithOriginalTrace(Exception e)
		{
			ExceptionDispatchInfo.Capture (e.InnerException).Throw ();
		}

        public static void OnExiting()
        {
        }

        /// <summary>
        /// Without a debugger, the text is logged at severity 6.
        /// </summary>
        public static void BreakOrMessage(string v)
        {
            if (!Break())
                LogMessage(v);
        }
    }

	public class MyException : System.Exception{
		public MyException(string message)
			: base (message)
		{
		}
	}
}
