using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Application;

/// <summary>
/// Reads the state of one payment page from Checkout.com and answers Hostpanel with a payment status.
/// </summary>
/// <remarks>
/// A page that is not found is reported as free, an expired page as free, and a page that is not
/// paid yet as pending. A paid page is read through the payment it names; a settled payment with a
/// standing charge-back is reported as charged back.
/// </remarks>
internal sealed class CheckoutComStatusReader
{
    // The status words reported to Hostpanel for a page that cannot be found and for a payment
    // that was charged back.
    private const string UnknownPageText = "NotFound";

    private const string ChargedBackText = "ChargedBack";

    private readonly ICheckoutComApi _client;
    private readonly CheckoutComModeCheck _modeCheck;
    private readonly ILogger _logger;

    public CheckoutComStatusReader(
        ICheckoutComApi client,
        CheckoutComModeCheck modeCheck,
        ILogger logger)
    {
        _client = client;
        _modeCheck = modeCheck;
        _logger = logger;
    }

    public async Task<GatewayPaymentStatus> ReadAsync(string requestedId, CancellationToken ct)
    {
        var page = await _client.GetPaymentPageAsync(requestedId, ct);
        if (page is null)
        {
            await _modeCheck.ThrowWhenPageIsInOtherModeAsync(requestedId, ct);
            // Reached only when nothing was thrown, so the page is reported as not found.
            return new GatewayPaymentStatus(GatewayPaymentState.Free, null, UnknownPageText);
        }

        // The page's own status word is the text of every pending or free answer below, including
        // the one for a page that answers for another id.
        var fallback = CheckoutComStatusWords.ForHost(page.Status);

        // The answer is for another page, so it is not taken as a verdict on the requested one.
        if (!page.IsFor(requestedId))
        {
            _logger.LogWarning(
                "Checkout.com payment page {PageId} was asked for but the answer is for another page, "
                + "so it is reported as pending",
                requestedId);
            return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, fallback);
        }

        // A status word that is not recognised parses to Unknown, so it falls to pending below
        // rather than to free.
        var pageStatus = CheckoutComStatusWords.Parse(page.Status, CheckoutComPageStatus.Unknown);
        if (pageStatus == CheckoutComPageStatus.Expired)
        {
            return new GatewayPaymentStatus(GatewayPaymentState.Free, null, fallback);
        }
        if (pageStatus != CheckoutComPageStatus.PaymentReceived)
        {
            return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, fallback);
        }

        // A paid page should point at its charged payment. One that points at nothing is read as
        // pending rather than as a verdict, because there is no charge to read.
        if (string.IsNullOrEmpty(page.PaymentId))
        {
            _logger.LogWarning(
                "Checkout.com payment page {PageId} reads {Status} but names no payment, so it is "
                + "reported as pending",
                requestedId,
                pageStatus);
            return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, fallback);
        }

        var payment = await _client.GetPaymentAsync(page.PaymentId, ct);

        var status = CheckoutComPaymentStatusMapper.Map(payment, page.PaymentId, _logger);
        // Any verdict other than paid is returned as the mapper gave it, so disputes are listed
        // only for paid payments.
        if (status.State != GatewayPaymentState.Paid)
        {
            return status;
        }

        // A standing charge-back replaces the paid verdict and no card is offered for saving.
        if (await ChargeBackStandsAsync(page.PaymentId, ct))
        {
            return new GatewayPaymentStatus(GatewayPaymentState.ChargedBack, null, ChargedBackText);
        }

        // The card is offered only when the buyer asked for saving, a customer is named and the
        // payment carries a source; otherwise the paid status goes back without a saved method.
        if (payment.SaveRequested && payment.CustomerId != null && payment.Source is { } source)
        {
            return status with { SavedMethod = CheckoutComStoredCredentials.ToSavedMethod(source, null) };
        }
        return status;
    }

    private async Task<bool> ChargeBackStandsAsync(string paymentId, CancellationToken ct)
    {
        try
        {
            var disputes = await _client.ListDisputesAsync(paymentId, ct);
            // A dispute that names no payment is counted as this one's, since the list was asked
            // for this payment only. Any single charged-back dispute is enough, and an empty list
            // leaves the payment paid.
            return disputes.Any(d =>
                CheckoutComDisputeStates.IsChargedBack(d.Status)
                && (d.PaymentId == null || string.Equals(d.PaymentId, paymentId, StringComparison.Ordinal)));
        }
        catch (CheckoutComApiException ex)
            when (ex.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            _logger.LogWarning(
                "Checkout.com refused to list the disputes of payment {PaymentId}, so a charge-back is not checked",
                paymentId);
            return false;
        }
    }
}
