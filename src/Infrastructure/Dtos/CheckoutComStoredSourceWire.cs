using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

/// <summary>
///     A card Checkout.com has stored, named as the source of a payment by its identifier.
/// </summary>
internal sealed record CheckoutComStoredSourceWire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("type")] string Type = "id");
