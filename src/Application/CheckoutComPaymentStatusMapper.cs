using System.Diagnostics.CodeAnalysis;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Application;

/// <summary>
/// Works out the payment the administration is asked about, from the payment Checkout.com reports. Checkout.com's
/// own word for the state is given back too.
/// </summary>
internal static class CheckoutComPaymentStatusMapper
{
    /// <summary>
    /// Maps the payment the read fetched from Checkout.com onto the answer the host is reported.
    /// </summary>
    /// <param name="payment">The payment as Checkout.com answered for it.</param>
    /// <param name="requestedPaymentId">The id the host asked about, which the answer is checked against.</param>
    /// <param name="logger">Where a refused answer is written to.</param>
    public static GatewayPaymentStatus Map(CheckoutComPayment payment, string requestedPaymentId, ILogger logger)
    {
        // The host word is worked out before the id check, so even a refused answer carries
        // Checkout.com's own word for the state.
        var hostWord = CheckoutComStatusWords.ForHost(payment.Status);
        // An answer for another payment is reported pending, never paid or failed, so nothing is
        // recorded from a different payment.
        if (!payment.IsFor(requestedPaymentId))
        {
            logger.LogWarning(
                "Checkout.com payment {PaymentId} was asked for but the answer is for another payment, so it is reported as pending",
                requestedPaymentId);
            return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, hostWord);
        }

        // A status word that is not recognised parses to Unknown, which is neither paid nor
        // declined and so ends as pending.
        var status = CheckoutComStatusWords.Parse(payment.Status, CheckoutComPaymentStatus.Unknown);
        if (CheckoutComPaymentStates.IsPaid(status))
        {
            return MapPaid(payment, requestedPaymentId, status, logger);
        }
        if (CheckoutComPaymentStates.IsDeclined(status))
        {
            return new GatewayPaymentStatus(GatewayPaymentState.Failed, null, hostWord);
        }

        return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, hostWord);
    }

    /// <summary>
    /// A paid answer is only given back when it carries a known currency and a positive amount; otherwise the payment
    /// is left pending and said so, for someone to look at.
    /// </summary>
    private static GatewayPaymentStatus MapPaid(
        CheckoutComPayment payment, string requestedPaymentId, CheckoutComPaymentStatus status, ILogger logger)
    {
        var hostWord = CheckoutComStatusWords.ForHost(payment.Status);

        var currency = CheckoutComCurrencies.FromAlpha(payment.CurrencyCode);
        // A null, zero or negative amount, or a currency the table does not know, keeps a paid
        // payment pending.
        if (currency is null || payment.AmountMinor is not > 0)
        {
            logger.LogWarning(
                "Checkout.com payment {PaymentId} reads {Status} but its currency or amount does not check out, so it is reported as pending",
                requestedPaymentId,
                status);
            return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, hostWord);
        }

        // Only a paid answer carries the payment's id, amount and numeric currency.
        return new GatewayPaymentStatus(GatewayPaymentState.Paid, payment.Id, hostWord, payment.AmountMinor, currency.Numeric);
    }
}
