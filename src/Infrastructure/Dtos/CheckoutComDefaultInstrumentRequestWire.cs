using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

/// <summary>
/// <c>PATCH /customers/{id}</c> body setting the stored instrument the customer pays by default:
/// <c>{"default": "src_..."}</c>.
/// </summary>
internal sealed record CheckoutComDefaultInstrumentRequestWire(
    [property: JsonPropertyName("default")] string Default);
