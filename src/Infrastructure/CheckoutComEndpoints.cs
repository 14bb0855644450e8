namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure;

/// <summary>
/// The path of each Checkout.com operation, relative to the configured base
/// address. They are kept apart from the client so a gateway test can compare
/// the address it was called with against the one the client would use,
/// without standing up an HTTP handler to watch. The paths belong to
/// Checkout.com, not to hostpanel, so they live with the transport.
/// </summary>
internal static class CheckoutComEndpoints
{
    /// <summary>
    /// These start with "/", so they resolve against the base address's host root.
    /// </summary>
    public const string HostedPayments = "/hosted-payments";

    public const string Payments = "/payments";

    public const string Customers = "/customers";

    private const string HostedPaymentsSegment = "hosted-payments";

    private const string PaymentsSegment = "payments";

    private const string ActionsSegment = "actions";

    private const string RefundsSegment = "refunds";

    private const string VoidsSegment = "voids";

    private const string CustomersSegment = "customers";

    private const string InstrumentsSegment = "instruments";

    private const string DisputesSegment = "disputes";

    private const string ReferenceParameter = "reference";

    private const string PaymentIdParameter = "payment_id";

    /// <summary>
    /// Ids are escaped as data, so a "/" or "?" inside one cannot change the path or add a query.
    /// For example, "a/b" becomes "a%2Fb".
    /// </summary>
    public static string HostedPayment(string pageId) =>
        HostedPayments + "/" + Uri.EscapeDataString(pageId);

    public static string Payment(string paymentId) =>
        Payments + "/" + Uri.EscapeDataString(paymentId);

    public static string Actions(string paymentId) =>
        Payment(paymentId) + "/" + ActionsSegment;

    public static string Refunds(string paymentId) =>
        Payment(paymentId) + "/" + RefundsSegment;

    public static string Voids(string paymentId) =>
        Payment(paymentId) + "/" + VoidsSegment;

    public static string Customer(string customerId) =>
        Customers + "/" + Uri.EscapeDataString(customerId);

    /// <summary>
    /// Instruments are addressed at the top level, not under their customer.
    /// </summary>
    public static string Instrument(string instrumentId) =>
        "/" + InstrumentsSegment + "/" + Uri.EscapeDataString(instrumentId);

    public static string PaymentsByReference(string reference) =>
        $"{Payments}?{ReferenceParameter}={Uri.EscapeDataString(reference)}";

    /// <summary>
    /// Disputes are filtered by a query parameter rather than nested under the payment's path.
    /// </summary>
    public static string DisputesOfPayment(string paymentId) =>
        $"/{DisputesSegment}?{PaymentIdParameter}={Uri.EscapeDataString(paymentId)}";
}
