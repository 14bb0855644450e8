/*
 * JSON body for creating a customer: the name is left out of the output when null, and the
 * metadata carries the client reference.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

internal sealed record CheckoutComCreateCustomerRequestWire(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("name")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Name,
    [property: JsonPropertyName("metadata")] CheckoutComClientMetadataWire Metadata)
{
    /// <summary>
    /// Same text as the JSON name of the metadata record's reference field.
    /// </summary>
    public const string ClientReferenceName = "clientReference";
}
