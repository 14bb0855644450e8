using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;

/// <summary>Which of the gateway's payment states are settled for good one way or the other.</summary>
internal static class CheckoutComPaymentStates
{
    /// <summary>Everything from capture on: the money is ours, and showing an issued refund as unpaid would be wrong.</summary>
    public static bool IsPaid(CheckoutComPaymentStatus status) =>
        status is CheckoutComPaymentStatus.Paid
            or CheckoutComPaymentStatus.Captured
            or CheckoutComPaymentStatus.PartiallyRefunded
            or CheckoutComPaymentStatus.Refunded;

    /// <summary>
    /// A status in neither set is settled neither way; the two sets share no member, so no status
    /// counts as both.
    /// </summary>
    public static bool IsDeclined(CheckoutComPaymentStatus status) =>
        status is CheckoutComPaymentStatus.Voided
            or CheckoutComPaymentStatus.Expired
            or CheckoutComPaymentStatus.Declined
            or CheckoutComPaymentStatus.Canceled;
}
