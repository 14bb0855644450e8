using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Serialization;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

/// <summary>
/// Wire representation of a Checkout.com payment detail payload.
/// </summary>
internal sealed record CheckoutComPaymentWire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("status")] string? Status = null,
    [property: JsonPropertyName("amount")]
    [property: JsonConverter(typeof(CheckoutComExactIntegerConverter))]
    long? Amount = null,
    [property: JsonPropertyName("currency")] string? Currency = null,
    [property: JsonPropertyName("balances")] CheckoutComBalancesWire? Balances = null,
    [property: JsonPropertyName("reference")] string? Reference = null,
    [property: JsonPropertyName("customer")] CheckoutComPaymentCustomerWire? Customer = null,
    [property: JsonPropertyName("source")] CheckoutComCardWire? Source = null,
    [property: JsonPropertyName("metadata")] JsonElement? Metadata = null)
{
    /// <summary>
    /// Converts this wire DTO into the domain representation used by <c>GetPaymentAsync</c>.
    /// </summary>
    /// <returns>Domain payment.</returns>
    public CheckoutComPayment ToDomain()
    {
        // Arguments are positional, so they must follow the CheckoutComPayment constructor order.
        // Currency comes before Amount here, unlike in the wire record. Total refunded is null
        // when balances is missing.
        return new CheckoutComPayment(
            Id,
            Status,
            Currency,
            Amount,
            Balances?.TotalRefunded,
            Reference,
            Customer?.Id,
            Source?.ToDomain(),
            SaveWasRequested());
    }

    /// <summary>
    /// Reports whether the customer asked for the card to be saved, as read from the payment's
    /// metadata.
    /// </summary>
    private bool SaveWasRequested()
    {
        // Missing or null metadata, metadata that is not a JSON object, or metadata without the
        // savePaymentMethod key all mean no save was requested.
        if (Metadata is not { ValueKind: JsonValueKind.Object } metadata
            || !metadata.TryGetProperty(CheckoutComPageMetadataWire.SavePaymentMethodName, out var value))
        {
            return false;
        }

        // Only JSON true or the string "true" in any casing (e.g. "TRUE") counts. Anything else,
        // such as 1, "yes" or false, counts as not requested.
        return value.ValueKind == JsonValueKind.True
            || (value.ValueKind == JsonValueKind.String
                && string.Equals(value.GetString(), bool.TrueString, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// Refund request wire shape.
/// </summary>
internal sealed record CheckoutComRefundRequestWire(
    [property: JsonPropertyName("amount")] long Amount,
    [property: JsonPropertyName("reference")] string Reference);

/// <summary>
/// Refund acceptance wire shape.
/// </summary>
internal sealed record CheckoutComRefundWire(
    [property: JsonPropertyName("action_id")] string? ActionId)
{
    /// <summary>
    /// Converts this wire DTO into the domain representation used by <c>RefundAsync</c>.
    /// </summary>
    /// <returns>Domain refund.</returns>
    public CheckoutComRefund ToDomain() => new(ActionId);
}

/// <summary>
/// Stored payment source card wire payload.
/// </summary>
internal sealed record CheckoutComStoreCardCardWire(
    [property: JsonPropertyName("store_payment_details")] string? StorePaymentDetails);

/// <summary>
/// Stored payment source discriminator wire shape.
/// </summary>
internal sealed record CheckoutComStoreCardWire(
    [property: JsonPropertyName("card")] CheckoutComStoreCardCardWire Card)
{
    /// <summary>
    /// Sent as store_payment_details; Enabled() is the only place that builds a store-card request.
    /// </summary>
    private const string StoreEnabled = "enabled";

    /// <summary>
    /// Creates the request fragment that asks Checkout.com to store the customer's card.
    /// </summary>
    /// <returns>Store-card request wire payload.</returns>
    public static CheckoutComStoreCardWire Enabled() => new(new CheckoutComStoreCardCardWire(StoreEnabled));
}
