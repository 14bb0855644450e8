using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Application;

/// <summary>
/// Keeps a client's cards at Checkout.com: the customer they belong to, the page a card is saved on, the cards
/// themselves, and the charges made from them without the payer. A card is only charged, made default or removed
/// when Checkout.com shows it on the customer named.
/// </summary>
internal sealed class CheckoutComStoredCredentials
{
    // The reasons a refusal gives.
    private const string EmailMissing = "the client has no e-mail address Checkout.com would accept, so no customer can be created";
    private const string OfAnotherClient = "the customer belongs to another client";
    private const string UnknownCustomer = "the customer is not known to Checkout.com";
    private const string NotTheCustomer = "the answer is not for the customer that was asked for";
    private const string CardNotOfCustomer = "the card is not one of the customer's";
    private const string NoPage = "the answer names no payment page or no address to send the payer to";
    private const string ForeignRedirect = "the answer names an address to send the payer to that is not Checkout.com's own";
    private const string UnknownPage = "the card save page is not known to Checkout.com";
    private const string NotThePage = "the answer is not for the card save page that was asked for";
    private const string NotThePayment = "the answer is not for the payment that was asked for";
    private const string NotACardSave = "the payment on the page does not save a card";
    private const string ChargeUnreadable = "the charge came back without a payment id";
    private const string ForeignAuthentication = "the charge names an address to authenticate at that is not Checkout.com's own";

    private readonly ICheckoutComApi _client;
    private readonly CheckoutComCurrency _currency;
    private readonly CheckoutComPageSettings _pageSettings;
    private readonly ILogger _logger;

    /// <summary>
    /// Builds the card keeper from the channel to Checkout.com, the currency and page settings a card is saved and
    /// charged under, and where a charge is written to.
    /// </summary>
    /// <param name="client">The channel to Checkout.com.</param>
    /// <param name="currency">The currency cards are saved and charged in.</param>
    /// <param name="pageSettings">The configured page settings, with the processing channel a charge goes through.</param>
    /// <param name="logger">Where an unreadable charge is written to.</param>
    public CheckoutComStoredCredentials(ICheckoutComApi client, CheckoutComCurrency currency, CheckoutComPageSettings pageSettings, ILogger logger)
    {
        _client = client;
        _currency = currency;
        _pageSettings = pageSettings;
        _logger = logger;
    }

    /// <summary>
    /// Keeps the customer the context names while Checkout.com still holds it for this client, and otherwise
    /// creates one with the client's id as its client reference.
    /// </summary>
    public async Task<CredentialCustomerResult> EnsureCustomerAsync(CredentialCustomerContext context, CancellationToken ct)
    {
        var existing = string.IsNullOrWhiteSpace(context.CustomerRef) ? null : await _client.GetCustomerAsync(context.CustomerRef, ct);
        if (existing is not null && existing.IsFor(context.CustomerRef!))
        {
            // A customer without a client reference is kept; one naming another client is never handed over.
            if (existing.ClientReference is not null && existing.ClientReference != context.ClientId)
            {
                throw Refuse(CheckoutComRefusalKind.CustomerOfAnotherClient, OfAnotherClient);
            }

            return new CredentialCustomerResult(existing.Id, Created: false);
        }

        var email = CheckoutComPayerEmails.Normalize(context.Email)
            ?? throw Refuse(CheckoutComRefusalKind.CustomerEmailMissing, EmailMissing);
        var id = await _client.CreateCustomerAsync(email, context.Name, context.ClientId, ct);
        return new CredentialCustomerResult(id, Created: true);
    }

    /// <summary>
    /// Opens a page on which the customer enters a card to be kept, under a new card save reference. The payer is
    /// only ever sent to Checkout.com's own HTTPS address.
    /// </summary>
    public async Task<SaveMethodSession> BeginSaveMethodAsync(SaveMethodContext context, CancellationToken ct)
    {
        var page = await _client.CreateCardSavePageAsync(
            context.CustomerRef, CheckoutComCardSaves.NewReference(), context.ReturnUrl, _currency, _pageSettings, ct);

        if (string.IsNullOrEmpty(page.Id) || string.IsNullOrEmpty(page.RedirectUrl))
        {
            throw Refuse(CheckoutComRefusalKind.MissingPage, NoPage);
        }

        if (!CheckoutComHosts.IsCheckoutHttpsUrl(page.RedirectUrl))
        {
            throw Refuse(CheckoutComRefusalKind.ForeignRedirect, ForeignRedirect);
        }

        return new SaveMethodSession(page.Id, page.RedirectUrl);
    }

