/*
 * Pins the rules the gateway keeps at its edges: which refunds it refuses and with which
 * CheckoutComRefusalKind, how Checkout.com's answers map to GatewayPaymentState, which webhooks
 * name a page, how settings are parsed and checked, how failed API answers are classed, what a
 * full plug-in store does, and which card calls are refused across customers. FixedAnswer is an
 * HTTP handler that gives one answer. Where it is given a path and another host's CheckoutCom,
 * pages opened through it are paid through that other host. This shows only the named route gets
 * the fixed answer.
 */
using System.Net;
using System.Text;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Tests;

public sealed class RefundRuleTests
{
    private readonly TestHost _host = new();

    [Fact]
    public async Task AnAuthorisedPayment_IsVoidedInFullAndRefusedInPart()
    {
        // capture: false leaves the payment authorised but not captured.
        var page = await _host.PaidPageAsync("ORD-1", capture: false);

        // The part refund must come first, while the payment is still only authorised. The full
        // 2500 is then accepted and reads back as a void: Failed, no payment id, "Voided".
        var part = await Assert.ThrowsAsync<CheckoutComRefusalException>(() => _host.RefundAsync(page, 1000, "R-1", 0));
        await _host.RefundAsync(page, 2500, "R-2", 0);

        Assert.Equal(CheckoutComRefusalKind.NotPaid, part.Kind);
        Assert.Equal(new GatewayPaymentStatus(GatewayPaymentState.Failed, null, "Voided"), await _host.Gateway.GetStatusAsync(page, default));
    }

    [Fact]
    public async Task ARetry_IsConfirmedByItsRequestId_WhileANewRefundOfUnexplainedMoneyIsRefused()
    {
        var page = await _host.PaidPageAsync("ORD-1");
        var first = await _host.RefundAsync(page, 1000, "R-1", 0);

        // The same refund id and amount again must give the first refund's id back.
        Assert.Equal(first, await _host.RefundAsync(page, 1000, "R-1", 0));
        // R-2 reports nothing already refunded, yet 1000 has been. The gateway cannot tell a new
        // refund from a lost retry, so it refuses with RetryAmbiguous.
        var other = await Assert.ThrowsAsync<CheckoutComRefusalException>(() => _host.RefundAsync(page, 1000, "R-2", 0));
        Assert.Equal(CheckoutComRefusalKind.RetryAmbiguous, other.Kind);
        Assert.Equal("Partially Refunded", (await _host.Gateway.GetStatusAsync(page, default)).ProviderStatus);
    }

    [Fact]
    public async Task AnUnpaidPage_IsRefused()
    {
        var page = (await _host.OpenAsync("ORD-1")).PaymentId;

        var refusal = await Assert.ThrowsAsync<CheckoutComRefusalException>(() => _host.RefundAsync(page, 1000, "R-1", 0));

        Assert.Equal(CheckoutComRefusalKind.NoPaymentOnPage, refusal.Kind);
    }
}

public sealed class StatusRuleTests
{
    [Fact]
    public async Task AnUnknownPage_IsFree()
    {
        // A page id Checkout.com does not know reads as Free, with "NotFound" as the provider's
        // word.
        var status = await new TestHost().Gateway.GetStatusAsync("hpp_unknown", default);

        Assert.Equal(new GatewayPaymentStatus(GatewayPaymentState.Free, null, "NotFound"), status);
    }

    [Fact]
    public async Task ALostDispute_IsAChargeBack_AWonOneIsNot()
    {
        var host = new TestHost();
        var lost = await host.PaidPageAsync("ORD-1");
        var won = await host.PaidPageAsync("ORD-2");
        host.CheckoutCom.OpenDispute(lost, "lost");
        host.CheckoutCom.OpenDispute(won, "won");

        // Only a lost dispute turns a paid page into ChargedBack. A won dispute leaves it Paid.
        Assert.Equal(GatewayPaymentState.ChargedBack, (await host.Gateway.GetStatusAsync(lost, default)).State);
        Assert.Equal(GatewayPaymentState.Paid, (await host.Gateway.GetStatusAsync(won, default)).State);
    }

