using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

/// <summary>
/// A dispute (chargeback / claim) as returned by <c>GET /disputes</c> / <c>GET /disputes/{id}</c>.
/// </summary>
internal sealed record CheckoutComDisputeWire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("status")] string? Status = null,
    [property: JsonPropertyName("payment_id")] string? PaymentId = null)
{
    /// <summary>
    /// Status and PaymentId pass through unchecked and stay null when the gateway omits them.
    /// </summary>
    public Domain.CheckoutComDispute ToDomain() =>
        new(Id, Status, PaymentId);
}
