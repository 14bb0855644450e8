/*
 * Lists the statuses a payment can report; Unknown starts at 1, so a default zero value matches no
 * member.
 */
namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums
{
    /// <summary>
    /// The status a payment reports.
    /// </summary>
    internal enum CheckoutComPaymentStatus
    {
        Unknown = 1,
        Voided,
        Captured,
        PartiallyRefunded,
        Refunded,
        Declined,
        Canceled,
        Expired,
        Paid,
        Authorized,
        CardVerified
    }
}
