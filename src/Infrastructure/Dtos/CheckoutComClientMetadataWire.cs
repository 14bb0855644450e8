/*
 * Serializes a client reference as the "clientReference" field of a JSON metadata object.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

internal sealed record CheckoutComClientMetadataWire(
    [property: JsonPropertyName("clientReference")] string ClientReference);
