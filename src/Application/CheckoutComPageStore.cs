/*
 * Keeps, per mode and order number, the id of the last payment page created, in the host's plugin
 * store with a seven-day expiry. The store passed in must be the advanced kind that can expire
 * values; otherwise construction itself fails.
 */
namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Application;

using global::Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums;

/// <summary>The plugin's memory of the payment pages it created, per mode.</summary>
/// <remarks>Expiring, because a page that is never reopened would otherwise stay there forever.</remarks>
internal sealed class CheckoutComPageStore(IPluginStore store)
{
    /// <summary>How long a created page is remembered for.</summary>
    /// <remarks>
    /// What is kept here is only the trail that leads a re-open of the same order to its page again.
    /// </remarks>
    public static readonly TimeSpan Retention = TimeSpan.FromDays(7);

    /// <summary>The reference of this order's page in <paramref name="mode"/>, if it has one.</summary>
    public async Task<string?> FindAsync(CheckoutComMode mode, string orderNumber, CancellationToken ct)
    {
        // The key includes the mode, so a page from each mode for the same order is kept apart.
        var reference = await _store.GetAsync(CheckoutComPageLinks.StoreKey(mode, orderNumber), ct);

        // A blank stored value is read as no page.
        return string.IsNullOrWhiteSpace(reference) ? null : reference;
    }

    /// <summary>Remember this page as the one belonging to the order, expiring after <see cref="Retention"/>.</summary>
    public async Task RememberAsync(CheckoutComMode mode, string orderNumber, string pageId, CancellationToken ct)
    {
        // Each call passes the full Retention, so the expiry counts from this call.
        await _store.SetAsync(CheckoutComPageLinks.StoreKey(mode, orderNumber), pageId, Retention, ct);
    }

    /// <summary>The room behind the store, which can expire values; a host that cannot is refused outright.</summary>
    private readonly IPluginStoreAdvanced _store = store as IPluginStoreAdvanced
        ?? throw new InvalidOperationException(
            "The host's plugin store cannot expire values. The Checkout.com plugin needs a Hostpanel release that provides the advanced plugin store (0.10.0 or later).");
}
