using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

/// <summary>
///     Checkout.com's request to cancel a payment.
/// </summary>
internal sealed record CheckoutComVoidRequestWire([property: JsonPropertyName("reference")] string Reference);
