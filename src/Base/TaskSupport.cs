using System;
using System.Collections.Generic;
using System.Threading;
using PELRILOR.Base;

namespace PELRILOR.Base
{
    /// <summary>
    /// Runs actions on the UI thread: initialize records the calling thread as the UI thread,
    /// RunOnUIThread runs an action at once on that thread and queues it otherwise, and Update,
    /// called on the UI thread, runs everything queued. initialize must be called from the UI
    /// thread before the other methods rely on IsUIThread.
    /// </summary>
    public static class TaskSupport
    {
        private static Queue<Action> uiThreadActions = new System.Collections.Generic.Queue<Action>();

        public static void initialize()
        {
            UIThreadID = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Even without an Update loop, the actions will remain enqueued if the UI thread is not running.
        /// Conversely, if called from UI thread, the action is executed immediately.
        /// </summary>
        public static void RunOnUIThread(Action a)
        {
            if (!IsUIThread())
            {
                // The queue is shared with Update, so it is locked while enqueuing.
                lock (uiThreadActions)
                    uiThreadActions.Enqueue(a);
                return;
            }

            a();
        }

        public static void Update()
        {
            Action[] actions;
            lock (uiThreadActions)
            {
                if (uiThreadActions.Count == 0)
                    return;

                // The queue is copied and emptied inside the lock, and the actions run outside it,
                // so an action that queues another does not block; the new one runs on the next
                // Update.
                actions = uiThreadActions.ToArray();
                uiThreadActions.Clear();
            }

            foreach (var a in actions)
                a();
        }

        public static bool IsUIThread()
        {
            return Thread.CurrentThread.ManagedThreadId == TaskSupport.UIThreadID;
        }
        public static int UIThreadID { get; set; }

        public static void Sleep(int millisecond)
        {
            Thread.Sleep(millisecond);
        }

        public static void Sleep(TimeSpan t)
        {
            Thread.Sleep(t);
        }


        public static int CurrentId
        {
            get { return Thread.CurrentThread.ManagedThreadId; }
        }

        /// <summary>
        /// v is not used; this yields the current thread once.
        /// </summary>
        internal static void Yield(int v)
        {
            Thread.Yield();
        }
    }
}
