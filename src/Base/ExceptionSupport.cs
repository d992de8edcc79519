/*
 * Routes unhandled exceptions from the Android runtime, the AppDomain, the task scheduler and
 * faulted tasks to a dialog on the stored Activity. Each shown exception's text is also copied to
 * the clipboard. Once the dialog closes, the captured exception is rethrown on the UI thread.
 * SubscribeMultiThreadCrashHandling wires the handlers and must run before anything is caught, and
 * Activity must be set first because the dialog, clipboard and rethrow all use it. The
 * shownExceptions set stores exception text so that the Android raiser shows a given exception
 * only once.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;
using System.Collections.Generic;
using AndroidRuntimeException = Android.Runtime.AndroidRuntimeException;
using AndroidEnvironment = Android.Runtime.AndroidEnvironment;
using RaiseThrowableEventArgs = Android.Runtime.RaiseThrowableEventArgs;

namespace PELRILOR.Base
{
    using App = Android.App;
	public static class ExceptionSupport
	{
        /// <summary>
        /// Appends a retry prompt to the text only; the dialog still offers a single OK button.
        /// Returns true after the dialog task completes, or false if showing it throws, after
        /// breaking into an attached debugger.
        /// </summary>
        public static async Task<bool> ShowMessage(string text, string title = "", bool retry = false)
        {
            try
            {
                if (retry)
                    text += "\nRetry?";
                var snd = new Show_Dialog(Activity);
                await snd.ShowDialog(title, text, clickEnabled: true, button1: Show_Dialog.MessageResult.OK, button2: Show_Dialog.MessageResult.NONE, button3: Show_Dialog.MessageResult.NONE, iconResource: Android.Resource.Attribute.AlertDialogIcon);
            }
            catch (Exception)
            {
                MyDebug.Break();
                return false;
            }
            return true;
        }
	    internal static int SkipException;
        /// <summary>
        /// Holds the ToString text of exceptions already routed here, not the exception objects, so
        /// two exceptions with identical text count as one.
        /// </summary>
        static HashSet<object> shownExceptions = new HashSet<object>();
        /// <summary>
        /// Called by ReportAndExit with a task's AggregateException. When it is null, faults are
        /// thrown instead.
        /// </summary>
        public static Action<object> UncaughtTaskExceptionHandler;
        public static void ShowException(Exception exc)
        {
            try
            {
                var str = exc.ToString();
                // Walks the InnerException chain so the log gets every level, outer first. After
                // the loop, exc is the innermost exception.
                while (exc.InnerException != null)
                {
                    exc = exc.InnerException;
                    str += "\n" + exc;
                }
                MyDebug.WriteLine(str, MyDebug.LogFlags.General);
                var snd = new Show_Dialog(Activity);
                // Captures the innermost exception, not the one passed in, so only that one is
                // shown, copied and later rethrown.
                var details = ExceptionDispatchInfo.Capture(exc);
                var exc_text = exc.ToString();
                save_text_to_clipboard(exc_text);
                // The dialog task is not awaited; the continuation runs once it finishes and
                // rethrows the captured exception.
                snd.ShowDialog("Exception thrown", exc_text, false, Show_Dialog.MessageResult.OK, Show_Dialog.MessageResult.NONE, Show_Dialog.MessageResult.NONE, Android.Resource.Attribute.AlertDialogIcon).ContinueWith(x => ErrorMessageDismissed(details));
            }
            catch (Exception)
            {
                MyDebug.Break();
            }
        }
        public static App.Activity Activity;
        /// <summary>
        /// Completed or cancelled tasks are ignored. If the handler itself throws, it is called
        /// once more with both exceptions combined; a second throw propagates to the caller.
        /// </summary>
        public static void ReportAndExit(Task task)
        {
            if (!task.IsFaulted) return;

            if (UncaughtTaskExceptionHandler != null)
            {
                var ex        = task.Exception;
                try
                {
                    UncaughtTaskExceptionHandler(ex);
                }
                catch (Exception newEx)
                {
                    UncaughtTaskExceptionHandler(new AggregateException(ex, newEx));
                }
            }
            else
                throw task.Exception;
        }

        /// <summary>
        /// Runs ReportAndExit synchronously on the thread that completes the task, so faults are
        /// reported without a further scheduling hop.
        /// </summary>
        public static Task HandleExceptions(this Task task) => task.ContinueWith(ReportAndExit, TaskContinuationOptions.ExecuteSynchronously);

        public static void SubscribeMultiThreadCrashHandling()
        {
            // Handle Multi Threaded exceptions
            AndroidEnvironment.UnhandledExceptionRaiser += AndroidEnvironment_UnhandledExceptionRaiser;
            System.AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            // Installs DisambiguateException so faulted tasks go through the same display path as
            // AppDomain crashes.
            UncaughtTaskExceptionHandler = DisambiguateException;
        }

        /// <summary>
        /// The first time a given exception text appears, it is shown and marked handled. On a
        /// repeat, Handled is set to false, leaving the runtime's default handling to proceed.
        /// </summary>
        static void AndroidEnvironment_UnhandledExceptionRaiser(object sender, RaiseThrowableEventArgs args)
        {
            if (!shownExceptions.Contains(args.Exception.ToString()))
            {
                shownExceptions.Add(args.Exception.ToString());
                ShowException(args.Exception);
                args.Handled = true;
            }
            else
            {
                args.Handled = false;
            }
        }
        static void TaskScheduler_UnobservedTaskException(object sender,
            UnobservedTaskExceptionEventArgs args)
        {
            // Records the text but shows the dialog even for a repeat; recording lets the Android
            // raiser treat the same text as already shown.
            shownExceptions.Add(args.Exception.ToString());
            ShowException(args.Exception);
        }

        static void CurrentDomain_UnhandledException(object sender, System.UnhandledExceptionEventArgs args)
        {
            DisambiguateException(args.ExceptionObject);
        }
        /// <summary>
        /// Accepts any object because AppDomain reports exceptions as object. System.Exception is
        /// checked first; objects of neither type are only recorded.
        /// </summary>
        static void DisambiguateException(object excobj)
        {
            shownExceptions.Add(excobj.ToString());
            if (excobj is System.Exception)
            {
                ShowException((System.Exception)excobj);
                return;
            }
            if (excobj is Java.Lang.Exception)
                ShowJavaException((Java.Lang.Exception)excobj);
        }

        /// <summary>
        /// Same dialog path as ShowException, but with no logging, no inner-exception walk and no
        /// try/catch, so a failure here propagates to the caller.
        /// </summary>
        public static void ShowJavaException(Java.Lang.Exception exc)
        {
            {
                var snd = new Show_Dialog(Activity);
                var details = ExceptionDispatchInfo.Capture(exc);
                var exc_text = exc.ToString();
                save_text_to_clipboard(exc_text);
                snd.ShowDialog("Exception thrown", exc_text, false, Show_Dialog.MessageResult.OK, Show_Dialog.MessageResult.NONE, Show_Dialog.MessageResult.NONE, Android.Resource.Attribute.AlertDialogIcon).ContinueWith(x => ErrorMessageDismissed(details));
            }
        }

        /// <summary>
        /// Any failure, for example a null Activity, is swallowed so that copying never stops the
        /// dialog from appearing.
        /// </summary>
        static void save_text_to_clipboard(string exc_text)
        {
            try
            {
                var clipboard = (Android.Content.ClipboardManager)Activity.GetSystemService(Android.Content.Context.ClipboardService);
                clipboard.Text = exc_text;
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// ExceptionDispatchInfo.Throw rethrows with the original stack trace, and RunOnUiThread
        /// makes it surface on the UI thread after the user dismissed the dialog.
        /// </summary>
        static void ErrorMessageDismissed(ExceptionDispatchInfo info)
        {
            // Handle on user interface thread.
            var faulting = info;
            Activity.RunOnUiThread(() =>
            {
                faulting.Throw();
            });
        }
    }
}