    /// <summary>
    /// Reads the card saved on the page the session names. Until the page has received its payment no card is
    /// given, with the page's own word for where it stands.
    /// </summary>
    public async Task<SavedMethodResult> CompleteSaveMethodAsync(string sessionId, CancellationToken ct)
    {
        var page = await _client.GetPaymentPageAsync(sessionId, ct)
            ?? throw Refuse(CheckoutComRefusalKind.PageUnknown, UnknownPage);
        if (!page.IsFor(sessionId))
        {
            throw Refuse(CheckoutComRefusalKind.AnswerForAnotherResource, NotThePage);
        }

        if (CheckoutComStatusWords.Parse(page.Status, CheckoutComPageStatus.Unknown) != CheckoutComPageStatus.PaymentReceived
            || string.IsNullOrEmpty(page.PaymentId))
        {
            return new SavedMethodResult(null, CheckoutComStatusWords.ForHost(page.Status));
        }

        var payment = await _client.GetPaymentAsync(page.PaymentId, ct);
        if (!payment.IsFor(page.PaymentId))
        {
            throw Refuse(CheckoutComRefusalKind.AnswerForAnotherResource, NotThePayment);
        }

        // Only a payment made under a card save reference saves a card; a page that took an amount is not read as one.
        if (!CheckoutComCardSaves.IsCardSave(payment.Reference))
        {
            throw Refuse(CheckoutComRefusalKind.AnswerForAnotherResource, NotACardSave);
        }

        var method = payment.Source is { } source ? ToSavedMethod(source, null) : null;
        return new SavedMethodResult(method, CheckoutComStatusWords.ForHost(payment.Status));
    }

    /// <summary>
    /// Charges a card the customer keeps, under the idempotency key, so that a retried charge is never a second one.
    /// A charge Checkout.com wants authenticated stays pending with the address to authenticate at.
    /// </summary>
    public async Task<StoredChargeResult> ChargeAsync(StoredChargeInstruction instruction, CancellationToken ct)
    {
        var customer = await CustomerAsync(instruction.CustomerRef, ct);
        EnsureCardOf(customer, instruction.MethodRef);

        var charge = await _client.CreateChargeAsync(
            customer.Id,
            instruction.MethodRef,
            instruction.AmountMinor,
            _currency,
            instruction.IdempotencyKey,
            instruction.Description,
            instruction.ReturnUrl,
            _pageSettings.ProcessingChannelId,
            ct);

        if (string.IsNullOrEmpty(charge.PaymentId))
        {
            _logger.LogWarning("Checkout.com charge of customer {CustomerId} came back without a payment id", customer.Id);
            throw Refuse(CheckoutComRefusalKind.ChargeUnreadable, ChargeUnreadable);
        }

        var providerStatus = CheckoutComStatusWords.ForHost(charge.Status);
        if (charge.RedirectUrl is not null)
        {
            if (!CheckoutComHosts.IsCheckoutHttpsUrl(charge.RedirectUrl))
            {
                throw Refuse(CheckoutComRefusalKind.ForeignAuthenticationAddress, ForeignAuthentication);
            }

            return new StoredChargeResult(GatewayPaymentState.Pending, charge.PaymentId, providerStatus, charge.RedirectUrl);
        }

        var state = charge.Approved ? StateOf(charge.Status) : GatewayPaymentState.Failed;
        return new StoredChargeResult(state, charge.PaymentId, providerStatus, null);
    }

