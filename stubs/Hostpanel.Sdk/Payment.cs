// Stands in for the Hostpanel plug-in SDK: the payment plug-in contract and what crosses it.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.StoredCredentials;

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>A plug-in that takes payments for the host.</summary>
public interface IPaymentPlugin
{
    /// <summary>The ISO 4217 numeric code of the currency the plug-in charges in.</summary>
    string CurrencyCode { get; }

    bool AcceptsCurrency(string currencyNumeric);

    Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct);

    Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct);

    /// <returns>The provider's id of the refund.</returns>
    Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct);
}

/// <summary>What the host asks to be paid.</summary>
public sealed record PaymentInstruction
{
    public required string OrderNumber { get; init; }
    public required long AmountMinor { get; init; }
    public required string ReturnUrl { get; init; }
    public string? Description { get; init; }
    public string? PayerEmail { get; init; }
    public string? BillingCountry { get; init; }
    public string? Language { get; init; }
    public bool SavePaymentMethod { get; init; }
    public string? CustomerRef { get; init; }
}

/// <summary>The payment the plug-in opened, and where the payer is sent to pay it.</summary>
public sealed record PaymentSession(string PaymentId, string RedirectUrl);

/// <summary>What the host asks to be paid back.</summary>
public sealed record RefundInstruction(string GatewayOrderId, string RefundId, long AmountMinor, long AlreadyRefundedMinor);

/// <summary>Where a payment stands, with the provider's own word for it.</summary>
public sealed record GatewayPaymentStatus(
    GatewayPaymentState State,
    string? PaymentId,
    string? ProviderStatus,
    long? AmountMinor = null,
    string? CurrencyNumeric = null)
{
    /// <summary>The card the payer asked to keep, when the payment saved one.</summary>
    public SavedMethod? SavedMethod { get; init; }
}
