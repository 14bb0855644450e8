/*
 * Deserializes a JSON response, keeping only its "id" field.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

internal sealed record CheckoutComCreatedWire(
    [property: JsonPropertyName("id")] string Id);