    [Fact]
    public async Task DisputesCheckoutComRefusesToList_LeaveThePaymentPaid()
    {
        var host = new TestHost();
        // Only the disputes route answers 403. The page must stay Paid even though a lost dispute
        // exists, so a refused dispute list is read as no dispute.
        var refusing = new TestHost(checkoutCom: new FixedAnswer(HttpStatusCode.Forbidden, "", "/disputes", host.CheckoutCom));
        var page = (await refusing.OpenAsync("ORD-1")).PaymentId;
        host.CheckoutCom.PayPage(page);
        host.CheckoutCom.OpenDispute(page, "lost");

        Assert.Equal(GatewayPaymentState.Paid, (await refusing.Gateway.GetStatusAsync(page, default)).State);
    }

    [Theory]
    [InlineData("Declined")]
    [InlineData("Canceled")]
    public async Task ADeclinedOrCanceledPayment_IsFailed(string word)
    {
        var host = new TestHost();
        var declining = new TestHost(checkoutCom: new FixedAnswer(
            HttpStatusCode.OK, $$"""{"id":"pay_0001","status":"{{word}}"}""", "/payments", host.CheckoutCom));
        var page = (await declining.OpenAsync("ORD-1")).PaymentId;
        host.CheckoutCom.PayPage(page);

        // Both words map to Failed with no payment id, keeping the provider's word as it came.
        Assert.Equal(new GatewayPaymentStatus(GatewayPaymentState.Failed, null, word), await declining.Gateway.GetStatusAsync(page, default));
    }

    [Fact]
    public async Task AnAnswerForAnotherPage_IsPending()
    {
        // With no path given, every call gets this answer, which names hpp_other, not the
        // hpp_asked page being read.
        var host = new TestHost(checkoutCom: new FixedAnswer(
            HttpStatusCode.OK, """{"id":"hpp_other","status":"Payment Received","payment_id":"pay_other"}"""));

        var status = await host.Gateway.GetStatusAsync("hpp_asked", default);

        // An answer for another page is not trusted as paid. It reads as Pending with no payment
        // id, though its status word is kept.
        Assert.Equal(new GatewayPaymentStatus(GatewayPaymentState.Pending, null, "Payment Received"), status);
    }

    [Fact]
    public async Task APageOfTheOtherMode_IsRefusedAsModeMismatch()
    {
        var host = new TestHost();
        var page = (await host.OpenAsync("ORD-1")).PaymentId;
        // The page was opened in sandbox. Switching the mode afterwards makes reading it a
        // ModeMismatch refusal, not a lookup in the other mode.
        host.Settings["checkoutcom:mode"] = "production";

        var refusal = await Assert.ThrowsAsync<CheckoutComRefusalException>(() => host.Gateway.GetStatusAsync(page, default));

        Assert.Equal(CheckoutComRefusalKind.ModeMismatch, refusal.Kind);
    }
}

public sealed class WebhookRuleTests
{
    private readonly TestHost _host = new();

    [Theory]
    [InlineData("""{"type":"payment_captured","data":{"reference":"ORD-1"}}""", "wrong", 401)]
    [InlineData("not json", TestHost.WebhookSecret, 400)]
    [InlineData("""{"type":"payment_captured","data":{"reference":"ORD-unknown"}}""", TestHost.WebhookSecret, 200)]
    public async Task AWebhookNamesNoPayment_WhenItCannotBeTrustedReadOrMatched(string body, string signedWith, int statusCode)
    {
        // ORD-1 exists, so the third case differs from a match only by its reference.
        await _host.OpenAsync("ORD-1");

        Assert.Equal(new PluginReply(statusCode, null), await HandleAsync(body, TestHost.Sign(body, signedWith)));
    }

    [Fact]
    public async Task AModeWithoutAWebhookSecret_RefusesEveryWebhook()
    {
        const string body = """{"type":"payment_captured","data":{"reference":"ORD-1"}}""";
        // The test expects 401 here even for a body signed as the sandbox webhooks are: a mode
        // without its own webhook secret accepts no signature.
        _host.Settings["checkoutcom:mode"] = "production";

        Assert.Equal(401, (await HandleAsync(body, TestHost.Sign(body))).StatusCode);
    }

