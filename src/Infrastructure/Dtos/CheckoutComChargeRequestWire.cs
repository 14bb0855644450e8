using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

/// <summary>
/// Request body for <c>POST /payments</c>.
/// </summary>
internal sealed record CheckoutComChargeRequestWire(
    [property: JsonPropertyName("source")] CheckoutComStoredSourceWire Source,
    [property: JsonPropertyName("customer")] CheckoutComCustomerWire Customer,
    [property: JsonPropertyName("amount")] long Amount,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("reference")] string Reference,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("processing_channel_id")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ProcessingChannelId,
    [property: JsonPropertyName("success_url")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SuccessUrl,
    [property: JsonPropertyName("failure_url")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? FailureUrl,
    [property: JsonPropertyName("payment_type")] string PaymentType = "Unscheduled",
    [property: JsonPropertyName("merchant_initiated")] bool MerchantInitiated = true,
    [property: JsonPropertyName("capture")] bool Capture = true);
