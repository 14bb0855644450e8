using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

/// <summary>
/// Customer creation / metadata-patch request body:
/// <c>{"email": "...", "id": "..."}</c> (both optional — Checkout auto-generates an id when omitted).
/// Checkout's <c>PATCH /customers/{id}</c> is a MERGE body — a <c>null</c> property removes that
/// property and an omitted one leaves it unchanged — so null fields are omitted to express "unchanged"
/// rather than "delete".
/// </summary>
internal sealed record CheckoutComCustomerWire(
    [property: JsonPropertyName("email")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Email,
    [property: JsonPropertyName("id")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Id = null);
