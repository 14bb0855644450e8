/*
 * Checks a webhook body against its signature by recomputing the HMAC with the shared secret and
 * comparing the two hex texts in fixed time.
 */
namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;

using System.Security.Cryptography;
using System.Text;

/// <summary>Checkout.com's signature of a <b>webhook</b>.</summary>
/// <remarks>
/// A hex HMAC-SHA256 over the request body, taken in the <c>Cko-Signature</c> header.
/// </remarks>
internal static class CheckoutComWebhookSignature
{
    /// <summary>The header a webhook's signature is taken in.</summary>
    public const string HeaderName = "Cko-Signature";

    /// <summary>Whether a body is what its signature says; anything but an exact match is refused (empty signatures included).</summary>
    public static bool Matches(ReadOnlySpan<byte> body, string? signature, string secret)
    {
        if (string.IsNullOrWhiteSpace(signature))
        {
            return false;
        }

        var expected = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), body));
        // ToHexString yields uppercase, so the offered signature is trimmed and upper-cased first,
        // which means lowercase hex is also accepted. When the lengths differ, FixedTimeEquals
        // returns false.
        var offered = Encoding.ASCII.GetBytes(signature.Trim().ToUpperInvariant());

        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), offered);
    }
}
