using Renrelia.Hostpanel.Plugins.CheckoutCom.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Application;

/// <summary>
/// Gives money back on a payment made on a Checkout.com page. A payment on a page reports two ids, the page's and
/// the payment's, and every later call about the payment names the payment's id. A payment Checkout.com only
/// authorised is voided instead. A refund or void Checkout.com already shows under the request id is confirmed
/// again without a second one being made, its action id being found among the actions the payment has had.
/// </summary>
internal sealed class CheckoutComRefunds
{
    // The reasons a refusal gives.
    private const string NotThePayment = "the answer is not for the payment that was asked for";
    private const string NotThePage = "the answer is not for the payment page that was asked for";
    private const string UnknownPage = "the payment page is not known to Checkout.com, so it cannot be refunded";
    private const string NoPayment = "no payment was made on the page, so it cannot be refunded";
    private const string NotPaid = "the payment is not paid, so it cannot be refunded";
    private const string TotalUnreadable = "the total refunded of the payment cannot be read, so the refund was not sent";
    private const string RetryAmbiguous =
        "the payment is already refunded by this amount and no refund carries this id, so a retry cannot be told from a new refund";
    private const string NoActionId = "the refund came back without a refund id";

    private readonly ICheckoutComApi _client;
    private readonly CheckoutComModeCheck _modeCheck;
    private readonly ILogger _logger;

    /// <summary>
    /// Builds the refunder from the channel to Checkout.com, the check an unknown page runs under, and where a money
    /// movement is written to.
    /// </summary>
    /// <param name="client">The channel to Checkout.com.</param>
    /// <param name="modeCheck">The check a page Checkout.com does not know runs under.</param>
    /// <param name="logger">Where a money movement is written to.</param>
    public CheckoutComRefunds(ICheckoutComApi client, CheckoutComModeCheck modeCheck, ILogger logger)
    {
        _client = client;
        _modeCheck = modeCheck;
        _logger = logger;
    }

    /// <summary>
    /// Gives back the given amount on the payment the page shows. The page is read first for the id of the payment
    /// made on it. A payment Checkout.com authorised but has not captured is voided rather than refunded. Otherwise a
    /// refund already shown under the request id is confirmed again, and only when none is a new refund is asked for.
    /// </summary>
    /// <param name="gatewayOrderId">The id of the page the payment was made on, which is the order's gateway id.</param>
    /// <param name="amountMinor">What is paid back now, in minor units.</param>
    /// <param name="requestId">The request id every call for the refund carries, so a retried request is never a second refund.</param>
    /// <param name="alreadyRefundedMinor">What is already shown to be paid back across the order's own refunds.</param>
    /// <param name="ct">Cancelled when the host leaves before Checkout.com has answered.</param>
    /// <returns>The id the payment reports for the refund it has accepted.</returns>
    public async Task<string> RefundAsync(string gatewayOrderId, long amountMinor, string requestId, long alreadyRefundedMinor, CancellationToken ct)
    {
        // The host's id is the page's, so the page is read first to learn the payment id that
        // every later call needs.
        var page = await _client.GetPaymentPageAsync(gatewayOrderId, ct);
        if (page is null)
        {
            // Before an unknown page is refused, the mode check may throw its own refusal for a
            // page held under the other mode.
            await _modeCheck.ThrowWhenPageIsInOtherModeAsync(gatewayOrderId, ct);
            throw Refuse(CheckoutComRefusalKind.PageUnknown, UnknownPage);
        }

        var paymentId = SettledPaymentId(page, gatewayOrderId);

        var payment = await _client.GetPaymentAsync(paymentId, ct);
        // The payment answer must name the payment id asked for; an answer for another payment is
        // refused before any money moves.
        if (!payment.IsFor(paymentId))
        {
            throw Refuse(CheckoutComRefusalKind.AnswerForAnotherResource, NotThePayment);
        }

        var status = CheckoutComStatusWords.Parse(payment.Status, CheckoutComPaymentStatus.Unknown);
        // A payment not yet captured cannot be refunded, so the void path is tried; its null means
        // no void was made or found, and that gives NotPaid.
        if (!CheckoutComPaymentStates.IsPaid(status))
        {
            return await UndoUncapturedAsync(payment, paymentId, status, requestId, amountMinor, alreadyRefundedMinor, ct)
                ?? throw Refuse(CheckoutComRefusalKind.NotPaid, NotPaid);
        }

        // Earlier refunds are looked for before any new refund, so a retry returns the first
        // refund's action id instead of refunding again.
        var confirmed = await FindEarlierRefundAsync(payment, paymentId, requestId, alreadyRefundedMinor, amountMinor, ct);
        if (confirmed is not null)
        {
            return confirmed;
        }

        // The same request id goes with the refund itself, so a later retry can match the action
        // by its reference.
        var refund = await _client.CreateRefundAsync(paymentId, amountMinor, requestId, ct);
        if (string.IsNullOrEmpty(refund.ActionId))
        {
            _logger.LogWarning("Checkout.com refund of payment {PaymentId} came back without a refund id", paymentId);
            throw Refuse(CheckoutComRefusalKind.MissingActionId, NoActionId);
        }

        return refund.ActionId;
    }

