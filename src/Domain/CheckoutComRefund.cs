namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;

/// <summary>What a refund request comes back as.</summary>
/// <param name="ActionId">The gateway's identifier for the refund action.</param>
internal sealed record CheckoutComRefund(string ActionId);
