using System;
using System.Net;
using System.Threading;

namespace PELRILOR.Base
{
	/// <summary>
	/// Inner class for HTTP calls.
	/// It brokers data between the callback function and the caller.
	/// </summary>
	public class RequestInfo
	{
		public HttpWebRequest request;
		public int req_id;
		public byte[] requestBuffer;
		public IAsyncResult asyncResult;
		public WaitHandle waitHandle;

		/// <summary>
		/// action eseguita dal chiamante per preparare
		/// </summary>
		public Action<object> next_action;
		int _timeout;

		/// <summary>
		/// Applied to request.Timeout only when it is positive and a request exists. It is also
		/// passed as the wait timeout in registerTimeoutWait.
		/// </summary>
		public int timeout
		{
			get { return _timeout; }
			set
			{
				_timeout = value;
				if (_timeout > 0 && request != null)
				{
					request.Timeout = _timeout;
				}
			}
		}

		public RequestInfo(HttpWebRequest request, int req_id)
				: this(request, req_id, null)
		{
		}

		public RequestInfo(HttpWebRequest request, int req_id, byte[] requestBuffer)
		{
			this.request = request;
			this.req_id = req_id;
			this.requestBuffer = requestBuffer;
		}

		/// <summary>
		/// asynch
		/// </summary>
		/// <param name="callback"></param>
		/// <param name="state"></param>
		public void BeginGetResponse(AsyncCallback callback, object state)
		{
			this.asyncResult = request.BeginGetResponse(callback, state);
			registerTimeoutWait(asyncResult);
		}
		public void BeginGetRequestStream(AsyncCallback callback, object state)
		{
			this.asyncResult = request.BeginGetRequestStream(callback, state);
			registerTimeoutWait(asyncResult);
		}

		public WaitHandle registerTimeoutWait(IAsyncResult asyncResult)
		{
			waitHandle = asyncResult.AsyncWaitHandle;
			// Fires once with executeOnlyOnce true. A timeout that is not positive waits forever.
			ThreadPool.RegisterWaitForSingleObject(waitHandle, TimeoutCallback, this, this.timeout > 0 ? this.timeout : Timeout.Infinite, true);
			return waitHandle;
		}

		void TimeoutCallback(object state, bool timedOut)
		{
			if (timedOut)
			{
				// Abort makes the pending End call throw, which ends the caller's callback.
				request.Abort();
			}
		}

		public void wait()
		{
			// Blocks until the current async operation completes. It requires a Begin call first.
			waitHandle.WaitOne();
		}
	}
}
