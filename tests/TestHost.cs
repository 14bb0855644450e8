using System.Net;
using System.Text;
using CheckoutCom.StandIn;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.Store;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Application;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Tests;

/// <summary>The gateway as the host joins it, against the Checkout.com stand-in and the in-memory store.</summary>
internal sealed class TestHost
{
    /// <summary>
    /// Matches the sandbox webhook secret put in Settings, so Sign with its default secret produces
    /// a signature for that configured value.
    /// </summary>
    public const string WebhookSecret = "whsec_test";

    public TestHost(int storeKeys = 100, HttpMessageHandler? checkoutCom = null)
    {
        Settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["checkoutcom:sandbox_secret_key"] = "sk_sbox_test",
            ["checkoutcom:production_secret_key"] = "sk_test",
            ["checkoutcom:sandbox_webhook_secret"] = WebhookSecret,
            ["checkoutcom:billing_country"] = "GB",
        }).Build();
        Gateway = new CheckoutComPaymentGateway(
            Settings, NullLogger<CheckoutComPaymentGateway>.Instance, new Factory(checkoutCom ?? CheckoutCom), new InMemoryPluginStore(storeKeys));
    }

    public CheckoutComStandIn CheckoutCom { get; } = new();

    public IConfigurationRoot Settings { get; }

    public CheckoutComPaymentGateway Gateway { get; }

    /// <summary>
    /// The payment method is saved only when a customer reference is given. For example,
    /// OpenAsync("A1") opens a 2500 minor-unit page with nothing saved.
    /// </summary>
    public Task<PaymentSession> OpenAsync(string order, long amount = 2500, string? customerRef = null) =>
        Gateway.CreatePaymentAsync(new PaymentInstruction
        {
            OrderNumber = order, AmountMinor = amount, ReturnUrl = "https://shop.example/return",
            CustomerRef = customerRef, SavePaymentMethod = customerRef is not null,
        }, CancellationToken.None);

    /// <summary>A page opened and paid by the payer.</summary>
    public async Task<string> PaidPageAsync(string order, long amount = 2500, bool capture = true)
    {
        var page = (await OpenAsync(order, amount)).PaymentId;
        CheckoutCom.PayPage(page, capture);
        return page;
    }

    /// <summary>
    /// alreadyRefunded is the sum refunded before this call and is passed through to the gateway
    /// unchanged.
    /// </summary>
    public Task<string> RefundAsync(string page, long amount, string refundId, long alreadyRefunded) =>
        Gateway.RefundAsync(new RefundInstruction(page, refundId, amount, alreadyRefunded), CancellationToken.None);

    /// <summary>A customer of client-1 with one card saved through its page.</summary>
    public async Task<(string Customer, string Card)> CustomerWithCardAsync()
    {
        var customer = (await Gateway.EnsureCustomerAsync(new("client-1", "ada@example.com", "Ada", null), CancellationToken.None)).CustomerRef;
        var session = await Gateway.BeginSaveMethodAsync(new(customer, "https://shop.example/cards"), CancellationToken.None);
        CheckoutCom.PayPage(session.SessionId);
        var saved = await Gateway.CompleteSaveMethodAsync(session.SessionId, CancellationToken.None);
        return (customer, saved.Method!.MethodRef);
    }

    /// <summary>
    /// Returns an uppercase hex HMAC-SHA256 of the UTF-8 body, keyed with the UTF-8 secret.
    /// </summary>
    public static string Sign(string body, string secret = WebhookSecret) =>
        Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(body)));

    private sealed class Factory(HttpMessageHandler handler) : IHttpClientFactory
    {
        /// <summary>
        /// The handler is shared by every client, so clients must not dispose it.
        /// </summary>
        public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
    }
}

/// <summary>Checkout.com answering one fixed status and body to the calls whose path starts as given, and passing the rest on.</summary>
internal sealed class FixedAnswer(HttpStatusCode status, string body, string path = "/", HttpMessageHandler? otherwise = null)
    : DelegatingHandler(otherwise ?? new HttpClientHandler())
{
    /// <summary>
    /// The path check is an ordinal prefix match, so the default "/" catches every call and nothing
    /// reaches the inner handler.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
        request.RequestUri!.AbsolutePath.StartsWith(path, StringComparison.Ordinal)
            ? Task.FromResult(new HttpResponseMessage(status) { RequestMessage = request, Content = new StringContent(body) })
            : base.SendAsync(request, ct);
}
