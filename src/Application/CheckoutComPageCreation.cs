/*
 * Produces the customer's payment page, preferring one already remembered for the same order and
 * mode. The remembered id is fetched from the provider, and the page is reused only when it
 * accepts that id, the order number, the amount in minor units and the currency code. Otherwise a
 * new page is created and its id is stored, so the next open of the order finds it.
 */
namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Application;

using global::Hostpanel.Sdk.Plugins.Payment;
using global::Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums;
using Microsoft.Extensions.Logging;

/// <summary>
/// Opens a customer's payment page: an earlier page of the same order is reused when it still
/// fits before a new one is asked for, and a new one is remembered so a re-open finds it.
/// </summary>
internal sealed class CheckoutComPageCreation(
    ICheckoutComApi client,
    CheckoutComPageStore pages,
    CheckoutComMode mode,
    ILogger logger)
{
    /// <summary>The page's URL and everything later told back about it.</summary>
    public async Task<CheckoutComPaymentPage> CreateOrReuseAsync(
        PaymentInstruction instruction,
        CheckoutComCurrency currency,
        CheckoutComPageSettings settings,
        CancellationToken ct)
    {
        // A new page is created when no id is remembered, when the provider returns no page, or
        // when the page does not fit.
        var earlier = await pages.FindAsync(mode, instruction.OrderNumber, ct);

        if (earlier is not null)
        {
            var existing = await client.GetPaymentPageAsync(earlier, ct);

            if (existing is not null && existing.CanBeReusedFor(earlier, instruction.OrderNumber, instruction.AmountMinor, currency.Alpha))
            {
                // A reused page is not remembered again, so its link still expires counting from
                // when it was first stored.
                return existing;
            }
        }

        var created = await client.CreatePaymentPageAsync(instruction, currency, settings, ct);

        // A page returned without an id could never be looked up later, so nothing is stored for
        // it.
        if (!string.IsNullOrEmpty(created.Id))
        {
            await this.RememberAsync(instruction.OrderNumber, created.Id, ct);
        }

        return created;
    }

    /// <summary>
    /// Remember the created page, best effort: when the plugin store is full, the link back
    /// to the page is lost, and the host's polling settles the payment instead of the webhook.
    /// </summary>
    private async Task RememberAsync(string orderNumber, string pageId, CancellationToken ct)
    {
        // Only the quota exception is absorbed. Any other store error reaches the caller after the
        // page already exists at the provider.
        try
        {
            await pages.RememberAsync(mode, orderNumber, pageId, ct);
        }
        catch (PluginStoreQuotaException)
        {
            logger.LogWarning("The plugin store is full, so the page of a new payment could not be remembered; the payment is settled by the host's polling instead of by the webhook");
        }
    }
}
