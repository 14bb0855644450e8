/*
 * Drives the gateway through each job the host calls it for, once, against a TestHost that holds
 * the settings, the gateway and a CheckoutCom side the tests act on as a payer would. xUnit builds
 * a new class instance for each test, so each test gets a fresh _host, and pages, customers and
 * cards never carry over between tests. Checkout flows chain OpenAsync, PayPage and
 * GetStatusAsync. Card flows chain EnsureCustomerAsync, BeginSaveMethodAsync, PayPage and
 * CompleteSaveMethodAsync, which CustomerWithCardAsync bundles for the later card tests.
 */
using System.Text;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Tests;

/// <summary>Each job the host calls the gateway for, once, end to end.</summary>
public sealed class GatewayJobTests
{
    private readonly TestHost _host = new();
    private readonly CancellationToken _ct = CancellationToken.None;

    [Fact]
    public void Currency_IsTheConfiguredOneByItsNumericCode()
    {
        // The key has GetConfig's "pluginId:key" form, so the gateway reads its settings under
        // checkoutcom. Lower-case "usd" must still map to the ISO 4217 numeric 840, and 978 (euro)
        // is then refused.
        _host.Settings["checkoutcom:currency"] = "usd";

        Assert.Equal("840", _host.Gateway.CurrencyCode);
        Assert.True(_host.Gateway.AcceptsCurrency("840"));
        Assert.False(_host.Gateway.AcceptsCurrency("978"));
    }

    [Fact]
    public async Task CreatePayment_OpensACheckoutPageAndGivesItAgainForTheSameOrder()
    {
        // The same order at the same amount must give the same session back. Changing only the
        // amount to 3000, against the 2500 a default page carries (see the status test), must open
        // a new page.
        var first = await _host.OpenAsync("ORD-1");
        var again = await _host.OpenAsync("ORD-1");
        var changed = await _host.OpenAsync("ORD-1", amount: 3000);

        Assert.StartsWith("https://pay.sandbox.checkout.com/", first.RedirectUrl);
        // PaymentSession is a record, so this compares both the page id and its redirect address
        // by value.
        Assert.Equal(first, again);
        Assert.NotEqual(first.PaymentId, changed.PaymentId);
    }

    [Fact]
    public async Task GetStatus_ReadsAPaidPageAsPaidWithItsAmountAndCurrency()
    {
        var page = (await _host.OpenAsync("ORD-1")).PaymentId;
        Assert.Equal(GatewayPaymentState.Pending, (await _host.Gateway.GetStatusAsync(page, _ct)).State);

        // PayPage hands back the payment id Checkout.com gives the paid page. The status must
        // carry that id, not the page id it was asked with.
        var paymentId = _host.CheckoutCom.PayPage(page);
        var status = await _host.Gateway.GetStatusAsync(page, _ct);

        // Record equality covers every member, including SavedMethod, so a paid order page must
        // also report no saved card.
        Assert.Equal(new GatewayPaymentStatus(GatewayPaymentState.Paid, paymentId, "Captured", 2500, "978"), status);
    }

    [Fact]
    public async Task Refund_GivesBackInPartThenInFull()
    {
        var page = await _host.PaidPageAsync("ORD-1");

        // The arguments are the page, the amount, the refund id and the amount already refunded.
        // The second call reports the first 1000, and 1000 + 1500 equals the 2500 paid, so the
        // page then reads "Refunded".
        var part = await _host.RefundAsync(page, 1000, "R-1", 0);
        Assert.Equal("Partially Refunded", (await _host.Gateway.GetStatusAsync(page, _ct)).ProviderStatus);
        var rest = await _host.RefundAsync(page, 1500, "R-2", 1000);

        Assert.NotEqual(part, rest);
        Assert.Equal("Refunded", (await _host.Gateway.GetStatusAsync(page, _ct)).ProviderStatus);
    }

    [Fact]
    public async Task Webhook_SignedForAnOrder_NamesItsPage()
    {
        var page = (await _host.OpenAsync("ORD-1")).PaymentId;
        const string body = """{"type":"payment_captured","data":{"reference":"ORD-1"}}""";

        // The header name is lower case here and mixed case in WebhookRuleTests. PluginCall looks
        // headers up without regard to case, so both reach the signature check.
        var reply = await _host.Gateway.HandleAsync(
            new PluginCall(new Dictionary<string, string> { ["cko-signature"] = TestHost.Sign(body) }, Encoding.UTF8.GetBytes(body)), _ct);

        // The webhook names ORD-1, and the gateway answers with the page it opened for that order,
        // so the host reads that page again.
        Assert.Equal(new PluginReply(200, page), reply);
    }

