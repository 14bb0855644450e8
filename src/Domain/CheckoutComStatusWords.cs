/*
 * Turns the status words Checkout.com sends into the plugin's enums, and shortens raw words before
 * they go into the host's history. Parse scans one shared table in order and skips every entry
 * whose boxed enum is not of the requested type, so the same word can map to different values in
 * different enums. ForHost only cuts text to length and never reads it.
 */
namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;

using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums;

/// <summary>The human words Checkout.com uses for its states, and how they are read back.</summary>
/// <remarks>
/// Checkout.com answers in words — "Payment Received", "Voided" — not in numbers, so the
/// answer is looked up here rather than read as if it were already known. A word that has no
/// entry falls to the caller's <c>unknown</c> value, which is how a state Checkout.com
/// might add later arrives: unrecognised, therefore not assumed.
/// </remarks>
internal static class CheckoutComStatusWords
{
    /// <summary>The words actually in use.</summary>
    /// <remarks>
    /// Page statuses and payment statuses are separate sets that both spell "Expired", so
    /// they share one list and an enum is told apart by the type it is. Only the sets the
    /// plugin reads take part; the rest of the enum's values are simply never produced.
    /// </remarks>
    private static readonly IReadOnlyList<KeyValuePair<Enum, string>> Words =
    [
        new(CheckoutComPageStatus.PaymentReceived, "Payment Received"),
        new(CheckoutComPageStatus.Expired, "Expired"),
        new(CheckoutComPageStatus.PaymentPending, "Payment Pending"),
        new(CheckoutComPaymentStatus.Voided, "Voided"),
        new(CheckoutComPaymentStatus.Captured, "Captured"),
        new(CheckoutComPaymentStatus.PartiallyRefunded, "Partially Refunded"),
        new(CheckoutComPaymentStatus.Refunded, "Refunded"),
        new(CheckoutComPaymentStatus.Declined, "Declined"),
        new(CheckoutComPaymentStatus.Canceled, "Canceled"),
        new(CheckoutComPaymentStatus.Expired, "Expired"),
        new(CheckoutComPaymentStatus.Paid, "Paid"),
        new(CheckoutComPaymentStatus.Authorized, "Authorized"),
        new(CheckoutComPaymentStatus.CardVerified, "Card Verified"),
        new(CheckoutComActionType.Refund, "Refund"),
        new(CheckoutComActionType.Void, "Void"),
    ];

    /// <summary>Read a word Checkout.com sent; anything not listed is <paramref name="unknown"/>.</summary>
    public static TEnum Parse<TEnum>(string raw, TEnum unknown)
        where TEnum : struct, Enum
    {
        // Entries are visited in list order and the first match of the right type wins. A null or
        // unlisted raw word matches nothing and falls through to the caller's unknown.
        foreach (var (word, text) in Words)
        {
            // The type test is what picks the set. Parse("Expired", …) with a
            // CheckoutComPaymentStatus unknown skips CheckoutComPageStatus.Expired here and
            // returns CheckoutComPaymentStatus.Expired further down.
            if (word is not TEnum value)
            {
                continue;
            }

            // The ordinal comparison is case- and space-sensitive, so "captured" or "Captured " is
            // read as unknown.
            if (string.Equals(text, raw, StringComparison.Ordinal))
            {
                return value;
            }
        }

        return unknown;
    }

    /// <summary>Carry a word from Checkout.com's answer into the host's history, as far as the host allows.</summary>
    /// <remarks>
    /// The text is kept to 64 characters; a longer one is cut, and its beginning is kept.
    /// </remarks>
    public static string? ForHost(string? raw) =>
        raw is null || raw.Length <= MaxHostTextLength
            ? raw
            : raw[..MaxHostTextLength];

    /// <summary>
    /// Example: a 70-character word becomes its first 64 characters, while a 64-character word or
    /// null passes through unchanged.
    /// </summary>
    private const int MaxHostTextLength = 64;
}
