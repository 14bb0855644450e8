using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

/// <summary>
///     Checkout.com's answer to a request to cancel a payment.
/// </summary>
internal sealed record CheckoutComVoidWire([property: JsonPropertyName("action_id")] string ActionId)
{
    /// <summary>
    ///     The typed form of this wire value.
    /// </summary>
    public CheckoutComVoid ToDomain()
    {
        // Only the action identifier is kept; the domain value carries nothing else from the
        // answer.
        return new CheckoutComVoid(ActionId);
    }
}