    /// <summary>
    /// Names the reason a call was refused, under the prefix that says the responsible system is Checkout.com.
    /// </summary>
    /// <param name="kind">The class the host reads this refusal's meaning off.</param>
    /// <param name="reason">Why it was refused, written as it is to be read by someone reading a log line.</param>
    private static CheckoutComRefusalException Refuse(CheckoutComRefusalKind kind, string reason) =>
        new(kind, "Checkout.com: " + reason + ".");

    /// <summary>
    /// Gives back the payment the page shows, and refuses a page whose answer is not this page's or a page with no
    /// payment on it.
    /// </summary>
    /// <param name="page">Checkout.com's answer for the page the host asked about.</param>
    /// <param name="requestedId">The id the host asked about, which the answer is checked against.</param>
    private static string SettledPaymentId(CheckoutComPaymentPage page, string requestedId)
    {
        if (!page.IsFor(requestedId))
        {
            throw Refuse(CheckoutComRefusalKind.AnswerForAnotherResource, NotThePage);
        }

        if (CheckoutComStatusWords.Parse(page.Status, CheckoutComPageStatus.Unknown) != CheckoutComPageStatus.PaymentReceived
            || string.IsNullOrEmpty(page.PaymentId))
        {
            throw Refuse(CheckoutComRefusalKind.NoPaymentOnPage, NoPayment);
        }

        return page.PaymentId;
    }

    /// <summary>
    /// Looks for a refund already made for this payment under the request id, so a retry is never a second refund.
    /// When none carries it but the payment already reports at least this many minor units handed back beyond what
    /// the host knows of, a retry cannot be told from a new refund and the refund is refused.
    /// </summary>
    /// <param name="payment">What Checkout.com reports about the paid payment.</param>
    /// <param name="paymentId">Checkout.com's own id for the payment, which refund read-backs live under.</param>
    /// <param name="requestId">The request id every call for the refund carries, so a retried request is never a second refund.</param>
    /// <param name="alreadyRefundedMinor">What is already shown to be paid back across the order's own refunds.</param>
    /// <param name="amountMinor">What is paid back now, in minor units.</param>
    /// <param name="ct">Cancelled when the host leaves before Checkout.com has answered.</param>
    private async Task<string?> FindEarlierRefundAsync(
        CheckoutComPayment payment, string paymentId, string requestId, long alreadyRefundedMinor, long amountMinor, CancellationToken ct)
    {
        // Without a readable refunded total the retry check below cannot be made, so the refund is
        // refused before anything is sent.
        if (payment.RefundedMinor is null or < 0)
        {
            throw Refuse(CheckoutComRefusalKind.RefundedTotalUnreadable, TotalUnreadable);
        }

        // Only approved refund actions whose reference is this request id and which carry a
        // non-empty id are taken.
        var byReference = EarlierAction(await _client.ListActionsAsync(paymentId, ct), requestId, CheckoutComActionType.Refund);
        if (byReference is not null)
        {
            return byReference;
        }

        // Refunded money the host does not know of may be a lost earlier attempt. Example:
        // Checkout.com shows 5000, the host knows 2000, so 3000 is unexplained; a new refund of
        // 3000 is refused, while one of 3500 is sent.
        if (payment.RefundedMinor.Value - alreadyRefundedMinor >= amountMinor)
        {
            throw Refuse(CheckoutComRefusalKind.RetryAmbiguous, RetryAmbiguous);
        }

        return null;
    }

