using Renrelia.Hostpanel.Plugins.CheckoutCom.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Configuration;
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Application;

/// <summary>
/// Takes card payments through Checkout.com's hosted payment page, refunds them, reads Checkout.com's webhooks
/// and works with the cards customers have saved at Checkout.com.
/// </summary>
public sealed class CheckoutComPaymentGateway : PaymentGatewayBase, IStoredCredentialPlugin, IPaymentPlugin, IPluginEndpoints
{
    /// <summary>
    /// The plugin id, and the name the host reads, signs and routes by.
    /// </summary>
    public const string PluginId = "checkoutcom";

    /// <summary>
    /// The code reported when no currency this gateway charges in is configured.
    /// </summary>
    private const string NoCurrency = "";

    /// <summary>
    /// The page reference the connection check asks Checkout.com for.
    /// </summary>
    private const string ProbePageId = "hpp_connection_check";

    private readonly ILogger<CheckoutComPaymentGateway> _logger;
    private readonly HttpClient _http;
    private readonly TimeProvider _time;
    private readonly CheckoutComSettings _settings;
    private readonly CheckoutComPageStore _pages;

    /// <summary>
    /// The gateway the host loads, with its parts and the host's timer.
    /// </summary>
    /// <param name="configuration">Where the administration keeps this gateway's record.</param>
    /// <param name="logger">Where what the gateway does is written to.</param>
    /// <param name="httpClientFactory">The factory the call to Checkout.com is made from, named for this gateway.</param>
    /// <param name="store">The place where this gateway remembers the pages it has open.</param>
    public CheckoutComPaymentGateway(
        IConfiguration configuration,
        ILogger<CheckoutComPaymentGateway> logger,
        IHttpClientFactory httpClientFactory,
        IPluginStore store)
        : this(configuration, logger, httpClientFactory.CreateClient(PluginId), store, TimeProvider.System)
    {
    }

    /// <summary>
    /// The gateway with its call to Checkout.com and its clock handed over.
    /// </summary>
    /// <param name="configuration">Where the administration keeps this gateway's record.</param>
    /// <param name="logger">Where what the gateway does is written to, and the logger the gateway's parts write to.</param>
    /// <param name="httpClient">The channel the call to Checkout.com travels over, owned by the factory.</param>
    /// <param name="store">The place where this gateway remembers the pages it has open.</param>
    /// <param name="time">The clock handed to the client that calls Checkout.com.</param>
    internal CheckoutComPaymentGateway(
        IConfiguration configuration,
        ILogger<CheckoutComPaymentGateway> logger,
        HttpClient httpClient,
        IPluginStore store,
        TimeProvider time)
        : base(PluginId, configuration, logger)
    {
        _logger = logger;
        _http = httpClient;
        _time = time;
        // The settings are handed the base class's GetConfig lookup itself, not values read here.
        _settings = new CheckoutComSettings(GetConfig);
        // One _pages instance is shared by page creation and the webhook endpoint, both built
        // below over the host's plugin store.
        _pages = new CheckoutComPageStore(store);
    }

    /// <summary>
    /// The ISO 4217 numeric code of the currency this gateway charges in, the code the host reads it by.
    /// </summary>
    public string CurrencyCode => ConfiguredCurrency()?.Numeric ?? NoCurrency;

    /// <summary>
    /// Whether any money can flow through this gateway: it answers for the one currency it was configured in.
    /// </summary>
    /// <param name="currencyNumeric">The ISO 4217 numeric code of the currency in question.</param>
    public bool AcceptsCurrency(string currencyNumeric)
    {
        // A currency alpha code the table does not know gives null, and then no currency is
        // accepted; CurrencyCode reports NoCurrency in that case.
        var currency = ConfiguredCurrency();
        return currency is not null && currency.Numeric == currencyNumeric;
    }

