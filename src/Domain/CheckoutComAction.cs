namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;

/// <summary>
///     An action Checkout.com took on a payment.
/// </summary>
/// <param name="Id">The identifier by which the action is referred to.</param>
/// <param name="Type">What the action did.</param>
/// <param name="Reference">The reference of the action.</param>
/// <param name="Approved">Whether the action was approved.</param>
internal sealed record CheckoutComAction(string Id, string Type, string Reference, bool Approved);
