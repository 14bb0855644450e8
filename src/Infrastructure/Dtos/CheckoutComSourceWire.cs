using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Serialization;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

internal sealed record CheckoutComCardWire(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("type")] string? Type = null,
    [property: JsonPropertyName("scheme")] string? Scheme = null,
    [property: JsonPropertyName("last4")] string? Last4 = null,
    [property: JsonPropertyName("expiry_month")][property: JsonConverter(typeof(CheckoutComExactIntegerConverter))] long? ExpiryMonth = null,
    [property: JsonPropertyName("expiry_year")][property: JsonConverter(typeof(CheckoutComExactIntegerConverter))] long? ExpiryYear = null)
{
    private const string CardType = "card";

    public CheckoutComInstrument? ToDomain()
    {
        // Yields no instrument unless Id is non-blank and Type is "card" in any case, so "CARD"
        // passes while a missing type does not.
        if (string.IsNullOrWhiteSpace(Id) || !string.Equals(Type, CardType, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Out-of-range expiry parts become 0 rather than failing, and the range checks keep the
        // int casts from overflowing: month 13 gives 0, year 25 gives 0, year 2027 is kept.
        return new CheckoutComInstrument(
            Id,
            Scheme,
            Last4,
            ExpiryMonth is >= 1 and <= 12 ? (int)ExpiryMonth.Value : 0,
            ExpiryYear is >= 1000 and <= 9999 ? (int)ExpiryYear.Value : 0);
    }
}

internal sealed record CheckoutComBillingAddressWire(
    [property: JsonPropertyName("country")] string? Country);

internal sealed record CheckoutComBillingWire(
    [property: JsonPropertyName("address")] CheckoutComBillingAddressWire? Address);

internal sealed record CheckoutComBalancesWire(
    [property: JsonPropertyName("total_refunded")][property: JsonConverter(typeof(CheckoutComExactIntegerConverter))] long? TotalRefunded);

internal sealed record CheckoutComActionWire(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("type")] string? Type = null,
    [property: JsonPropertyName("reference")] string? Reference = null,
    [property: JsonPropertyName("approved")] bool? Approved = null)
{
    /// <summary>
    /// A missing approval flag counts as not approved.
    /// </summary>
    public CheckoutComAction ToDomain() => new(Id, Type, Reference, Approved == true);
}
