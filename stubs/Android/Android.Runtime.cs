// Stand-in for the Android API (Xamarin.Android, namespace Android.Runtime): AndroidEnvironment, its
// UnhandledExceptionRaiser event and the exception types it carries. The event is raised by the Java runtime,
// which the desktop does not have, so it is never raised here.
using System;

namespace Android.Runtime
{
	public static class AndroidEnvironment
	{
		public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;
	}

	public class RaiseThrowableEventArgs : EventArgs
	{
		public RaiseThrowableEventArgs(System.Exception exception)
		{
			Exception = exception;
		}

		public System.Exception Exception { get; private set; }

		public bool Handled { get; set; }
	}

	public class AndroidRuntimeException : Java.Lang.Exception
	{
	}
}
