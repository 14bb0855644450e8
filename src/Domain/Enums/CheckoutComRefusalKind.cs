/*
 * Enumerates the distinct refusal kinds, one member for each reason a result is turned down.
 */
namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums
{
    internal enum CheckoutComRefusalKind
    {
        /// <summary>
        /// Numbering starts at 1, so a default zero value matches no kind.
        /// </summary>
        ModeMismatch = 1,
        NotPaid,
        NoPaymentOnPage,
        AnswerForAnotherResource,
        RefundedTotalUnreadable,
        RetryAmbiguous,
        ForeignRedirect,
        MissingActionId,
        PageUnknown,
        MissingPage,
        CustomerEmailMissing,
        CustomerOfAnotherClient,
        MissingCustomer,
        CardNotOfCustomer,
        ChargeUnreadable,
        ForeignAuthenticationAddress,
    }
}
