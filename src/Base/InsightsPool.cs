/*
 * Keeps an in-memory list of log entries fed from the MyDebug.MessageLogged event (after
 * initialize subscribes) and from direct AddMessage calls. From the event, only severity 6 or
 * higher is kept. A repeated text is throttled: when 7 identical texts appear among the last 21
 * entries, that text is banned and later calls return a shared placeholder without storing
 * anything. The list keeps at most 1000 entries by dropping the oldest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace PELRILOR.Base{
    public static class InsightsPool{
        /// <summary>
        /// Guards initialize so that repeated calls subscribe the handler only once.
        /// </summary>
        static bool initialized;
        public static void initialize(){
            if (initialized)return;
            MyDebug.MessageLogged += MyDebug_MessageLogged;
            initialized = true;
        }
        public static List<InsightsMessage> logged_messages = new List<InsightsMessage>();
        /// <summary>
        /// When both a description and an exception exist, the exception is wrapped with the
        /// description as its message, so the stored Message equals the description and the
        /// duplicate check still matches it. An exception alone is stored with the stack flag
        /// forced true. A description alone is wrapped only if the stack is flagged. Neither gives
        /// nothing.
        /// </summary>
        private static void MyDebug_MessageLogged(int severity_0_to_10, string error_description, System.Exception e, bool stack_trace_relevant, Dictionary<string, string> parameters)
        {
            if (severity_0_to_10 >= 6)
            {
                if (e!= null)
                    if (error_description != null)
                        AddMessage(error_description,new System.Exception(error_description,e),severity_0_to_10 ,stack_trace_relevant,parameters);
                    else
                        AddMessage(e.Message, e, severity_0_to_10 ,true, parameters);
                else
                    if (error_description != null)
                        if(stack_trace_relevant)
                            AddMessage(error_description, new Exception(error_description),severity_0_to_10 , stack_trace_relevant, parameters);
                        else
                            AddMessage(error_description, null, severity_0_to_10 , stack_trace_relevant, parameters);
            }
        }

        public static InsightsMessage AddMessage(string error_description, Exception e, int priority, bool stack_trace_relevant, Dictionary<string, string> parameters)
        {
            // Tags the entry with the current Java thread.
            return AddMessage(error_description, e, priority, Java.Lang.Thread.CurrentThread(), stack_trace_relevant, parameters);
        }
        public static InsightsMessage AddMessage(string error_description, Exception e, int priority, object t, bool stack_trace_relevant, Dictionary<string, string> parameters)
        {
            int identical_messages = 0;
            InsightsMessage m = null;
            // Banned texts return the shared placeholder and never reach the list.
            if (banned_messages.Contains(error_description))
                return banned_message;
            // Example: with 25 entries, indexes 4 through 24 are scanned. A 7th hit stores a
            // "BANNED" entry in place of this message.
            if (logged_messages.Count > 20)
            {
                for (int i = logged_messages.Count - 21; i < logged_messages.Count; i++)
                {
                    if (logged_messages[i].Message == error_description)
                    {
                        identical_messages++;
                        if (identical_messages >= 7)
                        {
                            banned_messages.Add(error_description);
                            m = new InsightsMessage("BANNED: \"" + error_description + "\"", t, DateTime.UtcNow);
                            break;
                        }
                    }
                }
            }
            // When the stack is relevant, the entry's Message comes from e, so it depends on e
            // being non-null.
            if (m == null)
            if (stack_trace_relevant)
                m = new InsightsMessage(e, t, DateTime.UtcNow);
            else
                m = new InsightsMessage(error_description, t, DateTime.UtcNow);
            // Copies the caller's pairs into the entry's own dictionary, including a BANNED entry.
            if (parameters != null)
                foreach (var p in parameters)
                    m.Parameters[p.Key] = p.Value;
            // Removing one before adding caps the list at 1000.
            if (logged_messages.Count > 999)
                logged_messages.RemoveAt(0);
            logged_messages.Add(m);
            return m;
        }
        static HashSet<string> banned_messages = new HashSet<string>();
        static InsightsMessage banned_message = new InsightsMessage("This message was banned", null, DateTime.MinValue);
        public class InsightsMessage
        {
            Dictionary<string, string> _parameters;
            string _message;
            public InsightsMessage(Exception e, object t, DateTime time)
            {
                this.Exception = e;
                this.Thread = t;
                this.Time=time;
            }
            public InsightsMessage(string message, object t, DateTime time)
            {
                this.Message = message;
                this.Thread = t;
                this.Time = time;
            }
            public DateTime Time { get; private set; }
            /// <summary>
            /// Created on first access, so ToString checks the field to avoid allocating an empty
            /// dictionary.
            /// </summary>
            public Dictionary<string, string> Parameters { get { if (_parameters == null) _parameters = new Dictionary<string, string>(); return _parameters; } }
            public Exception Exception { get; private set; }
            /// <summary>
            /// Returns the exception's message when one is set, else the stored text. Setting a
            /// text clears any exception.
            /// </summary>
            public string Message { get { if (this.Exception != null) return this.Exception.Message; return this._message; } private set { if (this.Exception != null) Exception = null; this._message = value; } }
            public object Thread { get; private set; }
            /// <summary>
            /// Exception entries print the exception, any parameters, the message and the stack
            /// trace. Text entries print the text plus parameters. An entry with neither prints a
            /// fixed placeholder.
            /// </summary>
            public override string ToString()
            {
                if (this.Exception != null)
                {
                    if (this._parameters != null && _parameters.Count > 0)
                        return this.Exception.ToString() + " : (" + string.Join("; ", _parameters.Select(s => s.Key + ":" + s.Value)) + ")" + "\n" + Exception.Message + "\n" + Exception.StackTrace;
                    return this.Exception.ToString() + "\n" + Exception.Message + "\n" + Exception.StackTrace;
                }
                if (this.Message != null)
                {
                    if (this._parameters != null && _parameters.Count > 0)
                        return this.Message + " : (" + string.Join("; ", _parameters.Select(s => s.Key + ":" + s.Value)) + ")";
                    return this.Message;
                }
                return "EMPTY MESSAGE";
            }

        }
    }
}
