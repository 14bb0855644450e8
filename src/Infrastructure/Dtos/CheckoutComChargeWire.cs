using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

internal sealed record CheckoutComChargeWire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("approved")] bool? Approved = null,
    [property: JsonPropertyName("status")] string? Status = null,
    [property: JsonPropertyName("_links")] CheckoutComPaymentPageLinksWire? Links = null)
{
    /// <summary>
    /// A missing "approved" field counts as not approved. RedirectUrl is null unless both
    /// "_links" and its redirect entry are present.
    /// </summary>
    public CheckoutComCharge ToDomain() =>
        new(
            PaymentId: this.Id,
            Approved: this.Approved ?? false,
            Status: this.Status,
            RedirectUrl: this.Links?.Redirect?.Href);
}
