/*
 * Guards work on a page by asking the other mode's client whether it knows the page, and refuses
 * with ModeMismatch when it does.
 */
namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Application;

using Renrelia.Hostpanel.Plugins.CheckoutCom.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Exceptions;

/// <summary>
/// Refuses a task on a payment page that exists in the other mode than the one the plugin is set to.
/// </summary>
/// <remarks>
/// When no client for the other mode is available, nothing is refused.
/// </remarks>
internal sealed class CheckoutComModeCheck(CheckoutComMode mode, Func<ICheckoutComApi?> otherClient)
{
    /// <summary>Refuse when the payment page exists in the <i>other</i> mode; otherwise the task proceeds.</summary>
    public async Task ThrowWhenPageIsInOtherModeAsync(string pageId, CancellationToken ct)
    {
        // The factory is called on every check. A null client or a null page answer both let the
        // task go ahead, so the check refuses only on positive evidence.
        var page = otherClient() is { } other ? await other.GetPaymentPageAsync(pageId, ct) : null;
        if (page is null)
        {
            return;
        }

        // The page lives in the mode opposite the configured one, and that is the mode the message
        // names first.
        var inUse = CheckoutComModes.Other(mode);

        throw new CheckoutComRefusalException(
            CheckoutComRefusalKind.ModeMismatch,
            $"Checkout.com: the payment page exists in {CheckoutComModes.Name(inUse)} mode, but the plugin is set " +
            $"to {CheckoutComModes.Name(mode)} mode. Set the 'mode' setting to match the payment.");
    }
}
