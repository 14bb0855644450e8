using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Application.Interfaces;

/// <summary>
/// The provider's Payment Links and Instruments gateway API.
/// </summary>
internal interface ICheckoutComApi
{
    /// <summary>
    /// Creates a payment page for the operation and reads, from the provider's answer, the page
    /// identifier and the returned checkout address.
    /// </summary>
    /// <param name="instruction">The operation being paid.</param>
    /// <param name="currency">The currency the page is paid in.</param>
    /// <param name="settings">The configured collection settings.</param>
    /// <param name="ct">A token the caller uses to withdraw the request.</param>
    /// <returns>The identifier and checkout address of the created page.</returns>
    Task<CheckoutComPaymentPage> CreatePaymentPageAsync(PaymentInstruction instruction, CheckoutComCurrency currency, CheckoutComPageSettings settings, CancellationToken ct);

    /// <summary>
    /// Asks the provider how a payment page stands and returns the identifier of its payment
    /// once one has been paid.
    /// </summary>
    /// <param name="pageId">The page whose status is read.</param>
    /// <param name="ct">A token the caller uses to withdraw the request.</param>
    /// <returns>The page status and, once paid, the payment identifier.</returns>
    Task<CheckoutComPaymentPage> GetPaymentPageAsync(string pageId, CancellationToken ct);

    /// <summary>
    /// Asks the provider to read a payment, from which the status of the single transaction and
    /// the amount recorded as refunded are read.
    /// </summary>
    /// <param name="paymentId">The payment to read.</param>
    /// <param name="ct">A token the caller uses to withdraw the request.</param>
    /// <returns>The payment status and the amount the provider records as refunded.</returns>
    Task<CheckoutComPayment> GetPaymentAsync(string paymentId, CancellationToken ct);

    /// <summary>
    /// Asks the provider for the record of the actions taken on a payment, in the order they
    /// occurred.
    /// </summary>
    /// <param name="paymentId">The payment whose record is listed.</param>
    /// <param name="ct">A token the caller uses to withdraw the request.</param>
    /// <returns>The actions, in the order the provider recorded them.</returns>
    Task<IReadOnlyList<CheckoutComAction>> ListActionsAsync(string paymentId, CancellationToken ct);

    /// <summary>
    /// Asks the provider to refund a payment the given amount, under a request meaning that asking
    /// again returns the answer already given rather than taking a second refund.
    /// </summary>
    /// <param name="paymentId">The payment being refunded.</param>
    /// <param name="amountMinor">The amount to refund, in its currency's minor unit.</param>
    /// <param name="requestId">The identity of this request, repeated when a retry is made.</param>
    /// <param name="ct">A token the caller uses to withdraw the request.</param>
    /// <returns>The provider's answer carrying its metadata.</returns>
    Task<CheckoutComRefund> CreateRefundAsync(string paymentId, long amountMinor, string requestId, CancellationToken ct);

    /// <summary>
    /// Asks the provider to void a payment in its full amount, under a request meaning that
    /// asking again returns the answer already given rather than voiding it a second time.
    /// </summary>
    /// <param name="paymentId">The payment being voided.</param>
    /// <param name="requestId">The identity of this request, repeated when a retry is made.</param>
    /// <param name="ct">A token the caller uses to withdraw the request.</param>
    /// <returns>The provider's answer carrying its metadata.</returns>
    Task<CheckoutComVoid> CreateVoidAsync(string paymentId, string requestId, CancellationToken ct);

    /// <summary>
    /// Creates a payment page on which a payer tokenises a card to be saved to an existing customer.
    /// </summary>
    /// <param name="customerId">The account's customer the card is saved to.</param>
    /// <param name="reference">A merchant-assigned reference the provider echoes on what the page produces.</param>
    /// <param name="returnUrl">Where the provider returns the payer on finishing; overrides the configured one.</param>
    /// <param name="currency">The currency the page is raised in.</param>
    /// <param name="settings">The configured collection settings.</param>
    /// <param name="ct">A token the caller uses to withdraw the request.</param>
    /// <returns>The identifier and checkout address of the created page.</returns>
    Task<CheckoutComPaymentPage> CreateCardSavePageAsync(string customerId, string reference, string returnUrl, CheckoutComCurrency currency, CheckoutComPageSettings settings, CancellationToken ct);