    [Fact]
    public async Task ADisputeEvent_NamesThePageOfItsPaymentReference()
    {
        var page = (await _host.OpenAsync("ORD-1")).PaymentId;
        // The event's own reference is a dispute id, so the page must be found through
        // payment_reference.
        const string body = """{"type":"dispute_received","data":{"reference":"dsp_1","payment_reference":"ORD-1"}}""";

        Assert.Equal(page, (await HandleAsync(body, TestHost.Sign(body))).PaymentId);
    }

    private Task<PluginReply> HandleAsync(string body, string signature) =>
        _host.Gateway.HandleAsync(
            new PluginCall(new Dictionary<string, string> { ["Cko-Signature"] = signature }, Encoding.UTF8.GetBytes(body)), default);
}

public sealed class SettingsRuleTests
{
    [Fact]
    public void TheMode_IsSandboxUntilSet_AndAnUnknownOneIsRefused()
    {
        Assert.Equal(CheckoutComMode.Sandbox, Settings().Mode());
        // The mode is trimmed and read without regard to case. An unknown word such as "live"
        // throws, not falling back to sandbox.
        Assert.Equal(CheckoutComMode.Production, Settings(("mode", " Production ")).Mode());
        Assert.Throws<InvalidOperationException>(() => Settings(("mode", "live")).Mode());
    }

    [Fact]
    public void ASandboxKey_IsRefusedForProduction()
    {
        // A key with the sandbox prefix set as the production key makes CanBuildClient false, and
        // SecretKey throws.
        var settings = Settings(("production_secret_key", "sk_sbox_test"));

        Assert.False(settings.CanBuildClient(CheckoutComMode.Production));
        Assert.Throws<InvalidOperationException>(() => settings.SecretKey(CheckoutComMode.Production));
    }

    [Fact]
    public void TheBillingCountry_IsRequired()
    {
        // An unset billing_country makes PageSettings throw, with the setting's name in the
        // message.
        var refusal = Assert.Throws<InvalidOperationException>(() => Settings().PageSettings());

        Assert.Contains("billing_country", refusal.Message);
    }

    [Fact]
    public void AnAccountPrefix_LeadsToTheAccountsOwnHost_AndAMalformedOneIsRefused()
    {
        // The prefix becomes the first label of the account's host. A prefix with a dot in it is
        // refused.
        Assert.Equal(new Uri("https://acme.api.checkout.com"), Settings(("production_account_prefix", "acme")).BaseAddress(CheckoutComMode.Production));
        Assert.Throws<InvalidOperationException>(() => Settings(("sandbox_account_prefix", "acme.evil")).BaseAddress(CheckoutComMode.Sandbox));
    }

    private static CheckoutComSettings Settings(params (string Key, string Value)[] values) =>
        new(key => values.FirstOrDefault(v => v.Key == key).Value);
}

public sealed class ApiClientFailureTests
{
    [Theory]
    [InlineData(HttpStatusCode.NotFound, "NotFound")]
    [InlineData(HttpStatusCode.TooManyRequests, "RateLimited")]
    [InlineData(HttpStatusCode.ServiceUnavailable, "ServerError")]
    [InlineData(HttpStatusCode.UnprocessableEntity, "Refused")]
    public async Task AFailedAnswer_IsOfItsKind(HttpStatusCode status, string kind)
    {
        var failure = await FailureAsync(status, "");

        // Comparing a tuple checks the kind and the HTTP status kept on the exception together:
        // 404 NotFound, 429 RateLimited, 503 ServerError, 422 Refused.
        Assert.Equal((kind, status), (failure.Kind.ToString(), failure.Status));
    }

    [Theory]
    [InlineData("""{"error_type":"request_invalid"}""", "request_invalid")]
    [InlineData("""{"error_type":"see https://evil.example/x"}""", null)]
    [InlineData("<html>Bad gateway</html>", null)]
    public async Task OnlyABoundedErrorType_IsKept(string body, string? errorType)
    {
        // A plain error_type token is kept. Free text with a link, or a body that is not JSON,
        // leaves ErrorType null.
        Assert.Equal(errorType, (await FailureAsync(HttpStatusCode.BadRequest, body)).ErrorType);
    }

    [Fact]
    public async Task AnAnswerThatIsNotJson_IsUnreadable()
    {
        // Even a 200 answer fails as Unreadable when its body cannot be read as JSON.
        Assert.Equal(CheckoutComFailureKind.Unreadable, (await FailureAsync(HttpStatusCode.OK, "not json")).Kind);
    }