    /// <summary>
    /// Opens a hosted payment page for what the host works out is owed, or hands back the one it opened before: a
    /// payer who fetches the checkout page twice must not be handed two payment pages, since they would read as two
    /// payments. The payer is only ever sent to Checkout.com's own HTTPS address.
    /// </summary>
    /// <param name="instruction">What to be charged for.</param>
    /// <param name="ct">Cancelled when the host is turned away.</param>
    /// <returns>The Checkout.com payment page, with the address the payer is sent to.</returns>
    public async Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);

        // Zero and negative amounts are refused before anything is sent to Checkout.com.
        if (instruction.AmountMinor <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(instruction), instruction.AmountMinor, "A payment amount must be positive.");
        }

        // A relative address, or any scheme but https, is refused.
        if (!Uri.TryCreate(instruction.ReturnUrl, UriKind.Absolute, out var returnUrl) || returnUrl.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("The return URL must be an absolute https address.", nameof(instruction));
        }

        var currency = _settings.Currency();
        var pageSettings = _settings.PageSettings();
        // The mode is read once, so the client and the page creation below work in the same mode
        // even if the setting changes during the call.
        var mode = _settings.Mode();
        var creation = new CheckoutComPageCreation(CreateClient(mode), _pages, mode, _logger);
        var page = await creation.CreateOrReuseAsync(instruction, currency, pageSettings, ct);

        // This check applies to a reused page as well as a new one, since both come back through
        // CreateOrReuseAsync.
        if (string.IsNullOrEmpty(page.Id) || string.IsNullOrEmpty(page.RedirectUrl))
        {
            throw new CheckoutComRefusalException(
                CheckoutComRefusalKind.MissingPage,
                "Checkout.com: the answer names no payment page or no address to send the payer to.");
        }

        // The payer is only ever redirected to Checkout.com's own https host; any other address in
        // the answer is refused rather than handed to the host.
        if (!CheckoutComHosts.IsCheckoutHttpsUrl(page.RedirectUrl))
        {
            throw new CheckoutComRefusalException(
                CheckoutComRefusalKind.ForeignRedirect,
                "Checkout.com: the answer names an address to send the payer to that is not Checkout.com's own.");
        }

        // The page id, not a payment id, becomes the host's payment id; GetStatusAsync and
        // RefundAsync later receive it as gatewayOrderId.
        return new PaymentSession(PaymentId: page.Id, RedirectUrl: page.RedirectUrl);
    }

    /// <summary>
    /// Reports how far the payment made on the hosted page has got, by asking Checkout.com for it. Checkout.com's own
    /// word for the state is given back with it.
    /// </summary>
    /// <param name="gatewayOrderId">The id the host keeps for the payment.</param>
    /// <param name="ct">Cancelled when the host leaves before the answer comes back.</param>
    /// <returns>What Checkout.com says about the payment, with its own word for it.</returns>
    public async Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayOrderId);

        var mode = _settings.Mode();
        // The mode check is handed a way to reach the other mode, for a page the current mode does
        // not know.
        var reader = new CheckoutComStatusReader(CreateClient(mode), ModeCheckFor(mode), _logger);
        return await reader.ReadAsync(gatewayOrderId, ct);
    }

    /// <summary>
    /// Gives money back that Checkout.com still holds for the payment made on the page. The refund carries a request
    /// id made from the host's refund id, so a retried refund is never a second one.
    /// </summary>
    /// <param name="instruction">What to pay back out, the page the payment was made on, and the money already paid back.</param>
    /// <param name="ct">Cancelled when the host leaves before the refund answer comes back.</param>
    /// <returns>The id Checkout.com gave its refund action.</returns>
    public async Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        // The amount must be positive; what was already refunded may be zero but never negative.
        ArgumentException.ThrowIfNullOrWhiteSpace(instruction.GatewayOrderId);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(instruction.AmountMinor);
        ArgumentOutOfRangeException.ThrowIfNegative(instruction.AlreadyRefundedMinor);

        // The request id is derived from the host's refund id, so retrying the same refund sends
        // the same id and it can be matched against earlier actions.
        var requestId = CheckoutComRequestIds.ForRefund(instruction.RefundId);
        var mode = _settings.Mode();

        var refunds = new CheckoutComRefunds(CreateClient(mode), ModeCheckFor(mode), _logger);
        return await refunds.RefundAsync(instruction.GatewayOrderId, instruction.AmountMinor, requestId, instruction.AlreadyRefundedMinor, ct);
    }

    /// <summary>
    /// Reads a webhook Checkout.com sent to this plugin and answers it.
    /// </summary>
    /// <param name="call">What Checkout.com sent, with the webhook's headers beside it.</param>
    /// <param name="ct">Cancelled when the host turns the call away.</param>
    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);

        var mode = _settings.Mode();
        // The endpoint, the secret and the page lookups all follow the one mode read above.
        var webhook = new CheckoutComWebhookEndpoint(new CheckoutComWebhookReader(), _pages, mode, _settings.WebhookSecret(mode), _logger);
        return await webhook.HandleAsync(call, ct);
    }

    /// <summary>
    /// Makes sure Checkout.com knows the customer a saved card belongs to.
    /// </summary>
    public async Task<CredentialCustomerResult> EnsureCustomerAsync(CredentialCustomerContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        return await StoredCredentials().EnsureCustomerAsync(context, ct);
    }

    /// <summary>
    /// Opens the page a customer enters a card on to have it kept.
    /// </summary>
    public async Task<SaveMethodSession> BeginSaveMethodAsync(SaveMethodContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        return await StoredCredentials().BeginSaveMethodAsync(context, ct);
    }

    /// <summary>
    /// Reads the card the customer saved on the page the session names.
    /// </summary>
    public async Task<SavedMethodResult> CompleteSaveMethodAsync(string sessionId, CancellationToken ct)
    {
        return await StoredCredentials().CompleteSaveMethodAsync(sessionId, ct);
    }

    /// <summary>
    /// Charges a kept card.
    /// </summary>
    public async Task<StoredChargeResult> ChargeAsync(StoredChargeInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        return await StoredCredentials().ChargeAsync(instruction, ct);
    }

    /// <summary>
    /// Reads whether a charge with this idempotency key was ever made against the customer.
    /// </summary>
    public async Task<StoredChargeLookup> FindChargeAsync(string customerRef, string idempotencyKey, CancellationToken ct)
    {
        return await StoredCredentials().FindChargeAsync(customerRef, idempotencyKey, ct);
    }

    /// <summary>
    /// Lists what the customer has kept.
    /// </summary>
    public async Task<IReadOnlyList<SavedMethod>> ListMethodsAsync(string customerRef, CancellationToken ct)
    {
        return await StoredCredentials().ListMethodsAsync(customerRef, ct);
    }

    /// <summary>
    /// Sets the customer's default kept card.
    /// </summary>
    public async Task SetDefaultMethodAsync(string customerRef, string methodRef, CancellationToken ct)
    {
        await StoredCredentials().SetDefaultMethodAsync(customerRef, methodRef, ct);
    }

    /// <summary>
    /// Removes one kept card.
    /// </summary>
    public async Task RemoveMethodAsync(string customerRef, string methodRef, CancellationToken ct)
    {
        await StoredCredentials().RemoveMethodAsync(customerRef, methodRef, ct);
    }

    private CheckoutComStoredCredentials StoredCredentials()
    {
        // A new helper is built on each call, from the mode, currency and page settings as they
        // read at that moment.
        return new CheckoutComStoredCredentials(CreateClient(_settings.Mode()), _settings.Currency(), _settings.PageSettings(), _logger);
    }

    private CheckoutComCurrency? ConfiguredCurrency()
    {
        return CheckoutComCurrencies.FromAlpha(_settings.CurrencyAlpha());
    }

    private CheckoutComModeCheck ModeCheckFor(CheckoutComMode mode)
    {
        // The other mode's client is built only when the check invokes the delegate, not up front.
        return new CheckoutComModeCheck(mode, () => CreateOtherModeClient(mode));
    }

    /// <summary>
    /// The client for the other mode, or null when that mode's settings cannot build one.
    /// </summary>
    private ICheckoutComApi? CreateOtherModeClient(CheckoutComMode mode)
    {
        var other = CheckoutComModes.Other(mode);
        // Null is returned when the other mode is not configured well enough to build a client;
        // that case is not an error here.
        if (!_settings.CanBuildClient(other))
        {
            return null;
        }

        return CreateClient(other);
    }

    /// <summary>
    /// Builds this gateway's channel to Checkout.com for one mode, each from its own key and its own address.
    /// </summary>
    /// <param name="mode">Which mode's identity the calls go out with.</param>
    private ICheckoutComApi CreateClient(CheckoutComMode mode)
    {
        var secretKey = _settings.SecretKey(mode);
        // Every client shares the one _http; the mode's key and base address are given to each
        // client, so both modes use the same HttpClient.
        return new CheckoutComApiClient(_http, _settings.BaseAddress(mode), secretKey, _logger, _time);
    }
}
