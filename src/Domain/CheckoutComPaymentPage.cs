using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;

/// <summary>A hosted payment page the gateway created.</summary>
/// <param name="RedirectUrl">Where the shopper goes to pay.</param>
internal sealed record CheckoutComPaymentPage(
    string Id,
    string Status,
    string PaymentId,
    string RedirectUrl,
    long? Amount = null,
    string? Currency = null,
    string? Reference = null
)
{
    /// <returns>Whether this is the page the portal asked to confirm, and not some other the id could mean.</returns>
    public bool IsFor(string requestedId) => string.Equals(Id, requestedId, StringComparison.Ordinal);

    /// <summary>
    ///     Whether the portal may send this shopper to <see cref="RedirectUrl" /> instead of creating another page.
    ///     Matching on the figures as well as the id keeps a reused page true to the attempt it was created for.
    /// </summary>
    public bool CanBeReusedFor(string requestedId, string reference, long amountMinor, string currencyAlpha) =>
        IsFor(requestedId)
        && CheckoutComStatusWords.Parse(Status, CheckoutComPageStatus.Unknown)
        == CheckoutComPageStatus.PaymentPending
        && string.Equals(Reference, reference, StringComparison.Ordinal)
        && Amount == amountMinor
        && string.Equals(Currency, currencyAlpha, StringComparison.Ordinal)
        && !string.IsNullOrEmpty(RedirectUrl);
}
