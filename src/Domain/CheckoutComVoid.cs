namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;

/// <summary>The result of a void: only the action, because Checkout.com answers nothing more.</summary>
internal sealed record CheckoutComVoid(string? ActionId);
