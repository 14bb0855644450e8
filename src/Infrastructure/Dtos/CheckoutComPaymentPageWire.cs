using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Serialization;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

/// <summary>
/// Wire representation of a Checkout.com Payment Page.
/// </summary>
internal sealed record CheckoutComPaymentPageWire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("status")] string? Status = null,
    [property: JsonPropertyName("payment_id")] string? PaymentId = null,
    [property: JsonPropertyName("_links")] CheckoutComPaymentPageLinksWire? Links = null,
    [property: JsonPropertyName("amount")]
    [property: JsonConverter(typeof(CheckoutComExactIntegerConverter))]
    long? Amount = null,
    [property: JsonPropertyName("currency")] string? Currency = null,
    [property: JsonPropertyName("reference")] string? Reference = null)
{
    /// <summary>
    /// Converts this wire DTO into the domain representation used by <c>CreatePaymentPageAsync</c> and <c>GetPaymentPageAsync</c>.
    /// </summary>
    /// <returns>Domain payment page.</returns>
    public CheckoutComPaymentPage ToDomain()
    {
        // Only the redirect link's href is kept from _links. A missing links object or redirect
        // entry gives a null redirect URL instead of an error. Amount stays null when the field is
        // absent.
        return new CheckoutComPaymentPage(
            Id,
            Status,
            PaymentId,
            Links?.Redirect?.Href,
            Amount,
            Currency,
            Reference);
    }
}
