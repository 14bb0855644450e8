using System.Collections.Generic;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;

/// <summary>The hosted page's checkout settings as read back from the <c>settings</c> resource.</summary>
/// <param name="BillingCountry">The billing country the hosted page is set up for.</param>
/// <param name="ProcessingChannelId">The <c>pc_…</c> processing channel the page settles through.</param>
/// <param name="AllowedPaymentMethods">Payment methods the page accepts.</param>
/// <param name="DisabledPaymentMethods">Payment methods the page withholds.</param>
internal sealed record CheckoutComPageSettings(
    string BillingCountry,
    string ProcessingChannelId,
    IReadOnlyList<string> AllowedPaymentMethods,
    IReadOnlyList<string> DisabledPaymentMethods
);
