using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

/// <summary>
/// The <c>customer</c> block embedded on <c>GET /payments/{id}</c>:
/// <code>{"id":"cus_..."}</code>
/// — the Checkout customer the payment belongs to.
/// </summary>
internal sealed record CheckoutComPaymentCustomerWire(
    [property: JsonPropertyName("id")] string Id);