    private static Task<CheckoutComApiException> FailureAsync(HttpStatusCode status, string body)
    {
        // The client is built on the FixedAnswer handler directly, and GetPaymentAsync is the one
        // call used to bring out each failure.
        var client = new CheckoutComApiClient(
            new HttpClient(new FixedAnswer(status, body)), new Uri("https://api.sandbox.checkout.com"), "sk_sbox_test",
            NullLogger.Instance, TimeProvider.System);
        return Assert.ThrowsAsync<CheckoutComApiException>(() => client.GetPaymentAsync("pay_1", default));
    }
}

public sealed class PageStoreRuleTests
{
    [Fact]
    public async Task AFullStore_StillOpensThePage_WhichIsThenNotReused()
    {
        // The store has room for one key. The first page takes it, so the second cannot be
        // remembered but must still open.
        var host = new TestHost(storeKeys: 1);
        var kept = await host.OpenAsync("ORD-1");

        var unkept = await host.OpenAsync("ORD-2");

        Assert.Equal(kept, await host.OpenAsync("ORD-1"));
        // ORD-1 is reused from the store. ORD-2, never stored, gets a new page each time.
        Assert.NotEqual(unkept, await host.OpenAsync("ORD-2"));
    }
}

public sealed class StoredCredentialRuleTests
{
    private readonly TestHost _host = new();

    [Fact]
    public async Task ACustomerIsOnlyCreatedWithAnEmail_AndNeverHandedToAnotherClient()
    {
        // A customer is only created with an address that looks like an email; "not an address" is
        // refused.
        var missing = await Assert.ThrowsAsync<CheckoutComRefusalException>(
            () => _host.Gateway.EnsureCustomerAsync(new("client-1", "not an address", "Ada", null), default));
        var (customer, _) = await _host.CustomerWithCardAsync();
        // A CustomerRef already tied to client-1 is refused when client-2 passes it in.
        var another = await Assert.ThrowsAsync<CheckoutComRefusalException>(
            () => _host.Gateway.EnsureCustomerAsync(new("client-2", "bob@example.com", "Bob", customer), default));

        Assert.Equal(CheckoutComRefusalKind.CustomerEmailMissing, missing.Kind);
        Assert.Equal(CheckoutComRefusalKind.CustomerOfAnotherClient, another.Kind);
    }

    [Fact]
    public async Task ACardIsOnlyChargedForItsOwnCustomer()
    {
        var (_, card) = await _host.CustomerWithCardAsync();
        var other = (await _host.Gateway.EnsureCustomerAsync(new("client-2", "bob@example.com", "Bob", null), default)).CustomerRef;

        // Charging a card under a customer who does not own it is refused as CardNotOfCustomer. An
        // unknown customer is refused as MissingCustomer.
        var notOfCustomer = await Assert.ThrowsAsync<CheckoutComRefusalException>(
            () => _host.Gateway.ChargeAsync(new(other, card, 999, "K-1", "Renewal", "https://shop.example/return"), default));
        var unknown = await Assert.ThrowsAsync<CheckoutComRefusalException>(
            () => _host.Gateway.ChargeAsync(new("cus_unknown", card, 999, "K-1", "Renewal", "https://shop.example/return"), default));

        Assert.Equal(CheckoutComRefusalKind.CardNotOfCustomer, notOfCustomer.Kind);
        Assert.Equal(CheckoutComRefusalKind.MissingCustomer, unknown.Kind);
        // The refused charge left no charge under K-1 for the other customer.
        Assert.Null((await _host.Gateway.FindChargeAsync(other, "K-1", default)).Charge);
    }

    [Fact]
    public async Task APagePaidForAnOrder_DoesNotSaveACard()
    {
        var page = await _host.PaidPageAsync("ORD-1");

        // A page paid for an order is not a card-saving session, so completing it as one is
        // refused with AnswerForAnotherResource.
        var refusal = await Assert.ThrowsAsync<CheckoutComRefusalException>(() => _host.Gateway.CompleteSaveMethodAsync(page, default));

        Assert.Equal(CheckoutComRefusalKind.AnswerForAnotherResource, refusal.Kind);
    }
}
