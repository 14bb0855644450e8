/*
 * Maps a JSON object's "data" array onto a list of payment wire records.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

internal sealed record CheckoutComPaymentListWire(
    [property: JsonPropertyName("data")]
    List<CheckoutComPaymentWire> Data);
