namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums
{
    /// <summary>
    /// The kind of an action recorded against a payment.
    /// </summary>
    internal enum CheckoutComActionType
    {
        /// <summary>
        /// Numbering starts at 1, so an unset value (0) names no kind.
        /// </summary>
        Unknown = 1,
        Refund,
        Void
    }
}
