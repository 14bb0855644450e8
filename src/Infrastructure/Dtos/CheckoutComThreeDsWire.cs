using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

/// <summary>
///     The authentication which Checkout.com is to perform on a card.
/// </summary>
internal sealed record CheckoutComThreeDsWire([property: JsonPropertyName("enabled")] bool Enabled);
