// Stand-in for the billing plugin Plugin.InAppBilling (CrossInAppBilling and its types), which NuGet does not
// serve for the desktop. There is no store to pay on the desktop: the stand-in connects, knows no products and
// answers every purchase as unpaid (BillingUnavailable).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
	public static class CrossInAppBilling
	{
		static readonly InAppBillingImplementation implementation = new InAppBillingImplementation();

		public static bool IsSupported
		{
			get { return true; }
		}

		public static InAppBillingImplementation Current
		{
			get { return implementation; }
		}
	}

	public class InAppBillingImplementation
	{
		public Task<bool> ConnectAsync(bool enablePendingPurchases = true)
		{
			return Task.FromResult(true);
		}

		public Task DisconnectAsync()
		{
			return Task.CompletedTask;
		}

		public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds)
		{
			return Task.FromResult(Enumerable.Empty<InAppBillingProduct>());
		}

		public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
		{
			// No purchases are ever returned, unlike the plugin, which asks the store for the ones
			// the user owns.
			return Task.FromResult(Enumerable.Empty<InAppBillingPurchase>());
		}

		/// <summary>
		/// Nothing can be paid: every purchase fails with BillingUnavailable.
		/// </summary>
		public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null)
		{
			return Task.FromException<InAppBillingPurchase>(new InAppBillingPurchaseException(PurchaseError.BillingUnavailable, "There is no store to pay on this platform."));
		}

		public Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier)
		{
			// Every transaction id is reported as not finalized, and no store is called, unlike
			// the plugin, which acknowledges or consumes each purchase with the store.
			return Task.FromResult(transactionIdentifier.Select(id => (id, false)));
		}
	}

	public enum ItemType
	{
		InAppPurchase,
	}

	public enum PurchaseState
	{
		Purchased,
	}

	public enum PurchaseError
	{
		BillingUnavailable,
		GeneralError,
		AppStoreUnavailable,
		PaymentNotAllowed,
		PaymentInvalid,
	}

	public class InAppBillingPurchase
	{
		public string ProductId { get; set; }
		public string PurchaseToken { get; set; }
		public PurchaseState State { get; set; }
		public bool? IsAcknowledged { get; set; }
	}

	public class InAppBillingProduct
	{
		public string ProductId { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public long MicrosPrice { get; set; }
		public string LocalizedPrice { get; set; }
	}

	public class InAppBillingPurchaseException : Exception
	{
		public InAppBillingPurchaseException(PurchaseError error, string message) : base(message)
		{
			PurchaseError = error;
		}

		public PurchaseError PurchaseError { get; private set; }
	}
}
