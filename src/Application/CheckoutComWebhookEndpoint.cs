/*
 * Answers a webhook Checkout.com sent: only a body signed with the mode's webhook secret is read,
 * and the page remembered for the order the event names is handed to the host to read again.
 */
namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Application;

using global::Hostpanel.Sdk.Plugins.Endpoints;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums;
using Microsoft.Extensions.Logging;

/// <summary>
/// Reads a signed Checkout.com webhook and names the payment page it is about, so that the host
/// reads that payment again.
/// </summary>
/// <remarks>
/// The webhook is only a prompt: what the payment stands at is always read from Checkout.com.
/// </remarks>
internal sealed class CheckoutComWebhookEndpoint(
    ICheckoutComWebhookReader reader,
    CheckoutComPageStore pages,
    CheckoutComMode mode,
    string? secret,
    ILogger logger)
{
    private const int Ok = 200;
    private const int BadRequest = 400;
    private const int Unauthorized = 401;

    /// <summary>The answer to the webhook, naming the page to read again when one is known.</summary>
    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        // Without a secret no signature can be checked, so nothing in the body is trusted.
        if (secret is null)
        {
            logger.LogWarning("A Checkout.com webhook arrived, but no webhook secret is saved for {Mode} mode, so it is refused", CheckoutComModes.Name(mode));
            return new PluginReply(Unauthorized, null);
        }

        call.Headers.TryGetValue(CheckoutComWebhookSignature.HeaderName, out var signature);
        if (!CheckoutComWebhookSignature.Matches(call.Body.Span, signature, secret))
        {
            return new PluginReply(Unauthorized, null);
        }

        var webhook = reader.Read(call.Body.Span);
        if (webhook is null)
        {
            return new PluginReply(BadRequest, null);
        }

        // An event that names no order, or an order with no remembered page, is taken but names no
        // payment; the host's polling settles such a payment.
        var orderNumber = webhook.OrderNumberToRead;
        var pageId = orderNumber is null ? null : await pages.FindAsync(mode, orderNumber, ct);
        return new PluginReply(Ok, pageId);
    }
}
