/*
 * Carries a payment page's "redirect" link as a JSON-mapped wire record.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

internal sealed record CheckoutComPaymentPageLinksWire(
    [property: JsonPropertyName("redirect")]
    CheckoutComLinkWire Redirect);