    /// <summary>
    /// Gives back money on a payment Checkout.com only authorised, by voiding its hold. A void already shown under
    /// the request id is confirmed again; a new void is only asked for when the payment is authorised, nothing has
    /// been refunded and the whole amount is being given back.
    /// </summary>
    /// <param name="payment">What Checkout.com reports about the payment.</param>
    /// <param name="paymentId">Checkout.com's own id for the payment, which the void is filed under.</param>
    /// <param name="status">Checkout.com's own word for the state the payment is in.</param>
    /// <param name="requestId">The request id every call for the refund carries, so a retried request is never a second void.</param>
    /// <param name="amountMinor">What is paid back now, in minor units.</param>
    /// <param name="alreadyRefundedMinor">What is already shown to be paid back across the order's own refunds.</param>
    /// <param name="ct">Cancelled when the host leaves before Checkout.com has answered.</param>
    /// <returns>The id the void came back with, or null when the payment cannot be voided.</returns>
    private async Task<string?> UndoUncapturedAsync(
        CheckoutComPayment payment, string paymentId, CheckoutComPaymentStatus status, string requestId, long amountMinor, long alreadyRefundedMinor, CancellationToken ct)
    {
        // A voided payment is only matched to a void made under this request id; when none is
        // found, the null leads to the NotPaid refusal.
        if (status == CheckoutComPaymentStatus.Voided)
        {
            // A void already made is read back for its id rather than being voided a second time.
            return EarlierAction(await _client.ListActionsAsync(paymentId, ct), requestId, CheckoutComActionType.Void);
        }

        // A void releases the whole hold, so it is only sent for an authorised payment with
        // nothing refunded and the full amount asked. Example: authorised 2500 with 2500 asked is
        // voided; 1000 asked is refused. A null amount never matches.
        if (status != CheckoutComPaymentStatus.Authorized
            || alreadyRefundedMinor != 0
            || payment.AmountMinor != amountMinor)
        {
            return null;
        }

        // The void takes no amount; it covers the whole authorisation, which the check above has
        // made equal to amountMinor.
        var voided = await _client.CreateVoidAsync(paymentId, requestId, ct);
        if (string.IsNullOrEmpty(voided.ActionId))
        {
            _logger.LogWarning("Checkout.com void of payment {PaymentId} came back without a void id", paymentId);
            throw Refuse(CheckoutComRefusalKind.MissingActionId, NoActionId);
        }

        return voided.ActionId;
    }

    /// <summary>
    /// Finds the id of an approved action of the kind asked for that Checkout.com shows with the request id.
    /// </summary>
    /// <param name="actions">The actions Checkout.com shows for the payment.</param>
    /// <param name="requestId">The request id the action was sent with.</param>
    /// <param name="type">Which kind of action is being looked for.</param>
    private static string? EarlierAction(IReadOnlyList<CheckoutComAction> actions, string requestId, CheckoutComActionType type) =>
        actions.FirstOrDefault(a => a.Approved
            && a.Reference == requestId
            && CheckoutComStatusWords.Parse(a.Type, CheckoutComActionType.Unknown) == type
            && !string.IsNullOrEmpty(a.Id))?.Id;
}
