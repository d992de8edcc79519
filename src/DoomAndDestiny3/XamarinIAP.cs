/*
 * Wraps the cross-platform in-app billing plugin to buy products, check ownership, fetch store
 * listings and build the installed DLC list. Static state is shared across calls: a cached
 * purchase list refetched at most every ten seconds, a set of product ids confirmed during this
 * run, and timestamps that throttle store queries. Methods that take already_connected skip their
 * own connect and disconnect, so a caller can wrap several calls in one Connect/Disconnect pair.
 * Most failures come back as false or as a returned exception rather than a throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PELRILOR.Base;
using Plugin.InAppBilling;
using Xamarin.Essentials;

namespace DoomAndDestiny3
{
    class XamarinIAP
    {
        /// <summary>
        /// Starts at the type's default, the minimum value, so the first refreshIAPinfo call always
        /// queries the store. After that, queries run at most once an hour.
        /// </summary>
        static DateTimeOffset last_sku_query_update;
        /// <summary>
        /// Public, so resetting it to MinValue forces the next WasItemPurchased call to fetch
        /// purchases again.
        /// </summary>
        public static DateTimeOffset last_purchase_update = DateTimeOffset.MinValue;
        /// <summary>
        /// Stays null until the first successful fetch and is replaced whole by each later fetch.
        /// </summary>
        static IEnumerable<InAppBillingPurchase> purchases;
        /// <summary>
        /// Holds product ids confirmed by a purchase or finalization in this process. Ids are only
        /// added, so they keep counting as owned even if a later fetch omits them.
        /// </summary>
        static HashSet<string> recent_purchases = new();

        /// <summary>
        /// Returns true only when the store reports Purchased and, on Android, every finalize
        /// result succeeds. Every other outcome ends in false or in the NotSupportedException
        /// thrown below.
        /// </summary>
        public static async Task<bool> PurchaseItem(string productId)
        {
            // Unsupported platforms throw instead of returning false, so callers must catch this
            // or check support first.
            if (!CrossInAppBilling.IsSupported)
                throw new NotSupportedException();

            var billing = CrossInAppBilling.Current;
            try
            {
                // A failed connect returns false, and the finally block still disconnects.
                if (!await billing.ConnectAsync())
                {
                    MyDebug.WriteLine("PurchaseItem offline", MyDebug.LogFlags.General);
                    return false;
                }

                var purchase = await billing.PurchaseAsync(productId, ItemType.InAppPurchase);

                if (purchase == null)
                {
                    MyDebug.WriteLine("PurchaseItem purchase null", MyDebug.LogFlags.General);
                    return false;
                }

                //Check purchase state
                if (purchase.State == PurchaseState.Purchased)
                {
                    MyDebug.WriteLine("PurchaseItem purchased", MyDebug.LogFlags.General);
                    // Android purchases must be finalized. The product is recorded only when every
                    // returned result flag is true.
                    if (DeviceInfo.Platform == DevicePlatform.Android)
                    {
                        var v = await billing.FinalizePurchaseAsync(new[] { purchase.PurchaseToken });
                        var vv = v.All(x => x.Item2== true);
                        if (vv)
                            recent_purchases.Add(productId);
                        return vv;
                    }
                    else
                    {
                        recent_purchases.Add(productId);
                        return true;
                    }
                }
            }
            catch (InAppBillingPurchaseException purchaseEx)
            {
                // Known store errors become localized text through Vocab keys, and a general error
                // shows the exception's own message.
                MyDebug.WriteLine("Error: " + purchaseEx, MyDebug.LogFlags.General);
                string msg = string.Empty;

                switch (purchaseEx.PurchaseError)
                {
                    case PurchaseError.AppStoreUnavailable:
                        msg = PELRILOR.Rpg.Vocab.get("PurchaseError.AppStoreUnavailable");
                        break;
                    case PurchaseError.BillingUnavailable:
                        msg = PELRILOR.Rpg.Vocab.get("PurchaseError.BillingUnavailable");
                        break;
                    case PurchaseError.PaymentInvalid:
                        msg = PELRILOR.Rpg.Vocab.get("PurchaseError.PaymentInvalid");
                        break;
                    case PurchaseError.PaymentNotAllowed:
                        msg = PELRILOR.Rpg.Vocab.get("PurchaseError.PaymentNotAllowed");
                        break;

                    case PurchaseError.GeneralError:
                        msg = purchaseEx.Message; break;
                }
                // Errors without a case, such as a user cancellation, leave msg empty and return
                // false without showing anything.
                if (string.IsNullOrWhiteSpace(msg))
                    return false;
                // Shows the message, then falls through to return false.
                PELRILOR.Game.MessageManager.create(0, msg);
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("Issue connecting: " + ex, MyDebug.LogFlags.General);
            }
            finally
            {
                // Runs on every path, including the early returns, because this method always
                // manages its own connection.
                await billing.DisconnectAsync();
            }

            // Reached for non-Purchased states, after a shown store error, and after any logged
            // exception.
            return false;
        }


        /// <summary>
        /// Collects owned DLC keys: free packs always, and paid packs only when WasItemPurchased
        /// confirms them. It then hands the list to process_installed_list and returns whether that
        /// call reported changes.
        /// </summary>
        internal static async Task<bool> refreshInstalledDlcs(bool already_connected=false)
        {
            try
            {
                // Cleared at the start and set only in the catch block, so the flag reflects the
                // most recent run.
                PELRILOR.Rpg.DlcData.error_with_dlc_list = false;
                List<PELRILOR.Base.DLC> current_dlc_list = new();
                foreach (var kv in PELRILOR.Rpg.DlcData.data)
                {
                    var dat = kv.Value;
                    if (dat.is_free())
                        current_dlc_list.Add(kv.Key);
                    else if (!string.IsNullOrEmpty(dat.platform_id))
                    {
                        // WasItemPurchased refetches at most every ten seconds, so a loop over
                        // many packs fetches purchases once and reuses that cache for the rest.
                        // Paid packs with no platform id are never added.
                        if (await WasItemPurchased(dat.platform_id,already_connected))
                            current_dlc_list.Add(kv.Key);
                    }
                }
                var changes_made=PELRILOR.Rpg.DlcData.process_installed_list(current_dlc_list);
                MyDebug.WriteLine("DLC Enumerated: " + string.Join(",", current_dlc_list), MyDebug.LogFlags.General);
                return changes_made;
            }
            catch (Exception ex)
            {
                // On failure, process_installed_list is not called, so the previously installed
                // state stays as it was.
                MyDebug.LogError(6,"Unable to refresh DLC list", ex);
                PELRILOR.Rpg.DlcData.error_with_dlc_list = true;
                return false;
            }
        }

        /// <summary>
        /// Throws on a failed connect rather than returning false. Pair it with Disconnect around
        /// calls that pass already_connected true.
        /// </summary>
        public async static Task<bool> Connect()
        {
            var billing = CrossInAppBilling.Current;
            if (!await billing.ConnectAsync())
                throw new Exception("Could not connect");
            return true;
        }


        public async static Task<bool> Disconnect()
        {
            await CrossInAppBilling.Current.DisconnectAsync();
            return true;
        }

        /// <summary>
        /// Returns null on success or when throttled, and otherwise returns the exception. A failed
        /// connect is returned as a new exception without being thrown.
        /// </summary>
        public async static Task<Exception> refreshIAPinfo(bool already_connected=false)
        {
            var billing = CrossInAppBilling.Current;
            Exception exception=null;
            try
            {
                if (!already_connected)
                {
                    if (!await billing.ConnectAsync())
                        return new Exception("Could not connect");
                }

                // The timestamp is updated before the query runs, so a failed query still blocks
                // retries for an hour. For example, a failure at 10:00 allows the next attempt
                // only after 11:00.
                if (last_sku_query_update + TimeSpan.FromMinutes(60) < DateTimeOffset.Now)
                {
                    last_sku_query_update = DateTimeOffset.Now;
                    // Skips free packs and ids that are empty or the literal not set.
                    var productIds = PELRILOR.Rpg.DlcData.data.Values.Where(x=>!string.IsNullOrEmpty(x.platform_id) && x.platform_id!="not set" && !x.is_free()).ToArray();
                    var product_info = productIds.Select(x=>x.platform_id).ToArray();
                
                    //query product info
                    var items = await billing.GetProductInfoAsync(ItemType.InAppPurchase, product_info);
                    if (items != null)
                    {
                        foreach (var inapp in items)
                        {
                            // Matches by platform id. If two packs share an id, only the first one
                            // found receives the store data.
                            var dlc = PELRILOR.Rpg.DlcData.data.Values.FirstOrDefault(kv=> kv.platform_id==inapp.ProductId);
                            if (dlc != null)
                            {
                                dlc.online_name = inapp.Name;
                                dlc.online_description = inapp.Description;
                                // MicrosPrice is the price in millionths of the currency unit, for
                                // example 1990000 for 1.99.
                                dlc.online_price_original_long = inapp.MicrosPrice;
                                dlc.online_price_localized_str = inapp.LocalizedPrice;
                            }
                            else
                                MyDebug.WriteLine($"Could not find associated DLC for Inapp:{inapp},{inapp.Name}", MyDebug.LogFlags.General);
                        }
                        // Checks every pack, including free ones and ones the query skipped, so
                        // entries without a store name are logged here too.
                        foreach (var dlc in PELRILOR.Rpg.DlcData.data.Values)
                        {
                            if (dlc.online_name == null)
                                MyDebug.WriteLine($"Could not find associated IAP for DLC:{dlc},{dlc.name}", MyDebug.LogFlags.General);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                exception=ex;
            }
            finally
            {
                if (!already_connected)
                    await billing.DisconnectAsync();
            }
            return exception;
        }
        //Check if a product was purchased yet. If not, the user must click Restore Purchases.
        public async static Task<bool> WasItemPurchased(string productId, bool already_connected=false)
        {
            var billing = CrossInAppBilling.Current;

            try
            {
                // A failed connect reads as not purchased.
                if (!already_connected)
                {
                    if (!await billing.ConnectAsync())
                        return false;
                }

                // The timestamp is set before fetching, so if the fetch throws, the old cached
                // list is kept and no new fetch happens for ten seconds.
                if (last_purchase_update + TimeSpan.FromSeconds(10) < DateTimeOffset.Now)
                {
                    last_purchase_update= DateTimeOffset.Now;
                    //check purchases
                    purchases = await billing.GetPurchasesAsync(ItemType.InAppPurchase);

                    foreach (var item in purchases)
                    {
                        if (item.State == PurchaseState.Purchased)
                        {
                            // Only purchases explicitly marked unacknowledged are finalized. A
                            // null IsAcknowledged, meaning the platform does not report it, is
                            // skipped.
                            if (item.IsAcknowledged != null && item.IsAcknowledged == false)
                            {
                                if ((await billing.FinalizePurchaseAsync(new[] { item.PurchaseToken })).All(x => x.Item2 == true))
                                    recent_purchases.Add(item.ProductId);
                            }
                        }
                    }
                }

                // Checks the cached list even when the fetch was throttled, and falls back to
                // products confirmed earlier in this run.
                return 
                    (purchases!=null && purchases.Any(p => p.ProductId == productId && p.State == PurchaseState.Purchased))
                    || recent_purchases.Contains(productId);
            }
            catch (InAppBillingPurchaseException purchaseEx)
            {
                // Errors are logged or swallowed and produce false, so a billing failure looks the
                // same as not owning the product.
                MyDebug.WriteLine("Error: " + purchaseEx, MyDebug.LogFlags.General);
            }
            catch (Exception)
            {
            }
            finally
            {
                // Disconnects only when this call opened the connection itself.
                if (!already_connected)
                    await billing.DisconnectAsync();
            }

            return false;

        }

    }
}
