using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;

/// <summary>A payment object read back from the gateway.</summary>
/// <param name="RefundedMinor">The amount refunded so far in minor units, when the gateway reports it.</param>
/// <param name="SaveRequested">Whether the shopper asked for their card to be saved.</param>
internal sealed record CheckoutComPayment(
    string Id,
    string Status,
    string CurrencyCode,
    long? AmountMinor,
    long? RefundedMinor,
    string? Reference = null,
    string? CustomerId = null,
    CheckoutComInstrument? Source = null,
    bool SaveRequested = false
)
{
    /// <returns>Whether this is the payment the portal asked to confirm, and not some other the id could mean.</returns>
    public bool IsFor(string requestedId) => string.Equals(Id, requestedId, StringComparison.Ordinal);
}
