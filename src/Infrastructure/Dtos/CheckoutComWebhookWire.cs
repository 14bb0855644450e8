using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

/// <summary>
///     A Checkout.com webhook event, as it is sent.
/// </summary>
internal sealed record CheckoutComWebhookWire(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("data")] CheckoutComWebhookDataWire Data)
{
    /// <summary>
    ///     The typed form of this wire value.
    /// </summary>
    public CheckoutComWebhookEvent ToDomain()
    {
        // Data is left null when a body has no data object, so both references may then be null.
        return new CheckoutComWebhookEvent(Type, Data?.Reference, Data?.PaymentReference);
    }
}
