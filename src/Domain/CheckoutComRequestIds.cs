namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;

/// <summary>
///     The request ids this extension sends Checkout.com. A call fully determined by its inputs repeats under
///     the same id, so a duplicate request meets the original answer.
/// </summary>
internal static class CheckoutComRequestIds
{
    private const string Prefix = "hp-";

    /// <param name="refundId">The credit transaction's id; unique per refund, and stable across its retries.</param>
    public static string ForRefund(string refundId)
    {
        // A blank id would hash to one key shared by unrelated refunds.
        ArgumentException.ThrowIfNullOrWhiteSpace(refundId);

        // URL-safe base64 of the id's SHA-256, without padding.
        var hash = Convert.ToBase64String(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(refundId))
        );

        // The 32-byte hash gives 44 base64 characters with one '=' pad, so every id is "hp-" plus
        // 43 characters.
        return Prefix + hash.TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
