/*
 * Supplies fixed lower-case labels for provider requests, each matching the name of an
 * ICheckoutComApi method, so a failure message names its request in readable words.
 */
namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure;

/// <summary>
/// The provider operations a failure is named against.
/// </summary>
internal static class CheckoutComOperations
{
    public const string CreatePaymentPage = "create payment page";
    public const string GetPaymentPage = "get payment page";
    /// <summary>
    /// GetPayment and GetPaymentPage are distinct labels because a page and the payment it produced
    /// are read by separate requests.
    /// </summary>
    public const string GetPayment = "get payment";
    public const string ListActions = "list actions";
    public const string CreateRefund = "create refund";
    public const string CreateVoid = "create void";
    public const string CreateCustomer = "create customer";
    public const string GetCustomer = "get customer";
    public const string SetDefaultInstrument = "set default instrument";
    public const string DeleteInstrument = "delete instrument";
    public const string CreateCharge = "create charge";
    public const string FindPaymentsByReference = "find payments by reference";
    public const string ListDisputes = "list disputes";
}
