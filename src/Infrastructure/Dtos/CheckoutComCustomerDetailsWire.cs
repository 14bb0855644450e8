using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

/// <summary>
/// Decode shape for <c>GET /customers/{id}</c> — the customer record carrying its tokenized card
/// instruments and the vendor <c>metadata</c> the panel-client → Checkout customer link is keyed on.
/// </summary>
internal sealed record CheckoutComCustomerDetailsWire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("default")] string? Default = null,
    [property: JsonPropertyName("instruments")] List<CheckoutComCardWire>? Instruments = null,
    [property: JsonPropertyName("metadata")] JsonElement? Metadata = null)
{
    /// <summary>
    /// Converts the wire row into the domain customer record, dropping instruments that do not map to a
    /// domain instrument. The vendor <c>metadata</c> <c>clientReference</c> string is lifted verbatim into
    /// the domain record's <c>ClientReference</c>.
    /// </summary>
    public Domain.CheckoutComCustomer ToDomain() =>
        new(Id,
            (Instruments ?? []).OfType<CheckoutComCardWire>().Select(card => card.ToDomain()).OfType<Domain.CheckoutComInstrument>().ToList(),
            Default,
            ReadClientReference());

    /// <summary>
    /// Reads an optional, free-form vendor field, so any unexpected shape yields null instead of
    /// failing the whole customer decode.
    /// </summary>
    private string? ReadClientReference()
    {
        // TryGetProperty throws on a non-object element, so the kind check must run first; absent
        // metadata and a JSON null both end at null.
        if (Metadata is { ValueKind: JsonValueKind.Object } metadata &&
            metadata.TryGetProperty(CheckoutComCreateCustomerRequestWire.ClientReferenceName, out var reference) &&
            reference.ValueKind == JsonValueKind.String)
        {
            // GetString throws on numbers and other kinds, so a non-string clientReference counts
            // as absent and is not coerced.
            return reference.GetString();
        }

        return null;
    }
}
