namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums
{
    /// <summary>
    /// The status a payment page reports.
    /// </summary>
    internal enum CheckoutComPageStatus
    {
        /// <summary>
        /// Starting at 1 keeps an unset status (0) apart from Unknown.
        /// </summary>
        Unknown = 1,
        PaymentReceived,
        Expired,
        PaymentPending
    }
}
