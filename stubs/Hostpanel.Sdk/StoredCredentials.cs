// Stands in for the Hostpanel plug-in SDK: the contract of a plug-in that keeps and charges customers' saved cards.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.StoredCredentials;

/// <summary>A plug-in that keeps customers' cards at its provider and charges them.</summary>
public interface IStoredCredentialPlugin
{
    Task<CredentialCustomerResult> EnsureCustomerAsync(CredentialCustomerContext context, CancellationToken ct);

    Task<SaveMethodSession> BeginSaveMethodAsync(SaveMethodContext context, CancellationToken ct);

    Task<SavedMethodResult> CompleteSaveMethodAsync(string sessionId, CancellationToken ct);

    Task<StoredChargeResult> ChargeAsync(StoredChargeInstruction instruction, CancellationToken ct);

    Task<StoredChargeLookup> FindChargeAsync(string customerRef, string idempotencyKey, CancellationToken ct);

    Task<IReadOnlyList<SavedMethod>> ListMethodsAsync(string customerRef, CancellationToken ct);

    Task SetDefaultMethodAsync(string customerRef, string methodRef, CancellationToken ct);

    Task RemoveMethodAsync(string customerRef, string methodRef, CancellationToken ct);
}

/// <summary>The host's client, and the provider's customer the host already knows for it, if any.</summary>
public sealed record CredentialCustomerContext(string ClientId, string? Email, string Name, string? CustomerRef);

/// <summary>The provider's customer, and whether it was created now.</summary>
public sealed record CredentialCustomerResult(string CustomerRef, bool Created);

/// <summary>Whose card is to be saved, and where the payer returns to.</summary>
public sealed record SaveMethodContext(string CustomerRef, string ReturnUrl);

/// <summary>The page a card is saved on, and its address.</summary>
public sealed record SaveMethodSession(string SessionId, string RedirectUrl);

/// <summary>The card saved, or none yet, with the provider's word for where it stands.</summary>
public sealed record SavedMethodResult(SavedMethod? Method, string? ProviderStatus);

/// <summary>A card kept at the provider.</summary>
public sealed record SavedMethod(string MethodRef, string? Brand, string? Last4, int ExpiryMonth, int ExpiryYear, bool IsDefault);

/// <summary>A charge of a kept card, made without the payer.</summary>
public sealed record StoredChargeInstruction(
    string CustomerRef,
    string MethodRef,
    long AmountMinor,
    string IdempotencyKey,
    string Description,
    string ReturnUrl);

/// <summary>What came of a charge; ActionUrl is where the payer must go to authenticate it.</summary>
public sealed record StoredChargeResult(GatewayPaymentState State, string PaymentId, string? ProviderStatus, string? ActionUrl);

/// <summary>The charge found under an idempotency key, or none.</summary>
public sealed record StoredChargeLookup(StoredChargeResult? Charge);