    /// <summary>
    /// Creates a customer at the provider and reads, from the provider's answer, its identifier.
    /// </summary>
    /// <param name="email">The email address the account communicates to.</param>
    /// <param name="name">The name associated with the account.</param>
    /// <param name="clientReference">The reference carrying the panel account's identity, written on the customer.</param>
    /// <param name="ct">A token the caller uses to withdraw the request.</param>
    /// <returns>The identifier the provider records the customer under.</returns>
    Task<string> CreateCustomerAsync(string email, string name, string clientReference, CancellationToken ct);

    /// <summary>
    /// Reads a customer's record at the provider.
    /// </summary>
    /// <param name="customerId">The customer record to read.</param>
    /// <param name="ct">A token the caller uses to withdraw the request.</param>
    /// <returns>The customer's contact particulars and its saved instruments.</returns>
    Task<CheckoutComCustomer> GetCustomerAsync(string customerId, CancellationToken ct);

    /// <summary>
    /// Sets a saved instrument as the customer's default.
    /// </summary>
    /// <param name="customerId">The customer whose default is being set.</param>
    /// <param name="instrumentId">The instrument being made the default.</param>
    /// <param name="ct">A token the caller uses to withdraw the request.</param>
    Task SetDefaultInstrumentAsync(string customerId, string instrumentId, CancellationToken ct);

    /// <summary>
    /// Removes a saved instrument.
    /// </summary>
    /// <param name="instrumentId">The instrument being discarded.</param>
    /// <param name="ct">A token the caller uses to withdraw the request.</param>
    Task DeleteInstrumentAsync(string instrumentId, CancellationToken ct);

    /// <summary>
    /// Places a payment against a saved customer and instrument, without a payer being present to
    /// authorise it, under a request meaning that asking again returns the answer already given
    /// rather than charging a second time.
    /// </summary>
    /// <param name="customerId">The account the payment is made against.</param>
    /// <param name="instrumentId">The saved instrument the payment is made from.</param>
    /// <param name="amountMinor">The amount to charge, in its currency's minor unit.</param>
    /// <param name="currency">The currency the payment is made in.</param>
    /// <param name="idempotencyKey">The identity of this request, repeated when an attempt is retried.</param>
    /// <param name="description">A description recorded on the payment, for the panel's record.</param>
    /// <param name="returnUrl">Where the provider returns anyone who meets redirection during authentication.</param>
    /// <param name="processingChannelId">The processing channel the provider routes the payment through.</param>
    /// <param name="ct">A token the caller uses to withdraw the request.</param>
    /// <returns>The payment the charge produced, its status, reference, and where authentication leads.</returns>
    Task<CheckoutComCharge> CreateChargeAsync(string customerId, string instrumentId, long amountMinor, CheckoutComCurrency currency, string idempotencyKey, string description, string returnUrl, string processingChannelId, CancellationToken ct);

    /// <summary>
    /// Asks the provider for all the payments recorded against a merchant reference.
    /// </summary>
    /// <param name="reference">The merchant reference to search.</param>
    /// <param name="ct">A token the caller uses to withdraw the request.</param>
    /// <returns>The matching payments and their statuses, empty when none is on record.</returns>
    Task<IReadOnlyList<CheckoutComPayment>> FindPaymentsByReferenceAsync(string reference, CancellationToken ct);

    /// <summary>
    /// Asks the provider for the disputes recorded against a payment.
    /// </summary>
    /// <param name="paymentId">The payment whose disputes are listed.</param>
    /// <param name="ct">A token the caller uses to withdraw the request.</param>
    /// <returns>The payment's disputes, empty when it has none.</returns>
    Task<IReadOnlyList<CheckoutComDispute>> ListDisputesAsync(string paymentId, CancellationToken ct);
}
