/*
 * Holds process-wide static state and two static events, one for purchase refreshes and one for
 * DLC changes. Subscribers attach through the public event accessors, and any caller raises the
 * events with the On methods.
 */
using System;

namespace PELRILOR.Base
{
	public class GamePlatformProxyBase
	{
		public static bool waiting_for_store_to_close;
		public static bool store_purchased_result;

		public static event Action _refreshPurchases;
		public static event Action _dlcChangedEvent;

		public GamePlatformProxyBase()
		{
		}

		public static event Action RefreshPurchases
		{
			add
			{
				_refreshPurchases += value;
			}
			remove
			{
				_refreshPurchases -= value;
			}
		}

		public static event Action DlcChangedEvent
		{
			add
			{
				_dlcChangedEvent += value;
			}
			remove
			{
				_dlcChangedEvent -= value;
			}
		}

		public static void OnDlcChangedEvent()
		{
			// The null check skips raising the event when nobody has subscribed.
			if (_dlcChangedEvent != null)
			{
				_dlcChangedEvent();
			}
		}

		public static void OnRefreshPurchases()
		{
			if (_refreshPurchases != null)
			{
				_refreshPurchases();
			}
		}
	}
}
