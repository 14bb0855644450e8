using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

/// <summary>
/// List-envelope wrapper for <c>GET /disputes</c>:
/// <code>{"total":42,"skip":0,"limit":10,"data":[ &lt;CheckoutComDisputeWire&gt; ],"_links":{…}}</code>
/// We only consume <c>data</c>; the rest of the envelope is ignored.
/// </summary>
internal sealed record CheckoutComDisputeListWire(
    [property: JsonPropertyName("data")] List<CheckoutComDisputeWire> Data);
