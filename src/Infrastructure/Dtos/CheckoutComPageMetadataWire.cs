using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

/// <summary>
/// The vendor-side <c>metadata</c> object attached to a Checkout Hosted Payment Page. The vendor
/// invoice number <c>orderNumber</c> rides here as a <b>string</b> (panel invoice numbers are
/// formatted, e.g. "INV-00001") so it can be read back from the completed payment session and
/// matched to the invoice.
/// </summary>
internal sealed record CheckoutComPageMetadataWire(
    [property: JsonPropertyName("orderNumber")] string OrderNumber,
    // Save-for-future-payments opt-in. Omitted (not false) when unset.
    [property: JsonPropertyName("savePaymentMethod")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? SavePaymentMethod = null)
{
    /// <summary>
    /// The save-for-future opt-in key (JSON body key <c>savePaymentMethod</c>), rendered under the
    /// session <c>metadata</c> object.
    /// </summary>
    public const string SavePaymentMethodName = "savePaymentMethod";
}
