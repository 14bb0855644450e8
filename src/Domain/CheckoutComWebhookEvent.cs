/*
 * Holds the few webhook fields the plugin needs, and picks which of them names the order from the
 * prefix of the event type.
 */
namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;

/// <summary>What matters of a webhook, stated without a shape.</summary>
/// <remarks>
/// The order number is not always in the same place: either the event's own <c>reference</c>
/// or the payment's does, depending on the event. Reading only one of them would leave a
/// valid event unmatched, so <see cref="OrderNumberToRead"/>, which picks the right one per
/// event, is the only place that choice is made.
/// </remarks>
internal sealed record CheckoutComWebhookEvent(string? Type, string? Reference, string? PaymentReference = null)
{
    /// <summary>
    /// Prefixes are matched ordinally, so case matters. "payment_captured" with Reference "ORD-1"
    /// yields "ORD-1", "dispute_received" yields PaymentReference, and "Payment_captured" or a null
    /// Type yields null.
    /// </summary>
    private const string PaymentPrefix = "payment_";
    private const string DisputePrefix = "dispute_";

    /// <summary>
    /// The order number the event names: the reference for payment events, the payment's
    /// reference for dispute events; <c>null</c> for any other event or when it is blank.
    /// </summary>
    public string? OrderNumberToRead =>
        Type switch
        {
            var raw when raw is not null && raw.StartsWith(PaymentPrefix, StringComparison.Ordinal) => NamedOrNull(Reference),
            var raw when raw is not null && raw.StartsWith(DisputePrefix, StringComparison.Ordinal) => NamedOrNull(PaymentReference),
            _ => null,
        };

    /// <summary>
    /// Blank or whitespace references count as absent, so a caller is never handed an empty order
    /// number to match.
    /// </summary>
    private static string? NamedOrNull(string? reference) =>
        string.IsNullOrWhiteSpace(reference) ? null : reference;
}