    /// <summary>
    /// Finds the charge made against the customer under the idempotency key, if Checkout.com shows one.
    /// </summary>
    public async Task<StoredChargeLookup> FindChargeAsync(string customerRef, string idempotencyKey, CancellationToken ct)
    {
        var payments = await _client.FindPaymentsByReferenceAsync(idempotencyKey, ct);
        var payment = payments.FirstOrDefault(p => string.Equals(p.CustomerId, customerRef, StringComparison.Ordinal));
        return new StoredChargeLookup(payment is null
            ? null
            : new StoredChargeResult(StateOf(payment.Status), payment.Id, CheckoutComStatusWords.ForHost(payment.Status), null));
    }

    /// <summary>
    /// The cards the customer keeps, the default one marked.
    /// </summary>
    public async Task<IReadOnlyList<SavedMethod>> ListMethodsAsync(string customerRef, CancellationToken ct)
    {
        var customer = await CustomerAsync(customerRef, ct);
        return customer.Instruments.Select(i => ToSavedMethod(i, customer.DefaultInstrumentId)).ToList();
    }

    /// <summary>
    /// Makes one of the customer's cards the default.
    /// </summary>
    public async Task SetDefaultMethodAsync(string customerRef, string methodRef, CancellationToken ct)
    {
        var customer = await CustomerAsync(customerRef, ct);
        EnsureCardOf(customer, methodRef);
        await _client.SetDefaultInstrumentAsync(customer.Id, methodRef, ct);
    }

    /// <summary>
    /// Removes one of the customer's cards.
    /// </summary>
    public async Task RemoveMethodAsync(string customerRef, string methodRef, CancellationToken ct)
    {
        var customer = await CustomerAsync(customerRef, ct);
        EnsureCardOf(customer, methodRef);
        await _client.DeleteInstrumentAsync(methodRef, ct);
    }

    /// <summary>
    /// The host's form of a card Checkout.com keeps, marked default when it is the one named.
    /// </summary>
    /// <param name="instrument">The card as Checkout.com keeps it.</param>
    /// <param name="defaultInstrumentId">The customer's default card, when known.</param>
    public static SavedMethod ToSavedMethod(CheckoutComInstrument instrument, string? defaultInstrumentId) =>
        new(
            instrument.Id,
            instrument.Scheme,
            instrument.Last4,
            instrument.ExpiryMonth,
            instrument.ExpiryYear,
            IsDefault: string.Equals(instrument.Id, defaultInstrumentId, StringComparison.Ordinal));

    /// <summary>
    /// Names the reason a call was refused, under the prefix that says the responsible system is Checkout.com.
    /// </summary>
    private static CheckoutComRefusalException Refuse(CheckoutComRefusalKind kind, string reason) =>
        new(kind, "Checkout.com: " + reason + ".");

    /// <summary>
    /// The host's state of a payment from Checkout.com's word for it: paid, declined, or still pending.
    /// </summary>
    private static GatewayPaymentState StateOf(string status)
    {
        var parsed = CheckoutComStatusWords.Parse(status, CheckoutComPaymentStatus.Unknown);
        return CheckoutComPaymentStates.IsPaid(parsed) ? GatewayPaymentState.Paid
            : CheckoutComPaymentStates.IsDeclined(parsed) ? GatewayPaymentState.Failed
            : GatewayPaymentState.Pending;
    }

    /// <summary>
    /// The customer Checkout.com holds under the reference, refused when it holds none.
    /// </summary>
    private async Task<CheckoutComCustomer> CustomerAsync(string customerRef, CancellationToken ct)
    {
        var customer = await _client.GetCustomerAsync(customerRef, ct)
            ?? throw Refuse(CheckoutComRefusalKind.MissingCustomer, UnknownCustomer);
        return customer.IsFor(customerRef)
            ? customer
            : throw Refuse(CheckoutComRefusalKind.AnswerForAnotherResource, NotTheCustomer);
    }

    /// <summary>
    /// Refuses a card Checkout.com does not show on the customer.
    /// </summary>
    private static void EnsureCardOf(CheckoutComCustomer customer, string methodRef)
    {
        if (customer.Find(methodRef) is null)
        {
            throw Refuse(CheckoutComRefusalKind.CardNotOfCustomer, CardNotOfCustomer);
        }
    }
}
