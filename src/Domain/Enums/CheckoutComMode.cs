namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums
{
    /// <summary>
    /// The account configuration a connection operates in.
    /// </summary>
    internal enum CheckoutComMode
    {
        /// <summary>
        /// Starting at 1 means an unset mode is neither Sandbox nor Production.
        /// </summary>
        Sandbox = 1,
        Production
    }
}
