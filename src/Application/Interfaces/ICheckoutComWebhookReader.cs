using System;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Application.Interfaces
{
    /// <summary>
    /// Reads a delivery's evidence and content.
    /// </summary>
    internal interface ICheckoutComWebhookReader
    {
        /// <summary>
        /// Reads the delivery's evidence and content from its raw words.
        /// </summary>
        /// <param name="body">The delivery as received.</param>
        /// <returns>The delivery read from the given words.</returns>
        CheckoutComWebhookEvent Read(ReadOnlySpan<byte> body);
    }
}