    [Fact]
    public async Task EnsureCustomer_CreatesOneThenKeepsIt()
    {
        var created = await _host.Gateway.EnsureCustomerAsync(new("client-1", "ada@example.com", "Ada", null), _ct);
        // Passing back the CustomerRef from the first call must return it unchanged with Created
        // false, not make a second customer.
        var kept = await _host.Gateway.EnsureCustomerAsync(new("client-1", "ada@example.com", "Ada", created.CustomerRef), _ct);

        Assert.True(created.Created);
        Assert.Equal(new CredentialCustomerResult(created.CustomerRef, false), kept);
    }

    [Fact]
    public async Task BeginSaveMethod_OpensACheckoutPage()
    {
        var customer = (await _host.Gateway.EnsureCustomerAsync(new("client-1", "ada@example.com", "Ada", null), _ct)).CustomerRef;

        var session = await _host.Gateway.BeginSaveMethodAsync(new(customer, "https://shop.example/cards"), _ct);

        // The session id is the page id itself, so the redirect is the page address plus that id.
        Assert.Equal("https://pay.sandbox.checkout.com/page/" + session.SessionId, session.RedirectUrl);
    }

    [Fact]
    public async Task CompleteSaveMethod_GivesNoCardUntilThePayerHasEnteredOne()
    {
        var customer = (await _host.Gateway.EnsureCustomerAsync(new("client-1", "ada@example.com", "Ada", null), _ct)).CustomerRef;
        var session = await _host.Gateway.BeginSaveMethodAsync(new(customer, "https://shop.example/cards"), _ct);

        var before = await _host.Gateway.CompleteSaveMethodAsync(session.SessionId, _ct);
        _host.CheckoutCom.PayPage(session.SessionId);
        var after = await _host.Gateway.CompleteSaveMethodAsync(session.SessionId, _ct);

        // Until the page is paid, no card comes back and the provider's word stays "Payment
        // Pending".
        Assert.Equal(new SavedMethodResult(null, "Payment Pending"), before);
        Assert.Equal("4242", after.Method?.Last4);
    }

    [Fact]
    public async Task Charge_ChargesAKeptCardOnceUnderItsKey()
    {
        var (customer, card) = await _host.CustomerWithCardAsync();
        var instruction = new StoredChargeInstruction(customer, card, 999, "K-1", "Renewal", "https://shop.example/return");

        // Both calls carry the idempotency key K-1. Equal results by value, PaymentId included,
        // mean the retry returns the first charge.
        var charge = await _host.Gateway.ChargeAsync(instruction, _ct);
        var retried = await _host.Gateway.ChargeAsync(instruction, _ct);

        Assert.Equal(GatewayPaymentState.Paid, charge.State);
        Assert.Equal(charge, retried);
    }

    [Fact]
    public async Task FindCharge_FindsTheChargeByItsKeyForItsCustomerOnly()
    {
        var (customer, card) = await _host.CustomerWithCardAsync();
        var charge = await _host.Gateway.ChargeAsync(new(customer, card, 999, "K-1", "Renewal", "https://shop.example/return"), _ct);

        Assert.Equal(charge, (await _host.Gateway.FindChargeAsync(customer, "K-1", _ct)).Charge);
        Assert.Null((await _host.Gateway.FindChargeAsync(customer, "K-2", _ct)).Charge);
        // The key K-1 alone is not enough: under another customer it finds nothing.
        Assert.Null((await _host.Gateway.FindChargeAsync("cus_other", "K-1", _ct)).Charge);
    }

    [Fact]
    public async Task ListMethods_GivesTheKeptCardsWithTheFirstAsDefault()
    {
        var (customer, card) = await _host.CustomerWithCardAsync();

        var methods = await _host.Gateway.ListMethodsAsync(customer, _ct);

        // Assert.Single with a predicate fails unless exactly one card is the default, and returns
        // that card.
        Assert.Equal(card, Assert.Single(methods, m => m.IsDefault).MethodRef);
    }

    [Fact]
    public async Task SetDefaultMethod_MovesTheDefault()
    {
        var (customer, first) = await _host.CustomerWithCardAsync();
        var session = await _host.Gateway.BeginSaveMethodAsync(new(customer, "https://shop.example/cards"), _ct);
        _host.CheckoutCom.PayPage(session.SessionId);
        // The null-forgiving operator makes the test fail with a NullReferenceException if no card
        // was saved.
        var second = (await _host.Gateway.CompleteSaveMethodAsync(session.SessionId, _ct)).Method!.MethodRef;

        await _host.Gateway.SetDefaultMethodAsync(customer, second, _ct);

        var methods = await _host.Gateway.ListMethodsAsync(customer, _ct);
        Assert.Equal(second, Assert.Single(methods, m => m.IsDefault).MethodRef);
        // Moving the default must keep the first card in the list.
        Assert.Contains(methods, m => m.MethodRef == first);
    }

    [Fact]
    public async Task RemoveMethod_RemovesTheCard()
    {
        var (customer, card) = await _host.CustomerWithCardAsync();

        await _host.Gateway.RemoveMethodAsync(customer, card, _ct);

        Assert.Empty(await _host.Gateway.ListMethodsAsync(customer, _ct));
    }
}
