namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums
{
    /// <summary>
    /// The kind of failure a provider request ended in.
    /// </summary>
    internal enum CheckoutComFailureKind
    {
        /// <summary>
        /// Starting at 1 leaves 0, the default of an unset field, naming no failure.
        /// </summary>
        Timeout = 1,
        Transport,
        Unreadable,
        NotFound,
        Refused,
        RateLimited,
        ServerError,
        TooLarge,
        RedirectedAway
    }
}
