using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

/// <summary>
///     The part of a Checkout.com webhook which names the payment.
/// </summary>
internal sealed record CheckoutComWebhookDataWire(
    [property: JsonPropertyName("reference")] string Reference,
    [property: JsonPropertyName("payment_reference")] string? PaymentReference = null);
