using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

/// <summary>
/// A HATEOAS link block (<c>{"href": "..."}</c>) Checkout.com returns under <c>_links</c>.
/// </summary>
internal sealed record CheckoutComLinkWire(
    [property: JsonPropertyName("href")] string Href);
